/*
 * End-to-end tests that work the running app through its actions and then check the results in the
 * S3-compatible bucket, the saved config and the file_tracker.db SQLite database. Each test sends
 * an action with App.Call or App.Send and waits for a named reply. App.Mark and App.Expect are
 * used so that a test only waits on replies that arrive after its mark. The B2 helper points the
 * app at the bucket under a key prefix of the test's own and builds source folders under App.Home.
 * It also adds those folders as sources and reads object keys and bodies back through the AWS S3
 * client. All tests share App.Instance, so each one names its sources with B2.Unique to keep its
 * keys and database rows apart from the others'.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Amazon.S3;
using Amazon.S3.Model;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DrivSync.Tests
{
    /// <summary>Backblaze B2 through the moto stand-in, and the sources the tests back up to it.</summary>
    static class B2
    {
        public const string Endpoint = "localhost:9443", Bucket = "drivsync";

        /// <summary>Stores the B2 settings with a key prefix of the test's own and makes B2 the active storage.</summary>
        public static void Use(App app, string prefix)
        {
            // The call waits for a toast. The next call only returns once setStorageState reports
            // isConnected, so a test that calls Use starts with B2 (activeStorage 1) active and
            // reachable.
            app.Call("saveBackblaze", new { endpoint = Endpoint, bucketName = Bucket, keyId = "test-key", appKey = "test-secret", prefix }, "toast");
            app.Call("saveStorageProvider", new { activeStorage = 1 }, "setStorageState", a => a[0].GetProperty("isConnected").GetBoolean());
        }

        /// <summary>
        /// ForcePathStyle puts the bucket in the URL path rather than the host name, which a
        /// localhost:port endpoint needs.
        /// </summary>
        static AmazonS3Client S3() => new AmazonS3Client("test-key", "test-secret",
            new AmazonS3Config { ServiceURL = "https://" + Endpoint, ForcePathStyle = true, AuthenticationRegion = "us-east-005" });

        public static string[] Keys(string prefix)
        {
            using var s3 = S3();
            // The "/" keeps prefix "d3-ab" from also matching "d3-abc". Ordinal sorting makes the
            // order fixed for array comparisons, e.g. "d.doc.zip", "n.Txt.zip", "r.pdf.zip".
            return s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = Bucket, Prefix = prefix + "/" }).Result
                .S3Objects.Select(o => o.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        }

        public static byte[] Get(string key)
        {
            using var s3 = S3();
            using var o = s3.GetObjectAsync(Bucket, key).Result;
            var bytes = new MemoryStream();
            o.ResponseStream.CopyTo(bytes);
            return bytes.ToArray();
        }

        /// <summary>
        /// Yields the tag, a dash and 8 hex digits taken from a new GUID.
        /// </summary>
        public static string Unique(string tag) => tag + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Each file's content is its own relative name, so a test can later tell an untouched file
        /// by its content, e.g. "sub/b.pdf".
        /// </summary>
        public static string Folder(string name, params string[] files)
        {
            string dir = Path.Combine(App.Home, name);
            foreach (var f in files)
            {
                // Creates subfolders such as "sub" before writing "sub/b.pdf" inside them.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f)));
                File.WriteAllText(Path.Combine(dir, f), f);
            }
            // Also creates the folder when no files are given, and returns its full path for use
            // as the source path.
            return Directory.CreateDirectory(dir).FullName;
        }

        /// <summary>Adds a source through the page and returns its index.</summary>
        public static int AddSource(App app, object source, string name)
        {
            // Index -1 adds a new source. The predicate skips any setPaths reply that does not yet
            // list the new name.
            var paths = app.Call("savePath", new { index = -1, source }, "setPaths",
                a => a[0].EnumerateArray().Any(p => p.GetProperty("name").GetString() == name))[0];
            // The source's index is its position in the returned list, and later actions address
            // the source by that index.
            return paths.EnumerateArray().ToList().FindIndex(p => p.GetProperty("name").GetString() == name);
        }

        public static void Delete(App app, string name)
        {
            // The source is looked up by name because indexes shift as sources are added and
            // deleted.
            var paths = app.Call("getPaths", null, "setPaths")[0].EnumerateArray().ToList();
            int index = paths.FindIndex(p => p.GetProperty("name").GetString() == name);
            // Deletes only when the name is found, so a finally block can call this even if the
            // add never happened.
            if (index >= 0) app.Call("deletePath", new { index }, "setPaths");
        }

        /// <summary>
        /// Runs one source and takes the setTracking reply as the end of the run, waiting up to 90
        /// for it.
        /// </summary>
        public static JsonElement Run(App app, int index) => app.Call("runSourceNow", new { index }, "setTracking", null, 90)[0];

        public static JsonElement Saved(string name)
            => App.ReadConfig().GetProperty("Backup").GetProperty("SourcePaths").EnumerateArray().Single(s => s.GetProperty("Name").GetString() == name);

        public static long Count(string sql, string like)
        {
            using var db = new SqliteConnection("Data Source=" + Path.Combine(App.ConfigDir, "file_tracker.db"));
            db.Open();
            using var cmd = new SqliteCommand(sql, db);
            cmd.Parameters.AddWithValue("@p", like);
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        public static Form Window(App app, string typeName)
        {
            // Polls up to 75 times, 200 ms apart, which is about 15 s in all. OpenForms is read
            // through OnUi because the forms belong to the UI thread.
            for (int i = 0; i < 75; i++)
            {
                var w = app.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == typeName));
                if (w != null) return w;
                System.Threading.Thread.Sleep(200);
            }
            throw new TimeoutException("No " + typeName + " window opened");
        }
    }

    public class BackupTests
    {
        [Fact]
        public void BackblazeIsTestedSavedAndMadeActive()
        {
            var app = App.Instance;
            // A toast's arguments are the message at [0] and its kind at [1].
            var good = app.Call("testBackblaze", new { endpoint = B2.Endpoint, bucketName = B2.Bucket, keyId = "k", appKey = "s" }, "toast");
            Assert.Equal("success", good[1].GetString());
            var wrong = app.Call("testBackblaze", new { endpoint = B2.Endpoint, bucketName = "no-such-bucket", keyId = "k", appKey = "s" }, "toast");
            Assert.Equal("error", wrong[1].GetString());
            Assert.Contains("NoSuchBucket", wrong[0].GetString());

            B2.Use(app, "d6");
            var config = App.ReadConfig();
            Assert.Equal("https://" + B2.Endpoint, config.GetProperty("Backblaze").GetProperty("Endpoint").GetString());
            Assert.Equal("d6", config.GetProperty("Backblaze").GetProperty("Prefix").GetString());
            Assert.Equal(1, config.GetProperty("ActiveStorage").GetInt32());
            var state = app.Call("getStorageState", null, "setStorageState")[0];
            Assert.Equal(1, state.GetProperty("activeStorage").GetInt32());
            Assert.True(state.GetProperty("isConnected").GetBoolean());
            Assert.Equal("Backblaze B2", state.GetProperty("activeName").GetString());
        }

        [Fact]
        public void RunSourceNowUploadsTheSourceThenOnlyFilesChangedSince()
        {
            var app = App.Instance;
            string name = B2.Unique("d3");
            B2.Use(app, name);
            // tool.exe is never uploaded: the expected keys and the counts of 2 below leave it out
            // even though this source sets no extension filter.
            string dir = B2.Folder(name, "a.txt", "sub/b.pdf", "tool.exe");
            string other = B2.Unique("d3-other");
            // A second source is added first, so the run below must pick its own source by index
            // and leave the other one enabled.
            B2.AddSource(app, new { name = other, path = B2.Folder(other, "o.txt") }, other);
            int index = B2.AddSource(app, new { name, path = dir }, name);

            B2.Run(app, index);
            // Keys are laid out as prefix/Backup_System/source name/relative path.
            string root = name + "/Backup_System/" + name + "/";
            Assert.Equal(new[] { root + "a.txt", root + "sub/b.pdf" }, B2.Keys(name));
            Assert.True(B2.Saved(other).GetProperty("IsEnabled").GetBoolean());
            Assert.Equal(2, B2.Count("SELECT COUNT(*) FROM LocalFiles WHERE IsBackedUp = 1 AND FilePath LIKE @p", dir + "/%"));
            Assert.Equal(2, B2.Count("SELECT COUNT(*) FROM History WHERE Provider = 'backblaze_b2' AND SourcePath LIKE @p", dir + "/%"));
            // For B2, the version's DriveFileId holds the object key.
            Assert.Equal(2, B2.Count("SELECT COUNT(*) FROM BackupVersions WHERE DriveFileId LIKE @p", root + "%"));

            var row = app.Call("getTracking", null, "setTracking")[0].GetProperty("paths")[index];
            Assert.True(row.GetProperty("lastRun").GetProperty("success").GetBoolean());
            var stats = app.Call("refresh", null, "updateStats")[0];
            // totalFiles comes back as a string. The check uses >= because the count also covers
            // other tests' sources.
            Assert.True(int.Parse(stats.GetProperty("totalFiles").GetString()) >= 2);

            // A file written more than 5 s after its last backup is sent again; 4 s later is not.
            string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "sub", "b.pdf");
            DateTime LastBackup(string f)
            {
                using var db = new SqliteConnection("Data Source=" + Path.Combine(App.ConfigDir, "file_tracker.db"));
                db.Open();
                using var cmd = new SqliteCommand("SELECT LastBackup FROM LocalFiles WHERE FilePath = @p", db);
                cmd.Parameters.AddWithValue("@p", f);
                // LastBackup is stored as text and parsed back into a DateTime here.
                return DateTime.Parse((string)cmd.ExecuteScalar());
            }
            File.WriteAllText(a, "a, changed");
            // Puts a at 6 s after its last backup, past the 5 s slack, so it is sent again.
            // Putting b at 4 s after keeps it skipped.
            File.SetLastWriteTime(a, LastBackup(a).AddSeconds(6));
            File.WriteAllText(b, "b, changed");
            File.SetLastWriteTime(b, LastBackup(b).AddSeconds(4));
            int mark = app.Mark();
            B2.Run(app, index);
            // "(1/1)" shows that the second run counted only one file to send.
            app.Expect(mark, "setStatus", s => s[0].GetString() == "☁️ a.txt (1/1)");
            Assert.Equal("a, changed", Encoding.UTF8.GetString(B2.Get(root + "a.txt")));
            // b.pdf still holds its original content, its own relative name written by Folder.
            Assert.Equal("sub/b.pdf", Encoding.UTF8.GetString(B2.Get(root + "sub/b.pdf")));
        }

        [Fact]
        public void CompressedSourceUploadsZipsOfAllowedRecentFilesOnly()
        {
            var app = App.Instance;
            string name = B2.Unique("d3-zip");
            B2.Use(app, name);
            string dir = B2.Folder(name, "r.pdf", "n.Txt", "d.doc", "x.png", "old.txt");
            File.SetLastWriteTime(Path.Combine(dir, "old.txt"), DateTime.Now.AddDays(-10));
            // The extension list mixes ";" and "," separators, "*." and "." forms, and upper case.
            // n.Txt still matches ".TXT", x.png fails the filter, and old.txt, ten days old, fails
            // the three-day limit.
            int index = B2.AddSource(app, new { name, path = dir, compressFiles = true, allowedExtensions = "*.pdf;.TXT,doc", ignoreOlderThanDays = 3 }, name);

            B2.Run(app, index);
            string root = name + "/Backup_System/" + name + "/";
            // Each allowed file is zipped on its own, and ".zip" is added to its full name.
            Assert.Equal(new[] { root + "d.doc.zip", root + "n.Txt.zip", root + "r.pdf.zip" }, B2.Keys(name));
            // A zip's first local header: "PK\3\4", the name's length at 26, the name at 30.
            byte[] zip = B2.Get(root + "r.pdf.zip");
            Assert.Equal(new byte[] { 0x50, 0x4B, 3, 4 }, zip.Take(4));
            Assert.Equal("r.pdf", Encoding.ASCII.GetString(zip, 30, zip[26]));
        }

        [Fact]
        public void StopBackupCancelsTheRunningBackup()
        {
            var app = App.Instance;
            string name = B2.Unique("d3-stop");
            B2.Use(app, name);
            // 300 files keep the run going long enough to be stopped partway through.
            string dir = B2.Folder(name, Enumerable.Range(0, 300).Select(i => $"f{i:000}.txt").ToArray());
            int index = B2.AddSource(app, new { name, path = dir }, name);
            try
            {
                int mark = app.Mark();
                app.Send("runSourceNow", new { index });
                // Stops once the third file's status shows up. At least two uploads are then
                // expected to be complete.
                app.Expect(mark, "setStatus", s => s[0].GetString().EndsWith("(3/300)"), 60);
                app.Send("stopBackup");
                app.Expect(mark, "addLogEntry", a => a[0].GetProperty("details").GetString() == "⚠️ تم الإيقاف.", 60);
                // setTracking marks the end of the stopped run, so the key count below is final.
                app.Expect(mark, "setTracking", null, 60);
                // At least 2 keys show the run had started uploading. Fewer than 300 show it
                // stopped before the end.
                Assert.InRange(B2.Keys(name).Length, 2, 299);
            }
            finally { B2.Delete(app, name); }
        }

        [Fact]
        public void HistoryIsClearedOnConfirmationAndExportedThroughTheSaveDialog()
        {
            var app = App.Instance;
            string name = B2.Unique("d3-hist");
            B2.Use(app, name);
            B2.Run(app, B2.AddSource(app, new { name, path = B2.Folder(name, "h.txt") }, name));
            // LIKE without wildcards matches the name exactly, apart from ASCII case.
            Assert.True(B2.Count("SELECT COUNT(*) FROM History WHERE FileName LIKE @p", "h.txt") > 0);

            int mark = app.Mark();
            app.Send("clearHistory");
            // clearHistory asks for confirmation in a message box. Nothing is cleared until Yes is
            // clicked on the UI thread.
            var box = B2.Window(app, "MessageBoxForm");
            app.OnUi(() => { box.Controls.OfType<Button>().Single(x => x.Text == "Yes").PerformClick(); return 0; });
            app.Expect(mark, "setHistory", a => a[0].GetArrayLength() == 0);
            // The whole History table is emptied, not only this test's rows.
            Assert.Equal(0, B2.Count("SELECT COUNT(*) FROM History", ""));

            string csv = Path.Combine(App.Home, name + ".csv");
            mark = app.Mark();
            app.Send("exportCsv", new { content = "time,status\n10:00,ok" });
            var dialog = B2.Window(app, "DialogForm");
            app.OnUi(() =>
            {
                // The save dialog's file-name box starts with a default name that begins
                // "DrivSync_History_". It is replaced with a full path under App.Home.
                dialog.Controls.OfType<ComboBox>().Single(c => c.Text.StartsWith("DrivSync_History_")).Text = csv;
                dialog.Controls.OfType<Button>().Single(x => x.Text == "Save").PerformClick();
                return 0;
            });
            // The clear's own toast may still come after the mark: wait for the export's.
            Assert.Equal("success", app.Expect(mark, "toast", a => a[0].GetString().Contains("التصدير"))[1].GetString());
            // The file holds a UTF-8 byte order mark followed by the content exactly as sent.
            Assert.Equal(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("time,status\n10:00,ok")), File.ReadAllBytes(csv));
        }

        [Fact]
        public void StartBackupStopsAtTheSubscriptionCheck()
        {
            var app = App.Instance;
            int mark = app.Mark();
            // startBackup does not run a backup here. It is stopped at the subscription check and
            // the subscription screen is shown instead.
            app.Send("startBackup");
            app.Expect(mark, "showSubscription");
            // Toasts come back as "kind: message" strings.
            Assert.Contains(app.Toasts(mark), t => t.StartsWith("warning: 🔒"));
        }
    }
}
