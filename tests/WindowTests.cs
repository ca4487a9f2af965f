using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace WasmsAgent.Tests {
  public sealed class WindowTests {
    [Fact] public void SmokeLaunchWritesItsReportAndToolbarPictures() {
      using (var agent = new Agent(smoke: true)) {
        Assert.True(agent.Ended(60));
        var report = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(agent.Folder, "report.json")));
        Assert.Equal(true, report["ok"]); Assert.Equal(true, report["toolbar"]);
        foreach (string name in new[] { "1320-en", "1320-ar", "860-en", "860-ar" }) Assert.True(File.Exists(Path.Combine(agent.Folder, "native-toolbar-" + name + ".png")));
      }
    }
    [Fact] public void DeskStateSetsTitleTrayAndStatus() {
      using (var agent = new Agent()) {
        agent.SignIn(); agent.Click("Refresh");
        // From the desk file's unread 2, assigned 3, role agent and available, the title shows
        // (2), the tray shows 2 unread and the status reads role · assigned · availability.
        Assert.True(agent.Until(() => agent.Window.Text == "(2) WASMS Agent" && agent.Tray.Text == "WASMS Agent · 2 unread" && agent.Status == "Agent · 3 assigned · Available"));
        // An empty role and then a lost connection each replace the status line after a refresh.
        File.WriteAllText(agent.Desk, Agent.DeskJson.Replace("\"role\":\"agent\"", "\"role\":\"\"")); agent.Click("Refresh");
        Assert.True(agent.Until(() => agent.Status == "Choose your phone"));
        File.WriteAllText(agent.Desk, Agent.DeskJson.Replace("\"connected\":true", "\"connected\":false")); agent.Click("Refresh");
        Assert.True(agent.Until(() => agent.Status == "Connection interrupted · Refresh to retry"));
      }
    }
    [Fact] public void SetAwayTellsTheDesk() {
      using (var agent = new Agent()) {
        agent.SignIn(); agent.Click("Set away");
        Assert.True(agent.Until(() => agent.Status == "Agent · 3 assigned · Away")); Assert.Contains("\"availability\":\"away\"", File.ReadAllText(agent.Desk));
      }
    }
    [Fact] public void ToolbarNavigatesAndOffPortalNavigationIsCancelled() {
      using (var agent = new Agent()) {
        agent.SignIn(); agent.Click("Portal"); Assert.True(agent.Until(() => agent.Page == Agent.Home + "/dashboard"));
        agent.Click("Help"); Assert.True(agent.Until(() => agent.Page == Agent.Home + "/agent"));
        // The off-portal request is cancelled when it starts, so the dashboard request queued
        // after it is what loads, with no unavailable status.
        agent.On(() => { agent.Web.CoreWebView2.Navigate("https://elsewhere.example/"); agent.Web.CoreWebView2.Navigate(Agent.Home + "/dashboard"); return 0; });
        Assert.True(agent.Until(() => agent.Page == Agent.Home + "/dashboard")); Assert.DoesNotContain("unavailable", agent.On(() => agent.Status));
        agent.Click("Inbox"); Assert.True(agent.Until(() => agent.Page == Agent.Home + "/inbox/desktop?lang=en"));
      }
    }
    [Fact] public void ArabicRelabelsTheToolbarAndReloadsTheDesk() {
      using (var agent = new Agent()) {
        agent.SignIn(); agent.Click("العربية");
        // The bar turns right-to-left and its first seven labels switch to Arabic, except
        // Notifications, which stays in English.
        Assert.True(agent.Until(() => agent.Page == Agent.Home + "/inbox/desktop?lang=ar" && agent.Bar.RightToLeft == RightToLeft.Yes
          && string.Join(",", agent.Bar.Items.Cast<ToolStripItem>().Take(7).Select(item => item.Text)) == "الوارد,تحديث,البوابة,مساعدة,Notifications,ع,إعدادات"));
        agent.Click("مساعدة"); Assert.True(agent.Until(() => agent.Page == Agent.Home + "/agent?lang=ar"));
      }
    }
    [Fact] public void MoreUnreadWhileUnfocusedShowsABalloon() {
      using (var agent = new Agent()) {
        agent.SignIn(); agent.Click("Refresh"); Assert.True(agent.Until(() => agent.Window.Text == "(2) WASMS Agent"));
        // The balloon is expected after Notifications is clicked and another form takes the focus,
        // with unread going from 2 to 3 and activity rising.
        agent.Click("Notifications"); var other = agent.On(() => { var form = new Form(); form.Show(); form.Focus(); return form; }); // another window takes the focus
        File.WriteAllText(agent.Desk, Agent.DeskJson.Replace("\"unread\":2,\"activity\":100", "\"unread\":3,\"activity\":200")); agent.Click("Refresh");
        Assert.True(agent.Until(() => agent.Tray.BalloonTipText == "3 unread conversations in the loaded phone inbox. Open the workspace to review."));
        agent.On(() => { other.Close(); return 0; });
      }
    }
    [Fact] public void DeskIsPolledWithoutStateAndReconnectingShowsAfter45Seconds() {
      using (var agent = new Agent()) {
        // There is no Refresh click here, so the desk must be polled on its own within 25 seconds.
        agent.SignIn(); Assert.True(agent.Until(() => agent.Window.Text == "(2) WASMS Agent", 25));
        File.Delete(agent.Desk); Assert.True(agent.Until(() => agent.Status == "Reconnecting · replies are not queued offline", 70));
      }
    }
    [Fact] public void KeepInTrayHidesOnCloseAndTrayRestores() {
      using (var agent = new Agent()) {
        // With the tray option on, closing hides the window and shows a balloon instead of ending
        // the program.
        agent.Click("Keep running in tray when closed"); agent.On(() => { agent.Window.Close(); return 0; });
        Assert.True(agent.Until(() => !agent.Window.Visible && agent.Tray.BalloonTipTitle == "WASMS Agent is still running"));
        agent.Click("Open inbox"); Assert.True(agent.Until(() => agent.Window.Visible));
        agent.Click("Quit"); Assert.True(agent.Ended(10));
      }
    }
    [Fact] public void SignOutAsksTellsAwayAndShowsSignIn() {
      using (var agent = new Agent()) {
        agent.SignIn(); agent.Click("Sign out and clear saved session"); agent.Answer("Yes");
        // After Yes, the window must be back on the sign-in page with its button shown, and must
        // have told the desk it is away.
        Assert.True(agent.Until(() => agent.Window.Text == "WASMS Agent · Sign in" && agent.Web.Controls.OfType<Button>().Single().Visible, 15));
        Assert.Contains("\"availability\":\"away\"", File.ReadAllText(agent.Desk));
      }
    }
    [Fact] public void AboutThenQuitTellsAwayAndCloses() {
      using (var agent = new Agent()) {
        // Quitting after the About dialog must end the run within 10 seconds and leave the desk
        // set to away.
        agent.SignIn(); agent.Click("About WASMS Agent"); agent.Answer("OK"); agent.Click("Quit");
        Assert.True(agent.Ended(10)); Assert.Contains("\"availability\":\"away\"", File.ReadAllText(agent.Desk));
      }
    }
  }
}
