/*
 * Types a text into the focused window as Unicode key strokes, or pastes it by the clipboard and
 * Ctrl+V (input=paste; hence the STA thread), and tells why it refused or stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Ralrero {

  internal class InjectResult {
    public bool Ok;
    public string Error, App;
    public long Milliseconds;
    public static InjectResult Fail(string error, string app) { return new InjectResult { Error = error, App = app }; }
  }

  internal class Injector {
    struct KEYBDINPUT { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }
    // Pad: the union is as large as MOUSEINPUT.
    struct INPUT { public int Type; public KEYBDINPUT Ki; public long Pad; }

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("advapi32.dll")] static extern bool OpenProcessToken(IntPtr h, uint access, out IntPtr token);
    [DllImport("advapi32.dll")] static extern bool GetTokenInformation(IntPtr token, int cls, out int info, int size, out int ret);

    const ushort VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_RETURN = 0x0D, VK_V = 0x56;
    const uint KEYUP = 2;
    readonly Config cfg;
    public volatile bool SessionLocked;

    public Injector(Config c) { cfg = c; }

    // Line breaks become \n, a tab a space; other control characters go.
    public static string Normalize(string text) {
      text = Regex.Replace(text, "\r\n?|[\u0085\u2028\u2029]", "\n").Replace('\t', ' ');
      return Regex.Replace(text, "[\0-\u0009\u000B-\u001F\u007F]", "");
    }

    static bool Elevated(IntPtr process) {
      IntPtr token; int e = 0, n;
      if (!OpenProcessToken(process, 8 /* TOKEN_QUERY */, out token)) return false;
      GetTokenInformation(token, 20 /* TokenElevation */, out e, 4, out n);
      CloseHandle(token);
      return e != 0;
    }

    public InjectResult Inject(string text) {
      var sw = Stopwatch.StartNew();
      IntPtr hwnd = GetForegroundWindow();
      string app = null, why = cfg.Paused ? "paused" : SessionLocked ? "locked" : hwnd == IntPtr.Zero ? "no_window" : null;
      if (why != null) return InjectResult.Fail(why, null);
      uint pid; GetWindowThreadProcessId(hwnd, out pid);
      IntPtr h = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, pid);
      var sb = new StringBuilder(1024); int size = sb.Capacity;
      if (QueryFullProcessImageName(h, 0, sb, ref size)) app = Path.GetFileNameWithoutExtension(sb.ToString());
      bool elevated = Elevated(h);
      CloseHandle(h);
      foreach (int vk in new[] { VK_SHIFT, VK_CONTROL, 0x12, 0x5B, 0x5C }) if ((GetAsyncKeyState(vk) & 0x8000) != 0) return InjectResult.Fail("modifiers", app);
      if (elevated && !Elevated(GetCurrentProcess())) return InjectResult.Fail("elevated", app);

      text = Normalize(text);
      if (cfg.Input == "paste") {
        Clipboard.SetText(cfg.Newline == "space" ? text.Replace('\n', ' ') : text.Replace("\n", "\r\n"));
        Send(Key(VK_CONTROL, 0), Key(VK_V, 0), Key(VK_V, KEYUP), Key(VK_CONTROL, KEYUP));
      } else {
        foreach (char ch in text) {
          if (GetForegroundWindow() != hwnd) return InjectResult.Fail("focus_changed", app);
          if (ch != '\n' || cfg.Newline == "space") Send(Char(ch, 0), Char(ch, KEYUP));
          else if (cfg.Newline == "enter") Send(Key(VK_RETURN, 0), Key(VK_RETURN, KEYUP));
          else Send(Key(VK_SHIFT, 0), Key(VK_RETURN, 0), Key(VK_RETURN, KEYUP), Key(VK_SHIFT, KEYUP));
        }
      }
      if (GetForegroundWindow() != hwnd) return InjectResult.Fail("focus_changed", app);
      return new InjectResult { Ok = true, App = app, Milliseconds = sw.ElapsedMilliseconds };
    }

    static INPUT Key(ushort vk, uint flags) { return new INPUT { Type = 1, Ki = new KEYBDINPUT { Vk = vk, Flags = flags } }; }
    static INPUT Char(char c, uint flags) { return new INPUT { Type = 1, Ki = new KEYBDINPUT { Scan = c == '\n' ? ' ' : c, Flags = 4 /* UNICODE */ | flags } }; }
    static void Send(params INPUT[] inputs) { SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT))); }
  }
}
