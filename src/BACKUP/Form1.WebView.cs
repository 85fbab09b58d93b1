/*
 * Connects the form to a WebView2 panel that serves the local WebUI folder as its interface, and
 * to a WhatsApp pairing flow driven from that panel. InitializeWebViewAsync creates the browser
 * and registers the message handler and error hooks before loading the page. All C#-to-page
 * updates go through the Web* helpers: each serializes its arguments with J and runs a DrivSync.*
 * script through InvokeJs, which drops calls until _webReady is set. The WhatsApp flow runs these
 * steps in order: find or unpack Node, install packages, check for a browser, start the local
 * service, then poll it for a QR code or a connection. _waFlowBusy keeps the two WhatsApp entry
 * points from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace BACKUP
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Builds a Backblaze B2 configuration from the page's JSON payload, using an empty string
        /// for any missing field. It then runs the provider's connection test and reports the
        /// result both as a toast and in the status line, in Arabic or English as _uiLang selects.
        /// </summary>
        private async Task TestBackblazeFromWeb(JsonElement p)
        {
            bool ar = _uiLang == "ar";
            var config = new BackblazeB2Config
            {
                Endpoint = GetStr(p, "endpoint", ""),
                BucketName = GetStr(p, "bucketName", ""),
                KeyId = GetStr(p, "keyId", ""),
                AppKey = GetStr(p, "appKey", ""),
                Prefix = GetStr(p, "prefix", "")
            };
            WebSetStatus(ar ? "🔄 اختبار الاتصال بـ Backblaze B2..." : "🔄 Testing Backblaze B2...");
            try
            {
                var provider = new BackblazeB2StorageProvider(config);
                // The message shown comes from the provider. Only its check or cross prefix and
                // the toast type depend on ok.
                var (ok, msg) = await provider.TestConnectionAsync();
                WebToast((ok ? "✅ " : "❌ ") + msg, ok ? "success" : "error");
                WebSetStatus(ok
                    ? (ar ? "🟢 Backblaze B2 جاهز" : "🟢 Backblaze B2 ready")
                    : (ar ? "❌ فشل اتصال Backblaze B2" : "❌ Backblaze B2 failed"));
            }
            catch (Exception ex)
            {
                // An exception here shows a toast only and does not change the status line.
                WebToast("❌ " + ex.Message, "error");
            }
        }

        // ══════════ تهيئة WebView2 + استضافة الواجهة ══════════
        private async Task InitializeWebViewAsync()
        {
            try
            {
                // The profile data lives in a fixed per-user folder under LocalApplicationData, so
                // cookies and storage persist between runs. CreateDirectory does nothing if the
                // folder already exists.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrivSync", "WebView2");
                Directory.CreateDirectory(userData);
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                WebView2Shared.Environment = env; // مشاركة البيئة مع نافذة واتساب المنفصلة
                // The control must be bound to this same environment, because the shared instance
                // is reused elsewhere.
                await webView.EnsureCoreWebView2Async(env);

                var core = webView.CoreWebView2;
                // Turning off context menus, dev tools, the status bar, zoom and browser shortcut
                // keys makes the page behave like an app surface and not a browser tab.
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;

                // ── سجل أخطاء اللوحة ──
                // أي خطأ في نصوص الصفحة أو أحداثها يُعرض في سجل الأحداث بدلاً من
                // بقاء الأزرار صامتة بدون سبب واضح.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(@"
                    (function(){
                        function send(level, msg){
                            try { window.chrome.webview.postMessage({ action:'__jslog', payload:{ level:level, msg:String(msg) } }); } catch(_){}
                        }
                        var origErr = console.error;
                        console.error = function(){
                            send('error', Array.from(arguments).join(' '));
                            origErr.apply(console, arguments);
                        };
                        window.addEventListener('error', function(e){
                            send('error', (e.error && e.error.stack) || e.message || 'unknown error');
                        });
                        window.addEventListener('unhandledrejection', function(e){
                            send('error', 'unhandledrejection: ' + ((e.reason && e.reason.stack) || e.reason));
                        });
                    })();
                ");

                // WebUI is looked up next to the executable, not in the current directory. Without
                // index.html, an error page is shown and Source is never set.
                string webRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebUI");
                if (!Directory.Exists(webRoot) || !File.Exists(Path.Combine(webRoot, "index.html")))
                {
                    ShowFatalWebError("مجلد WebUI أو index.html غير موجود في مجلد التشغيل.\nالمسار المتوقّع:\n" + webRoot);
                    return;
                }

                // The mapping, the message handler and the event hooks are all set up before
                // Source is assigned below. That way the first page load resolves, and its
                // "ready" message is not missed.
                core.SetVirtualHostNameToFolderMapping("drivsync.local", webRoot, CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += WebView_WebMessageReceived;
                // A failed navigation is only logged. No retry or fallback page follows.
                core.NavigationCompleted += (s, args) =>
                {
                    if (!args.IsSuccess) AppendLog($"WebView navigation failed: {args.WebErrorStatus}", "ERROR");
                };
                core.ProcessFailed += (s, args) =>
                {
                    AppendLog($"WebView process failed: {args.ProcessFailedKind} / {args.Reason}", "ERROR");
                };
                webView.Source = new Uri("https://drivsync.local/index.html");
            }
            catch (Exception ex)
            {
                // This catch covers the whole setup, including a missing WebView2 runtime, because
                // CreateAsync and EnsureCoreWebView2Async throw when it cannot start.
                ShowFatalWebError("تعذّر تهيئة WebView2.\nتأكّد من تثبيت Microsoft Edge WebView2 Runtime من:\nhttps://developer.microsoft.com/microsoft-edge/webview2/\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Tries to render the message as a dark, right-to-left error page inside the WebView. The
        /// message is HTML-encoded, so paths containing angle brackets or ampersands display
        /// literally. If NavigateToString throws, for example because the core was never created, a
        /// MessageBox is shown instead. The message is logged in both cases.
        /// </summary>
        private void ShowFatalWebError(string message)
        {
            try
            {
                string html = "<!doctype html><html dir='rtl' lang='ar'><meta charset='utf-8'>" +
                              "<body style='font-family:Segoe UI,Tahoma;background:#0f172a;color:#fff;padding:40px;line-height:1.8;'>" +
                              "<h2 style='color:#f43f5e'>⚠️ خطأ في تحميل الواجهة</h2>" +
                              "<pre style='background:#1e293b;padding:20px;border-radius:10px;white-space:pre-wrap;'>" +
                              System.Net.WebUtility.HtmlEncode(message) + "</pre></body></html>";
                webView.NavigateToString(html);
            }
            catch
            {
                MessageBox.Show(message, "DrivSync", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            AppendLog("WebView fatal: " + message, "ERROR");
        }

        // ══════════ مزامنة الحالة/الإحصائيات مع اللوحة ══════════
        private async Task PushFullStateToWeb()
        {
            // Resends everything the page displays, in this order: user, running flag, license,
            // then the history and dashboard statistics, which are awaited. It does nothing until
            // the page has reported ready.
            if (!_webReady) return;
            WebSetUser(_currentUser);
            WebSetBackupRunning(_isBackupRunning);
            UpdateLicenseUI();
            await UpdateBackupHistoryList();
            await UpdateDashboardStats();
        }

        /// <summary>
        /// Runs script in the page from any thread. It checks readiness, disposal and a null
        /// control first, then marshals to the UI thread with BeginInvoke when needed.
        /// </summary>
        private void InvokeJs(string script)
        {
            // Scripts sent before the page reports "ready" are dropped, not queued.
            // PushFullStateToWeb sends the whole state again once the page is ready.
            if (!_webReady || webView == null || IsDisposed) return;
            try
            {
                if (InvokeRequired)
                    BeginInvoke(new Action(() => SafeExecute(script)));
                else
                    SafeExecute(script);
            }
            catch (Exception ex) { AppendLog("InvokeJs: " + ex.Message, "ERROR"); }
        }

        private void SafeExecute(string script)
        {
            try
            {
                if (webView?.CoreWebView2 == null) return;
                // The returned task is discarded, so callers do not wait for the script to finish.
                // Only exceptions thrown synchronously by the call reach the catch.
                _ = webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex) { AppendLog("ExecuteScript: " + ex.Message, "ERROR"); }
        }

        /// <summary>
        /// Produces a JSON literal that is also a valid JavaScript expression. For example, a
        /// string containing a quote comes out quoted with the quote backslash-escaped. JsonOpts
        /// leaves Arabic and other non-ASCII characters unescaped.
        /// </summary>
        private static string J(object? value) => JsonSerializer.Serialize(value, JsonOpts);

        /// <summary>
        /// Each helper calls one function on the page's DrivSync object. String and object
        /// arguments go through J, while the int and bool are written as literals, such as
        /// DrivSync.setProgress(42).
        /// </summary>
        internal void WebSetStatus(string text) => InvokeJs("DrivSync.setStatus(" + J(text) + ")");
        internal void WebSetProgress(int value) => InvokeJs($"DrivSync.setProgress({value})");
        internal void WebSetBackupRunning(bool running) => InvokeJs("DrivSync.setBackupRunning(" + (running ? "true" : "false") + ")");
        internal void WebSetUser(string name) => InvokeJs("DrivSync.setUser(" + J(name) + ")");
        internal void WebToast(string text, string type = "info") => InvokeJs($"DrivSync.toast({J(text)}, {J(type)})");
        internal void WebPushNotification(string text) => InvokeJs("DrivSync.pushNotification(" + J(text) + ")");
        internal void WebUpdateStats(object stats) => InvokeJs("DrivSync.updateStats(" + J(stats) + ")");
        internal void WebSetHistory(System.Collections.IEnumerable rows) => InvokeJs("DrivSync.setHistory(" + J(rows) + ")");
        internal void WebAddLog(object row) => InvokeJs("DrivSync.addLogEntry(" + J(row) + ")");
        /// <summary>
        /// Sends a single object with show and text properties, not two separate arguments.
        /// </summary>
        internal void WebUpdateLicense(bool show, string text) => InvokeJs("DrivSync.updateLicense(" + J(new { show, text }) + ")");

        // ══════════ موصّلات صفحة الإعدادات (C# → JS → C#) ══════════

        // حفظ ملف CSV المُولَّد من الواجهة عبر نافذة الحفظ
        private void SaveExportedCsv(string content)
        {
            // Empty or whitespace content returns before any dialog opens. The suggested file name
            // includes the current date and time down to the minute.
            if (string.IsNullOrWhiteSpace(content)) return;
            using var dlg = new SaveFileDialog
            {
                Filter = "CSV (Excel)|*.csv",
                FileName = $"DrivSync_History_{DateTime.Now:yyyyMMdd_HHmm}.csv",
                Title = "تصدير سجل العمليات"
            };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            try
            {
                // UTF8Encoding(true) writes a byte order mark, which lets Excel detect UTF-8 and
                // show Arabic text correctly.
                File.WriteAllText(dlg.FileName, content, new UTF8Encoding(true));
                WebToast("تم التصدير بنجاح", "success");
            }
            catch (Exception ex) { WebToast("فشل التصدير: " + ex.Message, "error"); }
        }

        /// <summary>
        /// Runs the whole WhatsApp pairing sequence and reports each stage to the page through
        /// PushWaPhase. Any failed stage ends the run with an error phase.
        /// </summary>
        private async Task WhatsAppAutoConnectAsync()
        {
            // The flag is checked and set before the first await, so a second request arriving on
            // the UI thread while a flow is running returns at once. The finally block always
            // clears it.
            if (_waFlowBusy) return;
            _waFlowBusy = true;
            bool ar = _uiLang == "ar";
            try
            {
                // If the service already reports a connection, none of the setup steps run.
                var (_, connected, _) = await PushWhatsAppStateToWebAsync();
                if (connected)
                {
                    PushWaPhase("connected", ar ? "متصل" : "Connected");
                    return;
                }

                PushWaPhase("preparing", ar ? "جاري التحقق من Node..." : "Checking Node...");
                string? npmPath = await ResolveNpmPathAsync();
                if (npmPath == null)
                {
                    PushWaPhase("error", ar ? "تعذّر تجهيز Node" : "Could not prepare Node");
                    return;
                }

                // Packages are installed only when CheckDeps reports they are missing, so the
                // network is needed only on the first run or after the packages are removed.
                if (!CheckDeps().ok)
                {
                    PushWaPhase("preparing", ar ? "جاري تثبيت المكتبات (يحتاج إنترنت مرة واحدة، قد يستغرق دقيقة)..." : "Installing libraries (needs internet once, ~1 min)...");
                    if (!await RunNpmInstallAsync())
                    {
                        PushWaPhase("error", ar ? "فشل تثبيت المكتبات — تأكّد من الإنترنت ثم أعد المحاولة" : "Library install failed — check internet, then retry");
                        return;
                    }
                }

                if (!IsBrowserAvailable())
                {
                    PushWaPhase("error", ar ? "لا يوجد متصفح — ثبّت Google Chrome أو Microsoft Edge" : "No browser found — install Google Chrome or Microsoft Edge");
                    return;
                }

                PushWaPhase("preparing", ar ? "جاري تشغيل الخدمة..." : "Starting service...");
                if (!await EnsureServiceUpAsync())
                {
                    PushWaPhase("error", ar ? "تعذّر تشغيل الخدمة" : "Could not start the service");
                    return;
                }

                PushWaPhase("qr", ar ? "جاري توليد رمز QR..." : "Generating QR...");
                // Errors from this request are ignored. Success is judged only by the polling that
                // follows.
                try { await _waHttp.GetAsync($"{WaApiUrl()}/api/whatsapp/start-session"); } catch { }
                // The first wait is 12 polls, about 24 seconds. On timeout the session is deleted,
                // and after a 2.5 second pause a second wait of 20 polls, about 40 seconds, runs
                // before the flow gives up.
                if (await WaitForQrOrConnectedAsync(12)) return;

                WaLog(ar ? "♻️ الجلسة عالقة — تجديدها للحصول على رمز جديد" : "♻️ Session stuck — refreshing for a new QR", "warn");
                PushWaPhase("preparing", ar ? "جاري تجديد الجلسة..." : "Refreshing session...");
                try { await _waHttp.GetAsync($"{WaApiUrl()}/api/whatsapp/delete-session"); } catch { }
                await Task.Delay(2500);
                PushWaPhase("qr", ar ? "جاري توليد رمز QR..." : "Generating QR...");
                if (await WaitForQrOrConnectedAsync(20)) return;

                PushWaPhase("error", ar ? "لم يظهر الرمز في الوقت المتوقّع — اضغط إعادة المحاولة" : "QR didn't appear in time — press Retry");
            }
            catch (Exception ex)
            {
                PushWaPhase("error", ex.Message);
            }
            finally
            {
                _waFlowBusy = false;
            }
        }

        /// <summary>
        /// Forces a new QR code by deleting the current session. This uses the same busy flag as
        /// the full connect flow, so the two never run together.
        /// </summary>
        private async Task WhatsAppRefreshQrAsync()
        {
            if (_waFlowBusy) return;
            _waFlowBusy = true;
            bool ar = _uiLang == "ar";
            try
            {
                // EnsureServiceUpAsync may start the service here. Node and the packages are not
                // checked, however.
                if (!await EnsureServiceUpAsync())
                {
                    PushWaPhase("error", ar ? "الخدمة متوقّفة — اضغط ربط واتساب" : "Service is down — press Connect");
                    return;
                }
                PushWaPhase("preparing", ar ? "جاري توليد رمز جديد..." : "Generating a new code...");
                try { await _waHttp.GetAsync($"{WaApiUrl()}/api/whatsapp/delete-session"); } catch { }
                await Task.Delay(2500);
                PushWaPhase("qr", ar ? "جاري توليد رمز QR..." : "Generating QR...");
                if (await WaitForQrOrConnectedAsync(20)) return;
                PushWaPhase("error", ar ? "لم يظهر الرمز — أعد المحاولة" : "No QR appeared — try again");
            }
            catch (Exception ex)
            {
                PushWaPhase("error", ex.Message);
            }
            finally
            {
                _waFlowBusy = false;
            }
        }

        // ينتظر ظهور الرمز أو اكتمال الاقتران (كل ثانيتين حتى polls مرات)
        private async Task<bool> WaitForQrOrConnectedAsync(int polls)
        {
            bool ar = _uiLang == "ar";
            // Each round first waits 2 seconds and then queries the state. A connection is checked
            // before a QR code, so a session that reports both counts as connected. The method
            // returns false only after all polls come back with neither.
            for (int i = 0; i < polls; i++)
            {
                await Task.Delay(2000);
                var (_, connected, hasQr) = await PushWhatsAppStateToWebAsync();
                if (connected)
                {
                    PushWaPhase("connected", ar ? "تم الاتصال بنجاح ✅" : "Connected ✅");
                    return true;
                }
                if (hasQr)
                {
                    PushWaPhase("qr", ar ? "امسح الرمز من واتساب على هاتفك" : "Scan the code in WhatsApp on your phone");
                    return true;
                }
            }
            return false;
        }

        // يرجع مسار npm القابل للتشغيل: النظام المثبّت أولاً، ثم المضمّن خلف الكواليس
        private async Task<string?> ResolveNpmPathAsync()
        {
            // A system Node install is preferred. If npm.cmd is not in Program Files\nodejs, the
            // bare command "npm" is returned and resolved through PATH when it runs.
            if (IsNodeInstalled(out _))
            {
                string systemNpm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "npm.cmd");
                return File.Exists(systemNpm) ? systemNpm : "npm";
            }
            // The bundled Node is used only when no system install is found. Null means neither
            // source gave a usable npm.cmd.
            string? dir = await EnsureBundledNodeAsync();
            if (dir != null)
            {
                string local = Path.Combine(dir, "npm.cmd");
                if (File.Exists(local)) return local;
            }
            return null;
        }

        // يُجهّز Node من داخل التطبيق (لا يتطلّب تثبيتاً ولا صلاحيات) ويُضيفه لمسار البيئة
        private async Task<string?> EnsureBundledNodeAsync()
        {
            string nodeDir = Path.Combine(WaAppDir(), "Node");
            // A previous extraction is reused, so the archive is unpacked only once. PATH is still
            // extended on every call, because that change lasts only for the current process.
            if (File.Exists(Path.Combine(nodeDir, "node.exe")))
            {
                PrependToProcessPath(nodeDir);
                return nodeDir;
            }
            string zip = Path.Combine(WaAppDir(), "runtime", "node-win-x64.zip");
            if (!File.Exists(zip)) return null;
            try
            {
                WaLog("📦 جاري تجهيز Node المضمّن...", "info");
                // Extraction runs on a thread-pool thread to keep the UI responsive. Success is
                // then confirmed by checking for node.exe, not by the absence of an exception.
                await Task.Run(() => ExtractBundledNode(zip, nodeDir));
                if (File.Exists(Path.Combine(nodeDir, "node.exe")))
                {
                    PrependToProcessPath(nodeDir);
                    return nodeDir;
                }
            }
            catch (Exception ex)
            {
                WaLog("Node extract error: " + ex.Message, "error");
            }
            return null;
        }

        /// <summary>
        /// Unpacks the archive into a temporary folder, then moves whichever folder holds node.exe
        /// into place. That is either the archive root or the first top-level subfolder that
        /// contains it.
        /// </summary>
        private void ExtractBundledNode(string zip, string nodeDir)
        {
            string tmp = Path.Combine(WaAppDir(), "Node_extract_tmp");
            // Leftovers from an interrupted run are removed first, because ExtractToDirectory
            // throws if target files already exist.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            ZipFile.ExtractToDirectory(zip, tmp);
            string source = tmp;
            if (!File.Exists(Path.Combine(source, "node.exe")))
            {
                var sub = Directory.GetDirectories(tmp).FirstOrDefault(d => File.Exists(Path.Combine(d, "node.exe")));
                if (sub != null) source = sub;
            }
            // Directory.Move fails when the destination exists, so any old Node folder is deleted
            // before the move.
            if (Directory.Exists(nodeDir)) Directory.Delete(nodeDir, true);
            Directory.Move(source, nodeDir);
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
        }

        private void PrependToProcessPath(string dir)
        {
            try
            {
                string current = Environment.GetEnvironmentVariable("PATH") ?? "";
                // The comparison ignores case and trailing backslashes. For example, C:\App\Node\
                // already in PATH blocks adding C:\App\Node again. Only this process's environment
                // changes, and child processes started later inherit it.
                if (!current.Split(';').Any(p => string.Equals(p.TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                    Environment.SetEnvironmentVariable("PATH", dir + ";" + current);
            }
            catch { }
        }

        // هل يوجد متصفّح (Chrome أو Edge) لاستخدام البروفايل المخفي
        private bool IsBrowserAvailable()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] candidates =
            {
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
            };
            // Only these five fixed locations are checked. Chrome installed elsewhere or on
            // another drive is not detected.
            return candidates.Any(p => { try { return File.Exists(p); } catch { return false; } });
        }

        // يتأكّد من تشغيل خدمة واتساب فعلاً؛ يشغّلها عند الحاجة وينتظر حتى تكون جاهزة
        private async Task<bool> EnsureServiceUpAsync()
        {
            // A service that already responds is reused without changes.
            if (await IsServiceRunningAsync()) return true;
            // A port that is taken but not answering as the service is treated as held by a
            // leftover Node process. Those processes are killed and the port is checked again
            // after 1.5 seconds.
            if (IsPortInUse(WaPort()))
            {
                KillStrayNodeProcesses();
                await Task.Delay(1500);
                if (IsPortInUse(WaPort()))
                {
                    WaLog($"⚠️ المنفذ {WaPort()} مشغول", "error");
                    return false;
                }
            }
            // The WhatsApp window is created once and reused until it is disposed. Starting the
            // service is done through its auto-connect.
            if (_whatsAppForm == null || _whatsAppForm.IsDisposed)
                _whatsAppForm = new WhatsAppForm(_backupManager!);
            _whatsAppForm.StartWhatsAppAutoConnect();
            // The service gets up to 20 one-second checks, about 20 seconds, to respond before
            // failure is reported.
            for (int i = 0; i < 20; i++)
            {
                await Task.Delay(1000);
                if (await IsServiceRunningAsync()) return true;
            }
            return false;
        }

        /// <summary>
        /// Fixed per-user path, computed once when the class is first used.
        /// </summary>
        private static readonly string SyncCursorFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DriveBackupSystem", "sync_cursor.txt");

        private static readonly string[] RequiredWaPackages = new[] { "whatsapp-web.js", "express", "qrcode", "fs-extra" };
        /// <summary>
        /// One shared client is used for all requests to the local WhatsApp service. The 6 second
        /// timeout keeps a hung service from stalling the flow, and timeouts arrive as exceptions
        /// that the callers' empty catch blocks absorb.
        /// </summary>
        private static readonly HttpClient _waHttp = new() { Timeout = TimeSpan.FromSeconds(6) };
        // عرض الرقم المحفوظ مقنّعاً (•••• آخر 4 أرقام)
        internal static string Mask(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Shows only the last four characters. For example, "0501234567" becomes six bullets
            // followed by "4567", while any value of four characters or fewer is masked
            // completely, so "123" becomes three bullets.
            return s.Length > 4 ? new string('•', s.Length - 4) + s.Substring(s.Length - 4) : new string('•', s.Length);
        }

        // مزوّدات SMS: None لإيقاف الإرسال
        private static readonly string[] _smsProviderKeys =
            { "None", "Unifonic", "Msegat", "FourJawaly", "MobilyWebSMS", "Twilio", "GenericHttp" };

        // خيارات JSON موحّدة لحقن بيانات C# في الواجهة بدون لبس الترميز (يعيد السلاسل العربية صافية)
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    }
}
