using Microsoft.Web.WebView2.Core;

namespace BACKUP
{
    /// <summary>
    /// The one WebView2 environment of the process. The main window creates it; the sign-in windows
    /// reuse it, because two environments over one user data folder need matching options.
    /// </summary>
    public static class WebView2Shared
    {
        public static CoreWebView2Environment Environment { get; set; }
    }
}
