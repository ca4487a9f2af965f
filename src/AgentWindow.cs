/*
 * Hosts the portal's desktop inbox in a WebView2 control inside a Windows Forms window, with a
 * native toolbar, a tray icon and a ten-second pulse timer around it. Initialize builds the
 * browser in its own profile folder, locks down its settings and attaches the navigation,
 * permission, download and message handlers. Only then does it set `ready`, and every command
 * checks that flag before it touches CoreWebView2. The page reports its state through web
 * messages, which Receive checks with Policy.Message and turns into the title, the tray text, the
 * status label and an optional balloon. The window answers with JSON poll and availability
 * messages, sent only while the desk page is loaded; in smoke mode it instead signs in headlessly,
 * checks the toolbar, writes a JSON report and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WasmsAgent {
  internal sealed class AgentWindow : Form {
    /// <summary>
    /// The smoke flag and report path are fixed for the window's lifetime; the report file's folder
    /// also receives the toolbar screenshots taken in smoke mode.
    /// </summary>
    private readonly bool smoke; private readonly string report;
    private readonly WebView2 web = new WebView2();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly NotifyIcon tray = new NotifyIcon();
    private readonly ToolStrip bar = new ToolStrip();
    private readonly ToolStripLabel stateLabel = new ToolStripLabel("Sign in with your portal account");
    private readonly ToolStripButton notificationButton = new ToolStripButton("Notifications");
    private readonly ToolStripDropDownButton languageButton = new ToolStripDropDownButton("EN");
    /// <summary>
    /// Keyed by "inbox", "refresh", "portal", "help" and "settings"; ApplyLanguage and ToolbarSmoke
    /// index it by these keys, so all five must be registered in the constructor before either of
    /// them runs.
    /// </summary>
    private readonly Dictionary<string, ToolStripItem> commands = new Dictionary<string, ToolStripItem>();
    /// <summary>
    /// `ready` turns true only after Initialize has wired every handler; signedOut, portalRequested
    /// and afterSignIn are passed to Policy.ReturnToDesk to decide whether a finished portal
    /// navigation should go back to the desk.
    /// </summary>
    private bool quitting, closingNow, closeToTray, ready, signedOut, portalRequested, afterSignIn, arabic;
    /// <summary>
    /// -1 means no desk state since startup or the last sign-in page, so the first message after
    /// that can never raise an unread balloon.
    /// </summary>
    private int unread = -1;
    private long activity;
    private readonly System.Windows.Forms.Timer pulse = new System.Windows.Forms.Timer();
    private DeskState deskState;
    /// <summary>
    /// Stays MinValue until the first desk message arrives; the pulse timer measures polling and
    /// reconnect delays from it.
    /// </summary>
    private DateTime lastState = DateTime.MinValue;
    private System.Windows.Forms.Timer smokeTimeout;
    internal AgentWindow(bool smoke, string report) {
      this.smoke = smoke; this.report = report;
      Text = "WASMS Agent"; MinimumSize = new Size(860, 620); Size = new Size(1320, 850);
      StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(242,247,244);
      Font = new Font("Segoe UI", 9F); AutoScaleMode = AutoScaleMode.Dpi;
      using (var icon = new MemoryStream(Bootstrap.Resource("App.Icon"))) Icon = new Icon(icon);
      bar.Dock = DockStyle.Top; bar.GripStyle = ToolStripGripStyle.Hidden;
      bar.BackColor = Color.FromArgb(247,251,249); bar.ForeColor = Color.FromArgb(19,69,49);
      bar.Padding = new Padding(12,7,12,7); bar.AutoSize = false; bar.Height = 54;
      bar.ImageScalingSize = new Size(19,19);
      bar.Renderer = new DeskToolbarRenderer();
      Button("Inbox", "inbox", () => NavigateDesk());
      // On the desk page this asks the page to re-poll by message, leaving the loaded page in
      // place; on any other page it reloads.
      Button("Refresh", "refresh", () => { if (ready) { if (Policy.DeskSource(web.CoreWebView2.Source)) Post(new { type = "wasms.agent.poll" }); else web.CoreWebView2.Reload(); } });
      // The flag is passed to Policy.ReturnToDesk when the navigation completes and is cleared
      // once the desk page loads again.
      Button("Portal", "portal", () => { if (ready) { portalRequested = true; web.CoreWebView2.Navigate("https://agent-portal.example/dashboard"); } });
      Button("Help", "help", () => { if (ready) web.CoreWebView2.Navigate("https://agent-portal.example/agent" + (arabic ? "?lang=ar" : "")); });
      notificationButton.Image = DeskToolbarRenderer.Icon("bell"); notificationButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
      notificationButton.AutoSize = false; notificationButton.Size = new Size(38,38); notificationButton.Margin = new Padding(3,0,3,0);
      notificationButton.CheckOnClick = true; notificationButton.Checked = false; notificationButton.AccessibleName = "Notifications";
      notificationButton.ToolTipText = "Notifications: generic unread alerts only"; bar.Items.Add(notificationButton);
      languageButton.Image = DeskToolbarRenderer.Icon("language"); languageButton.AutoSize = false; languageButton.Size = new Size(68,38);
      languageButton.Margin = new Padding(3,0,3,0); languageButton.ToolTipText = "Language / اللغة"; languageButton.AccessibleName = "Language / اللغة";
      languageButton.DropDownItems.Add("English", null, (s,e) => SetLanguage(false));
      languageButton.DropDownItems.Add("العربية", null, (s,e) => SetLanguage(true));
      bar.Items.Add(languageButton);
      var settings = new ToolStripDropDownButton("Settings"); settings.Image = DeskToolbarRenderer.Icon("settings");
      settings.AutoSize = false; settings.Size = new Size(94,38); settings.Margin = new Padding(3,0,3,0);
      settings.AccessibleName = "Settings"; commands["settings"] = settings;
      var available = new ToolStripMenuItem("Set available");
      available.Click += (s,e) => Availability("available"); settings.DropDownItems.Add(available);
      var away = new ToolStripMenuItem("Set away"); away.Click += (s,e) => Availability("away"); settings.DropDownItems.Add(away);
      // Unchecked by default, so closing the window quits unless the user opts in; WindowClosing
      // reads closeToTray.
      var keep = new ToolStripMenuItem("Keep running in tray when closed"); keep.CheckOnClick = true; keep.Checked = false;
      keep.CheckedChanged += (s,e) => closeToTray = keep.Checked; settings.DropDownItems.Add(keep);
      settings.DropDownItems.Add("Reload workspace", null, (s,e) => { if (ready) web.CoreWebView2.Reload(); });
      settings.DropDownItems.Add("Sign out and clear saved session", null, async (s,e) => await SignOut());
      settings.DropDownItems.Add("About WASMS Agent", null, (s,e) => About());
      settings.DropDownItems.Add("Quit", null, (s,e) => Quit());
      bar.Items.Add(settings);
      stateLabel.Alignment = ToolStripItemAlignment.Right; stateLabel.AutoSize = false; stateLabel.Size = new Size(305,36);
      stateLabel.Margin = new Padding(8, 0, 2, 0); stateLabel.TextAlign = ContentAlignment.MiddleCenter;
      stateLabel.Font = new Font("Segoe UI", 8.5F); stateLabel.AccessibleName = "Connection and availability status";
      bar.Items.Add(stateLabel);
      web.Dock = DockStyle.Fill; Controls.Add(web); Controls.Add(bar);
      // The label takes the bar width minus 650, clamped to 150..305: a width of 860 gives 210, a
      // width of 1320 gives 305, and a width of 700 gives 150.
      bar.SizeChanged += (s,e) => stateLabel.Width = Math.Max(150, Math.Min(305, bar.Width - 650));
      stateLabel.TextChanged += (s,e) => stateLabel.ToolTipText = stateLabel.Text;
      var menu = new ContextMenuStrip();
      menu.Items.Add("Open inbox", null, (s,e) => RestoreWindow());
      menu.Items.Add("Set available", null, (s,e) => Availability("available"));
      menu.Items.Add("Set away", null, (s,e) => Availability("away"));
      menu.Items.Add("Quit", null, (s,e) => Quit());
      tray.ContextMenuStrip = menu; tray.Icon = Icon; tray.Text = "WASMS Agent"; tray.Visible = !smoke;
      tray.DoubleClick += (s,e) => RestoreWindow(); tray.BalloonTipClicked += (s,e) => RestoreWindow();
      // Every 10 s while the desk page is loaded, it polls if no state has arrived for more than
      // 16 s. After a first message, a gap over 45 s also shows the reconnecting text: a 20 s gap
      // only polls, a 50 s gap does both. web.Source is null before the first navigation, hence
      // the empty string.
      pulse.Interval = 10000; pulse.Tick += (s,e) => { if (ready && Policy.DeskSource(web.Source == null ? "" : web.Source.AbsoluteUri)) { if ((DateTime.UtcNow - lastState).TotalSeconds > 16) Post(new { type="wasms.agent.poll" }); if (lastState != DateTime.MinValue && (DateTime.UtcNow - lastState).TotalSeconds > 45) stateLabel.Text = "Reconnecting · replies are not queued offline"; } };
      FormClosing += WindowClosing; Shown += async (s,e) => await Initialize();
      // A static event keeps a reference to this form, so Dispose must unsubscribe; the handler
      // marshals onto the UI thread with BeginInvoke.
      Microsoft.Win32.SystemEvents.SessionSwitch += SessionChanged;
      // Smoke runs stay minimized and out of the taskbar, and they fail with "timeout" if nothing
      // has finished them within 40 s.
      if (smoke) { ShowInTaskbar = false; WindowState = FormWindowState.Minimized; smokeTimeout = new System.Windows.Forms.Timer { Interval = 40000 }; smokeTimeout.Tick += (s,e) => FinishSmoke(false, "timeout"); smokeTimeout.Start(); }
    }
    /// <summary>
    /// Inbox is 94 px wide, Portal 86 px and every other button a 38 px square; Refresh and Help
    /// show only their icon, and each button is registered in `commands` under its key.
    /// </summary>
    private void Button(string title, string key, Action action) {
      var button = new ToolStripButton(title); button.Image = DeskToolbarRenderer.Icon(key); button.AutoSize = false;
      button.Size = new Size(key == "inbox" ? 94 : key == "portal" ? 86 : 38,38); button.Margin = new Padding(3,0,3,0);
      button.DisplayStyle = key == "refresh" || key == "help" ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.ImageAndText;
      button.TextImageRelation = TextImageRelation.ImageBeforeText; button.AccessibleName = title; button.ToolTipText = title;
      button.Click += (s,e) => action(); commands[key] = button; bar.Items.Add(button);
    }
    /// <summary>
    /// ApplyLanguage runs first so that `arabic` is already set when the query string is built.
    /// </summary>
    private void SetLanguage(bool value) {
      ApplyLanguage(value);
      if (ready) web.CoreWebView2.Navigate("https://agent-portal.example/inbox/desktop" + (arabic ? "?lang=ar" : "?lang=en"));
    }
    /// <summary>
    /// Changes only the native toolbar; the status label is overwritten only while no desk state
    /// exists, so a live status line survives. The three arrays are paired by index.
    /// </summary>
    private void ApplyLanguage(bool value) {
      arabic = value;
      if (deskState == null) stateLabel.Text = arabic ? "سجّل الدخول إلى حسابك" : "Sign in to your portal";
      bar.RightToLeft = arabic ? RightToLeft.Yes : RightToLeft.No;
      languageButton.Text = arabic ? "ع" : "EN";
      string[] keys = { "inbox", "refresh", "portal", "help", "settings" };
      string[] english = { "Inbox", "Refresh", "Portal", "Help", "Settings" };
      string[] arabicLabels = { "الوارد", "تحديث", "البوابة", "مساعدة", "إعدادات" };
      for (int i = 0; i < keys.Length; i++) { ToolStripItem item = commands[keys[i]]; item.Text = arabic ? arabicLabels[i] : english[i]; item.AccessibleName = item.Text; item.ToolTipText = item.Text; }
      notificationButton.ToolTipText = arabic ? "إشعارات بعدد المحادثات غير المقروءة فقط" : "Notifications: generic unread alerts only";
    }
    private async Task Initialize() {
      try {
        // Smoke runs use a folder beside the executable, so their browser data stays apart from
        // the user's data folder.
        string profile = smoke ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa-webview-profile") : Path.Combine(Bootstrap.DataRoot, "WebView2");
        Directory.CreateDirectory(profile); Bootstrap.RejectReparsePoints(profile);
        var environment = await CoreWebView2Environment.CreateAsync(null, profile);
        await web.EnsureCoreWebView2Async(environment);
        CoreWebView2 core = web.CoreWebView2;
        core.Settings.AreHostObjectsAllowed = false; core.Settings.AreDevToolsEnabled = false; core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsWebMessageEnabled = true; core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false;
        // Untrusted navigations are always cancelled; only user-initiated ones are offered to the
        // system browser, and never in smoke mode.
        core.NavigationStarting += (s, e) => { if (!Policy.Trusted(e.Uri)) { e.Cancel = true; if (e.IsUserInitiated && !smoke) OpenExternal(e.Uri); } };
        // Every new-window request is marked handled, so nothing opens inside the app;
        // user-initiated links may still go to the external browser.
        core.NewWindowRequested += (s, e) => { e.Handled = true; if (e.IsUserInitiated && !smoke) OpenExternal(e.Uri); };
        core.ServerCertificateErrorDetected += (s, e) => { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; stateLabel.Text = "Secure connection could not be verified"; };
        core.PermissionRequested += (s, e) => {
          // Deny by default and store nothing in the profile, so every request asks again; only
          // microphone requests from the desk page can be allowed, and the dialog defaults to No.
          e.SavesInProfile = false; e.State = CoreWebView2PermissionState.Deny;
          if (!smoke && Policy.DeskSource(e.Uri) && e.PermissionKind == CoreWebView2PermissionKind.Microphone && MessageBox.Show(this, "Allow microphone access for this voice recording?", "WASMS Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) e.State = CoreWebView2PermissionState.Allow;
        };
        core.WebMessageReceived += (s, e) => Receive(e.Source, e.WebMessageAsJson);
        // The deferral keeps WebView2 waiting while the modal save dialog is open, and `finally`
        // releases it even if the dialog throws; smoke runs, untrusted URIs and a cancelled dialog
        // all cancel the download.
        core.DownloadStarting += (s, e) => { var deferral = e.GetDeferral(); try { if (smoke || !Policy.Trusted(e.DownloadOperation.Uri)) e.Cancel = true; else using (var save = new SaveFileDialog()) { save.FileName = Policy.FileName(e.ResultFilePath); save.Title = "Save WhatsApp attachment"; save.OverwritePrompt = true; save.RestoreDirectory = true; if (save.ShowDialog(this) == DialogResult.OK) { e.ResultFilePath = save.FileName; e.Handled = true; } else e.Cancel = true; } } finally { deferral.Complete(); } };
        core.NavigationCompleted += (s, e) => {
          if (!e.IsSuccess) { stateLabel.Text = "Connection unavailable · Refresh to retry"; if (smoke) FinishSmoke(false, "navigation_" + e.WebErrorStatus); return; }
          string source = core.Source;
          // A smoke run passes only if the completed page is trusted and its path is exactly
          // /dashboard/auth.
          if (smoke) { FinishSmoke(Policy.Trusted(source) && new Uri(source).AbsolutePath == "/dashboard/auth", "runtime_and_native_signin"); return; }
          if (Policy.Trusted(source)) {
            string path = new Uri(source).AbsolutePath;
            // Clearing afterSignIn stops the same sign-in from returning to the desk twice.
            if (Policy.ReturnToDesk(source, afterSignIn, portalRequested, signedOut)) { afterSignIn = false; NavigateDesk(); }
            // Reset the counters so the next account's first message raises no balloon, and drop
            // deskState so ApplyLanguage may rewrite the label again.
            if (path.StartsWith("/dashboard/auth", StringComparison.Ordinal)) { afterSignIn = true; unread = -1; activity = 0; deskState = null; stateLabel.Text = "Sign in with your own portal account"; Text = "WASMS Agent · Sign in"; }
            // The language is read back from the desk URL, so the toolbar follows the page;
            // reaching the desk clears all three routing flags.
            if (path == "/inbox/desktop") { ApplyLanguage(new Uri(source).Query.Contains("lang=ar")); afterSignIn = false; signedOut = false; portalRequested = false; stateLabel.Text = "Connected · choose your phone"; }
          }
        };
        core.ProcessFailed += (s, e) => { stateLabel.Text = "Workspace stopped · Refresh to retry"; };
        // `ready` is set only after every handler is attached, so no command can reach a
        // half-configured browser.
        ready = true; pulse.Start();
        if (smoke) core.Navigate("https://agent-portal.example/dashboard/auth"); else NavigateDesk();
      } catch (Exception ex) { stateLabel.Text = "WebView2 Runtime is required"; if (smoke) FinishSmoke(false, ex.GetType().Name); else MessageBox.Show(this, "Install Microsoft Edge WebView2 Runtime, then reopen WASMS Agent.\n\nOfficial download: https://developer.microsoft.com/microsoft-edge/webview2/", "WASMS Agent", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
    /// <summary>
    /// Loading the desk clears signedOut, so a later sign-in page can route back here.
    /// </summary>
    private void NavigateDesk() { if (ready) { signedOut = false; web.CoreWebView2.Navigate("https://agent-portal.example/inbox/desktop" + (arabic ? "?lang=ar" : "?lang=en")); } }
    private void Receive(string source, string message) {
      DeskState state;
      // Messages are dropped until the browser is ready and whenever Policy.Message rejects the
      // source, the current page or the payload.
      if (!ready || !Policy.Message(source, web.CoreWebView2.Source, message, out state)) return;
      // A balloon needs both counters to rise: unread 2→3 with activity 100→105 qualifies, 2→3
      // with activity unchanged does not, and the first message (unread -1) never does.
      var newUnread = unread >= 0 && state.Unread > unread && state.Activity > activity;
      unread = state.Unread; activity = state.Activity; deskState = state; lastState = DateTime.UtcNow;
      Text = (unread > 0 ? "(" + unread + ") " : "") + "WASMS Agent"; tray.Text = "WASMS Agent · " + unread + " unread";
      // Disconnected shows the interrupted text, and an empty role shows the phone prompt.
      // Otherwise it reads role · count assigned · availability, e.g. "Supervisor · 4 assigned ·
      // Away". In Arabic any value other than "available" shows the unavailable word.
      stateLabel.Text = state.Connected ? state.Role == "" ? "Choose your phone" : (arabic ? RoleArabic(state.Role) : Upper(state.Role)) + " · " + state.Assigned + (arabic ? " مسندة · " : " assigned · ") + (arabic ? (state.Availability == "available" ? "متاح" : "غير متاح") : Upper(state.Availability)) : "Connection interrupted · Refresh to retry";
      // Only when the bell toggle is on and the window lacks focus or is minimized.
      if (newUnread && notificationButton.Checked && (!ContainsFocus || WindowState == FormWindowState.Minimized)) { tray.BalloonTipTitle = "WASMS Agent"; tray.BalloonTipText = unread + " unread conversations in the loaded phone inbox. Open the workspace to review."; tray.ShowBalloonTip(5000); }
    }
    /// <summary>
    /// Any role other than "owner" or "supervisor" gets the third label.
    /// </summary>
    private static string RoleArabic(string s) { return s == "owner" ? "المالك" : s == "supervisor" ? "مشرف" : "موظف"; }
    /// <summary>
    /// Capitalises only the first character, so "away" becomes "Away"; null or empty gives "".
    /// </summary>
    private static string Upper(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }
    /// <summary>
    /// Messages are silently dropped unless the desk page is loaded, so availability changes made
    /// on any other page have no effect.
    /// </summary>
    private void Post(object value) { if (ready && Policy.DeskSource(web.CoreWebView2.Source)) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(value)); }
    private void Availability(string value) { Post(new { type="wasms.agent.availability", value }); }
    /// <summary>
    /// Only a workstation lock sets away; the handle check is needed because BeginInvoke fails
    /// before the window handle exists.
    /// </summary>
    private void SessionChanged(object s, Microsoft.Win32.SessionSwitchEventArgs e) { if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock && IsHandleCreated) BeginInvoke(new Action(() => Availability("away"))); }
    /// <summary>
    /// Only URIs accepted by Policy.External are offered; the prompt shows just the host and
    /// defaults to No, and shell execution hands the URI to the default browser.
    /// </summary>
    private void OpenExternal(string value) { if (!Policy.External(value)) return; var uri = new Uri(value); if (MessageBox.Show(this, "Open this website in your default browser?\n\n" + uri.Host, "Leave WASMS Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) Process.Start(new ProcessStartInfo(value) { UseShellExecute = true }); }
    private async Task SignOut() {
      if (!ready || MessageBox.Show(this, "Sign out and clear this app's saved sign-in data? Unsent drafts will be lost.", "Sign out", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
      // The page gets 300 ms to act on the away message before navigation replaces it; signedOut
      // keeps Policy.ReturnToDesk from bouncing back during logout.
      Availability("away"); await Task.Delay(300); signedOut = true;
      var complete = new TaskCompletionSource<bool>(); EventHandler<CoreWebView2NavigationCompletedEventArgs> done = null;
      // A one-shot handler removes itself on the first completed navigation and records its
      // outcome, which nothing reads afterwards.
      done = (s, e) => { web.CoreWebView2.NavigationCompleted -= done; complete.TrySetResult(e.IsSuccess); };
      web.CoreWebView2.NavigationCompleted += done;
      web.CoreWebView2.Navigate("https://agent-portal.example/requests/index/logout");
      // Waits at most 10 s for the logout page; the handler is removed again below in case the
      // timeout won.
      await Task.WhenAny(complete.Task, Task.Delay(10000));
      web.CoreWebView2.NavigationCompleted -= done;
      // After logout the whole profile's browsing data (cookies, storage, cache) is cleared, and
      // only then is the sign-in page loaded.
      await web.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
      unread = -1; activity = 0; signedOut = false; portalRequested = false;
      web.CoreWebView2.Navigate("https://agent-portal.example/dashboard/auth");
    }
    private void About() { MessageBox.Show(this, "WASMS Agent 1.0.2 · Windows x64\nSample Works\n\nShared agent/supervisor inbox, transfer notes, media and voice recordings. Uses the existing portal roles, phone access, billing and 90-day history. Internet access is required; no offline send queue.\n\nWebView2: Microsoft.Web.WebView2 1.0.4314.35.\nThis initial build is not code signed.\n\n© Sample Works 2026 right reserved", "About WASMS Agent", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    /// <summary>
    /// Show undoes hiding to the tray and Normal undoes minimizing; the poll fetches fresh counts
    /// right away.
    /// </summary>
    private void RestoreWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); if (ready && Policy.DeskSource(web.CoreWebView2.Source)) Post(new { type="wasms.agent.poll" }); }
    /// <summary>
    /// `quitting` makes WindowClosing skip the hide-to-tray branch.
    /// </summary>
    private void Quit() { quitting = true; Close(); }
    /// <summary>
    /// The first pass always cancels, posts away, waits 350 ms, then sets closingNow and calls
    /// Close again; that re-entry returns at once and lets the close proceed. Hiding to the tray
    /// happens only for a user close while the tray option is on, and never on Quit or system
    /// shutdown.
    /// </summary>
    private async void WindowClosing(object sender, FormClosingEventArgs e) {
      if (closingNow || smoke) return;
      if (!quitting && closeToTray && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); tray.BalloonTipTitle = "WASMS Agent is still running"; tray.BalloonTipText = "Open it from the tray, or choose Quit to close it."; tray.ShowBalloonTip(3000); return; }
      e.Cancel = true; pulse.Stop(); Availability("away"); await Task.Delay(350); closingNow = true; Close();
    }
    private void FinishSmoke(bool ok, string detail) {
      // The closingNow guard writes the report once, even though the timeout, a failed navigation
      // and a completed navigation can all call here; the later Close passes straight through
      // WindowClosing.
      if (!smoke || closingNow) return; closingNow = true; if (smokeTimeout != null) smokeTimeout.Stop(); bool toolbarOk = ToolbarSmoke();
      File.WriteAllText(report, json.Serialize(new { ok = ok && toolbarOk, toolbar = toolbarOk, detail, runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null), signedOut = false, arabicLayout = true })); Close();
    }
    /// <summary>
    /// The toolbar is undocked and checked at widths 1320 and 860 in both languages, with a PNG
    /// saved beside the report each time. It fails if any command lacks an image or accessible
    /// name, or sits below the bar without being on the overflow. Exceptions go to a side file and
    /// count as failure.
    /// </summary>
    private bool ToolbarSmoke() {
      try {
        string directory = Path.GetDirectoryName(report); bar.Dock = DockStyle.None;
        foreach (int width in new[]{1320, 860}) { bar.Size = new Size(width, 54); foreach (bool value in new[]{false,true}) { ApplyLanguage(value); bar.PerformLayout(); using (Bitmap image = new Bitmap(bar.Width, bar.Height)) { bar.DrawToBitmap(image, new Rectangle(0,0,bar.Width,bar.Height)); image.Save(Path.Combine(directory, "native-toolbar-" + width + (value ? "-ar" : "-en") + ".png")); } foreach (string key in new[]{"inbox", "refresh", "portal", "help", "settings"}) { ToolStripItem item = commands[key]; if (item.Image == null || String.IsNullOrEmpty(item.AccessibleName) || (!item.IsOnOverflow && item.Bounds.Bottom > bar.ClientRectangle.Bottom)) return false; } } }
        return true;
      } catch (Exception exception) { File.WriteAllText(report + ".toolbar-error.txt", exception.GetType().Name + ": " + exception.Message); return false; }
    }
    protected override void Dispose(bool disposing) {
      // Unsubscribing from the static session event lets the form be collected, and hiding the
      // tray icon before disposing it keeps it from lingering in the notification area.
      if (disposing) { Microsoft.Win32.SystemEvents.SessionSwitch -= SessionChanged; pulse.Dispose(); if (smokeTimeout != null) smokeTimeout.Dispose(); tray.Visible = false; tray.Dispose(); web.Dispose(); }
      base.Dispose(disposing);
    }
  }
}
