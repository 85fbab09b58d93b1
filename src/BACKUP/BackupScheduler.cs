/*
 * Runs automatic backups on one-shot timers: one global timer for enabled sources that follow the
 * shared schedule, and one timer for each enabled source with its own active schedule. Start
 * rebuilds every timer from the config, and CalculateTimeUntilNextRun turns each schedule into a
 * delay while keeping a countdown that is still under way. When a timer fires, RunBackupAsync
 * narrows the run by switching IsEnabled on the source list, calls BackupManager.StartBackup,
 * restores and saves the switches, and then calls Start again. A one-permit semaphore lets only
 * one run proceed at a time, and Start and Stop are synchronized on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BACKUP
{
    public class BackupScheduler
    {
        private System.Threading.Timer _globalTimer;
        /// <summary>
        /// Keyed by the source's index in Config.Sources at the time it was scheduled; Stop clears
        /// the whole map.
        /// </summary>
        private readonly Dictionary<int, System.Threading.Timer> _sourceTimers = new Dictionary<int, System.Threading.Timer>();
        private readonly BackupManager _backupManager;
        private BackupSchedulerConfig _config;
        private Google.Apis.Drive.v3.DriveService _driveService;
        private CancellationTokenSource _cts;
        /// <summary>
        /// One permit, so a global run and a per-source run that fire together take turns instead
        /// of both rewriting IsEnabled on the same list.
        /// </summary>
        private readonly SemaphoreSlim _runLock = new SemaphoreSlim(1, 1);
        public event EventHandler<DateTime> BackupCompleted;

        public BackupScheduler(BackupManager manager)
        {
            _backupManager = manager;
            // Holds the object read from Config.Scheduler; UpdateConfig edits its fields in place
            // rather than assigning a new object, and then calls SaveConfig.
            _config = _backupManager.Config.Scheduler;
        }

        public void SetDriveService(Google.Apis.Drive.v3.DriveService driveService)
        {
            _driveService = driveService;
        }

        public BackupSchedulerConfig GetConfig() => _config;

        // Timer callbacks call Start on pool threads while the window may call it too, so Start and
        // Stop run one at a time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start()
        {
            // Clearing first means repeated Start calls never leave two live timers for the same
            // schedule.
            Stop();
            // When disconnected, no timer is created, so nothing fires again until some later
            // Start call finds a connection.
            if (!_backupManager.IsConnected) return;

            // The global timer needs three things: the global schedule is on, it is not Manual,
            // and at least one enabled source follows it.
            if (_config.IsEnabled && _config.Mode != ScheduleMode.Manual && AnyGlobalSource())
                ScheduleGlobalTimer();

            var sources = _backupManager.Config.Sources;
            if (sources != null)
                for (int i = 0; i < sources.Count; i++)
                {
                    var s = sources[i];
                    // Sources that follow the global schedule are covered by the global timer, so
                    // only sources with their own schedule get a timer here.
                    if (!s.IsEnabled || s.UseGlobalSchedule) continue;
                    if (s.Schedule == null || !s.Schedule.IsEnabled || s.Schedule.Mode == ScheduleMode.Manual) continue;
                    ScheduleSourceTimer(i);
                }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            _globalTimer?.Dispose();
            _globalTimer = null;
            foreach (var t in _sourceTimers.Values) t.Dispose();
            _sourceTimers.Clear();
            UpdateStatus("⏸️ تم إيقاف كل مؤقّتات الجدولة.");
        }

        public void UpdateConfig(BackupSchedulerConfig newConfig)
        {
            // Copies the settings field by field; LastRun is not copied, so the record of the last
            // run survives a settings change.
            _config.IsEnabled = newConfig.IsEnabled;
            _config.IntervalHours = newConfig.IntervalHours;
            _config.Frequency = newConfig.Frequency;
            _config.RunOnWeekends = newConfig.RunOnWeekends;
            _config.NotifyOnCompletion = newConfig.NotifyOnCompletion;
            _config.MaxBackups = newConfig.MaxBackups;
            _config.Mode = newConfig.Mode;
            _config.TimeOfDay = newConfig.TimeOfDay ?? "02:00";
            // The default days 0 to 4 are DayOfWeek numbers, which run from Sunday through
            // Thursday.
            _config.WeekDays = newConfig.WeekDays ?? new[] { 0, 1, 2, 3, 4 };
            _config.DayOfMonth = newConfig.DayOfMonth;
            // A changed schedule starts a new countdown.
            _config.NextRun = DateTime.MinValue;
            _backupManager.SaveConfig();
            // Because NextRun was just reset, Start computes fresh delays from the new settings
            // rather than keeping the old countdown.
            Start();
        }

        private bool AnyGlobalSource()
        {
            var sources = _backupManager.Config.Sources;
            if (sources == null || sources.Count == 0) return false;
            return sources.Any(s => s.IsEnabled && s.UseGlobalSchedule);
        }

        private void ScheduleGlobalTimer()
        {
            TimeSpan delay = CalculateTimeUntilNextRun(_config);
            _config.NextRun = DateTime.Now.Add(delay);
            // The delay is clamped at zero and the period is Timeout.Infinite, so this timer fires
            // exactly once.
            _globalTimer = new System.Threading.Timer(async _ => await RunBackupAsync(s => s.UseGlobalSchedule),
                                                      null, (long)Math.Max(0, delay.TotalMilliseconds), Timeout.Infinite);
            UpdateStatus($"📅 الجدولة العامة — التشغيل التالي: {_config.NextRun:yyyy-MM-dd HH:mm}");
        }

        private void ScheduleSourceTimer(int sourceIndex)
        {
            var sources = _backupManager.Config.Sources;
            if (sourceIndex < 0 || sourceIndex >= sources.Count) return;
            var src = sources[sourceIndex];
            if (src.Schedule == null) return;

            TimeSpan delay = CalculateTimeUntilNextRun(src.Schedule);
            src.Schedule.NextRun = DateTime.Now.Add(delay);

            // The filter compares by reference, so the run covers exactly this source object and
            // no other.
            var timer = new System.Threading.Timer(async _ => await RunBackupAsync(s => s == src),
                                                   null, (long)Math.Max(0, delay.TotalMilliseconds), Timeout.Infinite);
            // Disposes any older timer under the same index before it is overwritten.
            if (_sourceTimers.TryGetValue(sourceIndex, out var old)) old.Dispose();
            _sourceTimers[sourceIndex] = timer;
            UpdateStatus($"📅 [{src.Name}] — التشغيل التالي: {src.Schedule.NextRun:yyyy-MM-dd HH:mm}");
        }
        private async Task RunBackupAsync(Func<BackupSource, bool> sourceFilter)
        {
            if (!_backupManager.IsConnected)
            {
                UpdateStatus("❌ التخزين السحابي غير متصل");
                return;
            }

            await _runLock.WaitAsync();
            try
            {
                var sources = _backupManager.Config.Sources ?? new List<BackupSource>();
                // Each source's IsEnabled flag is captured here so the filter can narrow the run,
                // and the finally block below restores and saves it. StartBackup reads IsEnabled to
                // pick what to copy, and a save made during the run (or a failed run) would
                // otherwise leave unmatched sources disabled in the saved config.
                bool[] originalEnabled = sources.Select(s => s.IsEnabled).ToArray();
                try
                {
                    for (int i = 0; i < sources.Count; i++)
                        sources[i].IsEnabled = originalEnabled[i] && sourceFilter(sources[i]);

                    var names = sources.Where(s => s.IsEnabled).Select(s => s.Name).ToArray();
                    if (names.Length == 0)
                    {
                        UpdateStatus("⚠️ لا مصادر مطابقة للتشغيل المجدول");
                        // This return still passes through the inner finally, which restores and
                        // saves the switches, and then through the outer finally, which releases
                        // the lock and reschedules; it skips the completion event and the
                        // notification.
                        return;
                    }

                    UpdateStatus($"🚀 بدء النسخ التلقائي: {string.Join(", ", names)}");
                    // A new token source is created for each run, and its token is handed to
                    // StartBackup.
                    _cts = new CancellationTokenSource();

                    await _backupManager.StartBackup(
                        status => UpdateStatus(status),
                        progress => UpdateProgress(progress),
                        _cts.Token);
                    // Saved once with the restored switches below.
                    _config.LastRun = DateTime.Now;
                }
                finally
                {
                    for (int i = 0; i < sources.Count; i++)
                        sources[i].IsEnabled = originalEnabled[i];
                    _backupManager.SaveConfig();
                }

                UpdateStatus("✅ اكتمل النسخ التلقائي.");
                // Reached only when StartBackup returned without throwing; listeners receive the
                // LastRun value that was just stored.
                BackupCompleted?.Invoke(this, _config.LastRun);

                // The global NotifyOnCompletion setting decides this for per-source runs as well.
                if (_config.NotifyOnCompletion)
                    await _backupManager.SendGlobalNotification("✅ اكتمل النسخ التلقائي المجدول بنجاح.", true);
            }
            catch (Exception ex)
            {
                // Failures from StartBackup, SaveConfig or the notification become a status
                // message and are not rethrown.
                UpdateStatus($"❌ فشل النسخ التلقائي: {ex.Message}");
            }
            finally
            {
                _runLock.Release();
                // Start runs after every run, whether it succeeded or failed, and rebuilds the
                // one-shot timers; those that have fired get their next time. This is the only way
                // a schedule repeats, because each timer is created with period Timeout.Infinite.
                Start();
            }
        }
        /// <summary>
        /// Returns the time left until the next run of the given schedule, and falls back to five
        /// seconds if the result would be negative.
        /// </summary>
        private static TimeSpan CalculateTimeUntilNextRun(BackupSchedulerConfig cfg)
        {
            DateTime now = DateTime.Now;
            DateTime next;
            // A countdown still under way keeps its time, so rebuilding the timers after another
            // schedule's run does not start it again.
            if (cfg.NextRun > now) return cfg.NextRun - now;

            switch (cfg.Mode)
            {
                case ScheduleMode.Manual:
                    // Manual gives a one-year delay.
                    return TimeSpan.FromDays(365);
                case ScheduleMode.DailyAt:
                    {
                        var (hh, mm) = ParseHourMinute(cfg.TimeOfDay);
                        // DailyAt example: at 14:30 with TimeOfDay "02:00", today's 02:00 has
                        // already passed, so the next run is tomorrow at 02:00, which is 11.5
                        // hours away.
                        next = new DateTime(now.Year, now.Month, now.Day, hh, mm, 0);
                        if (next <= now) next = next.AddDays(1);
                        break;
                    }
                case ScheduleMode.Weekly:
                    {
                        var (hh, mm) = ParseHourMinute(cfg.TimeOfDay);
                        var days = cfg.WeekDays != null && cfg.WeekDays.Length > 0 ? cfg.WeekDays : new[] { 0, 1, 2, 3, 4 };
                        next = DateTime.MaxValue;
                        // Eight candidates, today plus seven more days, so the current weekday is
                        // found again a week later when today's time has passed. Example: on
                        // Wednesday (3) at 10:00 with days 0 to 4, Wednesday 02:00 is past and
                        // Thursday 02:00 is chosen.
                        for (int i = 0; i < 8; i++)
                        {
                            var cand = new DateTime(now.Year, now.Month, now.Day, hh, mm, 0).AddDays(i);
                            if (Array.IndexOf(days, (int)cand.DayOfWeek) >= 0 && cand > now) { next = cand; break; }
                        }
                        // Reached only when no listed number matches any weekday, for example days
                        // that hold only values outside 0 to 6.
                        if (next == DateTime.MaxValue) next = now.AddDays(7);
                        break;
                    }
                case ScheduleMode.Monthly:
                    {
                        var (hh, mm) = ParseHourMinute(cfg.TimeOfDay);
                        // DayOfMonth is clamped to the range 1 to 31 and then to the length of the
                        // month, so 31 becomes the 28th in a 28-day February.
                        int dom = Math.Max(1, Math.Min(31, cfg.DayOfMonth));
                        int year = now.Year, month = now.Month;
                        int day = Math.Min(dom, DateTime.DaysInMonth(year, month));
                        next = new DateTime(year, month, day, hh, mm, 0);
                        if (next <= now)
                        {
                            month++;
                            // Moving past December rolls over to January of the next year; the
                            // clamp to the month length is done again for the new month.
                            if (month > 12) { month = 1; year++; }
                            day = Math.Min(dom, DateTime.DaysInMonth(year, month));
                            next = new DateTime(year, month, day, hh, mm, 0);
                        }
                        break;
                    }
                default:
                    {
                        // Interval mode, used for any other Mode value, waits at least one hour
                        // from now.
                        int hrs = Math.Max(1, cfg.IntervalHours);
                        next = now.AddHours(hrs);
                        if (!cfg.RunOnWeekends)
                        {
                            bool shifted = false;
                            // With weekends excluded, Friday and Saturday are skipped a day at a
                            // time, and a shifted run starts at 08:00. Example: Thursday 20:00
                            // plus 6 hours gives Friday 02:00, which moves to Saturday, then to
                            // Sunday, and becomes Sunday 08:00.
                            while (next.DayOfWeek == DayOfWeek.Friday || next.DayOfWeek == DayOfWeek.Saturday)
                            {
                                next = next.AddDays(1);
                                shifted = true;
                            }
                            if (shifted)
                                next = new DateTime(next.Year, next.Month, next.Day, 8, 0, 0);
                        }
                        break;
                    }
            }

            var ts = next - now;
            return ts.TotalMilliseconds < 0 ? TimeSpan.FromSeconds(5) : ts;
        }

        /// <summary>
        /// Reads "HH:mm" and ignores any extra parts, so "07:30:15" gives (7, 30). Empty,
        /// unparsable or out-of-range input gives (2, 0).
        /// </summary>
        private static (int hh, int mm) ParseHourMinute(string hhmm)
        {
            if (!string.IsNullOrWhiteSpace(hhmm))
            {
                var parts = hhmm.Split(':');
                if (parts.Length >= 2
                    && int.TryParse(parts[0], out int h) && int.TryParse(parts[1], out int m)
                    && h >= 0 && h < 24 && m >= 0 && m < 60)
                    return (h, m);
            }
            return (2, 0);
        }

        private void UpdateStatus(string message)
        {
        }

        private void UpdateProgress(int value)
        {
        }

        /// <summary>
        /// Describes only the global schedule. It fills in NextRun when it is unset or past,
        /// without saving and without touching the timer.
        /// </summary>
        public string GetScheduleInfo()
        {
            if (!_config.IsEnabled || _config.Mode == ScheduleMode.Manual)
                return "⏹️ الجدولة العامة غير مفعّلة";
            if (_config.NextRun == DateTime.MinValue || _config.NextRun < DateTime.Now)
                _config.NextRun = DateTime.Now.Add(CalculateTimeUntilNextRun(_config));

            var ts = _config.NextRun - DateTime.Now;
            // Example: 1 day, 3 hours and 20 minutes left uses the day-and-hour form; 45 minutes
            // left uses the minutes-only form.
            string countdown = ts.TotalMinutes < 1 ? "أقل من دقيقة"
                                : ts.TotalHours < 1 ? $"{ts.Minutes} دقيقة"
                                : ts.TotalDays < 1 ? $"{ts.Hours}س {ts.Minutes}د"
                                : $"{ts.Days}ي {ts.Hours}س";
            return $"📅 التشغيل القادم: {_config.NextRun:yyyy/MM/dd HH:mm} (متبقي: {countdown})";
        }
    }
}
