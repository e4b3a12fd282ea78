/*
 * Handles the startup flags in a fixed order. --selftest runs the tests and exits. Otherwise the
 * config is loaded and the language picked, --uninstall is handled, and a non-installed copy
 * installs itself unless --portable or --config is given. Only then does the agent claim a
 * single-instance mutex and run the tray until Quit.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Ralrero {

  // Per-user tray agent: receives dictation from the paired phone through the relay and types
  // it into the window that is focused on the desktop.
  internal static class Program {
    /// <summary>
    /// Needs an exact, case-sensitive match of a whole argument.
    /// </summary>
    static bool Has(string[] args, string flag) { return Array.IndexOf(args, flag) >= 0; }

    [STAThread]
    static int Main(string[] args) {
      int st = Array.IndexOf(args, "--selftest");
      // Without a following argument, --selftest is ignored.
      if (st >= 0 && st + 1 < args.Length) return SelfTest.Run(Path.GetFullPath(args[st + 1]));

      string configPath = Path.Combine(App.DataDir, "config.ini");
      // The last --config wins. A trailing --config with no path is ignored, because the loop
      // stops before the final argument.
      for (int i = 0; i < args.Length - 1; i++) if (args[i] == "--config") configPath = Path.GetFullPath(args[i + 1]);
      Directory.CreateDirectory(Path.GetDirectoryName(configPath));
      // The log lives next to whichever config is in use.
      Log.FilePath = Path.Combine(Path.GetDirectoryName(configPath), "agent.log");

      // Decides later whether to show the welcome balloon and open the pairing page.
      bool firstRun = !File.Exists(configPath);
      Config cfg;
      try { cfg = Config.Load(configPath); }
      catch (Exception e) { MessageBox.Show(Localizer.Format("config_fail", configPath, e.Message), App.Name); return 2; }
      Localizer.Pick(cfg.Lang);

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      if (Has(args, "--uninstall")) {
        if (Installer.Uninstall(false, cfg.Site())) MessageBox.Show(Localizer.Translate("removed"), App.Name);
        return 0;
      }

      // not the installed copy → install it and exit
      if (!Installer.IsInstalledCopy() && !Has(args, "--portable") && !Has(args, "--config")) {
        try { Installer.Install(firstRun); return 0; }
        catch (Exception e) { MessageBox.Show(Localizer.Format("install_fail", e.Message), App.Name); return 3; }
      }

      Updater.CleanupOld();

      // Instances started with --config get a mutex name derived from their lowercased path, so
      // separate configs can run side by side while default instances exclude each other.
      string mutexName = "Local\\RalreroAgent" + (Has(args, "--config") ? "-" + configPath.ToLowerInvariant().GetHashCode().ToString("x") : "");
      using (var mutex = new Mutex(false, mutexName)) {
        // After an update, welcome or restart the old copy may still be closing: wait for it to quit.
        int wait = Has(args, "--updated") || Has(args, "--welcome") || Has(args, "--started") ? 10000 : 0;
        bool got;
        // A mutex abandoned by a process that exited without releasing it still counts as
        // acquired.
        try { got = mutex.WaitOne(wait); } catch (AbandonedMutexException) { got = true; }
        // With a wait of 0, a running instance is detected at once and this process exits with
        // code 1.
        if (!got) { MessageBox.Show(Localizer.Translate("running"), App.Name); return 1; }
        try {
          var tray = new TrayApp(cfg);
          // && binds tighter than ||, so the welcome shows for --welcome, or on a first run
          // without --config.
          if (Has(args, "--welcome") || firstRun && !Has(args, "--config")) { tray.Balloon(Localizer.Translate("first_run"), ToolTipIcon.Info); tray.OpenPair(); }
          else if (Has(args, "--updated")) tray.Balloon(Localizer.Format("updated", App.Version), ToolTipIcon.Info);
          else if (Has(args, "--started")) tray.Balloon(Localizer.Translate("running"), ToolTipIcon.Info);
          // Returns after Quit calls ExitThread, and the finally block then releases the mutex.
          Application.Run(tray);
        } finally { mutex.ReleaseMutex(); }
      }
      return 0;
    }
  }
}
