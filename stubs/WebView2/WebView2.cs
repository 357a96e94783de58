// A stand-in for WebView2's Windows Forms control (Microsoft.Web.WebView2.WinForms), compiled off
// Windows in place of the package. The page runs in a Chromium app window laid over the control;
// CoreWebView2.cs beside this file does the DevTools work.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) =>
        CoreWebView2 ??= await CoreWebView2.LaunchAsync(environment, RectangleToScreen(ClientRectangle));

    // No browser outlives the control that shows it.
    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
