/*
 * A hidden window owning the global hotkey ("Ctrl+Alt+D": Ctrl, Alt, Shift, Win and one key named
 * as in Keys), registered with RegisterHotKey; WM_HOTKEY raises Pressed on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ralrero {

  internal class HotkeyWindow : NativeWindow, IDisposable {
    [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    bool registered;
    public event Action Pressed;

    // Mono needs a caption that is not null.
    public HotkeyWindow() { CreateHandle(new CreateParams { Caption = "" }); }

    public bool Register(string hotkey, out string err) {
      uint mods = 0x4000; /* MOD_NOREPEAT */ Keys key = Keys.None;
      foreach (var part in hotkey.Split('+')) {
        switch (part.Trim().ToLowerInvariant()) {
          case "alt": mods |= 1; break;
          case "ctrl": mods |= 2; break;
          case "shift": mods |= 4; break;
          case "win": mods |= 8; break;
          default:
            if (key == Keys.None && Enum.TryParse(part.Trim(), true, out key)) break;
            err = "unreadable"; return false;
        }
      }
      registered = RegisterHotKey(Handle, 1, mods, (uint)key);
      err = registered ? null : new Win32Exception(Marshal.GetLastWin32Error()).Message;
      return registered;
    }

    protected override void WndProc(ref Message m) {
      if (m.Msg == 0x0312 /* WM_HOTKEY */) { var p = Pressed; if (p != null) p(); }
      base.WndProc(ref m);
    }

    public void Dispose() {
      if (registered) UnregisterHotKey(Handle, 1);
      ReleaseHandle(); // Mono's DestroyHandle fails on a window that is not a control's
    }
  }
}
