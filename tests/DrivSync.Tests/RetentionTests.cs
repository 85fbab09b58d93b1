/*
 * Checks the rules that pick old backup versions for removal, in two ways. One way goes end to end
 * through the program's messages against a Drive store kept on disk. The other calls
 * RetentionService.EvaluateAsync directly on rows written into the BackupVersions table. The
 * end-to-end test builds five versions with retention off, then plans, quarantines, restores, lets
 * a later backup apply the plan by itself, and purges. The rule tests insert rows under a prefix
 * unique to each test instance, evaluate them, and then set those rows' Status to deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BACKUP;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DrivSync.Tests
{
    public class RetentionTests
    {
        /// <summary>
        /// Re-reads google.json on each call, so every lookup sees the store as it is at that
        /// moment; files are keyed by id.
        /// </summary>
        static JsonElement DriveFiles()
            => JsonDocument.Parse(File.ReadAllText(Path.Combine(App.Stubs, "google.json"))).RootElement.GetProperty("files");

        /// <summary>The name of the Drive folder that holds the file.</summary>
        static string Folder(string id)
            => DriveFiles().GetProperty(DriveFiles().GetProperty(id).GetProperty("parents")[0].GetString()).GetProperty("name").GetString();

        [Fact]
        public void OldVersionsArePlannedQuarantinedRestoredAndPurged()
        {
            var app = App.Instance;
            Cloud.ConnectDrive(app);
            string dir = Cloud.Dir("d7"), name = Path.GetFileName(dir), file = Path.Combine(dir, "log.txt");
            int index = Cloud.AddSource(app, name, dir, DuplicateAction.CreateNew);
            // Retention is off first, so the five backups below keep every version.
            app.Call("saveRetentionConfig", new { isEnabled = false }, "setRetentionState");
            for (int i = 1; i <= 5; i++)
            {
                // Each pass changes log.txt and runs the source, which gives five uploaded
                // versions.
                Cloud.Change(file, "version " + i, i);
                Cloud.RunSource(app, index);
            }
            try
            {
                // Keeps at most two versions, protects the newest one, and quarantines with zero
                // days.
                app.Call("saveRetentionConfig", new { isEnabled = true, maxVersionsPerFile = 2, protectedRecentVersions = 1, minSafeCopiesBeforeDelete = 1, quarantineDays = 0 },
                    "setRetentionState", a => a[0].GetProperty("config").GetProperty("enabled").GetBoolean());
                Assert.Equal(2, App.ReadConfig().GetProperty("Retention").GetProperty("MaxVersionsPerFile").GetInt32());

                // The dry run only fills the plan object; the wait holds until it is an object.
                var plan = app.Call("runRetentionDryRun", null, "setRetentionState", a => a[0].GetProperty("plan").ValueKind == JsonValueKind.Object)[0].GetProperty("plan");
                // Plan paths are lower-case, so the local path is compared lower-cased.
                var planned = plan.GetProperty("items").EnumerateArray().Where(i => i.GetProperty("path").GetString() == file.ToLowerInvariant()).ToList();
                // Three of the five versions go. Each item's first reason carries the count before
                // its removal (5, 4, then 3), and planning stops once 2 would remain.
                Assert.Equal(new[] { "عدد النسخ 5 > 2", "عدد النسخ 4 > 2", "عدد النسخ 3 > 2" }, planned.Select(i => i.GetProperty("reasons")[0].GetString()));

                // Applying clears the plan, which the wait uses as its sign that the work is done.
                var state = app.Call("applyRetentionPlan", null, "setRetentionState", a => a[0].GetProperty("plan").ValueKind == JsonValueKind.Null)[0];
                var quarantined = Cloud.Ids(file, "quarantined");
                Assert.Equal(3, quarantined.Length);
                // Quarantined versions are moved into the _DrivSync_PendingDelete folder, not
                // deleted.
                Assert.All(quarantined, id => Assert.Equal("_DrivSync_PendingDelete", Folder(id)));

                // The first quarantine entry for this file gives the version to restore.
                long first = state.GetProperty("quarantine").EnumerateArray().First(q => q.GetProperty("path").GetString() == file.ToLowerInvariant()).GetProperty("versionId").GetInt64();
                app.Call("restoreFromQuarantine", new { versionId = first }, "setRetentionState");
                // After one restore, three versions are active again, all back in the source's own
                // folder.
                Assert.All(Cloud.Ids(file, "active"), id => Assert.Equal(name, Folder(id)));
                Assert.Equal(3, Cloud.Ids(file, "active").Length);

                // A clean backup applies the plan by itself: 4 versions, 2 kept.
                Cloud.Change(file, "version 6", 6);
                Cloud.RunSource(app, index);
                // Three active plus the new one makes four; the limit of two quarantines two more,
                // so quarantine holds four.
                Assert.Equal(2, Cloud.Ids(file, "active").Length);
                // The audit entry for this file must have bySchedule set.
                Assert.Contains(app.Call("getRetentionState", null, "setRetentionState")[0].GetProperty("audit").EnumerateArray(),
                    a => a.GetProperty("path").GetString() == file.ToLowerInvariant() && a.GetProperty("bySchedule").GetBoolean());

                var gone = Cloud.Ids(file, "quarantined");
                Assert.Equal(4, gone.Length);
                // The purge must remove all four quarantined ids from google.json and mark them
                // deleted, leaving only the two active files in the source's folder on disk.
                app.Call("purgeQuarantineNow", null, "setRetentionState");
                Assert.Equal(4, Cloud.Ids(file, "deleted").Length);
                Assert.All(gone, id => Assert.False(DriveFiles().TryGetProperty(id, out _)));
                Assert.Equal(2, Directory.GetFiles(Path.Combine(Cloud.DriveStore, "Backup_System", name)).Length);
            }
            finally
            {
                // Retention is switched off again even on failure, so later backups keep their
                // versions.
                app.Call("saveRetentionConfig", new { isEnabled = false }, "setRetentionState");
                Cloud.DisconnectDrive(app);
            }
        }

        // The rules, on rows of BackupVersions (RetentionService.EvaluateAsync), with paths of their own.
        readonly string prefix = "/rules-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "/";

        /// <summary>
        /// Builds a BackupManager with the given rules and one critical source under the prefix,
        /// then inserts each row as a version uploaded daysAgo days before now, sized mb &lt;&lt;
        /// 20 bytes (1000 gives 1,048,576,000). DriveFileId comes from the age, and the plan is
        /// returned.
        /// </summary>
        RetentionService.RetentionPlan Evaluate(RetentionConfig rules, params (string path, int daysAgo, long mb)[] rows)
        {
            // Makes sure the shared App exists before a BackupManager is built.
            _ = App.Instance;
            var manager = new BackupManager();
            manager.Config.Retention = rules;
            manager.Config.Sources.Add(new BackupSource { Path = prefix + "crit", IsCritical = true });
            // Opens the manager's own database file to write rows directly.
            using var conn = new SqliteConnection("Filename=" + manager.DatabasePath);
            conn.Open();
            void Run(string sql, params object[] values)
            {
                using var cmd = new SqliteCommand(sql, conn);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
            // xUnit makes a new instance for each test, so each test has its own prefix; the
            // finally marks these rows deleted even when evaluation throws.
            try
            {
                foreach (var (path, days, mb) in rows)
                    Run("INSERT INTO BackupVersions (LogicalPath, DriveFileId, FileSize, UploadedAt) VALUES (@0, @1, @2, @3)",
                        prefix + path, "id-" + days, mb << 20, DateTime.UtcNow.AddDays(-days).ToString("o"));
                // EvaluateAsync is waited on synchronously.
                return new RetentionService(manager, () => null, null).EvaluateAsync().GetAwaiter().GetResult();
            }
            finally { Run("UPDATE BackupVersions SET Status='deleted' WHERE LogicalPath LIKE @0", prefix + "%"); }
        }

        /// <summary>
        /// Keeps only the items under this instance's prefix, since the database also holds
        /// versions from other tests.
        /// </summary>
        List<RetentionService.PlanItem> Mine(RetentionService.RetentionPlan plan) => plan.Items.Where(i => i.LogicalPath.StartsWith(prefix)).ToList();

        /// <summary>
        /// Ages in whole days, rounded, so a row inserted 5 days ago reads 5.
        /// </summary>
        static int[] Ages(List<RetentionService.PlanItem> items) => items.Select(i => (int)Math.Round((DateTime.UtcNow - i.UploadedAt).TotalDays)).ToArray();

        [Fact]
        public void RecentVersionsAreProtectedAndSafeCopiesKept()
        {
            // One version allowed, two protected, three safe copies required. The file two has
            // only its two protected versions and is skipped. The file five could lose four
            // versions, but keeping three allows only two to go.
            var plan = Evaluate(new RetentionConfig { IsEnabled = true, MaxAgeDays = null, MaxVersionsPerFile = 1, ProtectedRecentVersions = 2, MinSafeCopiesBeforeDelete = 3 },
                ("two", 2, 1), ("two", 1, 1), ("five", 5, 1), ("five", 4, 1), ("five", 3, 1), ("five", 2, 1), ("five", 1, 1));
            Assert.Contains(plan.Skipped, s => s.StartsWith(prefix + "two: 2 ≤"));
            // The oldest go first, until three copies would be left.
            Assert.Equal(new[] { 5, 4 }, Ages(Mine(plan)));
            // RemainingAfter counts the versions left after each removal: 5 to 4, then 4 to 3.
            Assert.Equal(new[] { 4, 3 }, Mine(plan).Select(i => i.RemainingAfter));
            Assert.Contains(plan.Skipped, s => s.StartsWith(prefix + "five:") && s.Contains("حد الأمان 3"));
        }

        [Fact]
        public void AgeAndCountMustBothMatch()
        {
            // The limits are 30 days and 2 versions. In mixed, the 100- and 90-day versions are
            // both too old and over the count, so each is planned with two reasons. In young,
            // versions are over the count but not old; in few, they are old but within the count.
            var plan = Evaluate(new RetentionConfig { IsEnabled = true, MaxAgeDays = 30, MaxVersionsPerFile = 2, ProtectedRecentVersions = 0, MinSafeCopiesBeforeDelete = 1 },
                ("mixed", 100, 1), ("mixed", 90, 1), ("mixed", 10, 1), ("mixed", 5, 1),
                ("young", 3, 1), ("young", 2, 1), ("young", 1, 1), ("young", 0, 1), ("few", 100, 1), ("few", 90, 1));
            Assert.Equal(new[] { prefix + "mixed", prefix + "mixed" }, Mine(plan).Select(i => i.LogicalPath));
            Assert.All(Mine(plan), i => Assert.Equal(2, i.Reasons.Count));
        }

        [Fact]
        public void TotalSizeFreesTheOldestOutsideCriticalSources()
        {
            // The total is 5000 MB against a 3500 MB cap. The oldest, the critical 400- and
            // 399-day versions, are skipped. Removing the 300-day data.bin leaves 4000 MB and the
            // 299-day one 3000 MB, so the newest data.bin stays.
            var plan = Evaluate(new RetentionConfig { IsEnabled = true, MaxAgeDays = null, MaxVersionsPerFile = null, MaxTotalSizeMB = 3500, ProtectedRecentVersions = 0, MinSafeCopiesBeforeDelete = 1 },
                ("crit/db.bak", 400, 1000), ("crit/db.bak", 399, 1000), ("data.bin", 300, 1000), ("data.bin", 299, 1000), ("data.bin", 298, 1000));
            Assert.Equal(new[] { 300, 299 }, Ages(Mine(plan)));
            Assert.All(Mine(plan), i => Assert.Equal(prefix + "data.bin", i.LogicalPath));
            Assert.Contains(plan.Skipped, s => s.StartsWith(prefix + "crit/db.bak:"));
        }
    }
}
