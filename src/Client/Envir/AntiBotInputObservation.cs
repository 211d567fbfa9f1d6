/*
 * Counts the player's keyboard and mouse input to the game window over one-minute windows and
 * reports the totals to the server. When the server asks, it can also swallow software-generated
 * gameplay input. An AntiBotObservationRequest arms it and sets a 130-second lease. Process is
 * polled: on its first run it installs the low-level hooks, and after that it accrues foreground
 * time and sends one report per minute. The hook callbacks and Process share the static counters.
 * A lost connection, a scene change, a disabling request or an expired lease all go through Stop,
 * which unhooks and zeroes everything.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Client.Controls;
using Client.Scenes;
using Library;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;

namespace Client.Envir;

internal static class AntiBotInputObservation
{
  // SetWindowsHookEx' installer and callback must share one marshalled delegate.
  private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
  /// <summary>
  /// Keeping the delegates in static fields keeps them alive for as long as the hooks are
  /// installed.
  /// </summary>
  private static readonly HookProc KeyboardProc = KeyboardHook;
  private static readonly HookProc MouseProc = MouseHook;
  private static IntPtr _keyboardHook, _mouseHook, _window;
  private static CConnection _connection;
  private static GameScene _scene;
  private static long _leaseUntil, _started, _lastFrame, _foregroundMs;
  private static int _keys, _injectedKeys, _mouse, _injectedMouse, _sequence;
  private static bool _attempted;
  private static bool _blockInjected, _blockedSinceNotice;
  private static int _blockedKeys, _blockedMouse, _blockedMoves;
  private static long _lastBlockNotice;

  [DllImport("user32.dll", SetLastError = true)]
  private static extern IntPtr SetWindowsHookEx(int id, HookProc callback, IntPtr module, uint threadId);

  [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
  [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
  [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
  [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string module);

  [ModuleInitializer]
  internal static void Register() => PacketExtensionRegistry.Register<CConnection, AntiBotObservationRequest>(OnRequest);

  private static void OnRequest(CConnection connection, AntiBotObservationRequest packet)
  {
    // A request for a stale connection, or one that arrives outside the game scene, is ignored and
    // does not stop an active session.
    if (connection != CEnvir.Connection || GameScene.Game == null) return;
    if (packet?.Enabled != true)
    {
      Stop();
      return;
    }
    // A new connection or game scene restarts monitoring from zero, so counts never carry over
    // between sessions. The disclosure is shown once per session.
    if (_connection != connection || _scene != GameScene.Game)
    {
      Stop();
      _connection = connection;
      _scene = GameScene.Game;
      _started = _lastFrame = Environment.TickCount64;
      // Key content is never captured; counts describe rhythm only.
      _scene.ReceiveChat("Fair-play monitoring: this client reports game input counts, software-generated input flags and game focus time. No typed text or activity in other apps is recorded. Input reports alone do not cause account penalties.", MessageType.Combat);
    }

    // The notice appears only when the blocking setting changes. Stop leaves the setting off, so a
    // session that starts without blocking shows no protection notice.
    if (_blockInjected != packet.BlockInjectedGameplayInput)
      _scene.ReceiveChat(packet.BlockInjectedGameplayInput ? "Fair-play input protection enabled: software-generated gameplay input is blocked. Normal controls and text entry remain available. Contact staff if this affects an accessibility tool." : "Fair-play input protection disabled; input monitoring continues.", MessageType.Combat);
    _blockInjected = packet.BlockInjectedGameplayInput;
    // Each request pushes the lease to 130 seconds from now. If the server stops renewing it,
    // Process calls Stop once the lease lapses.
    _leaseUntil = Environment.TickCount64 + 130000;
  }

  internal static void Process()
  {
    long now = Environment.TickCount64;
    if (_connection == null) return;
    if (CEnvir.Connection != _connection || !_connection.Connected || _scene != GameScene.Game ||
        DXControl.ActiveScene != _scene || now >= _leaseUntil)
    {
      Stop();
      return;
    }
    // Hooks are attempted once per session. After a failure they are not retried until Stop clears
    // _attempted, and in the meantime reports carry HooksAvailable = false.
    if (!_attempted)
    {
      _attempted = true;
      _window = CEnvir.Target.Handle;
      InstallHooks();
    }
    // Each call adds at most 250 ms of focus time, so a 2-second stall adds only 250 ms, and a
    // negative gap adds nothing.
    if (CanCount()) _foregroundMs += Math.Clamp(now - _lastFrame, 0, 250);
    _lastFrame = now;
    if (_blockedSinceNotice && now - _lastBlockNotice >= 60000)
    {
      _blockedSinceNotice = false;
      _lastBlockNotice = now;
      _scene.ReceiveChat("Automated gameplay input blocked. Use normal controls; contact staff if you use an accessibility tool.", MessageType.Combat);
    }
    // A report covers at least 60 seconds. A window that has grown past 120 seconds, for example
    // after a long stall, is dropped without being sent. Either way the counters restart from now.
    if (now - _started < 60000) return;
    if (now - _started <= 120000)
      CEnvir.Enqueue(new Library.Network.ClientPackets.AntiBotInputObservation
      {
        Sequence = ++_sequence,
        WindowMilliseconds = (int)(now - _started),
        ForegroundMilliseconds = (int)_foregroundMs,
        KeyboardEvents = _keys,
        InjectedKeyboardEvents = _injectedKeys,
        MouseEvents = _mouse,
        InjectedMouseEvents = _injectedMouse,
        HooksAvailable = _keyboardHook != IntPtr.Zero && _mouseHook != IntPtr.Zero,
        InputBlockingEnabled = _blockInjected,
        BlockedKeyboardEvents = _blockedKeys,
        BlockedMouseEvents = _blockedMouse,
        BlockedMouseMoves = _blockedMoves,
      });
    _started = now;
    _foregroundMs = _keys = _injectedKeys = _mouse = _injectedMouse = 0;
    _blockedKeys = _blockedMouse = _blockedMoves = 0;
  }

  /// <summary>
  /// Input is counted or blocked only while the game window is in the foreground, its scene is
  /// active and no text box has focus, so typing chat is never counted.
  /// </summary>
  private static bool CanCount() => _window != IntPtr.Zero && GetForegroundWindow() == _window &&
    _scene != null && DXControl.ActiveScene == _scene && DXControl.FocusControl is not DXTextBox && DXTextBox.ActiveTextBox == null;

  private static bool CanBlock(bool gameplayContext) => gameplayContext && _blockInjected && Environment.TickCount64 < _leaseUntil && _connection != null && _connection == CEnvir.Connection && _connection.Connected;

  private static bool FilterKeyboard(long message, int flags, bool block)
  {
    // Only key-down messages count (WM_KEYDOWN 0x0100 and WM_SYSKEYDOWN 0x0104); key-ups pass
    // through. Bit 0x10 is LLKHF_INJECTED, so only injected keys can be blocked.
    if (message != 0x0100 && message != 0x0104) return false;
    CountKeyboard(flags);
    if (!block || (flags & 0x10) == 0) return false;
    // Blocked counts are capped by the injected counts, so a report never shows more blocked
    // events than injected ones. The same cap applies to mouse buttons.
    _blockedKeys = Math.Min(_injectedKeys, _blockedKeys + 1);
    _blockedSinceNotice = true;
    return true;
  }

  private static bool FilterMouse(long message, int flags, bool block)
  {
    // Button-down and wheel messages are counted. Moves are never counted, but an injected move
    // can still be blocked. Bit 0x01 is LLMHF_INJECTED.
    bool move = message == 0x0200;
    bool button = message == 0x0201 || message == 0x0204 || message == 0x0207 || message == 0x020B || message == 0x020A || message == 0x020E;
    if (button) CountMouse(flags);
    if ((!move && !button) || !block || (flags & 0x01) == 0) return false;
    if (move) _blockedMoves = Math.Min(120000, _blockedMoves + 1);
    else _blockedMouse = Math.Min(_injectedMouse, _blockedMouse + 1);
    _blockedSinceNotice = true;
    return true;
  }

  private static void InstallHooks()
  {
    // Ids 13 and 14 are WH_KEYBOARD_LL and WH_MOUSE_LL, which take thread id 0 and see input for
    // the whole desktop. If either hook fails, both are removed, so the client runs with both
    // hooks or neither.
    _keyboardHook = SetWindowsHookEx(13, KeyboardProc, GetModuleHandle(null), 0);
    _mouseHook = SetWindowsHookEx(14, MouseProc, GetModuleHandle(null), 0);
    if (_keyboardHook == IntPtr.Zero || _mouseHook == IntPtr.Zero) Unhook();
  }

  private static void CountKeyboard(int flags)
  {
    _keys = Math.Min(120000, _keys + 1);
    // LLKHF_INJECTED includes ordinary accessibility/assistive input; report the
    // flag for audit, but do not use this alone as cheat/fraud evidence.
    if ((flags & 0x10) != 0) _injectedKeys = Math.Min(_keys, _injectedKeys + 1);
  }

  private static void CountMouse(int flags)
  {
    _mouse = Math.Min(120000, _mouse + 1);
    if ((flags & 0x01) != 0) _injectedMouse = Math.Min(_mouse, _injectedMouse + 1);
  }

  private static IntPtr KeyboardHook(int code, IntPtr message, IntPtr data)
  {
    // Flags sit at offset 8 of KBDLLHOOKSTRUCT. Returning nonzero swallows the event; every other
    // path passes it on through CallNextHookEx.
    if (code >= 0 && (message.ToInt64() == 0x0100 || message.ToInt64() == 0x0104) &&
        CanCount() && FilterKeyboard(message.ToInt64(), Marshal.ReadInt32(data, 8), CanBlock(true)))
      return new IntPtr(1);
    return CallNextHookEx(IntPtr.Zero, code, message, data);
  }

  private static IntPtr MouseHook(int code, IntPtr message, IntPtr data)
  {
    long messageId = message.ToInt64();
    if (code >= 0 && CanCount())
    {
      // Low-level mouse hooks see the whole desktop; count only input over the game window.
      Point point = new(Marshal.ReadInt32(data, 0), Marshal.ReadInt32(data, 4));
      const uint gaRoot = 2;
      // The point is read from MSLLHOOKSTRUCT offsets 0 and 4, and the flags from offset 12. Input
      // counts when the root ancestor of the window under the cursor is the game's top-level
      // window, so input over its child windows counts too.
      if (GetAncestor(WindowFromPoint(point), gaRoot) == _window &&
          FilterMouse(messageId, Marshal.ReadInt32(data, 12), CanBlock(true)))
        return new IntPtr(1);
    }
    return CallNextHookEx(IntPtr.Zero, code, message, data);
  }

  internal static void Stop()
  {
    Unhook();
    // _attempted is cleared here, so the next enabling request starts a fresh session and installs
    // the hooks again.
    _connection = null; _scene = null; _window = IntPtr.Zero; _attempted = false;
    _leaseUntil = _foregroundMs = 0;
    _sequence = _keys = _injectedKeys = _mouse = _injectedMouse = 0;
    _blockInjected = _blockedSinceNotice = false;
    _blockedKeys = _blockedMouse = _blockedMoves = 0; _lastBlockNotice = 0;
  }

  private static void Unhook()
  {
    if (_keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(_keyboardHook);
    if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
    _keyboardHook = _mouseHook = IntPtr.Zero;
  }
}
