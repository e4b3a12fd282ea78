/*
 * Runs the agent's tray UI. Texts that the relay link delivers go into a queue, and one dedicated
 * thread drains it, injects each text and acknowledges it back over the link. Link events, the
 * quit event and update results all arrive on other threads, so they reach the UI thread only
 * through Ui. Menu actions change cfg, save it and call Refresh, which redraws the icon, tooltip
 * and check marks from cfg and the link's state. Quit is the single shutdown path, and it disposes
 * resources in a fixed order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Ralrero {

  // The agent's own UI thread: owns the tray icon, the menu, the hotkey and the link. A dedicated
  // STA thread consumes texts and injects them; injection never runs on a network thread.
  internal class TrayApp : ApplicationContext {
    readonly Config cfg;
    readonly Link link;
    readonly Injector injector;
    readonly HotkeyWindow hotkey;
    readonly NotifyIcon tray;
    readonly Control ui;
    readonly EventWaitHandle quitEvent;
    /// <summary>
    /// Pairs of (message id, text). The link's TextReceived handler adds to it from its own thread,
    /// and only InjectLoop takes from it. CompleteAdding in Quit lets that loop finish.
    /// </summary>
    readonly BlockingCollection<KeyValuePair<string, string>> jobs = new BlockingCollection<KeyValuePair<string, string>>();
    readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>();
    System.Threading.Timer updateTimer;
    ToolStripMenuItem statusItem, pauseItem, typeItem, pasteItem, nlShift, nlEnter, nlSpace, autostartItem;
    string hotkeyText;
    bool quitting;

    public TrayApp(Config c) {
      cfg = c;
      // Reading Handle forces the window handle into existence on the constructing thread. Without
      // a handle, BeginInvoke in Ui would fail, and marshalled calls would have no thread to run
      // on.
      ui = new Control(); ui.CreateControl(); var h = ui.Handle;
      injector = new Injector(cfg);
      // Records lock and unlock in injector.SessionLocked. Other session-switch reasons leave the
      // flag as it is.
      Microsoft.Win32.SystemEvents.SessionSwitch += delegate(object s, Microsoft.Win32.SessionSwitchEventArgs e) {
        if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock) injector.SessionLocked = true;
        else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) injector.SessionLocked = false;
      };

      tray = new NotifyIcon { Visible = true, ContextMenuStrip = BuildMenu() };
      tray.DoubleClick += delegate { TogglePause(); };

      hotkey = new HotkeyWindow();
      string err;
      // If registration fails, the status line shows the translated "hotkey_none" instead of a key
      // name, and a warning balloon reports the error.
      if (hotkey.Register(cfg.Hotkey, out err)) hotkeyText = cfg.Hotkey;
      else {
        hotkeyText = Localizer.Translate("hotkey_none");
        Log.Write("hotkey " + cfg.Hotkey + " failed: " + err);
        Balloon(Localizer.Format("hotkey_failed", cfg.Hotkey, err), ToolTipIcon.Warning);
      }
      hotkey.Pressed += OnHotkey;

      link = new Link(cfg);
      link.StateChanged += delegate { Ui(Refresh); };
      // Only enqueues, so injection never runs on the link's thread.
      link.TextReceived += delegate(string id, string text) { jobs.Add(new KeyValuePair<string, string>(id, text)); };
      link.Rejected += delegate(string why) {
        Ui(delegate { Balloon(Localizer.Translate("e_" + why), ToolTipIcon.Warning); });
      };
      link.UpgradeRequired += delegate {
        Ui(delegate { Balloon(Localizer.Translate("upgrade_needed"), ToolTipIcon.Info); });
        // Shows the balloon on the UI thread, then starts an unattended check, which quits only if
        // the updater answers "restart".
        CheckUpdates(false);
      };

      var inject = new Thread(InjectLoop) { IsBackground = true, Name = "inject" };
      // Apartment state must be set before Start, because it cannot change once the thread runs.
      // IsBackground keeps this thread from holding the process open.
      inject.SetApartmentState(ApartmentState.STA);
      inject.Start();

      // A named auto-reset event in the session-local namespace, which another process in the same
      // session can signal. The watcher waits once, then runs Quit on the UI thread.
      quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\RalreroAgentQuit");
      Thread quitWatcher = new Thread(delegate() { quitEvent.WaitOne(); Ui(Quit); });
      quitWatcher.IsBackground = true; quitWatcher.Name = "quit"; quitWatcher.Start();

      // Gives the tray its first icon and tooltip; until now it was visible with neither.
      Refresh();
      link.Start();

      if (cfg.Update != "off")
        updateTimer = new System.Threading.Timer(delegate(object _) { CheckUpdates(false); }, null, 90 * 1000, 12 * 3600 * 1000);

      Log.Write("agent " + App.Version + " started, relay " + cfg.Relay + ", hotkey " + hotkeyText);
    }

    /// <summary>
    /// Queues an action to the UI thread without waiting. It does nothing once the control is
    /// disposed, and any exception from BeginInvoke is swallowed.
    /// </summary>
    void Ui(Action a) { try { if (!ui.IsDisposed) ui.BeginInvoke(a); } catch { } }

    // ---- menu ------------------------------------------------------------------------------

    ContextMenuStrip BuildMenu() {
      // Items whose check state changes are kept in fields so that Refresh can update them.
      // Opening calls Refresh, so the checks are current each time the menu appears.
      var m = new ContextMenuStrip();
      statusItem = new ToolStripMenuItem("…") { Enabled = false };
      m.Items.Add(statusItem);
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add(Localizer.Translate("connect_phone"), null, delegate { OpenPair(); });
      pauseItem = new ToolStripMenuItem(Localizer.Translate("pause"), null, delegate { TogglePause(); });
      m.Items.Add(pauseItem);

      var input = new ToolStripMenuItem(Localizer.Translate("input"));
      typeItem = new ToolStripMenuItem(Localizer.Translate("input_type"), null, delegate { SetInput("type"); });
      pasteItem = new ToolStripMenuItem(Localizer.Translate("input_paste"), null, delegate { SetInput("paste"); });
      input.DropDownItems.Add(typeItem); input.DropDownItems.Add(pasteItem);
      m.Items.Add(input);

      var nl = new ToolStripMenuItem(Localizer.Translate("newline"));
      nlShift = new ToolStripMenuItem(Localizer.Translate("nl_shift"), null, delegate { SetNewline("shift-enter"); });
      nlEnter = new ToolStripMenuItem(Localizer.Translate("nl_enter"), null, delegate { SetNewline("enter"); });
      nlSpace = new ToolStripMenuItem(Localizer.Translate("nl_space"), null, delegate { SetNewline("space"); });
      nl.DropDownItems.Add(nlShift); nl.DropDownItems.Add(nlEnter); nl.DropDownItems.Add(nlSpace);
      m.Items.Add(nl);

      autostartItem = new ToolStripMenuItem(Localizer.Translate("autostart"), null, delegate { ToggleAutostart(); });
      m.Items.Add(autostartItem);
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add(Localizer.Translate("new_key"), null, delegate { NewKey(); });
      m.Items.Add(Localizer.Translate("updates"), null, delegate { CheckUpdates(true); });
      m.Items.Add(Localizer.Translate("folder"), null, delegate { System.Diagnostics.Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(cfg.FilePath) + "\""); });
      m.Items.Add(Localizer.Translate("site"), null, delegate { Open(cfg.Site() + "/" + Localizer.Code + "/"); });
      // The uninstall entry exists only in the installed copy.
      if (Installer.IsInstalledCopy()) m.Items.Add(Localizer.Translate("uninstall"), null, delegate { Uninstall(); });
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add(new ToolStripMenuItem(App.Name + " " + App.Version) { Enabled = false });
      m.Items.Add(Localizer.Translate("exit"), null, delegate { Quit(); });
      m.Opening += delegate { Refresh(); };
      return m;
    }

    /// <summary>
    /// Failure to start a browser is reported in an error balloon rather than thrown.
    /// </summary>
    void Open(string url) { try { System.Diagnostics.Process.Start(url); } catch (Exception ex) { Balloon(Localizer.Format("no_browser", ex.Message), ToolTipIcon.Error); } }
    public void OpenPair() { Open(cfg.PairUrl()); }

    void TogglePause() {
      // The new state is saved before SendState tells the relay, so both agree even if the agent
      // restarts.
      cfg.Paused = !cfg.Paused; cfg.Save();
      link.SendState(); Refresh();
      Balloon(cfg.Paused ? Localizer.Translate("paused_on") : Localizer.Translate("paused_off"), ToolTipIcon.Info);
    }
    void SetInput(string v) { cfg.Input = v; cfg.Save(); Refresh(); }
    void SetNewline(string v) { cfg.Newline = v; cfg.Save(); Refresh(); }

    void ToggleAutostart() {
      try { Installer.SetAutostart(!Installer.AutostartOn()); }
      catch (Exception e) { Balloon(Localizer.Format("autostart_fail", e.Message), ToolTipIcon.Error); }
      Refresh();
    }

    void NewKey() {
      var r = MessageBox.Show(Localizer.Translate("new_key_q"), App.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
      if (r != DialogResult.OK) return;
      // The new secret is saved before the link rekeys. The pairing page then opens so that the
      // phone can pair with the new key.
      cfg.Key = Crypto.NewSecret(); cfg.Save();
      link.Rekey();
      Log.Write("new pairing key");
      OpenPair();
    }

    void CheckUpdates(bool manual) {
      // Runs on the thread pool so the UI stays responsive. A "restart" result quits from any
      // check, but the other outcomes are shown only for manual checks: null means up to date, and
      // any other string is the failure text.
      ThreadPool.QueueUserWorkItem(delegate {
        string err;
        string r = Updater.CheckAndInstall(cfg, manual, out err);
        if (r == "restart") { Ui(Quit); return; }
        if (!manual) return;
        if (r == null) Ui(delegate { Balloon(Localizer.Format("up_to_date", App.Version), ToolTipIcon.Info); });
        else Ui(delegate { Balloon(Localizer.Format("update_fail", r), ToolTipIcon.Warning); });
      });
    }

    void Uninstall() {
      // Quits only when the uninstaller reports success.
      if (Installer.Uninstall(true, cfg.Site())) Quit();
    }

    // ---- hotkey & inject loop ----------------------------------------------------------------

    void OnHotkey() {
      // The phone is asked to flush only when the relay is connected and the phone is online;
      // otherwise a warning says which of the two is missing.
      if (!link.Connected) { Balloon(Localizer.Translate("no_relay"), ToolTipIcon.Warning); return; }
      if (!link.PeerOnline) { Balloon(Localizer.Translate("no_phone"), ToolTipIcon.Warning); return; }
      link.Send(new Dictionary<string, object> { { "type", "flush" } });
    }

    void InjectLoop() {
      // Blocks while the queue is empty, and ends once CompleteAdding has been called and the
      // remaining jobs are drained.
      foreach (var job in jobs.GetConsumingEnumerable()) {
        InjectResult r;
        try { r = injector.Inject(job.Value); }
        catch (Exception e) { Log.Write("inject crash: " + e); r = InjectResult.Fail("inject_failed", null); }
        Log.Write("text len=" + job.Value.Length + " " + (r.Ok ? "ok" : "FAIL " + r.Error) + " app=" + (r.App ?? "-") + " " + r.Milliseconds + "ms");
        link.SendAck(job.Key, r.Ok, r.Error, r.App, r.Milliseconds);
        // Every job is acked with its id. A failure also shows a balloon, except "paused", which
        // is expected while paused.
        if (!r.Ok && r.Error != "paused") { var msg = ErrorText(r.Error); Ui(delegate { Balloon(msg, ToolTipIcon.Warning); }); }
      }
    }

    static string ErrorText(string e) {
      // Listed codes have their own "e_<code>" text; any other code is inserted into the generic
      // "e_other" text.
      switch (e) {
        case "modifiers": case "locked": case "no_window": case "elevated": case "focus_changed":
          return Localizer.Translate("e_" + e);
        default:
          return Localizer.Format("e_other", e);
      }
    }

    // ---- UI ----------------------------------------------------------------------------------

    void Refresh() {
      // After Quit the tray is disposed, so redrawing must stop.
      if (quitting) return;
      string state; string text;
      // Priority is paused, then disconnected, then phone offline, then ok. For example, a
      // connected link with the phone online and Rtt 42 gives "st_ok · 42 ms", while a negative
      // Rtt leaves the time out.
      if (cfg.Paused) { state = "paused"; text = Localizer.Translate("st_paused"); }
      else if (!link.Connected) { state = "off"; text = Localizer.Translate("st_off") + (link.LastError.Length > 0 ? " (" + link.LastError + ")" : ""); }
      else if (!link.PeerOnline) { state = "wait"; text = Localizer.Translate("st_wait"); }
      else { state = "ok"; text = Localizer.Translate("st_ok") + (link.Rtt >= 0 ? " · " + link.Rtt + " ms" : ""); }

      tray.Icon = IconFor(state);
      var tip = App.Name + ": " + text;
      // NotifyIcon.Text on .NET Framework accepts at most 63 characters and throws when given
      // more, so longer text is cut.
      tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
      statusItem.Text = Localizer.Format("status", text, hotkeyText);
      pauseItem.Checked = cfg.Paused;
      // Any Input other than "paste" shows as type. A Newline value outside the three known ones
      // leaves all three unchecked.
      typeItem.Checked = cfg.Input != "paste"; pasteItem.Checked = cfg.Input == "paste";
      nlShift.Checked = cfg.Newline == "shift-enter"; nlEnter.Checked = cfg.Newline == "enter"; nlSpace.Checked = cfg.Newline == "space";
      autostartItem.Checked = Installer.AutostartOn();
    }

    Icon IconFor(string state) {
      Icon cached;
      // Each state is drawn once and cached. An unknown state falls to the default color, the same
      // one "off" uses.
      if (icons.TryGetValue(state, out cached)) return cached;
      Color c;
      switch (state) {
        case "ok": c = Color.FromArgb(0x16, 0xA3, 0x4A); break;
        case "wait": c = Color.FromArgb(0xD9, 0x77, 0x06); break;
        case "paused": c = Color.FromArgb(0x64, 0x74, 0x8B); break;
        default: c = Color.FromArgb(0xDC, 0x26, 0x26); break;
      }
      int size = SystemInformation.SmallIconSize.Width;
      using (var bmp = new Bitmap(size, size))
      using (var g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using (Brush b = new SolidBrush(c)) g.FillEllipse(b, 0, 0, size - 1, size - 1);
        // white microphone glyph
        float u = size / 16f;
        using (Brush white = new SolidBrush(Color.White))
        using (Pen pen = new Pen(Color.White, 1.4f * u)) {
          if (state == "paused") { // two bars
            g.FillRectangle(white, 5 * u, 4 * u, 2 * u, 8 * u);
            g.FillRectangle(white, 9 * u, 4 * u, 2 * u, 8 * u);
          } else {
            using (var body = new System.Drawing.Drawing2D.GraphicsPath()) {
              // The capsule-shaped body is a top half-circle arc from 180° through 360° and a
              // bottom arc from 0° through 180°. CloseFigure joins them into a rounded bar 4u wide
              // and 6.5u tall.
              float bx = 6 * u, by = 3 * u, bw = 4 * u, bh = 6.5f * u, r = 2 * u;
              body.AddArc(bx, by, 2 * r, 2 * r, 180, 180);
              body.AddArc(bx, by + bh - 2 * r, 2 * r, 2 * r, 0, 180);
              body.CloseFigure();
              g.FillPath(white, body);
            }
            // The stand is a lower half-arc under the body, plus a stem line from 11u down to 13u.
            g.DrawArc(pen, 4.5f * u, 5f * u, 7f * u, 6f * u, 0, 180);
            g.DrawLine(pen, 8 * u, 11 * u, 8 * u, 13 * u);
          }
        }
        // The bitmap is disposed at the end of the using block, but the icon made from its HICON
        // stays alive in the cache.
        cached = Icon.FromHandle(bmp.GetHicon());
      }
      icons[state] = cached;
      return cached;
    }

    public void Balloon(string text, ToolTipIcon kind) {
      // Suppressed once quitting, since the tray is disposed then. The balloon timeout is 4000 ms.
      if (!quitting) tray.ShowBalloonTip(4000, App.Name, text, kind);
    }

    void Quit() {
      // Menu, quit event, update and uninstall can all lead here, so the flag makes repeat calls
      // do nothing.
      if (quitting) return;
      quitting = true;
      Log.Write("agent exit");
      if (updateTimer != null) updateTimer.Dispose();
      // The link stops before the queue closes, because adding to a completed BlockingCollection
      // throws.
      link.Stop();
      jobs.CompleteAdding();
      hotkey.Dispose();
      // Hiding the icon before Dispose removes it from the notification area. ExitThread then ends
      // Application.Run in Main.
      tray.Visible = false;
      tray.Dispose();
      ExitThread();
    }
  }
}
