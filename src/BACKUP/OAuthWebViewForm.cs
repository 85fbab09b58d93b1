/*
 * Shows a login page in an embedded WebView2 window and captures the result of the redirect that
 * follows sign-in. The caller supplies the start URL and a predicate that recognises the redirect
 * address. ShowAuthAsync opens the window without blocking and returns a task that completes with
 * DialogResult when the window closes. The browser is set up only once the window has been shown.
 * Each navigation is checked, and a matching redirect is cancelled, parsed for its "code" or
 * error, and followed by closing the window. After the task completes, the caller reads
 * AuthorizationCode or ErrorCode.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BACKUP
{
    public class OAuthWebViewForm : Form
    {
        private readonly string _authUrl;
        /// <summary>
        /// Called with every navigation URI; only URIs it accepts are intercepted.
        /// </summary>
        private readonly Func<string, bool> _isRedirect;
        private WebView2 _webView;
        private Panel _loadingPanel;
        private TaskCompletionSource<DialogResult> _tcs;

        public string AuthorizationCode { get; private set; }
        public string ErrorCode { get; private set; }

        public OAuthWebViewForm(string authUrl, Func<string, bool> isRedirect, string title)
        {
            _authUrl = authUrl;
            _isRedirect = isRedirect;
            BuildUi(title);
            Shown += OnShown;
        }

        /// <summary>
        /// Uses Show rather than ShowDialog, so the caller awaits the returned task instead of
        /// blocking.
        /// </summary>
        public Task<DialogResult> ShowAuthAsync(IWin32Window owner)
        {
            _tcs = new TaskCompletionSource<DialogResult>();
            // DialogResult is read when the form closes, so the task carries whatever the
            // navigation handler or error path set; TrySetResult avoids an exception if the task
            // is already done.
            FormClosed += (s, e) => _tcs.TrySetResult(DialogResult);
            if (owner is Form ownerForm) Owner = ownerForm;
            Show(owner);
            return _tcs.Task;
        }

        private void BuildUi(string title)
        {
            Text = title;
            ClientSize = new Size(560, 720);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = Color.FromArgb(15, 23, 42)
            };
            // This label fills the header, and the second label takes an 18-pixel strip along its
            // bottom.
            header.Controls.Add(new Label
            {
                Text = title,
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight
            });

            header.Controls.Add(new Label
            {
                Text = "🔒 صفحة تسجيل الدخول الرسمية الآمنة",
                ForeColor = Color.FromArgb(148, 163, 184),
                Dock = DockStyle.Bottom,
                Height = 18,
                Font = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.MiddleRight
            });

            var container = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            _webView = new WebView2 { Dock = DockStyle.Fill };
            _loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            _loadingPanel.Controls.Add(new Label
            {
                Text = "جاري تحميل صفحة تسجيل الدخول...",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12f),
                ForeColor = Color.FromArgb(71, 85, 105),
                TextAlign = ContentAlignment.MiddleCenter
            });

            // Both controls fill the same area; bringing the loading panel to the front covers the
            // browser until the first navigation completes.
            container.Controls.Add(_webView);
            container.Controls.Add(_loadingPanel);
            _loadingPanel.BringToFront();

            // The header is added after the Fill container, so docking gives the header its top
            // strip first and the container fills what remains.
            Controls.Add(container);
            Controls.Add(header);
        }

        private async void OnShown(object sender, EventArgs e)
        {
            // Lets the Shown handler return so the window can paint before the slower browser
            // start-up.
            await Task.Yield();
            try
            {
                // Uses the shared environment when one exists, otherwise the default.
                if (WebView2Shared.Environment != null)
                    await _webView.EnsureCoreWebView2Async(WebView2Shared.Environment);
                else
                    await _webView.EnsureCoreWebView2Async();
                var core = _webView.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                // Attached before Source is set, so the very first navigation is already checked.
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += (s, a) =>
                {
                    // The disposed check covers a navigation that finishes after the form has
                    // closed.
                    if (_loadingPanel != null && !_loadingPanel.IsDisposed)
                        _loadingPanel.Visible = false;
                };
                _webView.Source = new Uri(_authUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "تعذّر تحميل صفحة تسجيل الدخول:\n" + ex.Message +
                    "\n\nتأكد من تثبيت Microsoft Edge WebView2 Runtime.",
                    "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The failure closes with Cancel, which also completes the task from
                // ShowAuthAsync.
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Uri) || !_isRedirect(e.Uri)) return;
            // Cancelling keeps the redirect page itself from loading.
            e.Cancel = true;

            try
            {
                var uri = new Uri(e.Uri);
                var query = uri.Query.TrimStart('?');
                // Splits on the first '=' only and drops parts with none; "?code=a%2Fb&scope=x"
                // gives code "a/b" and scope "x". A repeated key makes ToDictionary throw, which
                // ends in Cancel below.
                var pairs = query.Split('&')
                    .Select(p => p.Split(new[] { '=' }, 2))
                    .Where(parts => parts.Length == 2)
                    .ToDictionary(parts => parts[0], parts => Uri.UnescapeDataString(parts[1]));

                if (pairs.TryGetValue("code", out var code) && !string.IsNullOrEmpty(code))
                {
                    AuthorizationCode = code;
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    // Prefers error_description, then error, then "unknown".
                    ErrorCode = pairs.TryGetValue("error_description", out var desc) ? desc
                              : pairs.TryGetValue("error", out var err) ? err
                              : "unknown";
                    DialogResult = DialogResult.Cancel;
                }
            }
            catch
            {
                // ErrorCode stays unset on this path.
                DialogResult = DialogResult.Cancel;
            }

            // Close is posted to run after this handler returns, so OnFormClosed does not dispose
            // the WebView while it is still raising this event.
            BeginInvoke(new Action(() => Close()));
        }

        /// <summary>
        /// Detaches the navigation handler and disposes the WebView, ignoring errors;
        /// base.OnFormClosed then raises FormClosed, which completes the task from ShowAuthAsync.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (_webView?.CoreWebView2 != null)
                    _webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                _webView?.Dispose();
            }
            catch { }
            base.OnFormClosed(e);
        }
    }
}
