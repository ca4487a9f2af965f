using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace WasmsAgent.Tests {
  // Starts the program through Bootstrap.Main on its own UI thread, with its profile and the portal
  // stand-in's desk file in a temporary folder, and works its window as a user would.
  internal sealed class Agent : IDisposable {
    internal const string Home = "https://agent-portal.example", DeskJson = "{\"connected\":true,\"role\":\"agent\",\"assigned\":3,\"availability\":\"available\",\"unread\":2,\"activity\":100}";
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "wasms-test-" + Guid.NewGuid().ToString("N"));
    // Mono's WinForms synchronization context posts to the first UI thread only, so every run shares one.
    private static readonly BlockingCollection<Action> Runs = new BlockingCollection<Action>();
    static Agent() { var ui = new Thread(() => { foreach (Action run in Runs.GetConsumingEnumerable()) run(); }) { IsBackground = true }; ui.SetApartmentState(ApartmentState.STA); ui.Start(); }
    private readonly ManualResetEventSlim ended = new ManualResetEventSlim(); internal Form Window;
    internal Agent(bool smoke = false) {
      Directory.CreateDirectory(Folder); File.WriteAllText(Desk, DeskJson);
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder); Environment.SetEnvironmentVariable("WASMS_PORTAL_DESK", Desk);
      var args = smoke ? new[] { "--smoke", Path.Combine(Folder, "report.json") } : new string[0];
      Runs.Add(() => { try { Bootstrap.Main(args); } finally { Release(); ended.Set(); } });
      if (!smoke) Assert.True(Wait(() => (Window = Application.OpenForms.OfType<AgentWindow>().FirstOrDefault(form => !form.IsDisposed)) != null));
    }
    // A process runs the program once and ends, giving up its single-instance mutex; the shared UI thread gives it up here.
    private static void Release() { Mutex mutex; if (Mutex.TryOpenExisting(@"Local\BrataRen.WASMSAgent." + Environment.UserName, out mutex)) using (mutex) mutex.ReleaseMutex(); }
    internal string Desk { get { return Path.Combine(Folder, "desk.json"); } }
    internal ToolStrip Bar { get { return Window.Controls.OfType<ToolStrip>().Single(); } }
    internal WebView2 Web { get { return Window.Controls.OfType<WebView2>().Single(); } }
    internal string Page { get { return Web.CoreWebView2 == null ? "" : Web.CoreWebView2.Source; } }
    internal string Status { get { return Bar.Items.OfType<ToolStripLabel>().Single().Text; } }
    internal NotifyIcon Tray { get { return (NotifyIcon)typeof(AgentWindow).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window); } }
    private static bool Wait(Func<bool> condition, int seconds = 5) {
      for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(50)) if (condition()) return true;
      return condition();
    }
    internal T On<T>(Func<T> read) { return (T)Window.Invoke(read); }
    internal bool Until(Func<bool> condition, int seconds = 5) { return Wait(() => On(condition), seconds); }
    internal bool Ended(int seconds) { return ended.Wait(seconds * 1000); }
    // Clicks the toolbar's or the tray menu's item of that text, later on the UI thread, as a user's click comes.
    internal void Click(string text) { Window.BeginInvoke(new Action(() => Items(Bar.Items).Concat(Items(Tray.ContextMenuStrip.Items)).First(item => item.Text == text).PerformClick())); }
    private static IEnumerable<ToolStripItem> Items(ToolStripItemCollection items) {
      return items.Cast<ToolStripItem>().SelectMany(item => new[] { item }.Concat(item is ToolStripDropDownItem ? Items(((ToolStripDropDownItem)item).DropDownItems) : new ToolStripItem[0]));
    }
    internal void Answer(string button) {
      Form dialog = null;
      Assert.True(Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is AgentWindow) && form.Visible)) != null));
      dialog.BeginInvoke(new Action(() => dialog.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick()));
    }
    internal void SignIn() {
      Assert.True(Until(() => Window.Text == "WASMS Agent · Sign in" && Status == "Sign in with your own portal account"));
      Window.BeginInvoke(new Action(() => Web.Controls.OfType<Button>().Single().PerformClick()));
      Assert.True(Until(() => Page == Home + "/inbox/desktop?lang=en" && Status == "Connected · choose your phone"));
    }
    public void Dispose() {
      if (Window != null && !ended.IsSet) { Window.BeginInvoke(new Action(Window.Close)); ended.Wait(10000); }
      Directory.Delete(Folder, true);
    }
  }
}
