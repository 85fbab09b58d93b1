/*
 * Checks the global scheduler's stored settings and the next run it computes for each mode, a
 * source with its own schedule running on time, and the schedule window. NextRun saves a schedule
 * and parses the nextRun string pushed back in setConfig. Each test resets the scheduler to mode 0
 * and removes its sources in finally.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BACKUP;
using Xunit;

namespace DrivSync.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// nextRun carries minutes only, in yyyy-MM-dd HH:mm, so expected times are given to the
        /// minute or as a range.
        /// </summary>
        static DateTime NextRun(App app, object schedule)
            => DateTime.ParseExact(app.Call("saveSchedule", schedule, "setConfig")[0].GetProperty("scheduler").GetProperty("nextRun").GetString(),
                                   "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        /// <summary>B2 connected and one enabled source on the global schedule, so the global timer is set.</summary>
        static void Connected(App app, string name)
        {
            B2.Use(app, name);
            B2.AddSource(app, new { name, path = B2.Folder(name) }, name);
        }

        [Fact]
        public void SavedGlobalScheduleIsStoredAndItsTimerSet()
        {
            var app = App.Instance;
            string name = B2.Unique("d4");
            Connected(app, name);
            try
            {
                // 00:00 today has always passed, so the daily run is tomorrow at midnight.
                Assert.Equal(DateTime.Today.AddDays(1), NextRun(app, new { mode = 2, timeOfDay = "00:00" }));
                // The saved Scheduler section must show the schedule switched on, with the same
                // mode and time.
                var saved = App.ReadConfig().GetProperty("Scheduler");
                Assert.True(saved.GetProperty("IsEnabled").GetBoolean());
                Assert.Equal(2, saved.GetProperty("Mode").GetInt32());
                Assert.Equal("00:00", saved.GetProperty("TimeOfDay").GetString());
            }
            finally { app.Call("saveSchedule", new { mode = 0 }, "setConfig"); B2.Delete(app, name); }
        }

        [Fact]
        public void NextRunFollowsEachScheduleMode()
        {
            var app = App.Instance;
            string name = B2.Unique("d4-modes");
            Connected(app, name);
            try
            {
                var now = DateTime.Now;
                // A 5-hour interval from now; the range of one minute before to two after allows
                // for the minute format and the call's delay.
                Assert.InRange(NextRun(app, new { mode = 1, intervalHours = 5, runOnWeekends = true }), now.AddHours(5).AddMinutes(-1), now.AddHours(5).AddMinutes(2));

                // An interval ending on Friday (or Saturday) moves to Sunday 08:00 when weekends are off.
                var friday = now.Date.AddDays(((int)DayOfWeek.Friday - (int)now.DayOfWeek + 7) % 7 + 7).AddHours(12);
                // The chosen Friday noon is 7 to 13 days ahead; on a Wednesday, (5 - 3 + 7) % 7 +
                // 7 gives 9. Rounding the hours up ends the interval within the hour after that
                // noon, still on Friday.
                int hours = (int)Math.Ceiling((friday - now).TotalHours);
                Assert.Equal(friday.Date.AddDays(2).AddHours(8), NextRun(app, new { mode = 1, intervalHours = hours, runOnWeekends = false }));

                // Weekly on today's weekday at a time already passed: the same day next week.
                Assert.Equal(now.Date.AddDays(7), NextRun(app, new { mode = 3, timeOfDay = "00:00", weekDays = new[] { (int)now.DayOfWeek } }));
                // Two days ahead at 10:00 is always in the future, so the run lands exactly then.
                Assert.Equal(now.Date.AddDays(2).AddHours(10), NextRun(app, new { mode = 3, timeOfDay = "10:00", weekDays = new[] { ((int)now.DayOfWeek + 2) % 7 } }));

                // Monthly on day 31 runs on the month's last day.
                var last = now.Date.AddDays(DateTime.DaysInMonth(now.Year, now.Month) - now.Day);
                // On the month's last day, 00:00 has passed, so the target is next month's last
                // day: 31 Jan plus a day is 1 Feb, plus a month is 1 Mar, minus a day is Feb's
                // last day.
                if (last <= now) last = last.AddDays(1).AddMonths(1).AddDays(-1);
                Assert.Equal(last, NextRun(app, new { mode = 4, timeOfDay = "00:00", dayOfMonth = 31 }));
            }
            finally { app.Call("saveSchedule", new { mode = 0, runOnWeekends = true }, "setConfig"); B2.Delete(app, name); }
        }

        [Fact]
        public void DueSourceTimerBacksUpJustItsSourceAndRestoresTheOthers()
        {
            var app = App.Instance;
            string own = B2.Unique("d4-own"), other = B2.Unique("d4-other"), off = B2.Unique("d4-off");
            B2.Use(app, own);
            B2.AddSource(app, new { name = other, path = B2.Folder(other, "o.txt") }, other);
            int offIndex = B2.AddSource(app, new { name = off, path = B2.Folder(off, "x.txt") }, off);
            // The third source is disabled, so the test can show that a due run leaves it
            // disabled.
            app.Call("togglePath", new { index = offIndex, enabled = false }, "setPaths");
            // The global interval countdown goes on beside the source's own schedule.
            var globalNext = NextRun(app, new { mode = 1, intervalHours = 5, runOnWeekends = true, notifyOnCompletion = false });
            try
            {
                // The schedule is set to the next minute; close to a minute's end, wait for the next one.
                if (DateTime.Now.Second >= 55) Thread.Sleep((61 - DateTime.Now.Second) * 1000);
                // The due time is at most about 61 seconds away, within the 75 seconds waited
                // below.
                string due = DateTime.Now.AddMinutes(1).ToString("HH:mm");
                // The Expect below looks only at messages after this mark.
                int mark = app.Mark();
                B2.AddSource(app, new { name = own, path = B2.Folder(own, own + ".txt"), useGlobalSchedule = false, schedule = new { mode = 2, timeOfDay = due } }, own);

                // Waits up to 75 seconds for a history entry naming the own source's file.
                app.Expect(mark, "setHistory", a => a[0].EnumerateArray().Any(r => r.GetProperty("details").GetString() == own + ".txt"), 75);
                // Exactly one key is listed for own: the path of its own file.
                Assert.Equal(new[] { own + "/Backup_System/" + own + "/" + own + ".txt" }, B2.Keys(own));
                // The enabled flags are as before the run: other stays enabled and off stays
                // disabled.
                Assert.True(B2.Saved(own).GetProperty("IsEnabled").GetBoolean());
                Assert.True(B2.Saved(other).GetProperty("IsEnabled").GetBoolean());
                Assert.False(B2.Saved(off).GetProperty("IsEnabled").GetBoolean());
                // The source's own run leaves the global next run as it was saved.
                Assert.Equal(globalNext.ToString("yyyy-MM-dd HH:mm"), app.Call("getConfig", null, "setConfig")[0].GetProperty("scheduler").GetProperty("nextRun").GetString());
            }
            finally { app.Call("saveSchedule", new { mode = 0 }, "setConfig"); foreach (var n in new[] { own, other, off }) B2.Delete(app, n); }
        }

        [Fact]
        public void ScheduleWindowShowsAndSavesTheSchedule()
        {
            var app = App.Instance;
            // Preset so the window has a known mode 2 and time 03:17 to show.
            app.Call("saveSchedule", new { mode = 2, timeOfDay = "03:17" }, "setConfig");
            try
            {
                app.Send("openSchedule");
                var window = app.WaitForWindow<SchedulerForm>();
                // Controls are read on the UI thread; the window holds one combo box and one text
                // box.
                var shown = app.OnUi(() => (window.Controls.OfType<ComboBox>().Single().SelectedIndex, window.Controls.OfType<TextBox>().Single().Text));
                Assert.Equal((2, "03:17"), shown);
                app.OnUi(() =>
                {
                    window.Controls.OfType<ComboBox>().Single().SelectedIndex = (int)ScheduleMode.Weekly;
                    window.Controls.OfType<TextBox>().Single().Text = "04:45";
                    // Day boxes are the check boxes whose text has no space, and only the one
                    // matching the named day is checked.
                    foreach (var day in window.Controls.OfType<CheckBox>().Where(c => !c.Text.Contains(' ')))
                        day.Checked = day.Text == "الأربعاء";
                    // Clicks the save button, found by its text.
                    window.Controls.OfType<Button>().Single(b => b.Text.Contains("حفظ")).PerformClick();
                    return 0;
                });
                var saved = App.ReadConfig().GetProperty("Scheduler");
                Assert.Equal((int)ScheduleMode.Weekly, saved.GetProperty("Mode").GetInt32());
                Assert.Equal("04:45", saved.GetProperty("TimeOfDay").GetString());
                // WeekDays holds the single value 3, DayOfWeek.Wednesday.
                Assert.Equal(new[] { 3 }, saved.GetProperty("WeekDays").EnumerateArray().Select(d => d.GetInt32()));
                // After saving, the window is closed or hidden.
                Assert.True(window.IsDisposed || !window.Visible);
            }
            finally { app.Call("saveSchedule", new { mode = 0 }, "setConfig"); }
        }
    }
}
