// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, for machines without Windows and Edge's WebView2
// runtime: a control that shows the current address, and a "Sign in" button on the portal's sign-in page
// in place of the portal's form.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    private readonly Button signIn = new Button { Text = "Sign in", Location = new Point(12, 40), AutoSize = true, Visible = false };
    public WebView2() { BackColor = Color.White; Controls.Add(signIn); }
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Uri Source { get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); } }
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      var core = CoreWebView2 = new CoreWebView2(this, environment.Folder);
      core.NavigationCompleted += (s, e) => { signIn.Visible = Source.AbsolutePath == "/dashboard/auth"; Invalidate(); };
      signIn.Click += (s, e) => { Portal.SignIn(environment.Folder); core.Navigate("https://agent-portal.example/dashboard"); };
      return Task.FromResult(0);
    }
    protected override void OnPaint(PaintEventArgs e) { TextRenderer.DrawText(e.Graphics, CoreWebView2 == null ? "" : CoreWebView2.Source, Font, new Point(12, 12), ForeColor); }
  }
}
