/*
 * Per-user install to %LOCALAPPDATA%\Programs\Ralrero, autostart and uninstall entries in HKCU. A
 * running agent is told to quit by its named event before its files are replaced or removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Ralrero {

  internal static class Installer {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + App.Name;
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", App.Name);
    static readonly string Exe = Path.Combine(Dir, App.Name + ".exe");

    public static bool IsInstalledCopy() { return string.Equals(Path.GetFullPath(Application.ExecutablePath), Exe, StringComparison.OrdinalIgnoreCase); }

    static void StopRunning() {
      EventWaitHandle quit;
      if (EventWaitHandle.TryOpenExisting("Local\\RalreroAgentQuit", out quit)) using (quit) quit.Set();
    }

    public static void Install(bool firstRun) {
      StopRunning();
      Directory.CreateDirectory(Dir);
      // The quitting agent may hold its file for a moment.
      for (int i = 0; ; i++) {
        try { File.Copy(Application.ExecutablePath, Exe, true); break; } catch (IOException) { if (i == 20) throw; Thread.Sleep(250); }
      }
      SetAutostart(true);
      using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
        k.SetValue("DisplayName", App.Name);
        k.SetValue("DisplayVersion", App.Version);
        k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
      }
      Process.Start(Exe, firstRun ? "--welcome" : "--started");
    }

    // fromTray: the agent quits itself after; else the running agent is stopped first. False when
    // something could not be removed.
    public static bool Uninstall(bool fromTray, string site) {
      try {
        if (!fromTray) StopRunning();
        SetAutostart(false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        // Windows keeps a running copy's file: a hidden shell removes the folder once it has quit.
        try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
        catch (Exception) { Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak & rd /s /q \"" + Dir + "\"") { CreateNoWindow = true, UseShellExecute = false }); }
      } catch (Exception e) { Log.Write("uninstall failed: " + e.Message); return false; }
      try { Process.Start(site + "/" + Localizer.Code + "/"); } catch (Exception) { }
      return true;
    }

    public static bool AutostartOn() { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(App.Name) != null; }

    public static void SetAutostart(bool on) {
      using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) if (on) k.SetValue(App.Name, "\"" + Exe + "\""); else k.DeleteValue(App.Name, false);
    }
  }
}
