/*
 * Exercises licensing and account handling: the trial kept in the registry, key activation, how
 * LicenseManager reads license.key, the sign-in and registration forms, plans, the subscription
 * gate on backups, and the first run of the backup-log sync. Six of the tests switch the interface
 * to Arabic first, because the toast, page and banner texts they compare are the Arabic ones. The
 * trial registry key and license.key persist between tests. Tests that depend on them therefore
 * delete or rewrite them first, and the theory removes license.key in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using BACKUP;
using Microsoft.Win32;
using Xunit;

namespace DrivSync.Tests
{
    /// <summary>
    /// D11 (local licence and trial) and D12 (cloud account, subscription check, backup-log sync).
    /// The licence-server stand-in refuses every call; no key is made here and nothing passes a check.
    /// </summary>
    public class LicenceTests
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the trial's InstallDate. Deleting it puts the
        /// program back in a state where a trial can start.
        /// </summary>
        const string TrialKey = @"SOFTWARE\BackupSystemPro\License";
        /// <summary>
        /// The exact error text the server at the configured API address returns. The account,
        /// login and plans tests expect it inside their errors.
        /// </summary>
        const string Refusal = "Licence server stand-in: this installation is not licensed.";
        // The program keeps license.key and backup_log.txt beside the executable it runs in (under
        // the test host: the host's folder, not App.BinDir).
        static string LicenseFile => Path.Combine(Application.StartupPath, "license.key");
        static string LogFile => Path.Combine(Application.StartupPath, "backup_log.txt");
        /// <summary>
        /// Returns the whole log, or an empty string before any log exists. Tests record its length
        /// before acting and search only the text appended after that point.
        /// </summary>
        static string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
        /// <summary>
        /// Per-user folder from which auth.json and sync_cursor.txt are read.
        /// </summary>
        static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DriveBackupSystem");

        // The texts below are the Arabic ones the program starts with.
        static App Ar()
        {
            var app = App.Instance;
            // The language is set on every call, so each test starts from the Arabic texts even if
            // an earlier test changed the language.
            app.Send("setLanguage", new { lang = "ar" });
            return app;
        }

        /// <summary>
        /// Matches a reply whose first argument is exactly this text; used to wait for one
        /// particular toast.
        /// </summary>
        static Func<JsonElement, bool> Text(string text) => a => a[0].GetString() == text;

        [Fact]
        public void TrialStartsOnceAndTheBannerShowsItsDaysLeft()
        {
            var app = Ar();
            // Passing false makes the delete succeed quietly when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(TrialKey, false);
            File.Delete(LicenseFile);
            // With no trial key and no licence file, the page reports the unlicensed status.
            var page = app.Call("getLicense", null, "setLicensePage")[0];
            Assert.Equal("غير مرخّصة", page.GetProperty("status").GetString());
            string id = page.GetProperty("hardwareId").GetString();
            // The hardware id is four groups of four uppercase hex digits, and the page must show
            // the same value that LicenseManager computes directly.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", id);
            Assert.Equal(id, LicenseManager.GetHardwareId());

            // The mark is taken before startTrial, and each Expect below searches from it, so
            // replies sent earlier cannot satisfy the checks.
            int mark = app.Mark();
            app.Send("startTrial");
            app.Expect(mark, "toast", Text("بدأت التجربة المجانية ✅"));
            // A trial that has just started shows 7 days left, both in the banner text and in the
            // page's daysLeft.
            app.Expect(mark, "updateLicense", a => a[0].GetProperty("text").GetString() == "⏳ تجريبي — متبقي 7 يوم");
            page = app.Expect(mark, "setLicensePage")[0];
            Assert.Equal("تجريبية", page.GetProperty("status").GetString());
            Assert.Equal(7, page.GetProperty("daysLeft").GetInt32());

            // InstallDate is read before the second startTrial. Comparing it afterwards shows that
            // a repeated start leaves the date untouched and only toasts that the trial already
            // began.
            object started = Registry.CurrentUser.OpenSubKey(TrialKey).GetValue("InstallDate");
            app.Call("startTrial", null, "toast", Text("التجربة بدأت مسبقاً"));
            Assert.Equal(started, Registry.CurrentUser.OpenSubKey(TrialKey).GetValue("InstallDate"));
        }

        [Fact]
        public void ActivationWarnsOnAnEmptyKeyAndRefusesAWrongOneWritingNothing()
        {
            var app = Ar();
            File.Delete(LicenseFile);
            // A key made only of whitespace counts as empty and gets the enter-a-key warning, not
            // the invalid-key error.
            app.Call("activateLicense", new { key = " " }, "toast", Text("أدخل مفتاح التفعيل"));
            // A key in the wrong shape is refused, and the test then checks that no license.key
            // was created.
            app.Call("activateLicense", new { key = "AAAA-BBBB-CCCC" }, "toast", Text("مفتاح غير صالح ❌"));
            Assert.False(File.Exists(LicenseFile));
        }

        [Fact]
        public void AccountFormsCheckTheirFieldsThenShowTheServersRefusal()
        {
            var app = Ar();
            int mark = app.Mark();
            // Each of these five submissions breaks one field rule: a one-letter name, a blank
            // email, a five-character password, an empty login email, and an empty login password.
            app.Send("apiRegister", new { name = "A", email = "ann@example.test", password = "secret1" });
            app.Send("apiRegister", new { name = "Ann", email = " ", password = "secret1" });
            app.Send("apiRegister", new { name = "Ann", email = "ann@example.test", password = "12345" });
            app.Send("apiLogin", new { email = "", password = "secret1" });
            app.Send("apiLogin", new { email = "ann@example.test", password = "" });
            // With valid fields the request passes the local checks and reaches the server, whose
            // refusal comes back unchanged through setAuthError.
            Assert.Equal(Refusal, app.Call("apiLogin", new { email = "ann@example.test", password = "secret12" }, "setAuthError")[0].GetString());
            Assert.Equal(Refusal, app.Call("apiRegister", new { name = "Ann", email = "ann@example.test", password = "secret12" }, "setAuthError")[0].GetString());

            var toasts = app.Toasts(mark);
            // Exactly five warnings are expected, one for each invalid form above.
            Assert.Equal(5, toasts.Count(t => t.StartsWith("warning: ")));
            // The two errors must appear in order, login first and then registration, each
            // prefixing the server's refusal.
            Assert.Equal(new[] { "error: ❌ فشل الدخول: " + Refusal, "error: ❌ فشل التسجيل: " + Refusal }, toasts.Where(t => t.StartsWith("error: ")));
            // After both refusals the program still reports the user as not authenticated.
            Assert.False(app.Call("apiAuthState", null, "setAuthState")[0].GetProperty("authenticated").GetBoolean());
        }

        [Fact]
        public void DisclaimerIsKeptInAuthJsonUntilLogoutClearsIt()
        {
            var app = App.Instance;
            // The predicate waits for the state in which disclaimer has become true.
            app.Call("acknowledgeDisclaimer", null, "setAuthState", a => a[0].GetProperty("disclaimer").GetBoolean());
            string authFile = Path.Combine(DataDir, "auth.json");
            // The acknowledgement is stored on disk as DisclaimerAcknowledged in auth.json under
            // DataDir.
            Assert.True(JsonDocument.Parse(File.ReadAllText(authFile)).RootElement.GetProperty("DisclaimerAcknowledged").GetBoolean());
            var state = app.Call("apiAuthState", null, "setAuthState")[0];
            Assert.True(state.GetProperty("disclaimer").GetBoolean());
            Assert.False(state.GetProperty("authenticated").GetBoolean());
            // The API base address reported by the program is local port 8089.
            Assert.Equal("http://127.0.0.1:8089", state.GetProperty("api").GetString());

            int mark = app.Mark();
            // Logging out shows the sign-in view, resets disclaimer to false and deletes
            // auth.json.
            app.Send("apiLogout");
            app.Expect(mark, "showAuth");
            app.Expect(mark, "setAuthState", a => !a[0].GetProperty("disclaimer").GetBoolean());
            Assert.False(File.Exists(authFile));
        }

        [Fact]
        public void RefreshingTheLicenceWhileSignedOutPushesTheStateAndBanner()
        {
            var app = App.Instance;
            int mark = app.Mark();
            app.Send("apiRefreshLicense");
            // While signed out, the refresh reports license as JSON null and still sends a banner
            // update.
            Assert.Equal(JsonValueKind.Null, app.Expect(mark, "setAuthState")[0].GetProperty("license").ValueKind);
            app.Expect(mark, "updateLicense");
        }

        [Fact]
        public void PlansShowTheServersRefusal()
        {
            var app = Ar();
            int mark = app.Mark();
            app.Send("apiGetPlans");
            // A refused plans request yields an empty plans list together with an error toast.
            Assert.Equal(0, app.Expect(mark, "setPlansList")[0].GetArrayLength());
            // a[1] is the toast kind, so only the error toast is picked.
            string error = app.Expect(mark, "toast", a => a[1].GetString() == "error")[0].GetString();
            // The error starts with the HTTP 403 status and also carries the server's refusal
            // text.
            Assert.StartsWith("تعذّر جلب الباقات: HTTP 403", error);
            Assert.Contains(Refusal, error);
        }

        [Fact]
        public void StartBackupStopsAtTheSubscriptionCheck()
        {
            var app = Ar();
            // logged holds the log length before startBackup, so only text this request appends is
            // searched for ABORT.
            int mark = app.Mark(), logged = Log.Length;
            app.Send("startBackup");
            // Without an active subscription, no upload starts. Instead the subscription view
            // opens, plans are listed, a locked toast is shown and an ABORT line is logged.
            app.Expect(mark, "showSubscription");
            app.Expect(mark, "setPlansList");
            app.Expect(mark, "toast", Text("🔒 الرفع متوقّف — اشتراكك غير مفعّل"));
            Assert.Contains("StartBackup ABORT: subscription inactive", Log.Substring(logged));
        }

        [Fact]
        public void OpeningTheWebsiteOrAPlanFailsQuietly()
        {
            var app = App.Instance;
            int mark = app.Mark(), logged = Log.Length;
            app.Send("apiOpenWebsite");
            app.Send("apiOpenPlan", new { slug = "pro" });
            // apiAuthState is sent after the two open requests and its reply awaited before the
            // checks. Neither open request may toast or log a WebMessage error.
            app.Call("apiAuthState", null, "setAuthState");
            Assert.Empty(app.Toasts(mark));
            Assert.DoesNotContain("WebMessage error", Log.Substring(logged));
        }

        [Fact]
        public void FirstLogSyncSeedsItsCursorAndSkipsWhileSignedOut()
        {
            App _ = App.Instance;
            // The sync starts 5 s after the window loads, with an empty database and no cursor file
            // (the test home is new); the log file may hold earlier runs, so the last run is read.
            string cursorFile = Path.Combine(DataDir, "sync_cursor.txt"), seeded = "[Sync] first run — back-filling newest rows (cursor=0)", after = "";
            // Polls up to 60 times at 500 ms intervals, about 30 s. It stops early once the text
            // after the seeding line contains a further line beginning "[Sync] n".
            for (int i = 0; i < 60 && !after.Contains("[Sync] n"); i++, Thread.Sleep(500))
                if (File.Exists(cursorFile) && Log.Contains(seeded)) after = Log.Substring(Log.LastIndexOf(seeded) + seeded.Length);
            // Seeding writes cursor 0, and the next [Sync] line after seeding must report the skip
            // for a signed-out user.
            Assert.Equal("0", File.ReadAllText(cursorFile));
            Assert.StartsWith("[Sync] not authenticated — skip", after.Substring(after.IndexOf("[Sync]")));
        }

        // license.key contents are written in the program's own format (SimpleEncryptor over
        // "expiry|key") to test how the file is read; only contents the program refuses are written.
        [Theory]
        [InlineData(null, 1, "غير مرخص")]
        [InlineData("-1|K", 3, null)]
        [InlineData("someday|K", 2, "غير محدد")]
        [InlineData("PERPETUAL", 2, "غير محدد")]
        [InlineData("!", 2, "غير محدد")]
        public void LicenceFileStatesAndExpiryTexts(string plain, int state, string expiry)
        {
            App _ = App.Instance;
            try
            {
                // A '!' case writes text that is not in the program's format, so decryption has
                // nothing valid to read.
                if (plain != null && plain[0] == '!') File.WriteAllText(LicenseFile, "not the program's format");
                else if (plain != null)
                {
                    // A leading '-' case is an offset in days. For example, "-1|K" becomes
                    // yesterday's date in yyyy-MM-dd followed by "|K", and the expected expiry
                    // becomes that date in the short date format.
                    if (plain[0] == '-')
                    {
                        var date = DateTime.Now.Date.AddDays(int.Parse(plain.Split('|')[0]));
                        plain = date.ToString("yyyy-MM-dd") + "|K";
                        expiry = date.ToShortDateString();
                    }
                    // Encrypt is looked up by reflection on the type in LicenseManager's assembly
                    // and invoked as a static method on the plain text.
                    var encrypt = typeof(LicenseManager).Assembly.GetType("BACKUP.SimpleEncryptor").GetMethod("Encrypt");
                    File.WriteAllText(LicenseFile, (string)encrypt.Invoke(null, new object[] { plain }));
                }
                // Expected results: no file gives 1 with the unlicensed text; a date one day past
                // gives 3; an unparseable date, a text without '|', or foreign content gives 2
                // with the same expiry text.
                Assert.Equal(state, LicenseManager.IsLicensed());
                Assert.Equal(expiry, LicenseManager.GetExpiryDate());
            }
            finally { File.Delete(LicenseFile); }
        }

        [Fact]
        public void TrialCountsDownAndAnExpiredTrialAsksForActivation()
        {
            var app = Ar();
            File.Delete(LicenseFile);
            using (var key = Registry.CurrentUser.CreateSubKey(TrialKey))
            {
                // An InstallDate 2.5 days back leaves 4.5 of the 7 days, which is reported as 5.
                // An InstallDate 8 days back gives 0, not a negative count.
                key.SetValue("InstallDate", DateTime.Now.AddDays(-2.5).Ticks, RegistryValueKind.QWord);
                Assert.Equal(5, LicenseManager.GetTrialDaysRemaining());
                key.SetValue("InstallDate", DateTime.Now.AddDays(-8).Ticks, RegistryValueKind.QWord);
                Assert.Equal(0, LicenseManager.GetTrialDaysRemaining());
            }
            // Once the trial is over, the page shows the unlicensed status and a dash instead of a
            // number of days.
            var page = app.Call("getLicense", null, "setLicensePage")[0];
            Assert.Equal("غير مرخّصة", page.GetProperty("status").GetString());
            Assert.Equal("—", page.GetProperty("daysLeft").GetString());
            // Sending setLanguage again triggers a banner update, which now offers activation.
            app.Call("setLanguage", new { lang = "ar" }, "updateLicense", a => a[0].GetProperty("text").GetString() == "❌ تفعيل الآن");
            // An expired trial still counts as started and cannot be begun again.
            app.Call("startTrial", null, "toast", Text("التجربة بدأت مسبقاً"));
        }
    }
}
