/*
 * Runs the Google OAuth sign-in inside an embedded WebView2 browser and returns the authorization
 * code to the caller. ShowAuthAsync shows the form without blocking and hands back a task. The
 * Shown handler then starts the browser and opens the URL built by _oauth. OnNavigationStarting
 * catches the redirect to the callback address, stores the code or error, sets DialogResult and
 * queues Close. Closing raises FormClosed, which completes the task with that DialogResult.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BACKUP
{
    /// <summary>
    /// نافذة تسجيل دخول Google Drive — تستخدم WebView2 (Microsoft Edge) لفتح
    /// صفحة OAuth الرسمية من Google، ثم تعترض رجوع Google بالكود والغلق تلقائياً.
    /// </summary>
    public class GoogleSignInForm : Form
    {
        /// <summary>
        /// Supplies the configuration check, the authorization URL and the test that recognizes the
        /// redirect callback.
        /// </summary>
        private readonly GoogleOAuthService _oauth;
        private WebView2 _webView;
        private Panel _loadingPanel;
        private Label _loadingLabel;
        private Panel _headerPanel;

        /// <summary>
        /// Created by each ShowAuthAsync call; it stays null when the form is shown any other way.
        /// </summary>
        private TaskCompletionSource<DialogResult>? _tcs;

        /// <summary>
        /// Set only when the callback query carries a non-empty code parameter; ErrorCode is set
        /// from the error parameter only when no code is present.
        /// </summary>
        public string? AuthorizationCode { get; private set; }
        public string? ErrorCode { get; private set; }

        public GoogleSignInForm(GoogleOAuthService oauth)
        {
            _oauth = oauth ?? throw new ArgumentNullException(nameof(oauth));

            BuildUi();
            Shown += GoogleSignInForm_Shown;
        }

        /// <summary>
        /// The form is shown modelessly, so the returned task is the only way to await the outcome:
        /// OK with AuthorizationCode set, otherwise whatever DialogResult holds at close.
        /// </summary>
        public Task<DialogResult> ShowAuthAsync(IWin32Window owner)
        {
            _tcs = new TaskCompletionSource<DialogResult>();
            // FormClosed fires from base.OnFormClosed in the override below, after the WebView has
            // been disposed; TrySetResult tolerates the task already being completed.
            FormClosed += (_, _) => _tcs.TrySetResult(DialogResult);

            if (owner is Form f)
                Owner = f;

            Show(owner);
            return _tcs.Task;
        }

        private void BuildUi()
        {
            Text = "تسجيل الدخول إلى Google Drive";
            ClientSize = new Size(560, 720);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            RightToLeft = RightToLeft.Yes;
            // RightToLeftLayout mirrors the docking and layout of child controls to suit the
            // Arabic text.
            RightToLeftLayout = true;

            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = Color.FromArgb(15, 23, 42)
            };

            var headerLbl = new Label
            {
                Text = "تسجيل الدخول إلى حساب Google Drive",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };

            var subLbl = new Label
            {
                Text = "🔒 صفحة Google الرسمية الآمنة",
                ForeColor = Color.FromArgb(148, 163, 184),
                Font = new Font("Segoe UI", 8.5f),
                Dock = DockStyle.Bottom,
                Height = 18,
                TextAlign = ContentAlignment.MiddleCenter
            };

            _headerPanel.Controls.Add(headerLbl);
            _headerPanel.Controls.Add(subLbl);

            var contentHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };

            _webView = new WebView2
            {
                Dock = DockStyle.Fill
            };

            contentHost.Controls.Add(_webView);

            _loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };

            _loadingLabel = new Label
            {
                Text = "جاري تحميل صفحة تسجيل الدخول...",
                Font = new Font("Segoe UI", 12f),
                ForeColor = Color.FromArgb(71, 85, 105),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };

            _loadingPanel.Controls.Add(_loadingLabel);

            // Overlay loading panel above WebView until first navigation completes.
            contentHost.Controls.Add(_webView);
            contentHost.Controls.Add(_loadingPanel);
            _loadingPanel.BringToFront();

            // The header is added last so that it is docked to the top first; the fill panel then
            // takes only the space below it instead of sliding under the header.
            Controls.Add(contentHost);
            Controls.Add(_headerPanel);
        }

        /// <summary>
        /// Any failure, including a missing WebView2 runtime, is reported in a message box and
        /// closes the form with Cancel, so the awaiting task still completes.
        /// </summary>
        private async void GoogleSignInForm_Shown(object? sender, EventArgs e)
        {
            // Defer heavy WebView2 init until the form has actually been painted, so the
            // user sees content activity right away.
            await Task.Yield();

            try
            {
                if (!_oauth.IsConfigured)
                {
                    MessageBox.Show(this, "بيانات OAuth غير مهيّأة.", "خطأ في الإعدادات",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }

                // Reuses the shared browser environment when one exists; otherwise WebView2
                // creates a default one.
                if (WebView2Shared.Environment != null)
                    await _webView.EnsureCoreWebView2Async(WebView2Shared.Environment);
                else
                    await _webView.EnsureCoreWebView2Async();

                // The window may have been closed while the browser started.
                if (IsDisposed) return;
                var core = _webView.CoreWebView2;

                // Turns off context menus, dev tools, zoom and browser shortcuts, so the user can
                // only interact with the sign-in page itself.
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;

                // Handlers are attached before Source is set, so even the first navigation and
                // every redirect pass through them.
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;

                _webView.Source = new Uri(_oauth.GetAuthorizationUrl());
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                MessageBox.Show(this,
                    "تعذّر تحميل صفحة تسجيل الدخول:\n" + ex.Message +
                    "\n\nتأكد من تثبيت Microsoft Edge WebView2 Runtime.",
                    "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Uri))
                return;

            if (!_oauth.IsRedirectCallback(e.Uri))
                return;

            // Intercept the redirect BEFORE Google's own redirect page can render — we have the
            // code now and we never want the user to sit on Google's "Continue to app" page.
            e.Cancel = true;

            try
            {
                // For example, "?code=4%2Fxy&scope=a" gives the dictionary entries code = "4/xy"
                // and scope = "a".
                var query = new Uri(e.Uri).Query.TrimStart('?');
                var parts = query.Split('&');
                var dict = new System.Collections.Generic.Dictionary<string, string>();
                foreach (var part in parts)
                {
                    var kv = part.Split(new[] { '=' }, 2);
                    // Parts without '=' are skipped. A repeated key makes Add throw; the empty
                    // catch absorbs that and the flow ends in Cancel below.
                    if (kv.Length == 2)
                        dict.Add(kv[0], Uri.UnescapeDataString(kv[1]));
                }

                // A non-empty code takes priority over an error parameter in the same query.
                if (dict.TryGetValue("code", out var code) && !string.IsNullOrEmpty(code))
                {
                    AuthorizationCode = code;
                    DialogResult = DialogResult.OK;
                    // Setting DialogResult does not close a modeless form, so Close is queued
                    // explicitly. BeginInvoke lets this event handler return before the WebView is
                    // disposed.
                    BeginInvoke(new Action(() => Close()));
                    return;
                }

                if (dict.TryGetValue("error", out var errCode))
                {
                    ErrorCode = errCode;
                    DialogResult = DialogResult.Cancel;
                    BeginInvoke(new Action(() => Close()));
                    return;
                }
            }
            catch
            {
            }

            // Reached when the callback has neither a usable code nor an error, or when parsing
            // threw; both properties stay null.
            DialogResult = DialogResult.Cancel;
            BeginInvoke(new Action(() => Close()));
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs on every completed navigation, including failed ones, so the overlay never
            // stays over an error page.
            if (_loadingPanel != null && !_loadingPanel.IsDisposed)
                _loadingPanel.Visible = false;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // CoreWebView2 is null if initialization never finished, so the handlers are
                // detached only when they could have been attached.
                if (_webView?.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                    _webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                }

                _webView?.Dispose();
            }
            catch
            {
            }

            base.OnFormClosed(e);
        }
    }
}
