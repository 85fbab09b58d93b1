/*
 * Connects the form to its embedded web page in two directions: push methods read state (license,
 * backup sources, history, folder listings, the Node-based messaging setup) and hand it to
 * DrivSync functions through InvokeJs, while handler methods apply actions the page sends as a
 * JsonElement read through GetStr, GetInt and GetBool. Edits to sources change
 * _backupManager.Config.Sources in place, persist with SaveConfig and then re-push the paths list,
 * so the page always redraws from stored data. Most handlers catch their own exceptions and report
 * them as toasts, picking Arabic or English text from _uiLang. A single-source backup borrows the
 * shared IsEnabled flags and the _isBackupRunning guard and puts the flags back afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;

namespace BACKUP
{
    public partial class Form1
    {
        /// <summary>
        /// Builds the license panel from LicenseManager and sends it to the page; it is called
        /// again after every activation or trial start so the panel follows the new state.
        /// </summary>
        private void PushLicenseInfoToWeb()
        {
            try
            {
                // Only the codes 0 and 4 from IsLicensed count as activated below; every other
                // code falls through to the trial or unlicensed status.
                int lic = LicenseManager.IsLicensed();
                string expiry = LicenseManager.GetExpiryDate();
                bool trialStarted = LicenseManager.IsTrialStarted();
                int trialLeft = LicenseManager.GetTrialDaysRemaining();
                // A started trial with no days left counts as inactive, so it shows as unlicensed
                // rather than trial.
                bool trialActive = trialStarted && trialLeft > 0;
                bool isActivated = lic == 0 || lic == 4;
                int daysLeft = -1;
                // A parseable expiry wins over trial days and is cut to whole days toward zero:
                // 2.7 days left gives 2. A past expiry gives a negative number, which the payload
                // shows as "—", even when a trial is still active.
                if (DateTime.TryParse(expiry, out DateTime ex))
                    daysLeft = (int)(ex - DateTime.Now).TotalDays;
                else if (trialActive) daysLeft = trialLeft;

                // Status priority is activated, then trial, then unlicensed; a -1 daysLeft and an
                // empty expiry both reach the page as "—".
                bool ar = _uiLang == "ar";
                var payload = new
                {
                    status = isActivated ? (ar ? "مُفعّلة" : "Activated") :
                            trialActive ? (ar ? "تجريبية" : "Trial") :
                            (ar ? "غير مرخّصة" : "Unlicensed"),
                    expiry = string.IsNullOrEmpty(expiry) ? "—" : expiry,
                    daysLeft = daysLeft >= 0 ? (object)daysLeft : "—",
                    hardwareId = LicenseManager.GetHardwareId()
                };
                InvokeJs($"DrivSync.setLicensePage({J(payload)})");
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        /// <summary>
        /// Handles the page's activate button; a blank or whitespace key stops with a warning
        /// before LicenseManager is called.
        /// </summary>
        private void ActivateLicenseFromWeb(JsonElement p)
        {
            try
            {
                string key = GetStr(p, "key", "").Trim();
                string duration = GetStr(p, "duration", "365");
                if (string.IsNullOrWhiteSpace(key))
                {
                    WebToast(_uiLang == "ar" ? "أدخل مفتاح التفعيل" : "Enter activation key", "warning");
                    return;
                }
                // Key and duration are sent as one "key_duration" string. Duration is "365" when
                // the page does not send one.
                bool ok = LicenseManager.RegisterLicense(key + "_" + duration);
                // On success both the form's own license controls and the web panel are refreshed,
                // in that order.
                if (ok)
                {
                    WebToast(_uiLang == "ar" ? "تم التفعيل بنجاح ✅" : "Activated successfully ✅", "success");
                    UpdateLicenseUI();
                    PushLicenseInfoToWeb();
                }
                else
                    WebToast(_uiLang == "ar" ? "مفتاح غير صالح ❌" : "Invalid key ❌", "error");
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        /// <summary>
        /// A trial can be started only once; a second request only shows a warning and changes
        /// nothing.
        /// </summary>
        private void StartTrialFromWeb()
        {
            try
            {
                if (LicenseManager.IsTrialStarted())
                {
                    WebToast(_uiLang == "ar" ? "التجربة بدأت مسبقاً" : "Trial already started", "warning");
                    return;
                }
                LicenseManager.StartTrial();
                WebToast(_uiLang == "ar" ? "بدأت التجربة المجانية ✅" : "Trial started ✅", "success");
                UpdateLicenseUI();
                PushLicenseInfoToWeb();
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        // ══════════════════════════════════════════════════════════
        // PATHS
        // ══════════════════════════════════════════════════════════
        private void PushPathsToWeb()
        {
            // With no backup manager the page still gets an empty array, so it clears any list it
            // showed before.
            if (_backupManager == null)
            {
                InvokeJs("DrivSync.setPaths([])");
                return;
            }

            // Enums go to the page as their integer values, and schedule is null for a source
            // without its own schedule; SavePathFromWeb reads these same field names back.
            var rows = (_backupManager.Config.Sources ?? new List<BackupSource>())
                .Select(s => new
                {
                    name = s.Name,
                    path = s.Path,
                    isEnabled = s.IsEnabled,
                    allowedExtensions = s.AllowedExtensions,
                    actionOnDuplicate = (int)s.ActionOnDuplicate,
                    ignoreOlderThanDays = s.IgnoreOlderThanDays,
                    syncModifiedFiles = s.SyncModifiedFiles,
                    compressFiles = s.CompressFiles,
                    sendEmailNotification = s.SendEmailNotification,
                    sendWhatsAppNotification = s.SendWhatsAppNotification,
                    sendSmsNotification = s.SendSmsNotification,
                    sendWebNotification = s.SendWebNotification,
                    isCritical = s.IsCritical,
                    driveFolderId = s.DriveFolderId,
                    useGlobalSchedule = s.UseGlobalSchedule,
                    schedule = s.Schedule == null ? null : new
                    {
                        isEnabled = s.Schedule.IsEnabled,
                        intervalHours = s.Schedule.IntervalHours,
                        mode = (int)s.Schedule.Mode,
                        timeOfDay = s.Schedule.TimeOfDay,
                        weekDays = s.Schedule.WeekDays,
                        dayOfMonth = s.Schedule.DayOfMonth
                    }
                })
                .ToArray();
            InvokeJs($"DrivSync.setPaths({J(rows)})");
        }

        /// <summary>
        /// Adds or replaces one source from the page's editor payload, checks it, saves the config
        /// and refreshes the page; nothing is stored when a check fails or an exception is thrown.
        /// </summary>
        private void SavePathFromWeb(JsonElement p)
        {
            if (_backupManager == null) return;
            try
            {
                // A missing index defaults to -1, which the isNew test below treats as a new
                // source.
                int index = GetInt(p, "index", -1);
                if (!p.TryGetProperty("source", out JsonElement s))
                {
                    WebToast(_uiLang == "ar" ? "بيانات غير صالحة" : "Invalid data", "error");
                    return;
                }

                // A null Sources list is created here and stored back into the config, so the
                // later Add lands in the saved config.
                var list = _backupManager.Config.Sources ?? (_backupManager.Config.Sources = new List<BackupSource>());
                // For an existing index, target is a copy of the list element, so a save that the
                // path check below refuses leaves the source as it was.
                bool isNew = index < 0 || index >= list.Count;
                // The copy is made by a JSON round trip of the stored element; fields the page
                // does not send, such as DriveFolderId, keep their stored values this way.
                BackupSource target = isNew ? new BackupSource() : JsonSerializer.Deserialize<BackupSource>(JsonSerializer.Serialize(list[index]));

                // Name, Path and IsCritical fall back to the stored value when the page omits
                // them; every other field below falls back to a fixed default instead, so a
                // partial payload resets those fields.
                target.Name = GetStr(s, "name", target.Name);
                target.Path = GetStr(s, "path", target.Path);
                target.IsEnabled = GetBool(s, "isEnabled", true);
                target.AllowedExtensions = GetStr(s, "allowedExtensions", "*.*");
                target.ActionOnDuplicate = (DuplicateAction)GetInt(s, "actionOnDuplicate", (int)DuplicateAction.Overwrite);
                target.IgnoreOlderThanDays = GetInt(s, "ignoreOlderThanDays", 0);
                target.SyncModifiedFiles = GetBool(s, "syncModifiedFiles", true);
                target.CompressFiles = GetBool(s, "compressFiles", false);
                target.SendEmailNotification = GetBool(s, "sendEmailNotification", false);
                target.SendWhatsAppNotification = GetBool(s, "sendWhatsAppNotification", false);
                target.SendSmsNotification = GetBool(s, "sendSmsNotification", false);
                target.SendWebNotification = GetBool(s, "sendWebNotification", false);
                target.IsCritical = GetBool(s, "isCritical", target.IsCritical);
                target.UseGlobalSchedule = GetBool(s, "useGlobalSchedule", true);
                // A source on the global schedule drops its own schedule; when it is not global
                // and no schedule object is sent, the copied schedule (or null for a new source)
                // is kept as it is.
                if (target.UseGlobalSchedule)
                    target.Schedule = null;
                else if (s.TryGetProperty("schedule", out JsonElement sc) && sc.ValueKind == JsonValueKind.Object)
                {
                    var cfg = target.Schedule ?? new BackupSchedulerConfig();
                    // Mode is read first because the IsEnabled default depends on it: a Manual
                    // mode with no isEnabled field gives a disabled schedule.
                    cfg.Mode = (ScheduleMode)GetInt(sc, "mode", (int)cfg.Mode);
                    cfg.IsEnabled = GetBool(sc, "isEnabled", cfg.Mode != ScheduleMode.Manual);
                    // Intervals below one hour are raised to one: 0 becomes 1, and a missing value
                    // becomes 24.
                    cfg.IntervalHours = Math.Max(1, GetInt(sc, "intervalHours", 24));
                    cfg.TimeOfDay = GetStr(sc, "timeOfDay", "02:00");
                    // The day of month is clamped to 1..31: 0 becomes 1 and 45 becomes 31.
                    cfg.DayOfMonth = Math.Max(1, Math.Min(31, GetInt(sc, "dayOfMonth", 1)));
                    cfg.RunOnWeekends = true;
                    cfg.NotifyOnCompletion = false;
                    cfg.MaxBackups = 100;
                    // A changed schedule starts a new countdown.
                    cfg.NextRun = DateTime.MinValue;
                    // Week days are replaced only when an array is sent; non-numbers and values
                    // outside 0..6 are dropped, so [1, 7, "x"] becomes [1], and an array with
                    // nothing left, like [9], becomes 0 to 4.
                    if (sc.TryGetProperty("weekDays", out JsonElement wd) && wd.ValueKind == JsonValueKind.Array)
                    {
                        cfg.WeekDays = wd.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.Number)
                            .Select(x => x.GetInt32())
                            .Where(d => d >= 0 && d <= 6)
                            .ToArray();
                        if (cfg.WeekDays.Length == 0) cfg.WeekDays = new[] { 0, 1, 2, 3, 4 };
                    }
                    target.Schedule = cfg;
                }

                // Checks run only after every field is read; returning here leaves the stored list
                // untouched because target is still a separate object.
                if (string.IsNullOrWhiteSpace(target.Path))
                {
                    WebToast(_uiLang == "ar" ? "اختر مجلداً للنسخ" : "Pick a folder to back up", "warning");
                    return;
                }
                // A blank name is taken from the last folder of the path, trimming a trailing
                // separator first, so "D:\Photos\" gives "Photos".
                if (string.IsNullOrWhiteSpace(target.Name))
                {
                    // A drive root has no folder name, so it is named "Backup".
                    string folderName = Path.GetFileName(target.Path.TrimEnd(Path.DirectorySeparatorChar));
                    target.Name = string.IsNullOrEmpty(folderName) ? "Backup" : folderName;
                }

                // An index of -1 or past the end appends the source.
                if (isNew)
                    list.Add(target);
                else
                    list[index] = target;

                // The config is written before the scheduler's Start is called, if a scheduler
                // exists, and before the page redraws.
                _backupManager.SaveConfig();
                _backupScheduler?.Start();
                WebToast(_uiLang == "ar"
                    ? (isNew ? "تمت إضافة المسار ✅" : "تم تحديث المسار ✅")
                    : (isNew ? "Path added ✅" : "Path updated ✅"), "success");
                // The list is re-pushed from the saved config before the editor closes; the
                // dashboard update runs without being awaited.
                PushPathsToWeb();
                InvokeJs("DrivSync.closePathEditor()");
                _ = UpdateDashboardStats();
            }
            catch (Exception ex) { WebToast((_uiLang == "ar" ? "فشل الحفظ: " : "Save failed: ") + ex.Message, "error"); }
        }

        /// <summary>
        /// Removes the source at the given index; a missing or out-of-range index, or a null list,
        /// returns without a message.
        /// </summary>
        private void DeletePathFromWeb(JsonElement p)
        {
            if (_backupManager == null) return;
            try
            {
                int index = GetInt(p, "index", -1);
                var list = _backupManager.Config.Sources;
                if (list == null || index < 0 || index >= list.Count) return;
                // Later sources shift down one place, so indexes held by the page are only valid
                // again after the re-push below.
                list.RemoveAt(index);
                _backupManager.SaveConfig();
                WebToast(_uiLang == "ar" ? "تم الحذف" : "Deleted", "success");
                PushPathsToWeb();
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        /// <summary>
        /// Sets only IsEnabled on one source; an absent enabled field turns the source on, and a
        /// bad index is ignored silently.
        /// </summary>
        private void TogglePathFromWeb(JsonElement p)
        {
            if (_backupManager == null) return;
            try
            {
                int index = GetInt(p, "index", -1);
                bool enabled = GetBool(p, "enabled", true);
                var list = _backupManager.Config.Sources;
                if (list == null || index < 0 || index >= list.Count) return;
                list[index].IsEnabled = enabled;
                _backupManager.SaveConfig();
                PushPathsToWeb();
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        // The sources are edited on the page itself: show its paths view.
        private void ShowPathsView()
        {
            // The list is pushed before the view switch so the paths view opens with current data.
            PushPathsToWeb();
            InvokeJs("DrivSync.setView('paths')");
        }

        // The chosen folder goes back to the page's path editor.
        private void BrowseFolderForPath()
        {
            // Cancelling the dialog sends nothing, so the editor keeps its previous path.
            using var d = new FolderBrowserDialog { Description = _uiLang == "ar" ? "اختر مجلداً للنسخ" : "Pick a folder to back up" };
            if (d.ShowDialog(this) == DialogResult.OK)
                InvokeJs($"DrivSync.setBrowsedFolder({J(d.SelectedPath)})");
        }

        // ══════════════════════════════════════════════════════════
        // TRACKING
        // ══════════════════════════════════════════════════════════
        private async Task PushTrackingDataToWeb()
        {
            // Builds the tracking dashboard: totals, the nearest upcoming run, one row per source
            // and the last day of activity, all sent in one setTracking call.
            if (_backupManager == null) return;
            try
            {
                var sources = _backupManager.Config.Sources ?? new List<BackupSource>();
                // The running scheduler's config is preferred; the stored scheduler config is used
                // only when there is no scheduler.
                var globalSched = _backupScheduler?.GetConfig() ?? _backupManager.Config.Scheduler;

                var historyRows = await _backupManager.GetHistoryAsync();
                var history = historyRows?.ToList() ?? new List<BackupHistory>();

                var now = DateTime.Now; bool ar = _uiLang == "ar";
                int activeCount = sources.Count(s => s.IsEnabled);
                // isRunning is sent as 1 or 0, not as a boolean.
                int running = _isBackupRunning ? 1 : 0;
                var since = now.AddHours(-24);
                // Both counts use the same 24-hour window, so the rate is successes over all
                // entries in it: 7 of 9 gives 77.8, rounded to 78; no entries gives 0.
                int last24h = history.Count(h => h.Date >= since);
                int okLast = history.Count(h => h.Date >= since && h.Success);
                int successRate = last24h > 0 ? (int)Math.Round(okLast * 100.0 / last24h) : 0;

                // The next run is the earliest future time among the global schedule and each
                // enabled source with its own enabled, non-manual schedule; times already past are
                // skipped.
                DateTime? nextRun = globalSched.IsEnabled && globalSched.Mode != ScheduleMode.Manual ? globalSched.NextRun : (DateTime?)null;
                // A null nextRun compares false here and stays null.
                if (nextRun <= now) nextRun = null;
                foreach (var s in sources)
                {
                    if (!s.IsEnabled || s.UseGlobalSchedule || s.Schedule == null || !s.Schedule.IsEnabled) continue;
                    if (s.Schedule.Mode == ScheduleMode.Manual) continue;
                    var nr = s.Schedule.NextRun;
                    if (nr <= now) continue;
                    if (nextRun == null || nr < nextRun) nextRun = nr;
                }

                // With no future run the page gets "—" instead of a relative time.
                string nextRunText = nextRun != null ? FormatRelativeFuture(nextRun.Value - now) : "—";

                var pathRows = sources.Select((s, i) =>
                {
                    // History is matched to a source by name or by a file path that starts with
                    // the source path. The same test is used for the last run and runCount.
                    var lastH = history.Where(h => h.PathName == s.Name || h.SourcePath?.StartsWith(s.Path) == true)
                                      .OrderByDescending(h => h.Date).FirstOrDefault();
                    // Size and file count come from walking the whole source tree on every push,
                    // skipping hidden and system files; a file that cannot be read is skipped, and
                    // a folder error stops the walk with the totals counted so far.
                    long totalBytes = 0L;
                    int totalFiles = 0;
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(s.Path) && Directory.Exists(s.Path))
                        {
                            foreach (string f in Directory.EnumerateFiles(s.Path, "*", SearchOption.AllDirectories))
                            {
                                try
                                {
                                    var fi = new FileInfo(f);
                                    if ((fi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                                    totalBytes += fi.Length;
                                    totalFiles++;
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    return new
                    {
                        index = i,
                        name = s.Name,
                        path = s.Path,
                        enabled = s.IsEnabled,
                        isCritical = s.IsCritical,
                        cloudType = string.IsNullOrWhiteSpace(s.DriveFolderId)
                            ? (ar ? "سحابي" : "Cloud")
                            : "Drive",
                        schedule = ScheduleSummary(s.UseGlobalSchedule ? globalSched : s.Schedule, ar),
                        lastRun = lastH != null ? new
                        {
                            date = lastH.Date.ToString("yyyy-MM-dd HH:mm"),
                            status = lastH.Status,
                            success = lastH.Success,
                            sizeHuman = lastH.SizeHuman ?? ""
                        } : null,
                        runCount = CountBackupRuns(history.Where(h => h.PathName == s.Name || h.SourcePath?.StartsWith(s.Path) == true).ToList()),
                        sizeBytes = totalBytes,
                        sizeHuman = BackupManager.FormatFileSize(totalBytes),
                        fileCount = totalFiles
                    };
                }).ToArray();

                // Activity holds the 40 newest entries of the last 24 hours; the level comes from
                // status text containing certain words or the check and cross marks, and the html
                // form encodes both the file name and the status.
                var activity = history
                    .Where(h => h.Date >= now.AddHours(-24))
                    .OrderByDescending(h => h.Date)
                    .Take(40)
                    .Select(h => new
                    {
                        time = h.Date.ToString("HH:mm"),
                        level = h.Status.Contains("نجاح") || h.Status.Contains("✅") ? "success" :
                               h.Status.Contains("فشل") || h.Status.Contains("❌") ? "error" : "info",
                        msg = $"{h.FileName} — {h.Status}",
                        html = $"<strong>{WebUtility.HtmlEncode(Path.GetFileName(h.FileName ?? ""))}</strong>  ·  {WebUtility.HtmlEncode(h.Status)}"
                    })
                    .ToArray();

                var trk = new
                {
                    activeCount = activeCount,
                    isRunning = running,
                    nextRun = nextRunText,
                    successRate = successRate,
                    paths = pathRows,
                    activity = activity
                };
                InvokeJs($"DrivSync.setTracking({J(trk)})");
            }
            catch (Exception ex) { AppendLog("PushTracking error: " + ex.Message, "ERROR"); }
        }

        // ══════════════════════════════════════════════════════════
        // عداد التشغيلات
        // ══════════════════════════════════════════════════════════
        private static int CountBackupRuns(List<BackupHistory> rows)
        {
            // Groups history entries into runs: sorted by time, an entry starts a new run only
            // when more than 5 minutes passed since the entry before it.
            if (rows == null || rows.Count == 0) return 0;
            // Gaps are measured between neighbours, so 10:00, 10:03, 10:07 stay one run although
            // they span 7 minutes, and adding 10:20 makes 2; a gap of exactly 5 minutes does not
            // split.
            var times = rows.Select(r => r.Date).OrderBy(t => t).ToList();
            int runs = 1;
            for (int i = 1; i < times.Count; i++)
            {
                if ((times[i] - times[i - 1]).TotalMinutes > 5)
                    runs++;
            }
            return runs;
        }

        /// <summary>
        /// Shows a future span in its largest fitting unit: 45 s gives "&lt; 1 min", 90 min gives
        /// "1h 30m", 27 h 20 m gives "1d 3h"; zero or negative spans also give "&lt; 1 min".
        /// </summary>
        private string FormatRelativeFuture(TimeSpan ts)
        {
            bool ar = _uiLang == "ar";
            if (ts.TotalSeconds < 60) return ar ? "أقل من دقيقة" : "< 1 min";
            if (ts.TotalMinutes < 60) return ar ? $"{(int)ts.TotalMinutes} د" : $"{(int)ts.TotalMinutes}m";
            if (ts.TotalHours < 24) return ar ? $"{(int)ts.TotalHours}س {ts.Minutes}د" : $"{(int)ts.TotalHours}h {ts.Minutes}m";
            return ar ? $"{(int)ts.TotalDays}ي {ts.Hours}س" : $"{(int)ts.TotalDays}d {ts.Hours}h";
        }

        private string ScheduleSummary(BackupSchedulerConfig cfg, bool ar)
        {
            // A missing or disabled schedule is shown as Manual.
            if (cfg == null || !cfg.IsEnabled || cfg.Mode == ScheduleMode.Manual)
                return ar ? "يدوي" : "Manual";
            // Weekly shows only the time, not the chosen days, and a mode outside these cases
            // gives "—".
            return cfg.Mode switch
            {
                ScheduleMode.Interval => ar ? $"كل {cfg.IntervalHours} س" : $"Every {cfg.IntervalHours}h",
                ScheduleMode.DailyAt => ar ? "يومياً " + cfg.TimeOfDay : "Daily " + cfg.TimeOfDay,
                ScheduleMode.Weekly => ar ? "أسبوعياً " + cfg.TimeOfDay : "Weekly " + cfg.TimeOfDay,
                ScheduleMode.Monthly => ar ? $"يوم {cfg.DayOfMonth} - {cfg.TimeOfDay}" : $"Day {cfg.DayOfMonth} {cfg.TimeOfDay}",
                _ => "—"
            };
        }

        // ══════════════════════════════════════════════════════════
        // FILES
        // ══════════════════════════════════════════════════════════
        private void PushFileSourcesToWeb()
        {
            // Lists each source with a non-blank path and the count of files directly in its
            // folder; subfolders are not counted, and a missing or unreadable folder gives 0.
            if (_backupManager == null)
            {
                InvokeJs("DrivSync.setFileSources([])");
                return;
            }

            var rows = (_backupManager.Config.Sources ?? new List<BackupSource>())
                .Where(s => !string.IsNullOrWhiteSpace(s.Path))
                .Select(s =>
                {
                    int count = 0;
                    try { if (Directory.Exists(s.Path)) count = Directory.GetFiles(s.Path).Length; } catch { }
                    return new { name = s.Name, path = s.Path, count = count };
                })
                .ToArray();
            InvokeJs($"DrivSync.setFileSources({J(rows)})");
        }

        /// <summary>
        /// Sends one folder's listing to the file browser, or an object whose notFound field holds
        /// "missing path", "denied" or an exception message.
        /// </summary>
        private void PushFolderContentsToWeb(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || _backupManager == null)
            {
                InvokeJs($"DrivSync.setFolderContents({J(new { notFound = "missing path" })})");
                return;
            }
            try
            {
                // A folder that does not exist is reported as "denied", the same as an access
                // error.
                if (!Directory.Exists(path))
                {
                    InvokeJs($"DrivSync.setFolderContents({J(new { notFound = "denied" })})");
                    return;
                }

                var dir = new DirectoryInfo(path);
                var entries = new List<object>();

                // Folders come first, then files; hidden or system folders are left out, while
                // files are left out only when hidden.
                foreach (var d in dir.GetDirectories())
                {
                    if ((d.Attributes & FileAttributes.Hidden) != 0 || (d.Attributes & FileAttributes.System) != 0) continue;
                    entries.Add(new
                    {
                        name = d.Name,
                        path = d.FullName,
                        isDir = true,
                        modified = d.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        size = (string)null,
                        status = (int?)null
                    });
                }
                foreach (var f in dir.GetFiles())
                {
                    if ((f.Attributes & FileAttributes.Hidden) != 0) continue;
                    // NotTracked is the status the page gets when GetFileStatus throws.
                    int status = (int)BackupStatus.NotTracked;
                    // The file's backup status is looked up for each file one by one, with the
                    // existing comment's fallback when the lookup throws.
                    try { status = (int)_backupManager.GetFileStatus(f.FullName); } catch { }
                    entries.Add(new
                    {
                        name = f.Name,
                        path = f.FullName,
                        isDir = false,
                        modified = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        size = BackupManager.FormatFileSize(f.Length),
                        status = (int?)status
                    });
                }

                // The anonymous object takes its field names from the variables, so the page
                // receives path and entries.
                InvokeJs($"DrivSync.setFolderContents({J(new { path, entries })})");
            }
            catch (UnauthorizedAccessException)
            {
                InvokeJs($"DrivSync.setFolderContents({J(new { notFound = "denied" })})");
            }
            catch (Exception ex)
            {
                InvokeJs($"DrivSync.setFolderContents({J(new { notFound = ex.Message })})");
            }
        }

        // ══════════════════════════════════════════════════════════
        // BACKUP — single path
        // ══════════════════════════════════════════════════════════
        private async Task RunSingleSourceAsync(int sourceIndex)
        {
            // Backs up one source by enabling only it for the length of StartBackup; it refuses
            // when storage is not connected or another backup is running, and ignores an
            // out-of-range index.
            if (_backupManager == null || !_backupManager.IsConnected)
            {
                WebToast(_uiLang == "ar" ? "❌ التخزين غير متصل" : "❌ Storage not connected", "error");
                return;
            }
            var list = _backupManager.Config.Sources;
            if (list == null || sourceIndex < 0 || sourceIndex >= list.Count) return;
            if (_isBackupRunning)
            {
                WebToast(_uiLang == "ar" ? "⚠️ هناك عملية نسخ قيد التشغيل" : "⚠️ A backup is already running", "warning");
                return;
            }

            var target = list[sourceIndex];
            // The enabled flags are captured by position before any change, so the finally block
            // can put each one back.
            var saved = list.Select(s => s.IsEnabled).ToArray();
            try
            {
                // ReferenceEquals picks the target by identity, so another source with equal
                // values stays disabled.
                for (int i = 0; i < list.Count; i++) list[i].IsEnabled = ReferenceEquals(list[i], target);

                WebToast((_uiLang == "ar" ? "🚀 بدأ نسخ: " : "🚀 Backing up: ") + target.Name, "info");
                _isBackupRunning = true;
                WebSetBackupRunning(true);
                // A new CancellationTokenSource is stored in _cts for each run, and status and
                // progress messages go straight to the page.
                await _backupManager.StartBackup(m => WebSetStatus(m), p => WebSetProgress(p), (_cts = new CancellationTokenSource()).Token);
                WebToast(_uiLang == "ar" ? "✅ اكتمل" : "✅ Done", "success");
            }
            catch (Exception ex)
            {
                WebToast((_uiLang == "ar" ? "فشل: " : "Failed: ") + ex.Message, "error");
            }
            finally
            {
                // Flags are restored before SaveConfig so the temporary all-but-one disabled state
                // is never written; the history, dashboard and tracking refreshes then run in
                // order.
                for (int i = 0; i < list.Count; i++) list[i].IsEnabled = saved[i];
                _isBackupRunning = false;
                WebSetBackupRunning(false);
                WebSetProgress(0);
                _backupManager.SaveConfig();
                await UpdateBackupHistoryList();
                await UpdateDashboardStats();
                await PushTrackingDataToWeb();
            }
        }

        // ══════════════════════════════════════════════════════════
        // WHATSAPP LIBRARIES
        // ══════════════════════════════════════════════════════════
        private string WaAppDir() => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Runs "node -v" with no window, waits up to 3 seconds and returns true only on exit code
        /// 0; the version drops a leading "v", and any exception, such as node not being found,
        /// gives false.
        /// </summary>
        private bool IsNodeInstalled(out string version)
        {
            version = "";
            try
            {
                var psi = new ProcessStartInfo("node", "-v")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p == null) return false;
                p.WaitForExit(3000);
                version = (p.StandardOutput.ReadToEnd() ?? "").Trim().TrimStart('v');
                return p.ExitCode == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deps are ready only when node_modules exists and holds a folder for every name in
        /// RequiredWaPackages; the count is of all top-level package folders, and it is returned
        /// even when a required one is missing.
        /// </summary>
        private (bool ok, int packages) CheckDeps()
        {
            try
            {
                string nm = Path.Combine(WaAppDir(), "node_modules");
                if (!Directory.Exists(nm)) return (false, 0);
                int pkgs = Directory.GetDirectories(nm).Length;
                foreach (var name in RequiredWaPackages)
                    if (!Directory.Exists(Path.Combine(nm, name))) return (false, pkgs);
                return (true, pkgs);
            }
            catch { return (false, 0); }
        }

        /// <summary>
        /// A GET on the service root counts as running only with a success status; the result is
        /// also stored in _waSvcLastKnown, which the setup payloads report.
        /// </summary>
        private async Task<bool> IsServiceRunningAsync()
        {
            try
            {
                using var resp = await _waHttp.GetAsync(WaApiUrl() + "/");
                _waSvcLastKnown = resp.IsSuccessStatusCode;
                return _waSvcLastKnown;
            }
            catch
            {
                _waSvcLastKnown = false;
                return false;
            }
        }

        /// <summary>قتل أي عملية node متبقية من جلسات سابقة لتحرير المنفذ</summary>
        private int KillStrayNodeProcesses()
        {
            // Every process named node that the call returns is targeted, not only ones this form
            // started.
            int killed = 0;
            try
            {
                foreach (var p in Process.GetProcessesByName("node"))
                {
                    // A process that has already exited or cannot be killed is skipped and not
                    // counted.
                    try { p.Kill(); killed++; } catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
            }
            catch { }
            return killed;
        }

        /// <summary>هل المنفذ مستخدم من قبل عملية أخرى؟</summary>
        private bool IsPortInUse(int port)
        {
            try
            {
                // Only listening TCP sockets are checked, on any local address. Mono lists every
                // TCP socket (TIME_WAIT ones too) as a listener; its connections carry the state.
                if (Type.GetType("Mono.Runtime") != null)
                    return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(c => c.State == TcpState.Listen && c.LocalEndPoint.Port == port);
                // On .NET the listener list is checked directly for any local address with the
                // port.
                foreach (var ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                    if (ep.Port == port) return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// The configured port is used only when above zero; a missing config, zero or any
        /// exception gives 3000.
        /// </summary>
        private int WaPort() { try { return _backupManager?.Config?.WhatsApp?.ServicePort > 0 ? _backupManager.Config.WhatsApp.ServicePort : 3000; } catch { return 3000; } }

        private void PushWaSetupToWeb()
        {
            // The tuple is evaluated left to right, so IsNodeInstalled fills v before v is read.
            var (nodeOk, nodeVer) = (IsNodeInstalled(out var v), v);
            var (depsOk, pkgs) = CheckDeps();
            var payload = new
            {
                nodeInstalled = nodeOk,
                nodeVersion = nodeVer,
                depsInstalled = depsOk,
                backupPackages = pkgs,
                depsBusy = _waDepsBusy,
                serviceRunning = _waSvcLastKnown,
                serviceBusy = _waSvcBusy,
                port = WaPort(),
                notifyOnBackup = _backupManager?.Config?.WhatsApp?.SendBackupNotifications == true
            };
            // The page first gets the last known service state, then a background check runs and
            // pushes again only when that state changed.
            InvokeJs($"DrivSync.setWaSetup({J(payload)})");
            _ = Task.Run(async () =>
            {
                bool wasRunning = _waSvcLastKnown;
                bool running = await IsServiceRunningAsync();
                if (wasRunning != running)
                    PushWaSetupOnly();
            });
        }

        /// <summary>
        /// Same payload as PushWaSetupToWeb without the background check, so calling it from that
        /// check cannot start another check.
        /// </summary>
        private void PushWaSetupOnly()
        {
            var (nodeOk, nodeVer) = (IsNodeInstalled(out var v), v);
            var (depsOk, pkgs) = CheckDeps();
            var payload = new
            {
                nodeInstalled = nodeOk,
                nodeVersion = nodeVer,
                depsInstalled = depsOk,
                backupPackages = pkgs,
                depsBusy = _waDepsBusy,
                serviceRunning = _waSvcLastKnown,
                serviceBusy = _waSvcBusy,
                port = WaPort(),
                notifyOnBackup = _backupManager?.Config?.WhatsApp?.SendBackupNotifications == true
            };
            InvokeJs($"DrivSync.setWaSetup({J(payload)})");
        }

        private void WaInstallNode()
        {
            try
            {
                // Opens the download page in the default browser through the shell; nothing is
                // installed here, and the page must be refreshed after the user installs Node.js.
                Process.Start(new ProcessStartInfo("https://nodejs.org/en/download") { UseShellExecute = true });
                bool ar = _uiLang == "ar";
                WaLog(ar ? "تم فتح صفحة تنزيل Node.js" : "Opened Node.js download page", "info");
                WebToast(ar ? "🌐 افتحت صفحة Node.js — ثبّته ثم اضغط زر التحديث" : "🌐 Opened Node.js page — install it then refresh", "info");
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }
    }
}
