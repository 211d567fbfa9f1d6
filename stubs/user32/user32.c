/* Stand-in for the Windows input-hook API (user32.dll: SetWindowsHookEx, UnhookWindowsHookEx,
   CallNextHookEx, GetForegroundWindow, WindowFromPoint, GetAncestor; kernel32.dll: GetModuleHandle)
   that AntiBotInputObservation calls. No real desktop exists: the foreground window is whatever
   StandInSetForegroundWindow stored, every point lies in it, and input reaches the stored low-level
   hooks only through StandInKey / StandInMouse (how a test or a try "types"). Not Windows. */
#include <stdint.h>

typedef intptr_t (*HookProc)(int code, intptr_t message, void *data);
typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;

static HookProc hooks[2]; /* [0] WH_KEYBOARD_LL = 13, [1] WH_MOUSE_LL = 14; the handle is the slot + 1 */
static void *foreground;

void *GetModuleHandle(const void *name) { return (void *)1; }
void *SetWindowsHookEx(int id, HookProc proc, void *module, uint32_t thread)
{
  if (id != 13 && id != 14) return 0;
  hooks[id - 13] = proc;
  return (void *)(intptr_t)(id - 12);
}
int UnhookWindowsHookEx(void *hook)
{
  intptr_t slot = (intptr_t)hook - 1;
  if (slot < 0 || slot > 1 || !hooks[slot]) return 0;
  hooks[slot] = 0;
  return 1;
}
intptr_t CallNextHookEx(void *hook, int code, intptr_t message, void *data) { return 0; }
void *GetForegroundWindow(void) { return foreground; }
void *WindowFromPoint(POINT point) { return foreground; }
void *GetAncestor(void *window, uint32_t flags) { return window; }

void StandInSetForegroundWindow(void *window) { foreground = window; }

/* Each returns 1 when a hook swallowed the event (the program would not see it), else 0. */
int StandInKey(int message, int vk, int injected)
{
  KBDLLHOOKSTRUCT k = { vk, 0, injected ? 0x10 : 0, 0, 0 }; /* LLKHF_INJECTED */
  return hooks[0] && hooks[0](0, message, &k) != 0;
}
int StandInMouse(int message, int x, int y, int injected)
{
  MSLLHOOKSTRUCT m = { { x, y }, 0, injected ? 0x01 : 0, 0, 0 }; /* LLMHF_INJECTED */
  return hooks[1] && hooks[1](0, message, &m) != 0;
}
