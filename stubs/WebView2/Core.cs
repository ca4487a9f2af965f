// Stand-in for Microsoft.Web.WebView2.Core, for machines without Windows and Edge's WebView2 runtime:
// only the members that WasmsAgent uses. Pages and the desk's answers come from Portal.cs; the events
// that only page content raises are declared and never raised.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
  public sealed class CoreWebView2EnvironmentOptions { }
  public sealed class CoreWebView2Environment {
    internal string Folder;
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) { return Task.FromResult(new CoreWebView2Environment { Folder = userDataFolder }); }
    /// <summary>
    /// Always gives this fixed text, whereas WebView2 reports the installed runtime's version and
    /// throws when no runtime is found.
    /// </summary>
    public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options) { return "WebView2 stand-in 1.0"; }
  }
  public sealed class CoreWebView2Settings {
    /// <summary>
    /// Every setting starts false here and nothing reads it; in WebView2 most of these start true
    /// and each one changes how pages behave.
    /// </summary>
    public bool AreHostObjectsAllowed { get; set; } public bool AreDevToolsEnabled { get; set; } public bool IsStatusBarEnabled { get; set; }
    public bool IsWebMessageEnabled { get; set; } public bool AreDefaultScriptDialogsEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; } public bool IsGeneralAutofillEnabled { get; set; }
  }
  public enum CoreWebView2BrowsingDataKinds { AllProfile }
  public sealed class CoreWebView2Profile {
    internal string Folder;
    /// <summary>
    /// Deletes only the files directly in the profile folder and ignores the kinds given; WebView2
    /// clears the chosen browsing data.
    /// </summary>
    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds) { foreach (string file in Directory.GetFiles(Folder)) File.Delete(file); return Task.FromResult(0); }
  }
  public sealed class CoreWebView2 {
    private readonly Control owner;
    internal CoreWebView2(Control control, string folder) { owner = control; Profile = new CoreWebView2Profile { Folder = folder }; Source = "about:blank"; }
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public CoreWebView2Profile Profile { get; }
    public string Source { get; private set; }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public void Navigate(string uri) { owner.BeginInvoke(new Action(() => Load(uri))); }
    public void Reload() { Navigate(Source); }
    private void Load(string uri) {
      var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      NavigationStarting?.Invoke(this, starting);
      if (starting.Cancel) return;
      string page = Portal.Load(Profile.Folder, uri); Source = page ?? uri;
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = page != null, WebErrorStatus = page != null ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.HostNameNotResolved });
    }
    public void PostWebMessageAsJson(string json) {
      // The reply comes from Portal.Answer and is raised as WebMessageReceived, whereas in
      // WebView2 the message only reaches the page's script, and any reply is whatever that script
      // posts.
      string page = Source, answer = Portal.Answer(page, json);
      if (answer != null) owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = page, WebMessageAsJson = answer })));
    }
  }
  public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved }
  public enum CoreWebView2PermissionKind { Microphone }
  public enum CoreWebView2PermissionState { Allow, Deny }
  public enum CoreWebView2ServerCertificateErrorAction { Cancel }
  public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool IsUserInitiated { get; internal set; } public bool Cancel { get; set; } }
  public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }
  public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
  public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool IsUserInitiated { get; internal set; } public bool Handled { get; set; } }
  public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs {
    public string Uri { get; internal set; } public CoreWebView2PermissionKind PermissionKind { get; internal set; }
    public CoreWebView2PermissionState State { get; set; } public bool SavesInProfile { get; set; }
  }
  public sealed class CoreWebView2Deferral { public void Complete() { } }
  public sealed class CoreWebView2DownloadOperation { public string Uri { get; internal set; } }
  public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs {
    public CoreWebView2DownloadOperation DownloadOperation { get; internal set; } public string ResultFilePath { get; set; }
    public bool Cancel { get; set; } public bool Handled { get; set; } public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
  }
  public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs { public CoreWebView2ServerCertificateErrorAction Action { get; set; } }
  public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }
}
