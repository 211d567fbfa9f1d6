/*
 * Checks the client's fair-play input observation through the libuser32 library loaded by
 * P/Invoke. The test sets which window is in front and feeds key and mouse messages, each flagged
 * as injected or not. A server request first turns observation on, then also turns on blocking of
 * injected input, and finally turns it off. One report covering a 60 s window is checked in
 * between. CEnvir.Target points at a TargetForm only for this test and is cleared in finally.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Client.Envir;
using Client.Scenes.Views;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Tests;

public class AntiBotTests
{
  // The stand-in user32 (stubs/user32): what the desktop has in front and the input it delivers to the hooks.
  [DllImport("libuser32.so")] static extern void StandInSetForegroundWindow(IntPtr window);
  /// <summary>
  /// Returns whether the installed hook blocked the message; the assertions below only expect true
  /// once injected-input blocking is on.
  /// </summary>
  [DllImport("libuser32.so")] static extern bool StandInKey(int message, int vk, bool injected);
  [DllImport("libuser32.so")] static extern bool StandInMouse(int message, int x, int y, bool injected);
  [DllImport("libuser32.so")] static extern bool UnhookWindowsHookEx(IntPtr hook);
  /// <summary>
  /// These are the Win32 message codes WM_KEYDOWN, WM_LBUTTONDOWN and WM_MOUSEMOVE.
  /// </summary>
  const int KeyDown = 0x0100, LeftDown = 0x0201, MouseMove = 0x0200;

  /// <summary>
  /// True when any chat tab shows a message that starts with the text.
  /// </summary>
  static bool Chat(string start) => ChatTab.Tabs.Any(t => t.Shown.Any(m => m.StartsWith(start)));

  [Fact]
  public void J19_RequestCountsForegroundInputBlocksInjectedKeysAndReportsAfterTheWindow()
  {
    using var form = new TargetForm();
    CEnvir.Target = form;
    try
    {
      var (_, peer) = TestGame.Enter();
      peer.Deliver(new S.AntiBotObservationRequest { Enabled = true });
      StandInSetForegroundWindow(form.Handle);
      Assert.True(Chat("Fair-play monitoring"));
      Assert.False(Chat("Fair-play input protection enabled"));

      // Before blocking is enabled, no input is blocked, whether it is injected or not and whether
      // the form is in front or not.
      Assert.False(StandInKey(KeyDown, 65, false));
      Assert.False(StandInKey(KeyDown, 66, true));
      Assert.False(StandInMouse(LeftDown, 10, 10, false));
      Assert.False(StandInMouse(LeftDown, 10, 10, true));
      StandInSetForegroundWindow(IntPtr.Zero);
      Assert.False(StandInKey(KeyDown, 67, true));
      Assert.False(StandInMouse(LeftDown, 10, 10, true));
      StandInSetForegroundWindow(form.Handle);

      peer.Deliver(new S.AntiBotObservationRequest { Enabled = true, BlockInjectedGameplayInput = true });
      Assert.True(Chat("Fair-play input protection enabled"));
      // With blocking on, an injected key (68) and an injected mouse move are blocked, while a
      // real key (69) passes.
      Assert.True(StandInKey(KeyDown, 68, true));
      Assert.False(StandInKey(KeyDown, 69, false));
      Assert.True(StandInMouse(MouseMove, 10, 10, true));

      // A report covers a 60 s window; its start is moved back rather than waiting a real minute.
      var started = typeof(CEnvir).Assembly.GetType("Client.Envir.AntiBotInputObservation").GetField("_started", BindingFlags.NonPublic | BindingFlags.Static);
      // Moving the private start time back 60000 ms makes the next GameLoop treat the window as
      // complete and send a report.
      started.SetValue(null, (long)started.GetValue(null) - 60000);
      CEnvir.GameLoop();
      var report = peer.Wait<C.AntiBotInputObservation>();
      // Traced: keys 65, 66, 68 and 69 came while the form was in front, so 4 key events with 66
      // and 68 injected; key 67 came with nothing in front and is not counted. Mouse: 2 left-downs
      // in front, 1 of them injected. Blocked: key 68 and the one mouse move.
      Assert.Equal((1, 4, 2, 2, 1, true, true, 1, 0, 1), (report.Sequence, report.KeyboardEvents, report.InjectedKeyboardEvents, report.MouseEvents,
        report.InjectedMouseEvents, report.HooksAvailable, report.InputBlockingEnabled, report.BlockedKeyboardEvents, report.BlockedMouseEvents, report.BlockedMouseMoves));
      // The window is measured from the shifted start, so it is at least 60000 ms and, in this
      // test, less than a second more.
      Assert.InRange(report.WindowMilliseconds, 60000, 61000);

      peer.Deliver(new S.AntiBotObservationRequest { Enabled = false });
      Assert.False(StandInKey(KeyDown, 70, true));
      // After disabling, injected keys pass again, and unhooking handles 1 and 2 fails, so no hook
      // with those handles is still installed.
      Assert.False(UnhookWindowsHookEx(new IntPtr(1)) || UnhookWindowsHookEx(new IntPtr(2)));
    }
    finally { CEnvir.Target = null; StandInSetForegroundWindow(IntPtr.Zero); }
  }
}
