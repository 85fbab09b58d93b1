/*
 * Main window of the backup app. It relays sign-up, login and license actions from the embedded
 * web page to the license API client, and blocks uploads unless the cached license is trial or
 * active. It sends new local backup_history rows to the cloud dashboard in small rounds, tracked
 * by a cursor saved to disk and guarded by a one-slot lock. It keeps a single running instance
 * through a named mutex plus a named event that brings the first window forward. It also builds
 * the backup manager, scheduler, WhatsApp, SMS and retention services, connects Google Drive and
 * runs manual backups. InitializeApplication must run before a backup or a sync can do work,
 * because until then _backupManager is null and both paths stop early.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Drive.v3;

namespace BACKUP
{
    public partial class Form1 : Form
    {
        // منع تشغيل أكثر من نسخة
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Used with SW_RESTORE only in the fallback path that brings an already-running instance's
        /// window back from minimized.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Win32 show-window command that restores a minimized or maximized window to its normal
        /// size and position.
        /// </summary>
        private const int SW_RESTORE = 9;

        /// <summary>
        /// Enables the license-server (API) feature.
        /// </summary>
        private const bool CLOUD_LICENSING_ENABLED = true;

        // Tracks whether the cursor has ever been loaded from disk.
        private bool _syncCursorLoaded = false;

        /// <summary>
        /// Set only when a Drive connect succeeds. The retention service reads it through a lambda,
        /// so it always sees the latest connection, not the value at wiring time.
        /// </summary>
        private DriveService _driveService;
        private BackupScheduler _backupScheduler;
        private BackupManager _backupManager;
        private WhatsAppForm _whatsAppForm;
        private FileBrowserForm _fileBrowserForm;
        /// <summary>
        /// Highest local backup_history Id the server has accepted, or one skipped after a 4xx
        /// rejection. 0 means nothing is synced yet, so every row counts as new. It is persisted to
        /// SyncCursorFile.
        /// </summary>
        private long _lastSyncedHistoryId;
        // One sync at a time, so two runs never send the same rows or overwrite each other's cursor.
        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// True only between the pre-flight pass and the finally block of StartBackupProcess.
        /// </summary>
        private bool _isBackupRunning;
        private bool _isClosingCompletely;
        /// <summary>
        /// Created fresh for each manual backup, then disposed and set to null in the finally
        /// block, so it is null whenever no backup is running.
        /// </summary>
        private CancellationTokenSource _cts;
        private NotifyIcon _trayIcon;
        private ContextMenuStrip _trayMenu;
        private System.ComponentModel.IContainer components;
        internal Microsoft.Web.WebView2.WinForms.WebView2 webView;
        private bool _waDepsBusy;
        private bool _waSvcBusy;
        private bool _waSvcLastKnown;
        private CancellationTokenSource _retentionPurgeCts;
        private RetentionService.RetentionPlan _lastDryRunPlan;
        private bool _webReady;
        private bool _waFlowBusy;

        // ==================== Unified Auth/License UI bridge (web) ====================
        // Pushes current auth + license state to index.html (DrivSync.setAuthState).
        private void PushAuthStateToWeb()
        {
            // user is null when signed out. license is null when nothing is cached. Plan fields
            // use ?. so a license without a plan sends nulls instead of throwing.
            var payload = new
            {
                authenticated = _api.IsAuthenticated,
                user = _api.IsAuthenticated ? new { name = _api.Auth.UserName, email = _api.Auth.UserEmail } : null,
                license = _api.CachedLicense == null ? null : new
                {
                    status = _api.CachedLicense.Status,
                    days = _api.CachedLicense.DaysRemaining,
                    plan = _api.CachedLicense.Plan?.Name,
                    slug = _api.CachedLicense.Plan?.Slug,
                    devices = _api.CachedLicense.Plan?.MaxDevices,
                    expires_at = _api.CachedLicense.ExpiresAt,
                },
                api = _api.BaseUrl,
                disclaimer = _api.DisclaimerAcknowledged,
            };
            // The handlers below call this after they change auth, license or disclaimer state, so
            // the page redraws from one snapshot and does not track changes itself.
            InvokeJs($"DrivSync.setAuthState({J(payload)})");
        }

        /// <summary>
        /// Checks the fields locally before any network call. For example, name "Al" with a
        /// 5-character password is refused with a warning and no request is sent, because the name
        /// needs at least 2 characters and the password at least 6.
        /// </summary>
        private async Task ApiRegisterAsync(System.Text.Json.JsonElement payload)
        {
            bool ar = _uiLang == "ar";
            string name = GetStr(payload, "name", "").Trim();
            string email = GetStr(payload, "email", "").Trim();
            // The password is not trimmed, unlike the other fields, so leading or trailing spaces
            // are part of it.
            string pass = GetStr(payload, "password", "");
            string phone = GetStr(payload, "phone", "").Trim();
            string country = GetStr(payload, "country", "").Trim();
            if (name.Length < 2 || string.IsNullOrWhiteSpace(email) || pass.Length < 6)
            {
                WebToast(ar ? "أدخل الاسم والبريد وكلمة مرور لا تقل عن 6 أحرف" : "Enter name, email and a password of at least 6 chars", "warning");
                return;
            }
            // Ties the new account to this machine; the same id is sent again by OnAuthSuccess
            // when the device is registered.
            string hardwareId = LicenseManager.GetHardwareId();
            // An empty phone or country is sent as null, not as an empty string.
            var r = await _api.RegisterAsync(name, email, pass, hardwareId,
                string.IsNullOrEmpty(phone) ? null : phone,
                string.IsNullOrEmpty(country) ? null : country,
                Environment.MachineName, Environment.OSVersion.VersionString, "2.0.0");
            // On success the account flow moves on to device registration and a license check
            // inside OnAuthSuccess. On failure the auth screen stays open with the error shown.
            if (r.Success)
            {
                WebToast(ar ? "🎉 تم إنشاء الحساب — تجربة مجانية 7 أيام" : "🎉 Account created — 7-day free trial", "success");
                await OnAuthSuccess();
            }
            else
            {
                WebToast((ar ? "❌ فشل التسجيل: " : "❌ Registration failed: ") + r.Message, "error");
                // A null server message becomes an empty string, so the script call always gets a
                // valid argument.
                InvokeJs($"DrivSync.setAuthError({J(r.Message ?? "")})");
            }
        }

        /// <summary>
        /// Same flow as registration: local field check, hardware-bound call, then OnAuthSuccess or
        /// an error shown on the auth screen.
        /// </summary>
        private async Task ApiLoginAsync(System.Text.Json.JsonElement payload)
        {
            bool ar = _uiLang == "ar";
            string email = GetStr(payload, "email", "").Trim();
            string pass = GetStr(payload, "password", "");
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(pass))
            {
                WebToast(ar ? "أدخل البريد وكلمة المرور" : "Enter email and password", "warning");
                return;
            }
            string hardwareId = LicenseManager.GetHardwareId();
            var r = await _api.LoginAsync(email, pass, hardwareId, Environment.MachineName, Environment.OSVersion.VersionString, "2.0.0");
            if (r.Success)
            {
                // r.User may be null; the greeting then has no name and does not throw.
                WebToast(ar ? "✅ مرحباً " + r.User?.Name : "✅ Welcome " + r.User?.Name, "success");
                await OnAuthSuccess();
            }
            else
            {
                WebToast((ar ? "❌ فشل الدخول: " : "❌ Login failed: ") + r.Message, "error");
                InvokeJs($"DrivSync.setAuthError({J(r.Message ?? "")})");
            }
        }

        /// <summary>
        /// Server sign-out first, then the page gets the signed-out state and the auth screen
        /// again.
        /// </summary>
        private async Task ApiLogoutAsync()
        {
            await _api.LogoutAsync();
            WebToast(_uiLang == "ar" ? "تم تسجيل الخروج" : "Signed out", "info");
            PushAuthStateToWeb();
            InvokeJs("DrivSync.showAuth()");
        }

        /// <summary>
        /// Re-queries the status, then updates both the web auth state and the local license
        /// banner.
        /// </summary>
        private async Task ApiRefreshLicenseAsync()
        {
            await _api.CheckStatusAsync();
            PushAuthStateToWeb();
            UpdateLicenseUI();
        }

        /// <summary>
        /// Runs after every successful login or registration.
        /// </summary>
        private async Task OnAuthSuccess()
        {
            // Register this device, then fetch license status.
            try
            {
                // Failures in device registration or the status check are ignored on purpose. The
                // auth screen still closes and the page shows whatever license state is cached,
                // instead of the user being stuck after a valid login.
                string hardwareId = LicenseManager.GetHardwareId();
                await _api.RegisterDeviceAsync(hardwareId, Environment.MachineName, Environment.OSVersion.VersionString, "2.0.0");
                await _api.CheckStatusAsync();
            }
            catch { }
            PushAuthStateToWeb();
            UpdateLicenseUI();
            InvokeJs("DrivSync.hideAuth()");
            // First run after auth → show disclaimer
            if (!_api.DisclaimerAcknowledged)
            {
                // The disclaimer opens over the main view once the auth screen is hidden, and
                // keeps appearing after each auth until it is acknowledged.
                InvokeJs("DrivSync.showDisclaimer()");
            }
        }

        /// <summary>
        /// Records the acknowledgement, then pushes state so the page sees the flag and stops
        /// showing the disclaimer.
        /// </summary>
        private void AcknowledgeDisclaimer()
        {
            _api.AcknowledgeDisclaimer();
            PushAuthStateToWeb();
        }

        /// <summary>
        /// Maps plans to the short keys the page expects. A null feature list becomes an empty
        /// array so the page can loop over it.
        /// </summary>
        private async Task ApiGetPlansAsync()
        {
            var plans = await _api.GetPlansAsync();
            var viewModel = plans.Select(p => new {
                slug = p.Slug,
                name = p.Name,
                desc = p.Description,
                price = p.Price,
                currency = p.Currency,
                days = p.DurationDays,
                devices = p.MaxDevices,
                features = p.Features ?? Array.Empty<string>(),
                featured = p.IsFeatured
            }).ToArray();
            // The list is sent even when empty, so the page clears stale plans. The error is shown
            // only when no plans came back and a fetch error is recorded.
            InvokeJs($"DrivSync.setPlansList({J(viewModel)})");
            if (plans.Count == 0 && !string.IsNullOrEmpty(_api.LastPlansError))
            {
                AppendLog($"Plans fetch failed: {_api.LastPlansError}", "ERROR");
                WebToast((_uiLang == "ar" ? "تعذّر جلب الباقات: " : "Could not fetch plans: ") + _api.LastPlansError, "error");
            }
        }

        // Enforces the 7-day trial and subscription.
        public async Task EnforceLicenseAsync()
        {
            // Signed out: show the auth screen and skip the status query entirely.
            if (!_api.IsAuthenticated)
            {
                InvokeJs("DrivSync.showAuth()");
                return;
            }
            PushAuthStateToWeb();
            // The disclaimer is shown but does not block the license check below.
            if (!_api.DisclaimerAcknowledged)
            {
                InvokeJs("DrivSync.showDisclaimer()");
            }
            var s = await _api.CheckStatusAsync();
            if (s == null) return; // offline/local cache
            // Only the exact strings "trial" and "active" count as valid. Any other status opens
            // the subscription screen with a warning.
            bool ok = s.Status == "trial" || s.Status == "active";
            if (!ok)
            {
                WebToast(_uiLang == "ar" ? "⚠️ اشتراكك غير مفعّل — اختر باقة لتفعيل الرفع" : "⚠️ No active subscription — pick a plan to enable uploads", "warning");
                InvokeJs("DrivSync.showSubscription()");
                // Loads the plan list so the subscription screen has choices to show.
                ApiGetPlansAsync();
            }
            // Second push reflects the status that was just fetched; the first push above showed
            // the cached state while the request was in flight.
            PushAuthStateToWeb();
        }

        // True when the account is trial / active — i.e. encrypted uploads may run.
        public bool HasActiveSubscription()
        {
            // Reads only the cached license, with no network call. A missing cache counts as
            // inactive, so uploads are refused until a status check succeeds.
            var s = _api.CachedLicense;
            return s != null && (s.Status == "trial" || s.Status == "active");
        }

        private void EnsureSyncCursorLoaded()
        {
            // Loads only once per run. The flag is set before the read, so a failed read is not
            // retried and the cursor stays at its current value.
            if (_syncCursorLoaded) return;
            _syncCursorLoaded = true;
            try
            {
                // A saved value is used only if it parses as a long and is above 0; otherwise the
                // in-memory cursor is left unchanged.
                if (File.Exists(SyncCursorFile) &&
                    long.TryParse(File.ReadAllText(SyncCursorFile).Trim(), out long saved) && saved > 0)
                    _lastSyncedHistoryId = saved;
            }
            catch { /* corrupt cursor → keep 0 (the first-run "near the head" seed runs instead) */ }
        }

        /// <summary>
        /// Creates the folder if needed. Write errors are ignored, so the cursor can then live only
        /// in memory until a later save succeeds.
        /// </summary>
        private void SaveSyncCursor()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SyncCursorFile)!);
                File.WriteAllText(SyncCursorFile, _lastSyncedHistoryId.ToString());
            }
            catch { }
        }

        // Startup: read the saved cursor, then run the first/incremental sync.
        private async Task InitCloudSyncAsync()
        {
            // First run: a cursor file is missing ⇒ start near the DB's current head so
            // older pre-existing history is never back-filled. Later runs only sync rows newer than the cursor.
            try
            {
                // Only when no cursor file exists yet. Once this branch saves one, later starts
                // skip it.
                if (!File.Exists(SyncCursorFile) && _backupManager != null)
                {
                    var hist = await _backupManager.GetHistoryAsync();
                    // Ids are sorted newest first, so index 200 is the 201st newest row.
                    var ids = hist?.Select(h => h.Id).OrderByDescending(x => x).ToList() ?? new List<int>();
                    // Example: with Ids 1 to 500, ids[200] is 300, so only rows 301 to 500 (200
                    // rows) are sent. With 200 rows or fewer, the cursor is 0 and all of them go.
                    long cursor = ids.Count > 200 ? ids[200] : 0; // sync a short recent window (≤~200 rows)
                    _lastSyncedHistoryId = cursor;
                    // Marks the cursor as loaded so EnsureSyncCursorLoaded does not read the file
                    // again in this run.
                    _syncCursorLoaded = true; // cursor is fresh; skip re-loading
                    SaveSyncCursor();
                    AppendLog($"[Sync] first run — back-filling newest rows (cursor={cursor})", "INFO");
                }
            }
            catch { }
            // Then run the normal sync (already-loaded cursor path).
            await SyncRecentBackupLogsAsync();
        }

        // Ships the newest local backup_history rows to the cloud dashboard. Incremental:
        // only rows with Id > the last synced local Id are sent; the cursor advances
        // per row only on server success. Never throws into the UI.
        private async Task SyncRecentBackupLogsAsync()
        {
            // These checks run before the lock is taken, so skipped calls never wait behind a
            // running sync.
            if (!_api.IsAuthenticated) { AppendLog("[Sync] not authenticated — skip", "INFO"); return; }
            if (_backupManager == null) { AppendLog("[Sync] backup manager null — skip", "INFO"); return; }
            // Both the delayed startup sync and the post-backup sync can arrive together. The
            // second one waits here, then sees the advanced cursor and sends only what is still
            // new.
            await _syncLock.WaitAsync();
            try
            {
                EnsureSyncCursorLoaded();
                // Rows are sent in ascending Id order so the cursor only moves forward. Example:
                // cursor 100 with 1200 newer rows sends the 500 lowest Ids above 100 this round.
                var all = await _backupManager.GetHistoryAsync();
                var newRows = (all ?? new List<BackupHistory>())
                    .Where(h => h.Id > _lastSyncedHistoryId)
                    .OrderBy(h => h.Id)
                    .Take(500)            // per-round cap; the rest is picked up next round
                    .ToList();
                if (newRows.Count == 0)
                {
                    AppendLog($"[Sync] no new rows (last id={_lastSyncedHistoryId})", "INFO");
                    return;
                }

                AppendLog($"[Sync] uploading {newRows.Count} backup log(s) to {_api.BaseUrl}", "INFO");
                string hwId = LicenseManager.GetHardwareId();
                int sent = 0, failed = 0;
                foreach (var h in newRows)
                {
                    // The status text is classified by marker: the Arabic success word or a check
                    // mark means success, the Arabic failure word or a cross means failed. A row
                    // with neither is sent as "skipped".
                    bool succeeded = h.Status.Contains("نجاح") || h.Status.Contains("✅");
                    bool failedRow = h.Status.Contains("فشل") || h.Status.Contains("❌");
                    string fid = h.FileId?.Trim() ?? "";
                    var hasFileId = !string.IsNullOrEmpty(fid);
                    // When the row has no provider, infer it from the stored file id:
                    //   "id:12345"  → Dropbox
                    //   "folder/x"  → Backblaze B2 path
                    //   no FileId   → the currently active storage
                    var provider = h.Provider;
                    // Example: an empty provider with FileId "id:abc" becomes dropbox, "bk/a.zip"
                    // becomes backblaze_b2, and "1AbC" becomes google_drive. With no FileId, the
                    // currently active storage setting decides.
                    if (string.IsNullOrEmpty(provider))
                        provider = !hasFileId
                            ? (_backupManager?.Config.ActiveStorage == StorageProviderKind.BackblazeB2 ? "backblaze_b2"
                              : _backupManager?.Config.ActiveStorage == StorageProviderKind.Dropbox ? "dropbox"
                              : "google_drive")
                            : fid.StartsWith("id:") ? "dropbox"
                            : fid.Contains('/') ? "backblaze_b2"
                            : "google_drive";

                    // A blank file name is sent as "(unnamed)". A Drive view URL is built only for
                    // google_drive rows that have a file id. The bucket is filled only for B2
                    // rows. Any WebNotify value other than 1 becomes 0. Failed rows carry their
                    // raw status text as the error.
                    var payload = new BackupLogPayload
                    {
                        HardwareId = hwId,
                        FileName = string.IsNullOrWhiteSpace(h.FileName) ? "(unnamed)" : h.FileName,
                        FileSize = h.FileSize,
                        Status = succeeded ? "success" : (failedRow ? "failed" : "skipped"),
                        MimeType = GuessMimeType(h.FileName),
                        DriveFileId = hasFileId ? fid : null,
                        DriveUrl = provider == "google_drive" && hasFileId ? $"https://drive.google.com/file/d/{fid}/view" : null,
                        DownloadUrl = string.IsNullOrWhiteSpace(h.DownloadUrl) ? null : h.DownloadUrl,
                        Provider = provider,
                        Bucket = provider == "backblaze_b2" ? _backupManager?.Config.Backblaze.BucketName : null,
                        WebNotification = h.WebNotify == 1 ? 1 : 0,
                        SourcePath = string.IsNullOrWhiteSpace(h.SourcePath) ? null : h.SourcePath,
                        ErrorMessage = failedRow ? h.Status : null,
                    };

                    // Each row is its own request, so a partial round still moves the cursor past
                    // every accepted row.
                    if (await _api.LogBackupAsync(payload))
                    {
                        sent++;
                        if (h.Id > _lastSyncedHistoryId) _lastSyncedHistoryId = h.Id; // advance only on success
                    }
                    else
                    {
                        failed++;
                        // An error starting with "HTTP 4", such as "HTTP 400", skips just that
                        // row. Any other text, including an empty one, ends the round, so later
                        // rows wait for the next sync.
                        string err = _api.LastBackupLogError ?? "";
                        AppendLog($"[Sync] row #{h.Id} REJECTED: {err}", "ERROR");
                        // 4xx = bad row (schema/validation) — log & skip; anything else = server down — stop & retry later.
                        if (!err.StartsWith("HTTP 4"))
                            break;
                        // 4xx: advance past it so a persistently-bad row can't wedge the cursor forever.
                        if (h.Id > _lastSyncedHistoryId) _lastSyncedHistoryId = h.Id;
                    }
                }
                // Also runs after a break, so rows accepted before the stop are not sent again
                // after a restart.
                SaveSyncCursor(); // persist the advanced cursor so restarts don't re-walk
                AppendLog($"[Sync] done — sent={sent} failed={failed}", "INFO");
            }
            catch (Exception ex)
            {
                // On an exception the cursor is not saved here. Any advance made in memory is kept
                // and saved by the next successful round.
                AppendLog("[Sync] exception: " + ex.Message, "ERROR");
            }
            finally { _syncLock.Release(); }
        }

        // Best-effort MIME from extension for the cloud "نوع الملف" column and file icons.
        private static string GuessMimeType(string fileName)
        {
            // A null name gives an empty extension and the octet-stream default. Lower-casing lets
            // ".PDF" match ".pdf".
            string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            return ext switch
            {
                ".zip" => "application/zip", ".rar" => "application/vnd.rar", ".7z" => "application/x-7z-compressed",
                ".gz" => "application/gzip", ".tar" => "application/x-tar",
                ".pdf" => "application/pdf",
                ".doc" => "application/msword", ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xls" => "application/vnd.ms-excel", ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".ppt" => "application/vnd.ms-powerpoint", ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                ".csv" => "text/csv", ".txt" => "text/plain", ".json" => "application/json", ".xml" => "application/xml",
                ".sql" => "application/sql", ".db" => "application/x-sqlite3", ".bak" => "application/octet-stream",
                ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif",
                ".mp4" => "video/mp4", ".mp3" => "audio/mpeg",
                _ => "application/octet-stream",
            };
        }

        /// <summary>
        /// Log file sits next to the executable.
        /// </summary>
        private readonly string _logFilePath = Path.Combine(Application.StartupPath, "backup_log.txt");
        /// <summary>
        /// One client instance shared by every auth, license and sync path, so they all see the
        /// same session and cached license.
        /// </summary>
        private readonly LicenseApiClient _api = new LicenseApiClient(null);
        /// <summary>
        /// Placeholder meaning "not connected", replaced by the Drive account name after a
        /// successful connect.
        /// </summary>
        private string _currentUser = "غير متصل";
        private readonly List<object> _waLogs = new List<object>();
        /// <summary>
        /// Every bilingual message picks Arabic only when this equals "ar"; any other value gives
        /// English.
        /// </summary>
        private string _uiLang = "ar";

        /// <summary>
        /// Static and held for the life of the process. It is null when another instance already
        /// owned the mutex, and InitializeApplication checks for that.
        /// </summary>
        private static Mutex _appMutex;
        private const string AppMutexId = "BackupSystemSingleInstanceMutex";
        private System.Windows.Forms.Timer _uiRefreshTimer;
        private bool _lastWhatsAppConnected = false;
        // Signal-to-bring-front event shared between instances.
        private const string AppEventName = "BackupSystem_BringToFront_Event";
        /// <summary>
        /// Auto-reset, so each Set from a second instance wakes the waiter exactly once.
        /// </summary>
        private System.Threading.EventWaitHandle _bringToFrontEvent;

        /// <summary>
        /// The single-instance check runs before InitializeComponent, so a second launch never
        /// builds any UI.
        /// </summary>
        public Form1()
        {
            if (IsApplicationAlreadyRunning())
            {
                try
                {
                    // Opens the event the first instance created; Set wakes that instance's
                    // waiter, which restores its window.
                    using (var ev = System.Threading.EventWaitHandle.OpenExisting(AppEventName))
                        ev.Set();
                }
                catch
                {
                    // Last-resort fallback: OpenExisting can fail in rare edge-cases. Try
                    // a direct window lookup of the other process with the same name.
                    try
                    {
                        // Fallback: the first other process with the same name is used. If its
                        // window handle is zero, the loop stops without activating anything.
                        var current = System.Diagnostics.Process.GetCurrentProcess();
                        foreach (var p in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
                        {
                            if (p.Id == current.Id) continue;
                            var h = p.MainWindowHandle;
                            if (h == IntPtr.Zero) break;
                            ShowWindow(h, SW_RESTORE);
                            SetForegroundWindow(h);
                            break;
                        }
                    }
                    catch { /* nothing else we can do */ }
                }
                // Ends the process right away, so the constructor never goes past this point in a
                // second instance.
                Environment.Exit(0);
                return;
            }

            // Background waiter: blocks on the named event and asks the UI thread to
            // restore + activate this window every time a 2nd instance launches.
            _bringToFrontEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, AppEventName);
            System.Threading.Tasks.Task.Run(() =>
            {
                // The waiter runs on a pool thread and blocks in WaitOne. It stops once the form
                // is disposed or any exception is thrown; a signal that comes before the window
                // has a handle is skipped, since BeginInvoke would fail.
                while (_bringToFrontEvent != null)
                {
                    try
                    {
                        // WaitOne with no timeout blocks until a second instance signals.
                        if (!_bringToFrontEvent.WaitOne()) continue;
                        if (this.IsDisposed) break;
                        if (!this.IsHandleCreated) continue;
                        // BeginInvoke moves the restore onto the UI thread, since the waiter runs
                        // on a pool thread.
                        this.BeginInvoke((MethodInvoker)delegate { ShowWindowSelf(); });
                    }
                    catch { break; }
                }
            });
            // Built only after the single-instance check has passed, so a second launch creates no
            // controls.
            InitializeComponent();
            var cloudIcon = CreateCloudIcon();
            this.Icon = cloudIcon;
            InitializeTrayComponents(cloudIcon);
            this.FormClosing += Form1_FormClosing;
            this.Load += Form1_LoadAsync;
            this.Resize += Form1_Resize;

            // Background UI Refresh Timer (2s interval)
            _uiRefreshTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            // Each tick only polls the WhatsApp connection flag and does nothing until the form
            // exists.
            _uiRefreshTimer.Tick += UiRefreshTimer_Tick;
            _uiRefreshTimer.Start();
        }

        /// <summary>
        /// Uses the local LicenseManager, not the API client, so it works offline.
        /// </summary>
        private void UpdateLicenseUI()
        {
            // Read the local license status and push it to the web shell.
            int licenseStatus = LicenseManager.IsLicensed();
            string expiryDateStr = LicenseManager.GetExpiryDate();
            bool trialStarted = LicenseManager.IsTrialStarted();
            int trialDays = LicenseManager.GetTrialDaysRemaining();
            bool isTrialActive = trialStarted && trialDays > 0;

            int daysLeft = 9999;
            // An unparseable expiry keeps daysLeft at 9999. (int) truncates toward zero, so 4.9
            // days shows as 4.
            if (DateTime.TryParse(expiryDateStr, out DateTime eDate))
            {
                daysLeft = (int)(eDate - DateTime.Now).TotalDays;
            }

            bool expiredOrInactive = (licenseStatus == 0 || licenseStatus == 4);
            bool isAr = _uiLang == "ar";
            bool showBanner = true;
            string text;
            // Codes 0 or 4 take this branch. Example: expiry 5 days ahead shows "Renew (5d)".
            // Expiry 30 days ahead, or unparseable, shows the PRO label with the banner hidden.
            if (expiredOrInactive)
            {
                if (daysLeft <= 10)
                    text = isAr ? $"⚠️ تجديد ({daysLeft} يوم)" : $"⚠️ Renew ({daysLeft}d)";
                else { text = isAr ? "نسخة PRO ✨" : "PRO ✨"; showBanner = false; }
            }
            else if (isTrialActive)
            {
                text = isAr ? $"⏳ تجريبي — متبقي {trialDays} يوم" : $"⏳ Trial — {trialDays} days left";
            }
            else
            {
                text = isAr ? "❌ تفعيل الآن" : "❌ Activate now";
                // Only when the code is neither 0 nor 4 and no trial is running.
                DisableBackupFunctions();
            }
            WebUpdateLicense(showBanner, text);
        }

        /// <summary>
        /// Only writes the inactive notice to the status line.
        /// </summary>
        private void DisableBackupFunctions()
        {
            WebSetStatus("⚠️ النسخة غير مفعلة.");
        }
        /// <summary>
        /// Edge-triggered: status and tray text change only when the connection flips, not on every
        /// 2-second tick.
        /// </summary>
        private void UiRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (_whatsAppForm != null)
            {
                bool currentConnected = _whatsAppForm.IsConnected;
                if (currentConnected != _lastWhatsAppConnected)
                {
                    _lastWhatsAppConnected = currentConnected;
                    WebSetStatus(currentConnected ? "🟢 WhatsApp متصل" : "⚪ WhatsApp غير متصل");
                    UpdateTrayIconText();
                }
            }
        }
        /// <summary>
        /// Requests initial ownership. If another process already holds the mutex, this handle is
        /// closed and the field set to null.
        /// </summary>
        private bool IsApplicationAlreadyRunning()
        {
            _appMutex = new Mutex(true, AppMutexId, out bool createdNew);
            if (!createdNew)
            {
                _appMutex.Close();
                _appMutex = null;
            }
            return !createdNew;
        }

        /// <summary>
        /// Order matters: the manager is created first, since the scheduler, WhatsApp, SMS and
        /// retention wiring all take or use it.
        /// </summary>
        private void InitializeApplication()
        {
            if (_appMutex == null)
            {
                this.Close();
                return;
            }

            // Initialize backup manager with notification delegate
            _backupManager = new BackupManager(BackupManagerNotificationDelegate);

            // Initialize scheduler
            _backupScheduler = new BackupScheduler(_backupManager);
            // Scheduled backups report back through this handler instead of through
            // StartBackupProcess.
            _backupScheduler.BackupCompleted += OnScheduledBackupCompleted;

            // Sync newest local logs to the cloud dashboard in the background
            // (independent of Drive/WhatsApp readiness; incremental).
            _ = Task.Run(async () => { try { await System.Threading.Tasks.Task.Delay(5000); await InitCloudSyncAsync(); } catch { } }); // let storage provider connect first

            // Auto-connect the active storage provider invisibly.
            WebSetStatus("جاري تهيئة النظام...");
            // Started without awaiting. The cloud sync queued just above waits 5 seconds first so
            // the provider has a chance to connect.
            _ = BuildActiveStorageProviderAsync();

            // Initialize WhatsApp service
            if (_whatsAppForm == null)
                _whatsAppForm = new WhatsAppForm(_backupManager);

            // Auto-connect starts only when WhatsApp notifications are enabled in config.
            if (_backupManager.WhatsAppNotificationsEnabled())
            {
                WebSetStatus("جاري تشغيل خدمة الواتساب...");
                _whatsAppForm.StartWhatsAppAutoConnect();
            }

            // Pass the file-sending delegate to BackupManager
            _backupManager.SetWhatsAppFileSender(async (filePath, message) =>
            {
                // Safety: re-create the form if it was disposed, so the
                // backup notification stays non-fatal.
                if (_whatsAppForm == null || _whatsAppForm.IsDisposed)
                {
                    // Recreates the form if it was never built or was disposed, so a backup
                    // notification does not hit a dead form.
                    _whatsAppForm = new WhatsAppForm(_backupManager);
                    _whatsAppForm.StartWhatsAppAutoConnect();
                }
                try
                {
                    // Send errors are logged and not rethrown, so a failed notification never
                    // fails the backup.
                    await _whatsAppForm.SendBackupFileNotification(filePath, message);
                }
                catch (Exception ex)
                {
                    AppendLog("WhatsApp Send Error: " + ex.Message, "ERROR");
                }
            });

            // Recovery (before a backup, during the per-source reports and from the watchdog)
            // restarts the service; the watchdog checks it every 30 minutes while WhatsApp
            // notifications are on.
            _backupManager.SetWhatsAppRestarter(WaRestartServiceAsync);
            // Started after the restarter is set, so the watchdog has a way to recover the
            // service.
            _backupManager.StartWhatsAppMonitoring();

            // 📞 Wire the call-SMS service — independent of WhatsApp.
            _backupManager.SetSmsService(new SmsService(_backupManager.Config.Sms, (msg) =>
            {
                // SMS messages only go to the app log; the callback finishes at once.
                AppendLog("[SMS] " + msg, "INFO");
                return Task.CompletedTask;
            }));

            // ♻️ Retention purge — wired here, after the application is fully up.
            _backupManager.SetRetentionService(new RetentionService(
                _backupManager,
                () => _driveService,
                (msg) => { AppendLog("[Retention] " + msg, "INFO"); return Task.CompletedTask; }));
            // ⏱ Then start the background purge loop.
            StartRetentionPurgeTimer();

            // Update UI and System Tray
            UpdateLicenseUI();
        }

        /// <summary>
        /// interactive=false is the silent background connect: no "connecting" status, no success
        /// toast, and no browser sign-in.
        /// </summary>
        private async Task InitializeGoogleDriveAsync(bool interactive = true)
        {
            if (this.IsDisposed) return;
            try
            {
                if (interactive) WebSetStatus("جاري الاتصال بجوجل درايف...");
                // A background Drive connect must not open the browser sign-in page
                // on its own; cached tokens are still used silently — only the
                // interactive browser redirect is gated by `interactive`.
                var driveService = await GoogleDriveHelper.CreateDriveServiceAsync_Embedded(_backupManager?.Config.GoogleDrive.ClientSecretFile ?? "client_secret.json", this, interactive);

                // On success the service is handed to the manager and scheduler before the
                // scheduler starts, so scheduled runs never begin without Drive.
                if (driveService != null)
                {
                    _driveService = driveService;
                    // The returned account name becomes _currentUser, shown in the header and used
                    // by the tray text.
                    _currentUser = await GoogleDriveHelper.GetUserInfoAsync(_driveService);

                    if (!this.IsDisposed)
                    {
                        WebSetStatus("🟢 متصل بجوجل درايف");
                        WebSetUser(_currentUser);
                        WebSetBackupRunning(false);
                        UpdateTrayIconText();
                    }

                    _backupManager?.SetDriveService(_driveService);
                    _backupScheduler?.SetDriveService(_driveService);

                    // Start scheduler if enabled
                    if (_backupScheduler?.GetConfig().IsEnabled == true)
                    {
                        // Starts only when the scheduler config is enabled.
                        _backupScheduler.Start();
                    }

                    // Update UI with drive info
                    await UpdateDashboardStats();
                    await UpdateBackupHistoryList();
                    PushDriveStateToWeb();
                    if (interactive) WebToast("تم الاتصال كـ " + _currentUser, "success");
                }
                else
                {
                    // The last error code, if any, explains why no service came back.
                    var err = GoogleDriveHelper.LastError;
                    // A background connect with no valid Drive credentials is not
                    // an error — just reflect the idle state.
                    if (!interactive && (err?.Code == "needs_signin" || err?.Code == "missing_secret"))
                    {
                        WebSetStatus("⚪ غير متصل بـ Google Drive");
                        await UpdateDashboardStats();
                        await UpdateBackupHistoryList();
                        PushDriveStateToWeb();
                        return;
                    }
                    // A null or unknown code falls through to the generic connect-failure message.
                    string msg = err?.Code switch
                    {
                        "needs_signin"   => "⚪ اضغط الاتصال لتسجيل الدخول",
                        "missing_secret" => "⚠️ اختر ملف client_secret.json من إعدادات Drive",
                        "invalid_secret" => "⚠️ ملف client_secret.json غير صالح (نوعه يجب أن يكون Desktop app)",
                        "cancelled"      => "تم إلغاء تسجيل الدخول",
                        _                => "⚠️ فشل الاتصال بجوجل درايف"
                    };
                    WebSetStatus(msg);
                    await UpdateDashboardStats();
                    await UpdateBackupHistoryList();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends up in the status line instead of reaching the caller.
                WebSetStatus($"❌ خطأ: {ex.Message}");
            }
        }

        /// <summary>
        /// Pre-flight checks run in a fixed order: subscription, manager, storage connection,
        /// sources. The first one that fails logs one line and returns.
        /// </summary>
        private async Task StartBackupProcess()
        {
            if (this.IsDisposed) return;

            bool ar = _uiLang == "ar";

            // Pre-flight: diagnostic log so we can answer "why isn't a
            // notification going out?" without guessing. Each refusal path
            // writes one line so the user can see exactly which check failed.
            AppendLog("=== StartBackupProcess invoked ===", "INFO");

            // Subscription gate — uploads (encrypt/compress/send to storage) only run
            // while the account has a trial/active license. Inactive → prompt to pick a plan.
            if (!HasActiveSubscription())
            {
                // Uses the cached license only; the plan list loads in the background for the
                // subscription screen.
                AppendLog("StartBackup ABORT: subscription inactive", "INFO");
                WebToast(ar ? "🔒 الرفع متوقّف — اشتراكك غير مفعّل" : "🔒 Upload disabled — no active subscription", "warning");
                InvokeJs("DrivSync.showSubscription()");
                _ = ApiGetPlansAsync();
                return;
            }

            if (_backupManager == null)
            {
                AppendLog("StartBackup ABORT: _backupManager is null", "ERROR");
                WebToast(ar ? "⚠️ النظام لم يكتمل تهيئته، انتظر قليلاً..." : "⚠️ System still initializing, please wait...", "warning");
                return;
            }
            if (!_backupManager.IsConnected)
            {
                AppendLog("StartBackup ABORT: storage provider not connected", "ERROR");
                bool b2 = _backupManager.Config.ActiveStorage == StorageProviderKind.BackblazeB2;
                WebToast(ar ? (b2 ? "❌ غير متصل بـ Backblaze B2. تحقق من الإعدادات." : "❌ غير متصل بجوجل درايف. تحقق من ملف Client Secret في الإعدادات.") : (b2 ? "❌ Not connected to Backblaze B2. Check Settings." : "❌ Not connected to Google Drive. Check Client Secret in Settings."), "error");
                WebSetStatus(ar ? "❌ التخزين غير متصل" : "❌ Storage not connected");
                return;
            }
            var sources = _backupManager.Config.Sources;
            // A list whose paths are all blank counts as having no sources. For example, one
            // source with Path "  " is refused.
            if (sources == null || sources.Count == 0
                || sources.All(s => string.IsNullOrWhiteSpace(s.Path)))
            {
                AppendLog("StartBackup ABORT: no valid sources configured", "ERROR");
                WebToast(ar ? "⚠️ لا توجد مسارات للنسخ. أضف مسار من «الإعدادات → إعدادات متقدّمة»." : "⚠️ No backup paths. Add one from Settings → Advanced.", "warning");
                return;
            }
            AppendLog($"StartBackup PASS pre-flight. {sources.Count} sources, Drive=OK, WhatsApp.SendNotifications={_backupManager.Config.WhatsApp.SendBackupNotifications}", "INFO");

            WebToast(ar ? "🚀 بدأت عملية النسخ الاحتياطي..." : "🚀 Backup started...", "info");
            // Token for this run only; the finally block disposes it and sets it to null.
            _cts = new CancellationTokenSource();
            _isBackupRunning = true;
            WebSetBackupRunning(true);
            WebSetProgress(0);
            bool cancelled = false;

            try
            {
                AppendLog("StartBackup: calling BackupManager.StartBackup", "INFO");
                // The backup itself runs on a pool thread; progress text and values go through the
                // WebSet callbacks.
                await Task.Run(async () =>
                {
                    await _backupManager.StartBackup(
                        progressText => WebSetStatus(progressText),
                        progressValue => WebSetProgress(progressValue),
                        _cts.Token
                    );
                });
                AppendLog("StartBackup: BackupManager.StartBackup returned", "INFO");
            }
            catch (OperationCanceledException)
            {
                // Cancellation sets the flag so the finally block shows "cancelled" and skips the
                // result notifications.
                cancelled = true;
                AppendLog("StartBackup: cancelled by user", "INFO");
            }
            catch (Exception ex)
            {
                AppendLog("StartBackup EXCEPTION: " + ex.GetType().Name + " — " + ex.Message + "\n" + ex.StackTrace, "ERROR");
                if (!this.IsDisposed)
                {
                    WebSetStatus($"❌ فشل: {ex.Message}");
                    WebToast((ar ? "❌ فشل النسخ: " : "❌ Backup failed: ") + ex.Message, "error");
                }
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the running flag and UI
                // always reset.
                _isBackupRunning = false;
                _cts?.Dispose();
                _cts = null;
                if (!this.IsDisposed)
                {
                    WebSetProgress(0);
                    WebSetBackupRunning(false);
                    WebSetStatus(cancelled ? "تم الإلغاء" : "🟢 جاهز");
                }

                if (!cancelled)
                {
                    // After a run that was not cancelled, in this order: refresh history and
                    // stats, sync the new rows to the cloud, then notify.
                    _ = Task.Run(async () => {
                        await UpdateBackupHistoryList();
                        await UpdateDashboardStats();
                        // Push the just-written backup_history rows to the cloud dashboard.
                        try { await SyncRecentBackupLogsAsync(); } catch { }
                        // A null job status counts as "completed". A status containing "errors"
                        // gives the warning. A status with neither word sends no notification.
                        string jobStatus = _backupManager?.CurrentJobStatus ?? "مكتمل";
                        bool hasFailures = jobStatus.Contains("أخطاء");
                        if (jobStatus.Contains("مكتمل") && !hasFailures)
                        {
                            WebPushNotification("انتهت عملية النسخ الاحتياطي بنجاح ✅");
                            ShowBalloonTip("تم بنجاح", "انتهت عملية النسخ الاحتياطي.", ToolTipIcon.Info);
                        }
                        else if (hasFailures)
                        {
                            WebPushNotification("اكتمل النسخ مع وجود أخطاء ⚠️");
                            ShowBalloonTip("تحذير", "اكتمل النسخ مع وجود أخطاء.", ToolTipIcon.Warning);
                        }
                    });
                }
                else
                {
                    // The cancelled path notifies right away, with no history refresh or cloud
                    // sync.
                    WebPushNotification("تم إيقاف النسخ يدوياً 🛑");
                    ShowBalloonTip("إيقاف", "تم إيقاف النسخ يدوياً.", ToolTipIcon.Warning);
                }
            }
        }
    }
}
