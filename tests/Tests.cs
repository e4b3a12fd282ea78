// The jobs' checks through the agent as Program joins it, with tests/run's stand-ins. Under Mono a
// balloon's window is named by its text; it is polled often, as one may close soon after it opens.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ralrero;

static class Tests {
  static int passed, failed, code;
  static string T = Path.GetTempPath() + "rt" + Environment.TickCount, Desk = Environment.GetEnvironmentVariable("RALRERO_DESK") + "/", Relay = " ws://127.0.0.1:8771/";
  static string Dismiss = "(timeout 20 xdotool search --sync --name ^Ralrero$ windowfocus key Return >&- &); timeout 30 mono ";
  static string relay = "node stubs/relay.js 8771 --site " + T + " &>/dev/null & sleep 1", ini = T + "/config.ini";
  static TrayApp a;
  static Config c;
  static bool quit;

  static void Is(bool c, string job) { Console.WriteLine((c ? "ok   " : "FAIL ") + job); if (c) passed++; else failed++; }
  static bool Wait(Func<bool> f) { for (int i = 0; i < 200 && !f(); i++) Thread.Sleep(100); return f(); }
  static string Sh(string cmd) {
    var p = Process.Start(new ProcessStartInfo("bash", "-c '" + cmd.Replace("'", "'\\''") + "'") { UseShellExecute = false, RedirectStandardOutput = true });
    var o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); code = p.ExitCode; return o;
  }
  static string Phone(string key, string input) { return Sh("(" + input + ") | timeout 20 node stubs/phone.js " + key + Relay); }
  static bool Balloon(string key) { return Sh("until xdotool search --name '" + Localizer.Translate(key).Split('{')[0] + "' 2>/dev/null || ((SECONDS>20)); do sleep .02; done") != ""; }
  static string Read(string f) { var s = File.Exists(f) ? File.ReadAllText(f) : ""; if (f.EndsWith("typed")) File.Delete(f); return s; }
  static void W(string f, string s) { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, s); }
  static object F(string field) { return typeof(TrayApp).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(a); }
  static bool Checked(string item) { return ((ToolStripMenuItem)F(item)).Checked; }
  static ToolStripItem Find(ToolStripItemCollection items, string text) {
    ToolStripItem r = null;
    foreach (ToolStripItem i in items) r = r ?? (i.Text == text ? i : i is ToolStripMenuItem ? Find(((ToolStripMenuItem)i).DropDownItems, text) : null);
    return r;
  }
  static void Click(string key) {
    ((Control)F("ui")).BeginInvoke((Action)(() => Find(((NotifyIcon)F("tray")).ContextMenuStrip.Items, Localizer.Translate(key)).PerformClick()));
    Thread.Sleep(500);
  }

  [STAThread]
  static int Main() {
    W(ini, "relay=" + Relay);
    Sh(relay);
    a = new TrayApp(c = Config.Load(ini));
    var t = new Thread(Checks);
    t.Start();
    Application.Run(a);
    quit = true;
    t.Join();
    Console.WriteLine(passed + " passed, " + failed + " failed");
    return failed;
  }

  static void Checks() {
    string typed = Desk + "typed", d = T + "/u/", o;
    Wait(() => ((Link)F("link")).Connected);
    Func<string> tip = () => ((NotifyIcon)F("tray")).Text;
    W(Desk + "window", "7 42 notepad.exe 0");

    Sh("mono bin/Ralrero.exe --selftest tests/data");
    Is(code == 0 && Read("tests/data/selftest.txt").EndsWith("ALL OK\n"), "selftest");
    Sh("mkdir " + T + "/v; cp tests/data/update* " + T + "/v; sed s/A/B/ tests/data/crypto_vectors.json >" + T + "/v/crypto_vectors.json; mono bin/Ralrero.exe --selftest " + T + "/v");
    Is(code == 1, "bad vector");

    o = Phone(c.Key, "printf 'one\\\\ntwo\\nthree 😀\\n/again\\n'");
    Is(o.Contains("\"ok\":true,\"error\":null,\"app\":\"notepad\"") && Read(typed) == "one[Shift+Enter]twothree 😀" && Balloon("e_replay"), "typed, acked; replay refused");
    Sh("echo x | timeout 9 node stubs/phone.js " + c.Key + Relay + " --seal-key " + Crypto.NewSecret());
    Is(Balloon("e_sealed"), "other key refused");

    Click("input_paste"); Click("nl_enter");
    Phone(c.Key, "echo 'a\\nb'");
    Is(Read(ini).Contains("input=paste\r\nnewline=enter") && Checked("pasteItem") && Checked("nlEnter") && Read(typed) == "a\r\nb", "paste");
    Click("input_type");
    Phone(c.Key, "echo 'a\\nb'");
    Is(Read(typed) == "a[Enter]b", "enter");

    foreach (var why in new[] { "no_window", "modifiers", "elevated", "focus_changed", "locked" }) {
      W(Desk + "window", why == "no_window" ? "" : "7 42 notepad.exe " + (why == "elevated" ? 1 : 0));
      W(Desk + "keys", why == "modifiers" ? "17" : "");
      if (why == "focus_changed") W(Desk + "next", "8 43 other.exe 0");
      ((Injector)F("injector")).SessionLocked = why == "locked";
      Is(Phone(c.Key, "echo hi").Contains("\"ok\":false,\"error\":\"" + why) && Balloon("e_" + why), why);
    }
    ((Injector)F("injector")).SessionLocked = false;

    Click("pause");
    o = Phone(c.Key, "echo hi");
    Is(Read(ini).Contains("paused=1") && ((NotifyIcon)F("tray")).Icon == ((System.Collections.IDictionary)F("icons"))["paused"] && o.Contains("\"paused\":true") && o.Contains("\"error\":\"paused\""), "pause");
    Click("pause");

    Is(Phone(c.Key, "sleep 2; xdotool key ctrl+alt+d; sleep 1; echo hi").Contains("flush"), "hotkey flush");
    Sh("(sleep 4; echo hi) | node stubs/phone.js " + c.Key + Relay + " >&- &");
    Is(Wait(() => tip().Contains("phone connected · ")) && tip().EndsWith(" ms") && Wait(() => tip() == "Ralrero: waiting for the phone"), "status");
    Sh("xdotool key ctrl+alt+d");
    Is(Balloon("no_phone"), "no phone");
    Sh("pkill -f stubs/relay.js");
    Is(Wait(() => tip().StartsWith("Ralrero: offline (")) && Sh("xdotool key ctrl+alt+d") == "" && Balloon("no_relay"), "relay lost");
    Sh(relay);
    Is(Wait(() => tip() == "Ralrero: waiting for the phone"), "relay back");

    W(T + "/b/config.ini", "relay=" + Relay + "\nkey=" + c.Key);
    Sh("mono bin/Ralrero.exe --config " + T + "/b/config.ini &>/dev/null &");
    Is(Balloon("e_room_full"), "room_full");
    Is(Wait(() => Read(T + "/b/agent.log").Contains("Hotkey already registered")), "hotkey taken");

    bool on = Installer.AutostartOn();
    Click("autostart");
    Is(Installer.AutostartOn() != on && Checked("autostartItem") != on, "autostart");

    string old = c.Key;
    Click("new_key"); Sh(Dismiss.Split(';')[0]);
    Is(Wait(() => c.Key != old) && Read(ini).Contains(c.Key) && Sh("echo hi | timeout 3 node stubs/phone.js " + old + Relay) == "agent offline\n" && Phone(c.Key, "echo hi").Contains("\"ok\":true"), "new key");

    Sh("node stubs/publish.js bin/Ralrero.exe 1.0.0 " + T);
    Click("updates");
    Is(Balloon("up_to_date"), "up to date");
    Sh("node stubs/publish.js bin/Ralrero.exe 1.0.1 " + T + "; echo AAAA >" + T + "/update.sig");
    Click("updates");
    Is(Balloon("update_fail"), "bad signature");

    Click("connect_phone");
    Is(Balloon("no_browser"), "pair");
    Click("folder");
    Is(Wait(() => Read(Desk + "opened").Contains("explorer " + T)), "folder");

    EventWaitHandle.OpenExisting("Local\\RalreroAgentQuit").Set();
    Is(Wait(() => quit), "quit");

    Sh("mono bin/Ralrero.exe --config " + T + "/s/config.ini --welcome &>/dev/null &");
    Is(Balloon("no_browser") && Config.Load(T + "/s/config.ini").Key != null && Read(T + "/s/agent.log").Contains("started"), "start");
    Sh("echo x >" + T + "/s/config.ini; " + Dismiss + "bin/Ralrero.exe --config " + T + "/s/config.ini");
    Is(code == 2, "bad config");

    W(d + "config.ini", "relay=ws://127.0.0.1:8772/");
    File.Copy("bin/Ralrero.exe", d + "Ralrero.exe");
    Sh("node stubs/publish.js tests/bin/Ralrero.exe 1.0.1 " + d + "site; node stubs/relay.js 8772 --min-version 1.0.1 --site " + d + "site &>/dev/null & sleep 1; mono " + d + "Ralrero.exe --config " + d + "config.ini &>/dev/null &");
    Is(Balloon("upgrade_needed") && Balloon("updated") && Sh("cmp " + d + "Ralrero.exe tests/bin/Ralrero.exe && ls " + d) == "Ralrero.exe\nagent.log\nconfig.ini\nsite\n", "upgrade");

    string h = "export HOME=" + T + "/h; ", exe = T + "/h/.local/share/Programs/Ralrero/Ralrero.exe", reg = "grep -rl Programs/Ralrero " + T + "/h/.mono";
    W(T + "/h/.config/Ralrero/config.ini", "relay=" + Relay);
    Sh(h + "mono bin/Ralrero.exe &>/dev/null");
    Is(code == 0 && File.Exists(exe) && Sh(reg).Split('\n').Length == 3 && Balloon("running"), "install");
    Sh(h + Dismiss + exe + " --uninstall");
    Is(code == 0 && !File.Exists(exe) && Sh(reg) == "", "uninstall");
    Sh("touch " + T + "/h/.local/share/Programs/Ralrero; " + h + Dismiss + "bin/Ralrero.exe");
    Is(code == 3, "install fails");
    Sh("pkill -f stubs/relay.js; pkill -f '[R]alrero.exe.*" + T + "'");
  }
}
