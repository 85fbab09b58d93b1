/*
 * Copies files from configured source folders or single files to whichever cloud storage provider
 * is plugged in, and keeps per-file state, upload history and version records in a local SQLite
 * database. StartBackup drives each run: it reads the tracked rows, scans the sources on a worker
 * thread and upserts what it found. It then uploads or overwrites each file that needs it,
 * optionally zipping it to a temporary file first, and finally sends global, WhatsApp and SMS
 * reports and may apply retention. One static semaphore serializes every WhatsApp step (watchdog
 * checks, recovery, per-source reports and global messages), so a service restart never overlaps a
 * send. Configuration is read from JSON in the constructor before the database is prepared.
 * Storage, SMS, retention and the WhatsApp callbacks are injected later through setters and may
 * stay null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Google.Apis.Drive.v3;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http;

namespace BACKUP
{
    public class BackupManager
    {
        /// <summary>
        /// Static, so it is shared by every BackupManager instance, and its count of one lets only
        /// one WhatsApp ping, send or restart sequence run at a time. The watchdog takes it with a
        /// zero timeout so it skips a cycle rather than queue behind a send, while the other
        /// callers wait for it.
        /// </summary>
        private static readonly SemaphoreSlim _whatsAppLock = new SemaphoreSlim(1, 1);
        // قائمة الامتدادات المحظورة
        private static readonly List<string> ForbiddenExtensions = new List<string>
        {
            "exe", "bat", "cmd", "msi", "vbs"
        };

        // --- Configuration ---
        public AppConfig Config { get; private set; }

        // --- State ---
        public bool IsConnected => _storage?.IsConnected ?? false;
        /// <summary>
        /// Snapshot of the LocalFiles table, replaced wholesale after database init and after every
        /// upsert, and cleared by ClearHistoryAsync; GetFileStatus answers from this list, not from
        /// the database.
        /// </summary>
        public List<LocalFileInfo> TrackedFiles { get; private set; } = new List<LocalFileInfo>();
        /// <summary>
        /// Set to the working text when StartBackup begins and overwritten on every exit path:
        /// completed, completed with errors, cancelled or error.
        /// </summary>
        public string CurrentJobStatus { get; private set; } = "جاهز";

        /// <summary>
        /// The settings file sits in the roaming application-data folder; the constructor creates
        /// its directory, which also holds the database file below.
        /// </summary>
        private readonly string _configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DriveBackupSystem", "config.json");
        private readonly string _dbFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DriveBackupSystem", "file_tracker.db");
        /// <summary>
        /// Null means no provider; IsConnected then reports false and StartBackup refuses to run.
        /// </summary>
        private IStorageProvider _storage;
        private EmailService _emailService;
        private SmsService _smsService;
        private RetentionService _retentionService;

        /// <summary>
        /// Single sink for debug lines, error lines and global messages; both log helpers prefix
        /// their text and forward here.
        /// </summary>
        private readonly Func<string, Task> _sendNotification;
        /// <summary>
        /// Called with null as its first argument and the message text as its second everywhere in
        /// this class; when unset, no WhatsApp message is sent.
        /// </summary>
        private Func<string, string, Task>? _whatsAppFileSender;
        /// <summary>
        /// Restart hook used by recovery; when it is null RecoverWhatsAppServiceAsync returns at
        /// once without checking the network.
        /// </summary>
        private Func<Task>? _restartWhatsAppService;

        /// <summary>
        /// The order matters: the directory must exist before LoadConfig may write a default file
        /// and before SQLite creates the database, and Config must be non-null because
        /// LoadDefaultConfig edits Config.Backup in place.
        /// </summary>
        public BackupManager(Func<string, Task> sendNotification)
        {
            _sendNotification = sendNotification;
            // A fresh AppConfig stands in if the JSON file is unreadable, since the default loader
            // only fills in source paths on the existing object.
            Config = new AppConfig();

            string configDir = Path.GetDirectoryName(_configPath);
            if (!Directory.Exists(configDir))
                Directory.CreateDirectory(configDir);

            LoadConfig();
            // Runs synchronously in the constructor, so construction blocks on table creation,
            // migrations and the first load of TrackedFiles.
            InitializeDatabase();
            _emailService = new EmailService(Config.Email, msg => LogDebugAsync(msg));
        }

        /// <summary>
        /// Uses a do-nothing sink, so every debug, error and global message from this instance is
        /// discarded unless other channels send it.
        /// </summary>
        public BackupManager() : this(async (msg) => await Task.CompletedTask) { }

        /// <summary>
        /// Backward-compatible: wraps a raw DriveService into a GoogleDriveStorageProvider.
        /// </summary>
        public void SetDriveService(DriveService service)
        {
            // A null service clears the provider, which is the same as disconnecting.
            _storage = service == null ? null : new GoogleDriveStorageProvider(service);
        }

        /// <summary>
        /// Sets the active cloud-storage provider. Pass null to disconnect.
        /// </summary>
        public void SetStorageProvider(IStorageProvider provider)
        {
            // Replacing the provider mid-job changes the target for the remaining files, because
            // StartBackup reads _storage on each call.
            _storage = provider;
        }

        /// <summary>
        /// Returns the currently active cloud-storage provider (or null).
        /// </summary>
        public IStorageProvider ActiveStorageProvider => _storage;

        public void SetWhatsAppFileSender(Func<string, string, Task> sender)
        {
            _whatsAppFileSender = sender;
        }
        public void SetWhatsAppRestarter(Func<Task> restarter)
        {
            _restartWhatsAppService = restarter;
        }
        // ======================================================
        // WHATSAPP WATCHDOG (المراقبة والإصلاح التلقائي)
        // ======================================================
        private CancellationTokenSource? _monitorCts;

        /// <summary>
        /// SMS reports are skipped while this stays null or reports itself unconfigured.
        /// </summary>
        public void SetSmsService(SmsService service) => _smsService = service;
        public SmsService GetSmsService() => _smsService;

        /// <summary>
        /// Post-backup retention runs only when this is set and the config enables it.
        /// </summary>
        public void SetRetentionService(RetentionService service) => _retentionService = service;
        public RetentionService GetRetentionService() => _retentionService;

        /// <summary>
        /// Each call restarts monitoring: the previous loop's source is cancelled and a new
        /// background loop begins, checking once immediately and then every 30 minutes.
        /// </summary>
        public void StartWhatsAppMonitoring()
        {
            _monitorCts?.Cancel();
            // Kept in a local as well as the field so the loop and its Task.Delay observe only
            // their own token.
            var cts = _monitorCts = new CancellationTokenSource();

            // WATCHDOG INTERVAL: 30 دقيقة (30 * 60000)
            const int CHECK_INTERVAL_MS = 30 * 60000;

            // Fire-and-forget; the caller gets no task to await, and exceptions inside a cycle are
            // swallowed so one failed check never ends the loop.
            _ = Task.Run(async () =>
            {
                await LogDebugAsync("👀 بدء مراقب خدمة الواتساب (Watchdog)...");

                // The loop keeps its own source, so a later call to StartWhatsAppMonitoring that
                // cancels it ends this loop even while a newer one runs.
                while (!cts.Token.IsCancellationRequested)
                {
                    try
                    {
                        // 🔴 WATCHDOG GUARD: فحص المفتاح قبل أي شيء
                        if (WhatsAppNotificationsEnabled())
                        {
                            // A zero timeout returns false at once when a send or recovery holds
                            // the lock; the check is then skipped until the next interval.
                            if (await _whatsAppLock.WaitAsync(0))
                            {
                                try
                                {
                                    // Only a failed ping triggers recovery, so a running but
                                    // logged-out service is left alone by the watchdog.
                                    if (!await IsWhatsAppServiceRunning())
                                    {
                                        await LogDebugAsync("⚠️ (Watchdog) الخدمة متوقفة. جاري إعادة التشغيل...");
                                        await RecoverWhatsAppServiceAsync();
                                    }
                                }
                                finally
                                {
                                    _whatsAppLock.Release();
                                }
                            }
                        }
                    }
                    catch (Exception) { }

                    // 🔴 WATCHDOG INTERVAL: انتظار 30 دقيقة
                    try { await Task.Delay(CHECK_INTERVAL_MS, cts.Token); }
                    catch (TaskCanceledException) { break; }
                }
            }, cts.Token);
        }

        /// <summary>
        /// Builds a new HttpClient per call with a two-second timeout; any success status counts as
        /// running, and any exception, including a timeout or an empty base URL, counts as not
        /// running.
        /// </summary>
        private async Task<bool> IsWhatsAppServiceRunning()
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(2);
                var res = await client.GetAsync(Config.WhatsApp.ApiBaseUrl);
                return res.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// True when the global WhatsApp switch is on and there is either a
        /// configured recipient or at least one source path with WhatsApp
        /// notifications enabled. When false, no defensive WA step runs.
        /// </summary>
        public bool WhatsAppNotificationsEnabled()
        {
            // A missing WhatsApp section disables everything WhatsApp-related, including
            // pre-flight recovery and the watchdog's checks.
            if (Config?.WhatsApp == null) return false;
            if (!Config.WhatsApp.SendBackupNotifications) return false;

            // A recipient list with entries or a non-blank phone number both count as a global
            // recipient.
            bool hasGlobalRecipient =
                (Config.WhatsApp.Recipients != null && Config.WhatsApp.Recipients.Count > 0)
                || !string.IsNullOrWhiteSpace(Config.WhatsApp.PhoneNumber);

            // Example: switch on, no recipients, blank phone, and one source with its WhatsApp
            // flag set gives true through this branch alone.
            bool anySource = Config.Backup?.SourcePaths != null
                && System.Linq.Enumerable.Any(
                       Config.Backup.SourcePaths,
                       s => s != null && s.SendWhatsAppNotification);

            return hasGlobalRecipient || anySource;
        }

        /// <summary>
        /// Every caller in this class holds _whatsAppLock while calling this, so nothing else uses
        /// the service during a restart. Worst case it waits about 60 seconds for a network, then
        /// polls up to 45 seconds for the server, then pauses another 10 seconds.
        /// </summary>
        private async Task RecoverWhatsAppServiceAsync()
        {
            if (_restartWhatsAppService == null) return;

            // Up to 60 one-second waits for any network interface, logging the waiting message
            // only on the first pass.
            int netRetries = 0;
            while (!NetworkInterface.GetIsNetworkAvailable() && netRetries < 60)
            {
                if (netRetries == 0) await LogDebugAsync("⏳ بانتظار اتصال الإنترنت...");
                await Task.Delay(1000);
                netRetries++;
            }

            // Checked again because the loop can also end by running out of retries, not only by
            // the network returning.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                await LogErrorAsync("❌ فشل استعادة الخدمة: لا يوجد إنترنت.");
                return;
            }

            await LogDebugAsync("🔄 جاري إعادة تشغيل خدمة الواتساب (Recovery)...");
            // Any exception from the restart hook propagates to the caller; pre-flight catches it,
            // while the watchdog's outer catch swallows it.
            await _restartWhatsAppService();

            // انتظار استجابة الخادم (Polling) بدلاً من الانتظار الثابت الطويل فقط
            await LogDebugAsync("⏳ بانتظار استجابة الخادم وتجهيز المتصفح...");

            int serverRetries = 0;
            bool serverIsUp = false;
            // Polls first and then checks, so the first ping happens three seconds after the
            // restart hook returns.
            while (!serverIsUp && serverRetries < 15) // 15 محاولة * 3 ثانية = 45 ثانية
            {
                await Task.Delay(3000);
                serverIsUp = await IsWhatsAppServiceRunning();
                serverRetries++;
            }

            if (serverIsUp)
            {
                await LogDebugAsync("✅ الخادم استجاب، انتظار استقرار الجلسة...");
                // انتظار إضافي بسيط لموثوقية الجلسة
                await Task.Delay(10000);
                await LogDebugAsync("✅ خدمة الواتساب جاهزة الآن.");
            }
            else
            {
                await LogErrorAsync("❌ الخادم لم يستجب بعد إعادة التشغيل.");
            }
        }

        // ======================================================
        // MAIN JOB
        // ======================================================
        public async Task StartBackup(CancellationToken token)
        {
            // Convenience overload with no status or progress callbacks; every callback use below
            // is null-conditional.
            await StartBackup(null, null, token);
        }

        /// <summary>
        /// Throws on cancellation and on setup failures after logging and notifying; per-file
        /// failures are recorded and the loop goes on. Progress goes 10 after the checks, then 20
        /// to 100 in equal steps per file.
        /// </summary>
        public async Task StartBackup(Action<string> updateStatus, Action<int> updateProgress, CancellationToken token)
        {
            CurrentJobStatus = "جاري العمل";
            var filesToProcess = new List<FileToProcess>();
            var processedFilesItems = new List<FileToProcess>();
            bool jobHasErrors = false;

            try
            {
                // This and the next check throw into the outer catch, which sets the error status,
                // sends the message globally and rethrows.
                if (_storage == null || !_storage.IsConnected)
                    throw new Exception("خدمة التخزين السحابي غير متصلة.");
                if (Config.Backup.SourcePaths == null || !Config.Backup.SourcePaths.Any())
                    throw new Exception("لم يتم تحديد مجلدات للنسخ.");

                // --- 🔴 PRE-FLIGHT CHECK ---
                // When WhatsApp notifications are enabled, make sure the service
                // is ready BEFORE the backup begins and before the first
                // notification fires. A failed recovery is logged and the
                // backup continues with uploads only.
                if (WhatsAppNotificationsEnabled())
                {
                    // WATCHDOG: التأكد أن الخدمة تعمل الآن قبل البدء
                    if (!await IsWhatsAppServiceRunning())
                    {
                        updateStatus?.Invoke("⚠️ تجهيز خدمة الواتساب...");
                        // A blocking wait here is acceptable because the lock is released in the
                        // finally below even when recovery throws.
                        await _whatsAppLock.WaitAsync(); // آمن: Release في finally
                        try
                        {
                            try { await RecoverWhatsAppServiceAsync(); }
                            catch (Exception ex) { await LogErrorAsync("تعذّر تجهيز خدمة الواتساب (سيتم المتابعة بالرفع فقط): " + ex.Message); }
                        }
                        finally { _whatsAppLock.Release(); }
                    }
                }
                // --------------------------

                updateStatus?.Invoke("جاري الفحص...");
                await LogDebugAsync("Starting backup scan...");
                updateProgress?.Invoke(10);

                // 1. جلب قاعدة البيانات المحلية
                List<LocalFileInfo> localFilesFromDb = await GetLocalFilesAsync();

                // 2. فحص الملفات
                await Task.Run(() => ScanLocalFiles(filesToProcess, localFilesFromDb), token);

                // No scanned files ends the job as completed without writing anything or sending
                // any report.
                if (filesToProcess.Count == 0)
                {
                    updateStatus?.Invoke("لا توجد ملفات.");
                    updateProgress?.Invoke(100);
                    CurrentJobStatus = "مكتمل";
                    return;
                }

                // حفظ الملفات الجديدة في SQLite
                await SaveScannedFilesToDbAsync(filesToProcess.Select(f => f.LocalInfo).ToList());

                // 3. تصفية الملفات التي تحتاج نسخ
                var filesToBackup = filesToProcess.Where(f => !f.LocalInfo.IsBackedUp || FileNeedsUpdate(f.LocalInfo)).ToList();

                // Every scanned file is already backed up and unchanged; the rows were still
                // upserted above, refreshing sizes and times.
                if (filesToBackup.Count == 0)
                {
                    updateStatus?.Invoke("✅ الكل محدث.");
                    updateProgress?.Invoke(100);
                    CurrentJobStatus = "مكتمل";
                    return;
                }

                updateStatus?.Invoke($"نسخ {filesToBackup.Count} ملف...");
                // Called once per run, only when at least one file will be sent.
                _storage.BeginJob();
                // The same root folder name goes to EnsureTargetAsync for every file, whichever
                // provider is active.
                string rootFolderName = Config.GoogleDrive.DefaultBackupFolder;

                int total = filesToBackup.Count;
                int current = 0;
                // Progress after each file is 20 plus its share of 80; with 3 files, after the
                // second it is 20 + (int)(2/3*80) = 20 + 53 = 73.
                int baseProgress = 20;

                foreach (var item in filesToBackup)
                {
                    // Checked once per file, so a cancel during an upload takes effect when the
                    // provider honours the token or at the next file.
                    token.ThrowIfCancellationRequested();
                    current++;
                    var local = item.LocalInfo;
                    var source = item.SourceConfig;

                    string uploadPath = local.FilePath;
                    string uploadName = local.FileName;
                    string tempZip = "";
                    bool isZip = false;

                    try
                    {
                        // A file deleted since the scan is skipped without a history row or status
                        // change; the finally block still advances progress.
                        if (!File.Exists(uploadPath)) continue;

                        // Example: an unnamed source at C:\Data\Reports uses Reports as its
                        // folder; a single-file source yields the file's own name.
                        string targetSourceName = !string.IsNullOrWhiteSpace(source.Name) ? source.Name : new DirectoryInfo(source.Path).Name;

                        // Ask the provider to create/resolve the target folder
                        string targetId = await _storage.EnsureTargetAsync(rootFolderName, targetSourceName, source.Path, local.FilePath, token);

                        // The zip holds one entry named after the original file and is written
                        // under a GUID name in the temp folder, so repeated names never collide.
                        // FileShare.ReadWrite lets it read a file another process has open for
                        // writing.
                        if (source.CompressFiles)
                        {
                            updateStatus?.Invoke($"🗜️ {local.FileName}");
                            tempZip = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.zip");
                            isZip = true;
                            await Task.Run(() =>
                            {
                                using var archive = System.IO.Compression.ZipFile.Open(tempZip, System.IO.Compression.ZipArchiveMode.Create);
                                using var inputStream = new FileStream(local.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                using var entryStream = archive.CreateEntry(local.FileName, System.IO.Compression.CompressionLevel.Fastest).Open();
                                inputStream.CopyTo(entryStream);
                            }, token);
                            uploadPath = tempZip;
                            // Example: report.docx is uploaded as report.docx.zip, while the
                            // history row keeps the original name.
                            uploadName += ".zip";
                        }

                        updateStatus?.Invoke($"☁️ {local.FileName} ({current}/{total})");

                        UploadedFileInfo result = null;
                        // Overwrite is attempted only for a file already backed up with a known
                        // remote id and an Overwrite duplicate policy; every other case uploads a
                        // new remote file.
                        bool isUpdate = local.IsBackedUp && !string.IsNullOrEmpty(local.BackupFileId) && source.ActionOnDuplicate == DuplicateAction.Overwrite;

                        Action<long, long> progressCallback = (sent, totalBytes) =>
                        {
                        };

                        if (isUpdate)
                        {
                            try
                            {
                                // Any failure here, including a file removed remotely, drops to a
                                // fresh upload instead of failing the file.
                                result = await _storage.UpdateAsync(
                                    local.BackupFileId,
                                    uploadPath,
                                    uploadName,
                                    targetId,
                                    token,
                                    progressCallback);
                            }
                            catch
                            {
                                // إذا فشل التحديث (الملف ممسوح من الدرايف)، نقوم بالرفع كملف جديد
                                isUpdate = false;
                            }
                        }

                        // Also covers an update that returned null, so a file always gets one
                        // upload attempt after a failed overwrite.
                        if (!isUpdate || result == null)
                        {
                            result = await _storage.UploadAsync(uploadPath, uploadName, targetId, token, progressCallback);
                        }

                        // --- SUCCESS ---
                        if (result != null)
                        {
                            // The row is marked backed up with the current local time;
                            // FileNeedsUpdate compares later modification times against this
                            // stamp.
                            local.BackupFileId = result.FileId;
                            local.IsBackedUp = true;
                            local.LastBackup = DateTime.Now;
                            local.Status = "مكتمل";

                            // The history row records the local path, the provider key and the
                            // returned download link, or an empty string when the provider gave
                            // none.
                            await LogHistoryAsync(local.FileName, local.FileSize, "✅ نجاح", result.FileId,
                                source.SendWebNotification ? 1 : 0,
                                ActiveProviderKey(), local.FilePath, result.DownloadUrl ?? "");
                            // Each success upserts that one row and then re-reads the whole
                            // LocalFiles table into TrackedFiles.
                            await SaveLocalFileStatusAsync(local);

                            // Retention: register this version for the
                            // time-machine. Overwrite-in-place doesn't create
                            // a new Drive file, so it doesn't record a version.
                            if (!isUpdate)
                            {
                                // Because isUpdate is cleared when an overwrite fails, a fallback
                                // upload does record a new version here; the size falls back to
                                // the scanned size when the provider reports zero or less.
                                await RecordBackupVersionAsync(
                                    logicalPath: local.FilePath,
                                    driveFileId: result.FileId,
                                    driveFolderId: result.FolderId,
                                    fileName: result.FileName,
                                    fileSize: result.FileSize > 0 ? result.FileSize : local.FileSize,
                                    md5Hash: result.Md5Checksum,
                                    sourceName: source.Name);
                            }

                            // Only files that reached this point or failed are listed, so the
                            // per-source reports below never include files skipped as missing.
                            processedFilesItems.Add(item);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so the outer handler marks the job cancelled; the finally below
                        // still deletes any temp zip first.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // The failure is written to history with size zero and to the file's row,
                        // and the file still joins the processed list so reports count it as
                        // failed.
                        jobHasErrors = true;
                        local.Status = "فشل";
                        await LogHistoryAsync(local.FileName, 0, "فشل: " + ex.Message, "",
                            source.SendWebNotification ? 1 : 0,
                            ActiveProviderKey(), local.FilePath, "");
                        await SaveLocalFileStatusAsync(local);
                        await LogErrorAsync($"Error: {local.FileName}");
                        processedFilesItems.Add(item);
                    }
                    finally
                    {
                        // Deletion errors are ignored, so a locked temp zip may remain in the temp
                        // folder.
                        if (isZip && File.Exists(tempZip))
                        {
                            try { File.Delete(tempZip); } catch { }
                        }
                        // Runs for every file, including skipped and failed ones, so progress
                        // always reaches 100 at the end.
                        updateProgress?.Invoke(baseProgress + (int)((double)current / total * 80));
                    }
                }

                CurrentJobStatus = jobHasErrors ? "مكتمل بأخطاء" : "مكتمل";
                // Counts only completed and failed statuses, so a file skipped as missing, still
                // marked Modified, appears in neither total.
                string report = GenerateBackupReport(filesToBackup.Select(f => f.LocalInfo).ToList());
                string finalMsg = jobHasErrors ? "⚠️ تم مع أخطاء" : "✅ تم النسخ";
                updateStatus?.Invoke(finalMsg);

                // WhatsApp is suppressed here because the per-source reports below cover it; the
                // general sink and email still receive the summary.
                await SendGlobalNotification($"{finalMsg}\n{report}", sendWhatsApp: false);

                await SendPathSpecificWhatsAppNotifications(processedFilesItems, jobHasErrors);
                await SendPathSpecificSmsNotifications(processedFilesItems, jobHasErrors);

                // Retention: after a clean backup, move superseded versions
                // into the quarantine. Only runs when Retention is enabled
                // AND the backup had zero errors (we don't delete anything if
                // any part of the job hit a snag, to avoid over-zealous
                // deletes on the back of a partial state).
                if (_retentionService != null
                    && (Config.Retention?.IsEnabled ?? false)
                    && !jobHasErrors)
                {
                    try
                    {
                        // Apply runs only when the evaluated plan has items; any failure is logged
                        // and does not change the job's completed status.
                        var plan = await _retentionService.EvaluateAsync();
                        if (plan.Items.Count > 0)
                        {
                            int moved = await _retentionService.ApplyAsync(plan, bySchedule: true);
                            await LogDebugAsync($"🛡️ Retention: نُقل إلى الحجر {moved} نسخة قديمة.");
                        }
                    }
                    catch (Exception rex)
                    {
                        await LogErrorAsync("Retention apply: " + rex.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Sent with the default WhatsApp flag, so the stop message may also reach WhatsApp
                // if the service answers a ping.
                CurrentJobStatus = "تم الإلغاء";
                await SendGlobalNotification("⚠️ تم الإيقاف.");
                throw;
            }
            catch (Exception ex)
            {
                // The message goes to the error log, the global channels and then the caller
                // through the rethrow.
                CurrentJobStatus = "خطأ";
                await LogErrorAsync(ex.Message);
                await SendGlobalNotification($"❌ خطأ: {ex.Message}");
                throw;
            }
        }

        // ======================================================
        // NOTIFICATIONS (Queue Implementation for 1 Message per Path)
        // ======================================================
        private async Task SendPathSpecificWhatsAppNotifications(List<FileToProcess> processedItems, bool jobHasErrors)
        {
            // Only the global switch and sender are checked here; unlike
            // WhatsAppNotificationsEnabled, recipients are not considered.
            if (!Config.WhatsApp.SendBackupNotifications || _whatsAppFileSender == null) return;
            if (processedItems == null || !processedItems.Any()) return;

            // ✅ الحماية: القفل قبل البدء وحتى انتهاء كل الإرسالات
            await _whatsAppLock.WaitAsync();
            try
            {
                // One report per source object the scanned files came from, in the order the
                // groups first appear.
                var groupedBySource = processedItems.GroupBy(x => x.SourceConfig).ToList();

                foreach (var group in groupedBySource)
                {
                    var sourceConfig = group.Key;

                    bool sendFlag = true;
                    try
                    {
                        // Read by reflection; a missing property, a null value or any cast failure
                        // turns the report off for that source.
                        var prop = sourceConfig.GetType().GetProperty("SendWhatsAppNotification");
                        if (prop != null)
                            sendFlag = (bool)prop.GetValue(sourceConfig);
                        else
                            sendFlag = false;
                    }
                    catch { sendFlag = false; }

                    if (!sendFlag) continue;

                    var filesData = group.Select(f => f.LocalInfo).ToList();
                    string fileTypeReport = GenerateBackupReport(filesData);
                    // At most ten names are listed; with 13 files the list ends with the first ten
                    // names and a line showing +3.
                    var fileNames = filesData.Select(f => f.FileName).Take(10).ToList();
                    string fileListString = "\n" + string.Join("\n", fileNames);
                    if (filesData.Count > 10) fileListString += $"\n... (+{filesData.Count - 10})";

                    // The warning icon appears only when the job had errors and this group
                    // contains a failed file; a clean group in a failing job still gets the
                    // success icon.
                    string statusIcon = (!jobHasErrors || !filesData.Any(f => f.Status.Contains("فشل"))) ? "✅" : "⚠️";

                    string message = $"{statusIcon} تقرير نسخ: {sourceConfig.Name}\n{fileTypeReport}{fileListString}";

                    bool sent = false;
                    int attempts = 0;
                    int restartsInThisSession = 0;

                    // Up to three ordinary attempts three seconds apart. Session-type errors
                    // instead trigger recovery and reset the count, at most twice per group, so
                    // one group can try sending up to five times.
                    while (!sent && attempts < 3)
                    {
                        try
                        {
                            // These two throws feed the catch below; a ping failure's message
                            // contains Ping Fail and so triggers recovery, while a missing network
                            // only uses up an attempt.
                            if (!NetworkInterface.GetIsNetworkAvailable()) throw new Exception("لا يوجد اتصال بالإنترنت");
                            if (!await IsWhatsAppServiceRunning()) throw new Exception("الخادم لا يستجيب (Ping Fail)");

                            await _whatsAppFileSender(null, message.Trim());
                            sent = true;
                            // A two-second pause after each successful send spaces out consecutive
                            // source reports.
                            await Task.Delay(2000);
                        }
                        catch (Exception ex)
                        {
                            string errMsg = ex.Message;
                            if ((errMsg.IndexOf("Session closed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 errMsg.IndexOf("Protocol error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 errMsg.IndexOf("Target closed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 errMsg.IndexOf("page has been closed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 errMsg.IndexOf("Ping Fail", StringComparison.OrdinalIgnoreCase) >= 0) &&
                                restartsInThisSession < 2)
                            {
                                await LogDebugAsync("🚨 اكتشاف جلسة تالفة (Session Closed). جاري الإصلاح الفوري...");
                                // Recovery runs inside the lock already held by this method, which
                                // is why it does not take the lock itself.
                                await RecoverWhatsAppServiceAsync();
                                restartsInThisSession++;
                                attempts = 0;
                                await Task.Delay(2000);
                                continue;
                            }

                            attempts++;
                            // After the third ordinary failure the report for this source is
                            // dropped with a logged error and the next group continues.
                            if (attempts >= 3)
                            {
                                await LogErrorAsync("تجاوزت محاولات إرسال الواتساب الحد المسموح: " + ex.Message);
                            }
                            else
                            {
                                await Task.Delay(3000);
                            }
                        }
                    }
                }
            }
            finally
            {
                _whatsAppLock.Release();
            }
        }
        /// <summary>
        /// Unlike WhatsApp, this needs a configured service, the SMS switch and at least one
        /// recipient, and it does not take the WhatsApp lock.
        /// </summary>
        private async Task SendPathSpecificSmsNotifications(List<FileToProcess> processedItems, bool jobHasErrors)
        {
            if (_smsService == null || !_smsService.IsConfigured) return;
            if (!Config.Sms.SendBackupNotifications) return;
            if (Config.Sms.Recipients == null || Config.Sms.Recipients.Count == 0) return;
            if (processedItems == null || !processedItems.Any()) return;

            // One summary SMS per backup source path, mirroring the WhatsApp
            // path-specific notifications: each source path's SMS switch
            // decides whether that source contributes to the SMS.
            var groupedBySource = processedItems.GroupBy(x => x.SourceConfig).ToList();
            foreach (var group in groupedBySource)
            {
                var sourceConfig = group.Key;
                // A null source or one with its SMS switch off contributes nothing.
                if (sourceConfig == null || !sourceConfig.SendSmsNotification) continue;

                bool anyFailed = group.Any(g =>
                    g.LocalInfo != null && (g.LocalInfo.Status?.Contains("فشل") ?? false));
                // A source with any failed file sends no SMS at all, so SMS reports only fully
                // successful sources.
                if (anyFailed) continue;

                // ملخص فقط ونسخة واحدة لكل مسار: لا تفاصيل ملف بملف (Footer،
                // المسار، الحجم) لتوفير الرصيد ولعدم تشتيت المستلم.
                int okCount = group.Count();
                // okCount is the number of processed files in the group, all successful here
                // because failing groups were skipped above.
                string line = $"✅ تم نسخ {sourceConfig.Name} بنجاح ({okCount} ملف)";

                try
                {
                    // Failures, whether reported or thrown, are only logged, so SMS problems never
                    // fail the backup.
                    var result = await _smsService.SendToAllAsync(line);
                    if (!result.Success)
                    {
                        await LogErrorAsync("SMS فشل: " + result.Message);
                    }
                    else
                    {
                        await LogDebugAsync("📱 SMS: " + result.Message);
                    }
                }
                catch (Exception ex)
                {
                    await LogErrorAsync("SMS exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The general sink always receives the message; WhatsApp and email are each added only
        /// when their own settings allow.
        /// </summary>
        public async Task SendGlobalNotification(string message, bool sendWhatsApp = true)
        {
            // قناة الإشعار العامة مستقلة عن واتساب وتُرسل دائماً.
            await _sendNotification(message);

            // WhatsApp is sent only if the service answers a ping; there is no recovery or retry
            // here, and a down service is skipped without logging.
            if (sendWhatsApp && Config.WhatsApp.SendBackupNotifications && _whatsAppFileSender != null)
            {
                await _whatsAppLock.WaitAsync();
                try
                {
                    if (await IsWhatsAppServiceRunning())
                        await _whatsAppFileSender(null, message.Trim());
                }
                catch (Exception ex) { await LogErrorAsync("WhatsApp Fail: " + ex.Message); }
                finally { _whatsAppLock.Release(); }
            }

            // Uses whichever email service the last config load or save built, with no lock and no
            // catch around it.
            if (Config.Email.SendGlobalNotifications && _emailService != null)
                await _emailService.SendNotificationAsync("تقرير النسخ", message);
        }

        // --- Logging ---
        private async Task LogDebugAsync(string msg) => await _sendNotification("[DEBUG] " + msg);
        /// <summary>
        /// Errors reach the same sink as debug lines, told apart only by their prefix.
        /// </summary>
        private async Task LogErrorAsync(string msg) => await _sendNotification("❌ " + msg);

        // --- Config & DB ---
        public void LoadConfig()
        {
            // A missing file gets defaults written back at once; an unreadable file falls back to
            // defaults on the current object and is left on disk unchanged until the next save.
            if (File.Exists(_configPath))
            {
                // A file containing only the JSON null literal yields a fresh AppConfig without
                // the Documents default source.
                try { Config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_configPath)) ?? new AppConfig(); }
                catch { LoadDefaultConfig(); }
            }
            else { LoadDefaultConfig(); SaveConfig(); }
            // Rebuilt after each load so the email service uses the settings just read.
            _emailService = new EmailService(Config.Email, msg => LogDebugAsync(msg));
        }
        /// <summary>
        /// Writes indented JSON over the whole file and then rebuilds the email service from the
        /// saved email settings.
        /// </summary>
        public void SaveConfig()
        {
            // A failed write is shown in the log, so it is not lost unseen; the callers go on as
            // they would after a save.
            try { File.WriteAllText(_configPath, JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { _ = LogErrorAsync("Config Save Error: " + ex.Message); }
            // Runs even when the write failed, so in memory the email service follows Config, not
            // the file.
            _emailService = new EmailService(Config.Email, msg => LogDebugAsync(msg));
        }
        private void LoadDefaultConfig()
        {
            // Fills in only source paths and expects Config.Backup to exist; other settings keep
            // their current values.
            if (Config.Backup.SourcePaths == null) Config.Backup.SourcePaths = new List<BackupSource>();
            if (Config.Backup.SourcePaths.Count == 0)
                Config.Backup.SourcePaths.Add(new BackupSource { Path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Name = "Documents" });
        }
        /// <summary>
        /// Every table and index uses IF NOT EXISTS, so running this on each start is harmless;
        /// errors are logged synchronously and leave TrackedFiles empty.
        /// </summary>
        private void InitializeDatabase()
        {
            try
            {
                // Each method opens its own short-lived connection to the same file rather than
                // sharing one.
                using var conn = new SqliteConnection("Filename=" + _dbFilePath);
                conn.Open();

                // Enable WAL mode for concurrent reads while backup writes
                using (var walCmd = new SqliteCommand("PRAGMA journal_mode=WAL;", conn))
                    walCmd.ExecuteNonQuery();

                // الجداول الأساسية
                string createTableHistory = @"CREATE TABLE IF NOT EXISTS History (Id INTEGER PRIMARY KEY, Date TEXT, Status TEXT, FileSize INTEGER, FileName TEXT, FileId TEXT);";
                // FilePath is UNIQUE, which is the conflict target of the upsert in
                // SaveScannedFilesToDbAsync.
                string createTableLocal = @"CREATE TABLE IF NOT EXISTS LocalFiles (Id INTEGER PRIMARY KEY, FilePath TEXT UNIQUE, FileName TEXT, FileSize INTEGER, LastModified TEXT, LastBackup TEXT, IsBackedUp INTEGER, BackupFileId TEXT, Status TEXT);";

                // جداول نظام الاحتفاظ بنسخ متعددة + Tombstone الحجر
                string createTableVersions = @"CREATE TABLE IF NOT EXISTS BackupVersions (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        LogicalPath TEXT NOT NULL,
                        DriveFileId TEXT NOT NULL,
                        DriveFolderId TEXT,
                        OriginalFolderId TEXT,
                        FileName TEXT,
                        FileSize INTEGER NOT NULL DEFAULT 0,
                        Md5Hash TEXT,
                        UploadedAt TEXT NOT NULL,
                        SourceName TEXT,
                        Status TEXT NOT NULL DEFAULT 'active',
                        QuarantinedAt TEXT,
                        QuarantineExpiresAt TEXT,
                        DeletedAt TEXT
                    );
                    CREATE INDEX IF NOT EXISTS idx_versions_logical ON BackupVersions(LogicalPath, Status);
                    CREATE INDEX IF NOT EXISTS idx_versions_uploaded ON BackupVersions(UploadedAt);
                    CREATE INDEX IF NOT EXISTS idx_versions_status ON BackupVersions(Status);";

                // 🔴 جدول تدقيق الاحتفاظ
                string createTableAudit = @"CREATE TABLE IF NOT EXISTS RetentionAuditLog (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ActionAt TEXT NOT NULL,
                        Action TEXT NOT NULL,
                        VersionId INTEGER,
                        LogicalPath TEXT,
                        DriveFileId TEXT,
                        Reason TEXT,
                        RemainingActiveCopies INTEGER,
                        BySchedule INTEGER NOT NULL DEFAULT 0
                    );
                    CREATE INDEX IF NOT EXISTS idx_audit_at ON RetentionAuditLog(ActionAt);";

                // All four scripts are sent as one command, so the base tables and indexes are
                // created together before the migrations below.
                using (var cmd = new SqliteCommand(createTableHistory + createTableLocal + createTableVersions + createTableAudit, conn))
                    cmd.ExecuteNonQuery();

                // Migration: add WebNotify column if missing
                try { using var alter = new SqliteCommand("ALTER TABLE History ADD COLUMN WebNotify INTEGER DEFAULT 0;", conn); alter.ExecuteNonQuery(); } catch { /* already exists */ }
                // Migration: add Provider, SourcePath, DownloadUrl columns if missing
                try { using var alter = new SqliteCommand("ALTER TABLE History ADD COLUMN Provider TEXT DEFAULT '';", conn); alter.ExecuteNonQuery(); } catch { }
                // Each ALTER fails once the column exists; the empty catch ignores that, so older
                // databases gain the columns and newer ones are untouched.
                try { using var alter = new SqliteCommand("ALTER TABLE History ADD COLUMN SourcePath TEXT DEFAULT '';", conn); alter.ExecuteNonQuery(); } catch { }
                try { using var alter = new SqliteCommand("ALTER TABLE History ADD COLUMN DownloadUrl TEXT DEFAULT '';", conn); alter.ExecuteNonQuery(); } catch { }

                // Blocks on the async loader because this runs inside the constructor.
                TrackedFiles = GetLocalFilesAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) { LogErrorAsync("DB Init Error: " + ex.Message).Wait(); }
        }

        /// <summary>
        /// Returns at most the 200 newest rows ordered by the stored date text; any failure returns
        /// the rows read so far, possibly none.
        /// </summary>
        public async Task<List<BackupHistory>> GetHistoryAsync()
        {
            var history = new List<BackupHistory>();
            try
            {
                using var conn = new SqliteConnection($"Filename={_dbFilePath}");
                await conn.OpenAsync();
                using var cmd = new SqliteCommand("SELECT * FROM History ORDER BY Date DESC LIMIT 200", conn);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns added by migration are read in their own try blocks, so a missing
                    // column or a null value gives 0 or an empty string.
                    int webNotify = 0;
                    try
                    {
                        var webNotifyValue = reader["WebNotify"];
                        if (webNotifyValue != null && webNotifyValue != DBNull.Value)
                            webNotify = Convert.ToInt32(webNotifyValue);
                    }
                    catch { /* column missing in older DBs — default 0 */ }

                    string provider = "";
                    try { var o = reader["Provider"]; if (o != null && o != DBNull.Value) provider = o.ToString(); } catch { }
                    string srcPath = "";
                    try { var o = reader["SourcePath"]; if (o != null && o != DBNull.Value) srcPath = o.ToString(); } catch { }
                    string dlUrl = "";
                    try { var o = reader["DownloadUrl"]; if (o != null && o != DBNull.Value) dlUrl = o.ToString(); } catch { }

                    // Date is parsed back from the round-trip text written by LogHistoryAsync.
                    history.Add(new BackupHistory
                    {
                        Id = Convert.ToInt32(reader["Id"]), Date = DateTime.Parse(reader["Date"].ToString()),
                        Status = reader["Status"].ToString(), FileSize = Convert.ToInt64(reader["FileSize"]),
                        FileName = reader["FileName"].ToString(), FileId = reader["FileId"].ToString(),
                        WebNotify = webNotify,
                        Provider = provider, SourcePath = srcPath, DownloadUrl = dlUrl
                    });
                }
            }
            catch { }
            return history;
        }
        /// <summary>
        /// Matches the path ignoring case, unlike the scan's lookup, and maps status text to an
        /// enum.
        /// </summary>
        public BackupStatus GetFileStatus(string filePath)
        {
            var file = TrackedFiles.FirstOrDefault(f => f.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            if (file == null) return BackupStatus.NotTracked;
            // Example: any status containing the failure or error word gives Error; Synced or the
            // completed word gives Synced; Modified gives Modified; anything else gives Pending.
            if (file.Status.Contains("فشل") || file.Status.Contains("خطأ")) return BackupStatus.Error;
            if (file.Status == "Synced" || file.Status == "مكتمل") return BackupStatus.Synced;
            if (file.Status == "Modified") return BackupStatus.Modified;
            return BackupStatus.Pending;
        }

        /// <summary>
        /// Returns one object per LocalFiles row; dates are parsed from the round-trip text the
        /// upsert stores.
        /// </summary>
        public async Task<List<LocalFileInfo>> GetLocalFilesAsync()
        {
            var list = new List<LocalFileInfo>();
            // A read error is thrown, so a backup stops instead of taking every file as new.
            using (var conn = new SqliteConnection($"Filename={_dbFilePath}"))
            {
                await conn.OpenAsync();
                using (var cmd = new SqliteCommand("SELECT * FROM LocalFiles", conn))
                using (var r = await cmd.ExecuteReaderAsync())
                {
                    while (await r.ReadAsync())
                        list.Add(new LocalFileInfo
                        {
                            FilePath = r["FilePath"].ToString(),
                            FileName = r["FileName"].ToString(),
                            FileSize = Convert.ToInt64(r["FileSize"]),
                            LastModified = DateTime.Parse(r["LastModified"].ToString()),
                            LastBackup = DateTime.Parse(r["LastBackup"].ToString()),
                            IsBackedUp = Convert.ToInt32(r["IsBackedUp"]) == 1,
                            BackupFileId = r["BackupFileId"].ToString(),
                            Status = r["Status"].ToString()
                        });
                }
            } // ✅ الاتصال يغلق هنا
            return list;
        }

        /// <summary>
        /// Upserts every row in one transaction, so either the whole batch is committed or none of
        /// it. Errors are logged, not thrown, so the backup continues even if the scan results were
        /// not saved.
        /// </summary>
        private async Task SaveScannedFilesToDbAsync(List<LocalFileInfo> files)
        {
            try
            {
                using (var conn = new SqliteConnection($"Filename={_dbFilePath}"))
                {
                    await conn.OpenAsync();
                    using (var trans = conn.BeginTransaction())
                    {
                        foreach (var f in files)
                        {
                            // On conflict, size, modified time and status are always replaced.
                            // LastBackup, IsBackedUp and BackupFileId keep their stored values
                            // when the incoming value is the default: DateTime.MinValue in
                            // round-trip form, 0 or an empty string. For example, a row stored
                            // with IsBackedUp 1 keeps 1 when a later call passes 0.
                            string sql = @"INSERT INTO LocalFiles (FilePath, FileName, FileSize, LastModified, LastBackup, IsBackedUp, BackupFileId, Status) 
                                                                  VALUES (@FP, @FN, @FS, @LM, @LB, @IB, @BID, @ST) 
                                                                  ON CONFLICT(FilePath) DO UPDATE SET 
                                                                  FileSize=excluded.FileSize, LastModified=excluded.LastModified, Status=excluded.Status,
                                                                  LastBackup=coalesce(NULLIF(@LB_UPDATE, '0001-01-01T00:00:00.0000000'), LocalFiles.LastBackup),
                                                                  IsBackedUp=coalesce(NULLIF(@IB_UPDATE, 0), LocalFiles.IsBackedUp),
                                                                  BackupFileId=coalesce(NULLIF(@BID_UPDATE, ''), LocalFiles.BackupFileId);";
                            using (var cmd = new SqliteCommand(sql, conn, trans))
                            {
                                cmd.Parameters.AddWithValue("@FP", f.FilePath);
                                cmd.Parameters.AddWithValue("@FN", f.FileName);
                                cmd.Parameters.AddWithValue("@FS", f.FileSize);
                                // Round-trip format keeps full precision, and the MinValue text
                                // compared in the SQL above is exactly what an unset LastBackup
                                // produces.
                                cmd.Parameters.AddWithValue("@LM", f.LastModified.ToString("o"));
                                cmd.Parameters.AddWithValue("@LB", f.LastBackup.ToString("o"));
                                cmd.Parameters.AddWithValue("@IB", f.IsBackedUp ? 1 : 0);
                                cmd.Parameters.AddWithValue("@BID", f.BackupFileId ?? "");
                                cmd.Parameters.AddWithValue("@ST", f.Status);

                                // Separate parameters carry the same values for the conflict
                                // branch, where NULLIF turns a default into NULL so coalesce keeps
                                // the stored column.
                                cmd.Parameters.AddWithValue("@LB_UPDATE", f.LastBackup.ToString("o"));
                                cmd.Parameters.AddWithValue("@IB_UPDATE", f.IsBackedUp ? 1 : 0);
                                cmd.Parameters.AddWithValue("@BID_UPDATE", f.BackupFileId ?? "");

                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                        // Disposing the transaction without reaching this commit rolls the batch
                        // back.
                        trans.Commit();
                    }
                } // ✅ الاتصال يغلق هنا
                // Refreshed only after a successful commit, so TrackedFiles mirrors what is
                // stored.
                TrackedFiles = await GetLocalFilesAsync();
            }
            catch (Exception ex) { await LogErrorAsync("DB Save Error: " + ex.Message); }
        }
        /// <summary>
        /// A one-row batch through the same upsert, so it also refreshes TrackedFiles.
        /// </summary>
        private async Task SaveLocalFileStatusAsync(LocalFileInfo file) => await SaveScannedFilesToDbAsync(new List<LocalFileInfo> { file });
        /// <summary>
        /// Appends one row stamped with local time in round-trip form; any failure is swallowed, so
        /// a history write never affects the job.
        /// </summary>
        private async Task LogHistoryAsync(string name, long size, string status, string fileId = "", int webNotify = 0,
            string provider = "", string sourcePath = "", string downloadUrl = "")
        {
            try
            {
                using var conn = new SqliteConnection($"Filename={_dbFilePath}");
                await conn.OpenAsync();
                var cmd = new SqliteCommand("INSERT INTO History (Date, Status, FileSize, FileName, FileId, WebNotify, Provider, SourcePath, DownloadUrl) VALUES (@D, @S, @FS, @FN, @FID, @WN, @PV, @SP, @DU)", conn);
                cmd.Parameters.AddWithValue("@D", DateTime.Now.ToString("o"));
                cmd.Parameters.AddWithValue("@S", status);
                cmd.Parameters.AddWithValue("@FS", size);
                cmd.Parameters.AddWithValue("@FN", name);
                cmd.Parameters.AddWithValue("@FID", fileId);
                cmd.Parameters.AddWithValue("@WN", webNotify);
                cmd.Parameters.AddWithValue("@PV", provider ?? "");
                cmd.Parameters.AddWithValue("@SP", sourcePath ?? "");
                cmd.Parameters.AddWithValue("@DU", downloadUrl ?? "");
                await cmd.ExecuteNonQueryAsync();
            }
            catch { }
        }

        /// <summary>StorageProviderKind -> stable key stored in History.Provider.</summary>
        private string ActiveProviderKey()
        {
            // Any kind other than the two listed, Google Drive included, maps to google_drive.
            switch (Config.ActiveStorage)
            {
                case StorageProviderKind.BackblazeB2: return "backblaze_b2";
                case StorageProviderKind.Dropbox:     return "dropbox";
                default:                              return "google_drive";
            }
        }

        /// <summary>Path of file_tracker.db.</summary>
        public string DatabasePath => _dbFilePath;

        /// <summary>
        /// Records a successful backup into the versioning table so the
        /// Retention service can quarantine / restore / purge it later.
        /// </summary>
        private async Task RecordBackupVersionAsync(
            string logicalPath,
            string driveFileId,
            string driveFolderId,
            string fileName,
            long fileSize,
            string md5Hash,
            string sourceName)
        {
            // Failures are logged but not thrown, so a missing version record never fails the
            // file's upload.
            try
            {
                using var conn = new SqliteConnection($"Filename={_dbFilePath}");
                await conn.OpenAsync();
                // The same folder id fills both DriveFolderId and OriginalFolderId, and every new
                // row starts as active.
                using var cmd = new SqliteCommand(@"
                    INSERT INTO BackupVersions
                        (LogicalPath, DriveFileId, DriveFolderId, OriginalFolderId,
                         FileName, FileSize, Md5Hash, UploadedAt, SourceName, Status)
                    VALUES (@LP, @FID, @DFID, @DFID, @FN, @FS, @MD5, @UA, @SN, 'active');", conn);
                // The path is lower-cased so versions of one file group together regardless of
                // path casing.
                cmd.Parameters.AddWithValue("@LP",  (logicalPath ?? "").ToLowerInvariant());
                cmd.Parameters.AddWithValue("@FID", driveFileId ?? "");
                cmd.Parameters.AddWithValue("@DFID", driveFolderId ?? "");
                cmd.Parameters.AddWithValue("@FN",  fileName ?? "");
                cmd.Parameters.AddWithValue("@FS",  fileSize);
                cmd.Parameters.AddWithValue("@MD5", md5Hash ?? "");
                // Version times are stored in UTC, while History rows use local time.
                cmd.Parameters.AddWithValue("@UA",  DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@SN",  sourceName ?? "");
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                await LogErrorAsync("RecordVersion: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes history and tracked-file rows but leaves BackupVersions and the retention audit
        /// log; the next scan then treats every file as new and uploads it again.
        /// </summary>
        public async Task ClearHistoryAsync()
        {
            using (var conn = new SqliteConnection($"Filename={_dbFilePath}")) { await conn.OpenAsync(); new SqliteCommand("DELETE FROM History; DELETE FROM LocalFiles;", conn).ExecuteNonQuery(); }
            TrackedFiles.Clear();
            await _sendNotification("✅ تم مسح السجل.");
        }
        /// <summary>
        /// Example: two completed files of 1 MB and 3 MB plus one failed file give success 2,
        /// failed 1 and 4 MB; only completed files add to the size.
        /// </summary>
        public string GenerateBackupReport(List<LocalFileInfo> files)
        {
            int ok = files.Count(f => f.Status == "مكتمل");
            int fail = files.Count(f => f.Status.Contains("فشل"));
            long size = files.Where(f => f.Status == "مكتمل").Sum(f => f.FileSize);
            return $"نجاح: {ok} | فشل: {fail} | 📦 {FormatFileSize(size)}";
        }
        /// <summary>
        /// Disabled sources are skipped, folders are walked recursively, a single-file path is
        /// added directly, and a path that no longer exists adds nothing without any log.
        /// </summary>
        private void ScanLocalFiles(List<FileToProcess> list, List<LocalFileInfo> dbFiles)
        {
            if (Config.Backup.SourcePaths == null) return;
            foreach (var src in Config.Backup.SourcePaths)
            {
                if (!src.IsEnabled) continue;
                // فحص المجلدات والملفات الفردية
                if (Directory.Exists(src.Path))
                {
                    // الحالة الأولى: مسار مجلد كامل
                    ScanDir(src.Path, src, list, dbFiles);
                }
                else if (File.Exists(src.Path))
                {
                    // الحالة الثانية: مسار ملف فردي
                    AddFile(src.Path, src, list, dbFiles);
                }
            }
        }

        /// <summary>
        /// Files come first, then subfolders; a subfolder that is itself a configured source is
        /// skipped whether or not that source is enabled, so its files are not picked up under this
        /// source's settings.
        /// </summary>
        private void ScanDir(string dir, BackupSource src, List<FileToProcess> list, List<LocalFileInfo> dbFiles)
        {
            try
            {
                // An access error here abandons the rest of this folder and its subfolders without
                // logging; errors inside a subfolder's own call stop only that subfolder.
                foreach (var file in Directory.GetFiles(dir)) AddFile(file, src, list, dbFiles);
                foreach (var sub in Directory.GetDirectories(dir))
                    if (!Config.Backup.SourcePaths.Any(s => s.Path.Equals(sub, StringComparison.OrdinalIgnoreCase)))
                        ScanDir(sub, src, list, dbFiles);
            }
            catch { }
        }

        /// <summary>
        /// Applies the blocked-extension, allowed-extension and age filters, then reuses or creates
        /// the tracked object and marks it Modified or Synced.
        /// </summary>
        private void AddFile(string path, BackupSource src, List<FileToProcess> list, List<LocalFileInfo> dbFiles)
        {
            try
            {
                FileInfo f = new FileInfo(path);

                // ✅ فلتر الامتدادات الممنوعة
                if (ForbiddenExtensions.Contains(f.Extension.TrimStart('.').ToLower()))
                    return;

                // فلتر الامتدادات المسموحة (عام + مخصص)
                bool extMatch = src.AllowedExtensions == "*.*" || src.AllowedExtensions == "*" || string.IsNullOrEmpty(src.AllowedExtensions);
                if (!extMatch)
                {
                    // Example: *.pdf; .docx,txt becomes pdf, docx and txt; a file with no
                    // extension never matches a non-empty list.
                    var exts = src.AllowedExtensions.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                                          .Select(e => e.Trim().ToLower().Replace("*", "").Replace(".", "")).ToList();
                    if (exts.Contains(f.Extension.ToLower().TrimStart('.')))
                        extMatch = true;
                }
                if (!extMatch) return;

                // فلتر القدم الزمني
                if (src.IgnoreOlderThanDays > 0 && f.LastWriteTime < DateTime.Now.AddDays(-src.IgnoreOlderThanDays))
                    return;

                // Exact, case-sensitive path match against the rows read at the start of the job.
                var existing = dbFiles.FirstOrDefault(db => db.FilePath == path);

                // An existing object is updated in place, so its backup fields from the database
                // carry through to the upsert and the upload decision.
                var local = existing ?? new LocalFileInfo { FilePath = path, FileName = f.Name };
                local.FileSize = f.Length;
                local.LastModified = f.LastWriteTime;

                if (existing == null || FileNeedsUpdate(local))
                {
                    local.Status = "Modified";
                }
                else
                {
                    local.Status = "Synced";
                }

                list.Add(new FileToProcess { LocalInfo = local, SourceConfig = src });
            }
            catch { }
        }
        /// <summary>
        /// Gives a five-second tolerance: backed up at 10:00:00, a write at 10:00:04 needs nothing,
        /// while one at 10:00:06 needs a new backup.
        /// </summary>
        private bool FileNeedsUpdate(LocalFileInfo f) => !f.IsBackedUp || (f.LastModified - f.LastBackup).TotalSeconds > 5;
        private string GetMimeType(string f) => "application/octet-stream";
        /// <summary>
        /// Uses binary units and integer shifts, so values are truncated: 1,610,612,736 bytes shows
        /// as 1 GB and 1,023 bytes as 1023 B.
        /// </summary>
        public static string FormatFileSize(long b) { if (b >= 1 << 30) return $"{b >> 30} GB"; if (b >= 1 << 20) return $"{b >> 20} MB"; if (b >= 1 << 10) return $"{b >> 10} KB"; return $"{b} B"; }

        // نموذج البيانات المؤقت للملفات التي ستتم معالجتها
        public class FileToProcess
        {
            /// <summary>
            /// Pairs a tracked file with the source whose compression, duplicate, naming and
            /// notification settings apply to it.
            /// </summary>
            public LocalFileInfo LocalInfo { get; set; } = new LocalFileInfo();
            public BackupSource SourceConfig { get; set; } = new BackupSource();
        }
    }
}
