/*
 * Connects the main window to the backup engine and to the embedded web page. Backup history and
 * the local SQLite file tracker are turned into dashboard rows and statistics, which are sent to
 * the page through the Web* helpers and InvokeJs. Button handlers and the Save*FromWeb methods
 * take values from dialogs or JSON payloads, write them into the shared _backupManager config or
 * the scheduler, save, and push the config back so the page shows what was stored. The tray icon,
 * hiding on minimise and the close prompt keep the process running in the background. Only
 * _isClosingCompletely lets FormClosing run its cleanup. Most handlers return early while
 * _backupManager is null.
 */
namespace BACKUP;

public partial class Form1 : Form
{
    /// <summary>
    /// Runs the refresh on a thread-pool task so the scheduler's callback is not blocked. The three
    /// steps run in order: history, then stats, then log sync. The first exception skips the
    /// remaining steps and is only written to the log file. The IsDisposed check stops work from
    /// being queued for a form that has closed.
    /// </summary>
    void OnScheduledBackupCompleted(object sender, DateTime when)
    {
        if (IsDisposed) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await UpdateBackupHistoryList();
                await UpdateDashboardStats();
                await SyncRecentBackupLogsAsync();
            }
            catch (Exception ex)
            {
                AppendLog("Scheduled post-backup sync failed: " + ex.Message, "ERROR");
            }
        });
    }

    /// <summary>
    /// Sorts a free-text engine message into one of three labels by looking for Arabic keywords.
    /// Success is tested first, so a message containing both a success word and a failure word is
    /// shown as success. The files and size columns get "-" because a message carries neither. The
    /// method finishes synchronously.
    /// </summary>
    async Task BackupManagerNotificationDelegate(string message)
    {
        bool success = message.Contains("نجاح") || message.Contains("انتهى") || message.Contains("مكتمل");
        bool failure = message.Contains("فشل") || message.Contains("خطأ");
        string status = success ? "✅ نجاح" : failure ? "❌ فشل" : "ℹ️ معلومات";
        WebAddLog(new { time = DateTime.Now.ToString("HH:mm:ss"), status, files = "-", size = "-", details = message });
        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds at most 300 table rows, newest first. Each history entry counts as one file. Its
    /// status is reduced to success, failure or info by matching either the Arabic word or the
    /// check or cross emoji. For example, any status containing "✅" becomes the success label.
    /// </summary>
    async Task UpdateBackupHistoryList()
    {
        if (_backupManager == null) return;
        try
        {
            var history = await _backupManager.GetHistoryAsync();
            // A null history still sends an empty array, so the page clears its table instead of
            // keeping old rows.
            if (history == null) { WebSetHistory(Array.Empty<object>()); return; }
            var rows = history.OrderByDescending(h => h.Date).Take(300).Select(h =>
            {
                string status = h.Status;
                string icon = status.Contains("نجاح") || status.Contains("✅") ? "✅ نجاح"
                            : status.Contains("فشل") || status.Contains("❌") ? "❌ فشل"
                            : "ℹ️ معلومات";
                return new { time = h.Date.ToString("yyyy-MM-dd HH:mm"), status = icon, files = "1",
                        size = BackupManager.FormatFileSize(h.FileSize), details = h.FileName };
            }).ToList();
            WebSetHistory(rows);
        }
        catch (Exception ex) { AppendLog("UpdateBackupHistoryList error: " + ex.Message, "ERROR"); }
    }
    /// <summary>
    /// Counts tracked files whose Status is either the Arabic completed word or 'Synced', read from
    /// the tracker database under the roaming AppData folder. A missing database file or any error
    /// returns 0, so the dashboard shows zero instead of failing.
    /// </summary>
    long GetTotalUploadedFilesFromDB()
    {
        string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DriveBackupSystem", "file_tracker.db");
        if (!File.Exists(dbPath)) return 0;
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};");
            conn.Open();
            using var cmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT COUNT(*) FROM LocalFiles WHERE Status = 'مكتمل' OR Status = 'Synced'", conn);
            object? result = cmd.ExecuteScalar();
            return result != null && result != DBNull.Value ? Convert.ToInt64(result) : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Same filter as the file count, but sums FileSize. SUM returns NULL when no rows match, so
    /// the DBNull check turns that case into 0.
    /// </summary>
    long GetTotalUploadedSizeFromDB()
    {
        string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DriveBackupSystem", "file_tracker.db");
        if (!File.Exists(dbPath)) return 0;
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};");
            conn.Open();
            using var cmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT SUM(FileSize) FROM LocalFiles WHERE Status = 'مكتمل' OR Status = 'Synced'", conn);
            object? result = cmd.ExecuteScalar();
            return result != null && result != DBNull.Value ? Convert.ToInt64(result) : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Combines the manager's history list with the tracker totals into one stats object for the
    /// page. The last-run search also accepts a third keyword that the success-rate count does not.
    /// An entry can therefore be the "last run" without counting toward the rate.
    /// </summary>
    async Task UpdateDashboardStats()
    {
        if (_backupManager == null) return;
        try
        {
            var history = (await _backupManager.GetHistoryAsync())?.ToList() ?? new List<BackupHistory>();

            long totalFiles = GetTotalUploadedFilesFromDB();
            long totalSize  = GetTotalUploadedSizeFromDB();

            bool isScheduled = _backupScheduler?.GetConfig().IsEnabled ?? false;
            var lastBackup = history.OrderByDescending(x => x.Date)
                .FirstOrDefault(x => x.Status.Contains("نجاح") || x.Status.Contains("تم") || x.Status.Contains("✅"));
            bool ar = _uiLang == "ar";
            // With no successful entry, the text tells an empty history apart from a history that
            // only has failures or info entries.
            string lastRunTime = lastBackup != null ? GetRelativeTime(lastBackup.Date)
                               : (history.Count == 0 ? (ar ? "لا يوجد" : "None") : (ar ? "لم ينجح بعد" : "No success yet"));

            int total = history.Count;
            int successes = history.Count(h => h.Status.Contains("نجاح") || h.Status.Contains("✅"));
            // The rate is rounded to a whole percent. For example, 7 successes out of 9 entries
            // gives 77.8, shown as 78.
            int rate = total > 0 ? (int)Math.Round(100.0 * successes / total) : 0;
            // Counts entries whose local date part equals today, whatever their status.
            int today = history.Count(h => h.Date.Date == DateTime.Today);
            // Uses integer division. For example, 10,000,000 bytes over 3 files gives an average
            // of 3,333,333 bytes.
            long avg = totalFiles > 0 ? totalSize / totalFiles : 0;

            bool driveOn = _driveService != null;
            bool waOn = _whatsAppForm?.IsConnected ?? false;
            string liveStatus = (driveOn ? "✓" : "✗") + " Drive · " + (waOn ? "✓" : "✗") + " WhatsApp";

            // Rate and average show "—" when there is nothing to divide by, not 0%.
            WebUpdateStats(new
            {
                lastRun = lastRunTime,
                schedule = isScheduled ? (ar ? "نشطة" : "Active") : (ar ? "متوقفة" : "Stopped"),
                totalSize = BackupManager.FormatFileSize(totalSize),
                totalFiles = totalFiles.ToString(),
                successRate = total > 0 ? (rate + "%") : "—",
                today = today.ToString(),
                avgSize = totalFiles > 0 ? BackupManager.FormatFileSize(avg) : "—",
                liveStatus
            });
        }
        catch (Exception ex) { AppendLog("UpdateDashboardStats error: " + ex.Message, "ERROR"); }
    }

    /// <summary>
    /// Picks the first bucket that fits. For example, 90 minutes is not under 60 minutes but is 1.5
    /// hours, giving "1h ago". 30 hours gives "Yesterday", 3.5 days gives "3 days ago", and 7 days
    /// or more falls back to a plain date. A future date has a negative difference and reads as
    /// "Just now".
    /// </summary>
    string GetRelativeTime(DateTime date)
    {
        TimeSpan diff = DateTime.Now - date;
        bool ar = _uiLang == "ar";
        if (diff.TotalSeconds < 60) return ar ? "منذ لحظات" : "Just now";
        if (diff.TotalMinutes < 60) return ar ? $"منذ {(int)diff.TotalMinutes} دقيقة" : $"{(int)diff.TotalMinutes} min ago";
        if (diff.TotalHours < 24) return ar ? $"منذ {(int)diff.TotalHours} ساعة" : $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 2) return ar ? "أمس" : "Yesterday";
        if (diff.TotalDays < 7) return ar ? $"منذ {(int)diff.TotalDays} أيام" : $"{(int)diff.TotalDays} days ago";
        return date.ToString("yyyy/MM/dd");
    }
    /// <summary>
    /// Draws a 64×64 icon from four overlapping indigo ellipses that form a cloud. A white line
    /// with an arrow cap at its y=18 end points upward. The bitmap is disposed after GetHicon has
    /// made the icon handle.
    /// </summary>
    Icon CreateCloudIcon()
    {
        int size = 64; using var bmp = new Bitmap(size, size); using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.Clear(Color.Transparent);
        using var brush = new SolidBrush(Color.FromArgb(99, 102, 241));
        g.FillEllipse(brush, 10, 20, 25, 25); g.FillEllipse(brush, 25, 10, 30, 30); g.FillEllipse(brush, 45, 22, 18, 18); g.FillEllipse(brush, 20, 25, 35, 20);
        using var p = new Pen(Color.White, 3) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor };
        g.DrawLine(p, size / 2, 40, size / 2, 18);
        return Icon.FromHandle(bmp.GetHicon());
    }

    /// <summary>
    /// Drive is re-initialised only when the settings dialog closes with OK. Cancel leaves the
    /// current connection as it is.
    /// </summary>
    void BtnSettings_Click(object sender, EventArgs e)
    {
        if (_backupManager == null) return;
        using var form = new SettingsForm(_backupManager);
        if (form.ShowDialog() == DialogResult.OK)
            InitializeGoogleDriveAsync(true);
    }

    /// <summary>
    /// Stats are refreshed after the scheduler dialog whatever its result, so the schedule state on
    /// the dashboard matches any change.
    /// </summary>
    void BtnSchedule_Click(object sender, EventArgs e)
    {
        if (_backupScheduler == null) return;
        using var form = new SchedulerForm(_backupScheduler); form.ShowDialog(); UpdateDashboardStats();
    }

    /// <summary>
    /// Keeps one WhatsApp window and reuses it across clicks. It is rebuilt only when null or
    /// disposed. Auto-connect starts only when a new window is created with KeepSessionAlive on.
    /// </summary>
    void BtnWhatsApp_Click(object sender, EventArgs e)
    {
        if (_backupManager == null) return;
        if (_whatsAppForm == null || _whatsAppForm.IsDisposed)
        {
            _whatsAppForm = new WhatsAppForm(_backupManager);
            if (_backupManager.Config.WhatsApp.KeepSessionAlive) _whatsAppForm.StartWhatsAppAutoConnect();
        }
        _whatsAppForm.ShowInterface();
    }

    void BtnEmail_Click(object sender, EventArgs e)
    {
        if (_backupManager == null) return;
        using var form = new EmailSettingsForm(_backupManager); form.ShowDialog();
    }

    /// <summary>
    /// The file browser is non-modal and reused. Activate brings an already open window to the
    /// front.
    /// </summary>
    void BtnFileBrowser_Click(object sender, EventArgs e)
    {
        if (_backupManager == null) return;
        if (_fileBrowserForm == null || _fileBrowserForm.IsDisposed)
            _fileBrowserForm = new FileBrowserForm(_backupManager);
        _fileBrowserForm.Show();
        _fileBrowserForm.Activate();
    }

    /// <summary>
    /// Clears only after the user confirms, then reloads the table so the page shows the empty
    /// history before the toast.
    /// </summary>
    async void BtnDeleteHistory_Click(object sender, EventArgs e)
    {
        if (_backupManager == null) return;
        if (MessageBox.Show("مسح السجل؟", "تأكيد", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading) == DialogResult.Yes)
        {
            await _backupManager.ClearHistoryAsync(); await UpdateBackupHistoryList();
            WebToast("تم مسح السجل", "success");
        }
    }

    /// <summary>
    /// The exit item sets _isClosingCompletely before Application.Exit, so FormClosing takes the
    /// cleanup path and skips the keep-running prompt. Double-clicking the icon restores the hidden
    /// window.
    /// </summary>
    void InitializeTrayComponents(Icon icon)
    {
        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("فتح التطبيق", null, (s, e) => ShowWindowSelf());
        _trayMenu.Items.Add("خروج نهائي", null, (s, e) => { _isClosingCompletely = true; Application.Exit(); });
        _trayIcon = new NotifyIcon { Icon = icon, ContextMenuStrip = _trayMenu, Visible = true, Text = "DrivSync" };
        _trayIcon.DoubleClick += (s, e) => ShowWindowSelf();
    }

    /// <summary>
    /// Builds a three-line tooltip from whether a Drive service exists and whether the WhatsApp
    /// window reports a connection.
    /// </summary>
    void UpdateTrayIconText()
    {
        if (_trayIcon == null) return;
        string driveStatus = _driveService != null ? "Drive: ✓" : "Drive: ✗";
        string waStatus = (_whatsAppForm != null && _whatsAppForm.IsConnected) ? "WA: ✓" : "WA: ✗";
        _trayIcon.Text = $"DrivSync\n{driveStatus}\n{waStatus}";
    }

    /// <summary>
    /// Show is needed first because minimising hides the window. Setting Normal then undoes the
    /// minimised state.
    /// </summary>
    void ShowWindowSelf()
    {
        if (IsDisposed) return;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Shows the tip for 3000 ms. It is skipped once the form is disposed or before the tray icon
    /// exists.
    /// </summary>
    void ShowBalloonTip(string title, string msg, ToolTipIcon icon)
    {
        if (!IsDisposed && _trayIcon != null) _trayIcon.ShowBalloonTip(3000, title, msg, icon);
    }

    /// <summary>
    /// Hiding on minimise takes the window off the taskbar, and it can then only be restored from
    /// the tray.
    /// </summary>
    void Form1_Resize(object sender, EventArgs e)
    {
        if (WindowState == FormWindowState.Minimized) Hide();
    }

    /// <summary>
    /// On a full close, background work is cancelled through _cts, and the tray icon, mutex and
    /// bring-to-front event are released. On a user close, the close is always cancelled first. Yes
    /// hides to the tray, No re-enters this method with the flag set, and Cancel leaves the window
    /// open. Other close reasons are not cancelled and skip the cleanup.
    /// </summary>
    void Form1_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_isClosingCompletely)
        {
            _cts?.Cancel();
            _trayIcon?.Dispose();
            _appMutex?.Dispose();
            _bringToFrontEvent?.Close();
            return;
        }

        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            var result = MessageBox.Show("هل تريد إبقاء البرنامج يعمل في الخلفية؟", "خيار الإغلاق", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            if (result == DialogResult.Yes) { Hide(); ShowBalloonTip("البرنامج يعمل", "في الخلفية.", ToolTipIcon.Info); }
            else if (result == DialogResult.No) { _isClosingCompletely = true; Application.Exit(); }
        }
    }

    /// <summary>
    /// Appends one line to the log file and ignores any I/O error. It touches no UI, so the
    /// thread-pool refresh can call it.
    /// </summary>
    void AppendLog(string msg, string lvl)
    {
        try { File.AppendAllText(_logFilePath, $"{DateTime.Now} [{lvl}] {msg}\n"); } catch { }
    }

    async void Form1_LoadAsync(object? sender, EventArgs e)
    {
        // Without the mutex the form closes before any initialisation runs, with no prompt.
        if (_appMutex == null)
        {
            // Setting the flag first makes the following Close skip the keep-running prompt.
            _isClosingCompletely = true;
            Close();
            return;
        }

        // A failed initialisation is only logged. The WebView is still set up afterwards, so the
        // page loads either way.
        try
        {
            InitializeApplication();
        }
        catch (Exception ex) { AppendLog("InitializeApplication failed: " + ex.Message, "ERROR"); }

        await InitializeWebViewAsync();
    }

    /// <summary>
    /// Builds the window by hand: a right-to-left layout, a 1280×800 start size with a 1024×680
    /// minimum, and one docked WebView2 with the same dark background as the form.
    /// </summary>
    void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        SuspendLayout();
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1280, 800);
        BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
        Name = "Form1";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "DrivSync — نظام الرفع السحابي";
        Icon = System.Drawing.SystemIcons.Shield;
        MinimumSize = new System.Drawing.Size(1024, 680);
        webView = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill,
            Name = "webView",
            BackColor = System.Drawing.Color.FromArgb(15, 23, 42)
        };
        Controls.Add(webView);
        ResumeLayout(false);
    }

    /// <summary>
    /// Disposes the designer container before the base class, as the standard Dispose pattern
    /// requires.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
    #region WebView host
    /// <summary>
    /// Works out one state for the page, in this order. A live service means "connected". Otherwise
    /// a missing client secret comes before a missing stored token. For example, a secret with no
    /// token gives "needSignIn". The user name is sent only while connected.
    /// </summary>
    void PushDriveStateToWeb()
    {
        var prefs = _backupManager?.Config?.GoogleDrive;
        string? path = prefs?.ClientSecretFile;
        bool hasSecret = GoogleDriveHelper.HasClientSecret(path);
        bool hasToken = GoogleDriveHelper.HasStoredCredentials();
        bool connected = _driveService != null;
        string state = connected ? "connected" : !hasSecret ? "needSecret" : !hasToken ? "needSignIn" : "connecting";
        var payload = new { state, hasSecret, hasToken, connected, user = connected ? _currentUser : null, filePath = path };
        InvokeJs("DrivSync.setDriveState(" + J(payload) + ")");
    }

    /// <summary>
    /// Starts sign-in through the same initialisation path used at startup. If no service results
    /// and no LastError is set, no toast is shown. The Drive state is pushed in every case after
    /// the early return.
    /// </summary>
    async Task DriveSignInAsync()
    {
        bool ar = _uiLang == "ar";
        if (_backupManager == null) { WebToast(ar ? "النظام لم يكتمل تهيئته" : "System still initializing", "warning"); return; }
        WebSetStatus(ar ? "🔄 جاري فتح صفحة تسجيل الدخول..." : "🔄 Opening sign-in page...");
        await InitializeGoogleDriveAsync(true);
        if (_driveService != null) WebToast(ar ? "✅ تم الربط: " + _currentUser : "✅ Connected: " + _currentUser, "success");
        else
        {
            var err = GoogleDriveHelper.LastError;
            if (err != null) WebToast("❌ " + err.Message, "error");
        }
        PushDriveStateToWeb();
    }

    /// <summary>
    /// Clears the service from both the manager and the scheduler only when SignOut reports
    /// success. The page state is refreshed either way.
    /// </summary>
    void DriveSignOut()
    {
        bool ar = _uiLang == "ar";
        if (GoogleDriveHelper.SignOut())
        {
            _driveService = null; _currentUser = ar ? "غير متصل" : "Not connected";
            _backupManager?.SetDriveService(null); _backupScheduler?.SetDriveService(null);
            WebSetUser(_currentUser);
            WebToast(ar ? "تم قطع الاتصال بـ Google Drive" : "Disconnected from Google Drive", "info");
        }
        PushDriveStateToWeb();
    }

    /// <summary>
    /// The chosen path is written into the live config and saved at once. Cancelling the dialog
    /// leaves the config unchanged. Only the Drive state is pushed back here.
    /// </summary>
    void DrivePickSecret()
    {
        using var d = new OpenFileDialog { Title = _uiLang == "ar" ? "اختر ملف client_secret.json" : "Select client_secret.json", Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*", CheckFileExists = true };
        if (d.ShowDialog() == DialogResult.OK && _backupManager != null)
        {
            try { _backupManager.Config.GoogleDrive.ClientSecretFile = d.FileName; _backupManager.SaveConfig(); WebToast(_uiLang == "ar" ? "✅ تم اختيار الملف" : "✅ File selected", "success"); }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
            PushDriveStateToWeb();
        }
    }

    /// <summary>
    /// UseShellExecute must be true for Process.Start to open a web address in the default browser
    /// on .NET Core.
    /// </summary>
    void DriveOpenConsole()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://console.cloud.google.com/apis/credentials", UseShellExecute = true }); }
        catch (Exception ex) { WebToast(ex.Message, "error"); }
    }

    /// <summary>
    /// Takes scheduler values from the running scheduler when one exists, otherwise from the saved
    /// config. Enums are sent as integers, and a DateTime.MinValue date is shown as "—".
    /// </summary>
    void PushFullConfigToWeb()
    {
        if (_backupManager == null) return;
        var c = _backupManager.Config;
        var s = _backupScheduler?.GetConfig() ?? c.Scheduler;
        string fmtDate(DateTime d) => d == DateTime.MinValue ? "—" : d.ToString("yyyy-MM-dd HH:mm");
        var payload = new
        {
            drive = new { clientSecretFile = c.GoogleDrive.ClientSecretFile, backupFolderName = c.GoogleDrive.BackupFolderName },
            activeStorage = (int)c.ActiveStorage,
            backblaze = new { endpoint = c.Backblaze.Endpoint, bucketName = c.Backblaze.BucketName, keyId = c.Backblaze.KeyId, appKey = c.Backblaze.AppKey, prefix = c.Backblaze.Prefix },
            dropbox = new { appKey = c.Dropbox.AppKey, rootPath = c.Dropbox.RootPath },
            backup = new { backupNamePrefix = c.Backup.BackupNamePrefix, runAtStartup = c.Backup.RunAtStartup },
            scheduler = new
            {
                isEnabled = s.IsEnabled, intervalHours = s.IntervalHours, runOnWeekends = s.RunOnWeekends,
                notifyOnCompletion = s.NotifyOnCompletion, maxBackups = s.MaxBackups,
                lastRun = fmtDate(s.LastRun), nextRun = fmtDate(s.NextRun),
                mode = (int)s.Mode, timeOfDay = s.TimeOfDay,
                weekDays = s.WeekDays, dayOfMonth = s.DayOfMonth
            },
            email = new { smtpServer = c.Email.SmtpServer, smtpPort = c.Email.SmtpPort, username = c.Email.Username, password = c.Email.Password, senderEmail = c.Email.SenderEmail, recipients = c.Email.Recipients, enableSsl = c.Email.EnableSsl, sendGlobalNotifications = c.Email.SendGlobalNotifications }
        };
        InvokeJs("DrivSync.setConfig(" + J(payload) + ")");
    }

    /// <summary>
    /// Each field keeps its current value when the payload omits it. Mode is read first because the
    /// default for isEnabled depends on it: a missing isEnabled means enabled unless the mode is
    /// Manual. The interval is at least 1 hour, and the day of month is clamped to 1–31.
    /// </summary>
    void SaveScheduleFromWeb(System.Text.Json.JsonElement p)
    {
        if (_backupManager == null || _backupScheduler == null) return;
        try
        {
            var s = _backupScheduler.GetConfig();
            s.Mode = (ScheduleMode)GetInt(p, "mode", (int)s.Mode);
            s.IsEnabled = GetBool(p, "isEnabled", s.Mode != ScheduleMode.Manual);
            s.IntervalHours = Math.Max(1, GetInt(p, "intervalHours", s.IntervalHours));
            s.RunOnWeekends = GetBool(p, "runOnWeekends", s.RunOnWeekends);
            s.NotifyOnCompletion = GetBool(p, "notifyOnCompletion", s.NotifyOnCompletion);
            s.MaxBackups = GetInt(p, "maxBackups", s.MaxBackups);
            s.TimeOfDay = GetStr(p, "timeOfDay", s.TimeOfDay ?? "02:00");
            s.DayOfMonth = Math.Max(1, Math.Min(31, GetInt(p, "dayOfMonth", s.DayOfMonth)));
            // Keeps only numeric entries from 0 to 6. If none remain, 0–4 is used. When weekDays
            // is missing, the stored list is kept.
            if (p.TryGetProperty("weekDays", out var wd) && wd.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                s.WeekDays = wd.EnumerateArray()
                    .Where(x => x.ValueKind == System.Text.Json.JsonValueKind.Number)
                    .Select(x => x.GetInt32())
                    .Where(d => d >= 0 && d <= 6)
                    .ToArray();
                if (s.WeekDays.Length == 0) s.WeekDays = new[] { 0, 1, 2, 3, 4 };
            }
            // Frequency comes from exact hour counts only. For example, 168 gives Weekly, while 6
            // or 48 falls back to Daily.
            s.Frequency = s.IntervalHours == 1 ? BackupFrequency.Hourly
                        : s.IntervalHours == 24 ? BackupFrequency.Daily
                        : s.IntervalHours == 168 ? BackupFrequency.Weekly
                        : s.IntervalHours == 720 ? BackupFrequency.Monthly
                        : BackupFrequency.Daily;
            _backupScheduler.UpdateConfig(s);
            bool ar = _uiLang == "ar";
            string modeName = s.Mode switch
            {
                ScheduleMode.Manual => ar ? "يدوي" : "Manual",
                ScheduleMode.Interval => ar ? "كل ساعة" : "Interval",
                ScheduleMode.DailyAt => ar ? "يومياً" : "Daily",
                ScheduleMode.Weekly => ar ? "أسبوعياً" : "Weekly",
                ScheduleMode.Monthly => ar ? "شهرياً" : "Monthly",
                _ => "?"
            };
            WebToast(ar ? "تم حفظ الجدولة (وضع: " + modeName + ") ✅" : "Schedule saved (mode: " + modeName + ") ✅", "success");
            UpdateDashboardStats();
            PushFullConfigToWeb();
        }
        catch (Exception ex) { WebToast((_uiLang == "ar" ? "فشل الحفظ: " : "Save failed: ") + ex.Message, "error"); }
    }

    /// <summary>
    /// Writes straight into the live email config and then saves. Recipients are replaced only when
    /// an array is supplied. Null or blank entries are dropped, so [" ", "a@b"] keeps one address.
    /// </summary>
    void SaveEmailFromWeb(System.Text.Json.JsonElement p)
    {
        if (_backupManager == null) return;
        try
        {
            var e = _backupManager.Config.Email;
            e.SmtpServer = GetStr(p, "smtpServer", e.SmtpServer);
            e.SmtpPort = GetInt(p, "smtpPort", e.SmtpPort);
            e.Username = GetStr(p, "username", e.Username);
            e.Password = GetStr(p, "password", e.Password);
            e.SenderEmail = GetStr(p, "senderEmail", e.SenderEmail);
            e.EnableSsl = GetBool(p, "enableSsl", e.EnableSsl);
            e.SendGlobalNotifications = GetBool(p, "sendGlobalNotifications", e.SendGlobalNotifications);
            if (p.TryGetProperty("recipients", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.Array)
                e.Recipients = r.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            _backupManager.SaveConfig();
            WebToast(_uiLang == "ar" ? "تم حفظ إعدادات البريد ✅" : "Email settings saved ✅", "success");
            PushFullConfigToWeb();
        }
        catch (Exception ex) { WebToast((_uiLang == "ar" ? "فشل الحفظ: " : "Save failed: ") + ex.Message, "error"); }
    }

    /// <summary>
    /// Updates only the backup name prefix, the run-at-startup flag and the Drive folder name.
    /// Other settings stay as they are.
    /// </summary>
    void SaveSettingsFromWeb(System.Text.Json.JsonElement p)
    {
        if (_backupManager == null) return;
        try
        {
            var c = _backupManager.Config;
            c.Backup.BackupNamePrefix = GetStr(p, "backupNamePrefix", c.Backup.BackupNamePrefix);
            c.Backup.RunAtStartup = GetBool(p, "runAtStartup", c.Backup.RunAtStartup);
            c.GoogleDrive.BackupFolderName = GetStr(p, "backupFolderName", c.GoogleDrive.BackupFolderName);
            _backupManager.SaveConfig();
            WebToast(_uiLang == "ar" ? "تم حفظ الإعدادات ✅" : "Settings saved ✅", "success");
            PushFullConfigToWeb();
        }
        catch (Exception ex) { WebToast((_uiLang == "ar" ? "فشل الحفظ: " : "Save failed: ") + ex.Message, "error"); }
    }

    /// <summary>
    /// Does the same as DrivePickSecret, but pushes the full config instead of the Drive state.
    /// </summary>
    void BrowseClientSecretFile()
    {
        using var d = new OpenFileDialog { Filter = "JSON|*.json|All files|*.*", Title = _uiLang == "ar" ? "اختر ملف Client Secret" : "Select Client Secret file" };
        if (d.ShowDialog() == DialogResult.OK && _backupManager != null)
        {
            try { _backupManager.Config.GoogleDrive.ClientSecretFile = d.FileName; _backupManager.SaveConfig(); WebToast(_uiLang == "ar" ? "تم اختيار الملف" : "File selected", "success"); PushFullConfigToWeb(); }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }
    }

    /// <summary>
    /// Builds a new EmailService from the current email config for each test, and routes its
    /// messages to the log file. A false result and an exception are each reported with their own
    /// toast.
    /// </summary>
    async Task TestEmailAsync()
    {
        if (_backupManager == null) return;
        try
        {
            var svc = new EmailService(_backupManager.Config.Email, msg => { AppendLog("[Email] " + msg, "INFO"); return Task.CompletedTask; });
            bool ok = await svc.SendNotificationAsync("DrivSync — Test",
                _uiLang == "ar" ? "هذه رسالة اختبار من DrivSync. إذا وصلتك فالإعدادات سليمة." : "This is a test email from DrivSync. If you received it, your settings work.", null);
            if (ok) WebToast(_uiLang == "ar" ? "تم إرسال بريد التجربة ✅" : "Test email sent ✅", "success");
            else WebToast(_uiLang == "ar" ? "فشل إرسال البريد" : "Failed to send email", "error");
        }
        catch (Exception ex) { WebToast((_uiLang == "ar" ? "خطأ: " : "Error: ") + ex.Message, "error"); }
    }
    #endregion
}
