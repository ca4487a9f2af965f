/*
 * Checks Policy's rules with fixed addresses and messages, and Bootstrap's link check against a
 * real symbolic link. Each case pairs accepted inputs with near misses that must fail.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WasmsAgent.Tests {
  public sealed class PolicyTests {
    private const string Desk = "https://agent-portal.example/inbox/desktop?lang=en", Dashboard = "https://agent-portal.example/dashboard";
    [Fact] public void OnlyThePortalIsTrustedAndOnlyWebAddressesGoOutside() {
      Assert.True(Policy.Trusted(Dashboard)); Assert.True(Policy.DeskSource("https://agent-portal.example/inbox/desktop?lang=ar"));
      // Near misses: the wrong scheme, an explicit non-default port, a longer host, the host only
      // in the query, and relative, empty, null and unparsable text.
      foreach (string address in new[] { "http://agent-portal.example/", "https://agent-portal.example:8443/", "https://agent-portal.example.test/", "https://other.example/?agent-portal.example", "/dashboard", "", null, "not an address" }) Assert.False(Policy.Trusted(address));
      Assert.False(Policy.DeskSource(Dashboard)); Assert.False(Policy.DeskSource("http://agent-portal.example/inbox/desktop"));
      Assert.True(Policy.External("http://other.example/a")); Assert.True(Policy.External("https://other.example/"));
      // Only http and https count as external, so other schemes and relative or null addresses do
      // not.
      foreach (string address in new[] { "file:///etc/passwd", "javascript:alert(1)", "mailto:a@b.example", "/relative", null }) Assert.False(Policy.External(address));
    }
    [Fact] public void DownloadNamesLoseFoldersAndBadCharacters() {
      Assert.Equal("a_b_.pdf", Policy.FileName(@"C:\Users\agent\Downloads\a:b?.pdf")); Assert.Equal("report.pdf", Policy.FileName("/tmp/folder/report.pdf"));
      // Both ".." and an empty name leave nothing once dots are trimmed, so both fall back to
      // "attachment".
      Assert.Equal("attachment", Policy.FileName("")); Assert.Equal("attachment", Policy.FileName(@"C:\folder\.."));
    }
    [Fact] public void ReturnsToTheDeskOnlyRightAfterSignIn() {
      Assert.True(Policy.ReturnToDesk(Dashboard, true, false, false));
      Assert.False(Policy.ReturnToDesk(Dashboard, false, false, false)); Assert.False(Policy.ReturnToDesk(Dashboard, true, true, false)); Assert.False(Policy.ReturnToDesk(Dashboard, true, false, true));
      // The sign-in page, the desk itself and an untrusted host never send the window back.
      Assert.False(Policy.ReturnToDesk(Dashboard + "/auth", true, false, false)); Assert.False(Policy.ReturnToDesk(Desk, true, false, false)); Assert.False(Policy.ReturnToDesk("https://other.example/", true, false, false));
    }
    [Fact] public void OnlyAWellFormedStateFromTheShownDeskIsAccepted() {
      const string good = "{\"type\":\"wasms.agent.state\",\"connected\":true,\"role\":\"agent\",\"assigned\":3,\"availability\":\"available\",\"unread\":2,\"activity\":1765650000000}";
      DeskState state;
      Assert.True(Policy.Message(Desk, Desk, good, out state));
      Assert.True(state.Connected && state.Role == "agent" && state.Assigned == 3 && state.Availability == "available" && state.Unread == 2 && state.Activity == 1765650000000);
      // A good message fails from a non-desk source even when current matches, and from a desk
      // source that is not the page now shown.
      Assert.False(Policy.Message(Dashboard, Dashboard, good, out state)); Assert.False(Policy.Message(Desk, Dashboard, good, out state));
      // Each bad message breaks one rule: the wrong type, a missing count, a non-boolean flag, a
      // fractional or negative count, truncated JSON, an array, and null.
      foreach (string bad in new[] { good.Replace("wasms.agent.state", "wasms.agent.poll"), good.Replace("\"unread\":2,", ""), good.Replace("\"connected\":true", "\"connected\":\"yes\""),
        good.Replace("\"assigned\":3", "\"assigned\":1.5"), good.Replace("\"unread\":2", "\"unread\":-1"), "{\"type\":", "[1]", null }) Assert.False(Policy.Message(Desk, Desk, bad, out state));
    }
    [Fact] public void ALinkedProfileFolderIsRejected() {
      string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), link = folder + "-link";
      // Needs the ln command. The child path under the link does not exist, but the walk up still
      // reaches the link itself.
      Directory.CreateDirectory(folder); Process.Start("ln", "-s " + folder + " " + link).WaitForExit();
      try { Bootstrap.RejectReparsePoints(folder); Assert.Throws<IOException>(() => Bootstrap.RejectReparsePoints(Path.Combine(link, "WebView2"))); }
      finally { File.Delete(link); Directory.Delete(folder); }
    }
  }
}
