/*
 * Drives the e-mail and SMS settings through the program's messages, then checks what actually
 * arrived. Mails are read back as .eml files from the mail folder under App.Stubs, and SMS sends
 * are read as JSON lines from sms.log in the same place. Helpers save settings and trigger test
 * sends. Random digits and GUID-suffixed names keep each test's messages apart from those of other
 * tests sharing the same mail folder and log. The last two tests run a real backup of a new source
 * against a local bucket endpoint: one checks the mailed report and the single summary SMS, the
 * other checks that a source with failed uploads sends no SMS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using BACKUP;
using Xunit;

namespace DrivSync.Tests
{
    /// <summary>E-mail (D8) and SMS (D9) notices, sent to the SMTP sink and the SMS gateway stand-in.</summary>
    public class NotificationTests
    {
        /// <summary>
        /// Gateway URL the program is configured to send SMS to; the tests read what it received
        /// back from sms.log.
        /// </summary>
        const string Gateway = "http://127.0.0.1:8089/sms";
        /// <summary>
        /// The two test-message texts a send may carry, one Arabic and one English; either is
        /// accepted, whichever language is set.
        /// </summary>
        static readonly string[] TestSms = { "رسالة اختبار من DrivSync ✅", "DrivSync test message ✅" };
        /// <summary>
        /// One shared Random, locked in NewDigits because Random is not thread-safe and xUnit can
        /// run test classes in parallel.
        /// </summary>
        static readonly Random Rng = new Random();

        /// <summary>
        /// Eight hex characters of a new GUID make each address unique, so MailsTo finds only this
        /// test's mails.
        /// </summary>
        static string Unique(string what) => what + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// A leading 9 keeps the number from starting with 0 and yields exactly n digits; for
        /// example, n = 12 gives "9" followed by 11 random digits.
        /// </summary>
        static string NewDigits(int n) { lock (Rng) return "9" + string.Concat(Enumerable.Range(1, n - 1).Select(_ => Rng.Next(10))); }

        /// <summary>The mails the sink kept for the address, each as (envelope recipients, headers, decoded body).</summary>
        static List<(string to, string head, string body)> MailsTo(string address)
            => Directory.GetFiles(Path.Combine(App.Stubs, "mail"), "*.eml").Select(f => File.ReadAllText(f).Replace("\r\n", "\n"))
                .Select(m => m.Split(new[] { "\n\n" }, 2, StringSplitOptions.None))
                .Select(p => (to: p[0].Split('\n')[0], head: p[0], body: p[0].Contains("base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(p[1].Replace("\n", ""))) : p[1]))
                .Where(m => m.to.Contains(address)).ToList();

        /// <summary>The messages the SMS gateway stand-in recorded: query and body of each.</summary>
        static List<(Dictionary<string, string> query, string body)> SmsLog()
        {
            string log = Path.Combine(App.Stubs, "sms.log");
            // No log file yet means nothing was sent, so an empty list is returned instead of
            // throwing.
            if (!File.Exists(log)) return new List<(Dictionary<string, string>, string)>();
            // Each line is one JSON object with a "query" object of string values and a "body"
            // string.
            return File.ReadAllLines(log).Select(l => JsonDocument.Parse(l).RootElement)
                .Select(e => (e.GetProperty("query").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()), e.GetProperty("body").GetString())).ToList();
        }

        /// <summary>
        /// Waits for the toast that follows saveEmail and returns its arguments.
        /// </summary>
        static JsonElement SaveEmail(App app, object settings)
            => app.Call("saveEmail", settings, "toast");

        static string TestEmail(App app)
        {
            var toast = app.Call("testEmail", null, "toast");
            // toast[1] is the toast kind, such as "success", "error" or "warning".
            return toast[1].GetString();
        }

        static JsonElement Provider(JsonElement state, string key)
            => state.GetProperty("providers").EnumerateArray().Single(p => p.GetProperty("key").GetString() == key);

        static JsonElement SaveProvider(App app, string key, object creds, bool activate = true)
            => app.Call("saveSmsProvider", new { key, creds, activate }, "setSmsState", a => Provider(a[0], key).GetProperty("configured").GetBoolean())[0];

        static void UseGateway(App app, string url, string method, string body, string sender = "DrivSync")
        {
            // GenericHttp is configured with a URL, a method and a body template; the {recipient},
            // {message} and {sender} placeholders are filled in on each send.
            SaveProvider(app, "GenericHttp", new { customUrl = url, customMethod = method, customBody = body, senderId = sender });
            // Activation is confirmed by the toast that ends with the provider key.
            app.Call("setSmsActive", new { key = "GenericHttp" }, "toast", a => a[0].GetString().EndsWith("GenericHttp"));
        }

        /// <summary>
        /// Returns only the kind of the toast that answers the test send.
        /// </summary>
        static string SmsTest(App app, string phone) => app.Call("smsSendTest", new { phone }, "toast")[1].GetString();

        [Fact]
        public void EmailSettingsAreSavedAndTheTestMailReachesTheSink()
        {
            var app = App.Instance;
            string sender = Unique("sender") + "@example.test", to = Unique("ops") + "@example.test";
            SaveEmail(app, new { smtpServer = "127.0.0.1", smtpPort = 2525, username = "backup", password = "pw", senderEmail = sender, recipients = new[] { to }, enableSsl = false });

            // The predicate waits for a config that already shows this sender, so an older state
            // is not read.
            var email = app.Call("getConfig", null, "setConfig", a => a[0].GetProperty("email").GetProperty("senderEmail").GetString() == sender)[0].GetProperty("email");
            Assert.Equal(2525, email.GetProperty("smtpPort").GetInt32());
            Assert.Equal(to, email.GetProperty("recipients")[0].GetString());
            Assert.False(email.GetProperty("enableSsl").GetBoolean());

            // The test mail must arrive exactly once at the recipient, with the sender in the From
            // header and DrivSync in the body.
            Assert.Equal("success", TestEmail(app));
            var mail = Assert.Single(MailsTo(to));
            Assert.Contains("From: " + sender, mail.head);
            Assert.Contains("DrivSync", mail.body);
        }

        [Fact]
        public void TestMailGoesToTheSenderWithoutRecipientsAndIncompleteSettingsSendNothing()
        {
            var app = App.Instance;
            string sender = Unique("self") + "@example.test";
            // With an empty recipient list, the test mail is sent to the sender address instead.
            SaveEmail(app, new { smtpServer = "127.0.0.1", smtpPort = 2525, senderEmail = sender, recipients = new string[0], enableSsl = false });
            Assert.Equal("success", TestEmail(app));
            Assert.Single(MailsTo(sender));

            string unsent = Unique("unsent") + "@example.test";
            // An empty SMTP server makes the settings incomplete. testEmail must then report an
            // error, mail nothing and log the skip.
            SaveEmail(app, new { smtpServer = "", senderEmail = unsent, recipients = new[] { unsent } });
            string log = Path.Combine(Application.StartupPath, "backup_log.txt");
            // The log text before the test send is kept so that only the newly appended part is
            // searched.
            string before = File.Exists(log) ? File.ReadAllText(log) : "";
            Assert.Equal("error", TestEmail(app));
            Assert.Empty(MailsTo(unsent));
            Assert.Contains("[Email] ⚠️ تخطي إرسال الإيميل: الإعدادات غير مكتملة.", File.ReadAllText(log).Substring(before.Length));
        }

        [Fact]
        public void EmailWindowSavesAndItsTestMailsTheSender()
        {
            var app = App.Instance;
            string sender = Unique("window") + "@example.test", to = Unique("team") + "@example.test";
            // A known server value is saved first so the window can be checked for prefilling its
            // first box with it.
            SaveEmail(app, new { smtpServer = "mail.invalid", senderEmail = "old@example.test" });
            app.Send("openEmail");
            var window = app.WaitForWindow<EmailSettingsForm>();
            try
            {
                Button test = null, save = null;
                app.OnUi(() =>
                {
                    var all = All(window).ToList();
                    var grid = all.OfType<TableLayoutPanel>().Single();
                    // Text boxes are keyed by their grid row: row 0 is the server, row 3 the
                    // password (masked) and row 4 the sender. ToDictionary would throw if two
                    // boxes shared a row.
                    var boxes = all.OfType<Guna.UI2.WinForms.Guna2TextBox>().ToDictionary(b => grid.GetRow(b));
                    Assert.Equal("mail.invalid", boxes[0].Text);
                    Assert.True(boxes[3].UseSystemPasswordChar);
                    boxes[0].Text = "127.0.0.1";
                    boxes[4].Text = sender;
                    // The port is the window's only NumericUpDown, and the recipients go in its
                    // only RichTextBox.
                    all.OfType<NumericUpDown>().Single().Value = 2525;
                    all.OfType<Guna.UI2.WinForms.Guna2CheckBox>().Single(c => c.Text.Contains("SSL")).Checked = false;
                    all.OfType<RichTextBox>().Single().Text = to;
                    // Both buttons are found by their Arabic captions and kept, so they can be
                    // clicked from outside this UI delegate.
                    test = all.OfType<Guna.UI2.WinForms.Guna2Button>().Single(b => b.Text.Contains("تجربة"));
                    save = all.OfType<Guna.UI2.WinForms.Guna2Button>().Single(b => b.Text.Contains("حفظ"));
                    return 0;
                });

                // Test saves first, then mails the sender address and tells the result in a message box.
                CloseMessageBoxAfter(app, test);
                // The window's test mailed the sender only, not the recipient typed into the box.
                Assert.Single(MailsTo(sender));
                Assert.Empty(MailsTo(to));

                CloseMessageBoxAfter(app, save);
                // Saving writes the window's values into the config file, where the properties use
                // PascalCase names.
                var email = App.ReadConfig().GetProperty("Email");
                Assert.Equal("127.0.0.1", email.GetProperty("SmtpServer").GetString());
                Assert.Equal(sender, email.GetProperty("SenderEmail").GetString());
                Assert.Equal(to, email.GetProperty("Recipients")[0].GetString());
                Assert.False(email.GetProperty("EnableSsl").GetBoolean());
                // After the save box is closed, the window gets 500 ms to close or hide.
                Thread.Sleep(500);
                Assert.True(app.OnUi(() => window.IsDisposed || !window.Visible));
            }
            finally { app.OnUi(() => { if (!window.IsDisposed) window.Close(); return 0; }); }
        }

        /// <summary>
        /// Depth-first list of every nested control, each control before its children.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>Clicks the button (its handler shows a modal message box) and closes that box.</summary>
        static void CloseMessageBoxAfter(App app, Button button)
        {
            // BeginInvoke queues the click, so the modal box it opens blocks the UI thread, not
            // this one; the loop below then looks for the box.
            app.Form.BeginInvoke(new Action(button.PerformClick));
            // Checks every 200 ms for up to 20 s before giving up with a TimeoutException.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < until)
            {
                // Any visible open form whose type name contains MessageBox is taken as the box.
                // Close returns true so the closing can happen inside the condition.
                if (app.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name.Contains("MessageBox")) is Form box && Close(box)))
                    return;
                Thread.Sleep(200);
            }
            throw new TimeoutException("No message box after " + button.Text);
        }

        /// <summary>
        /// Closes the form and always returns true, for use inside a condition.
        /// </summary>
        static bool Close(Form box) { box.Close(); return true; }

        [Fact]
        public void SmsProviderRecipientsAndTestSendReachTheGateway()
        {
            var app = App.Instance;
            // JSON body template in which {recipient} and {message} are filled per send.
            UseGateway(app, Gateway, "POST", "{\"to\":\"{recipient}\",\"text\":\"{message}\"}");

            // Twelve digits are written as "+ccc rest", for example "+912 345678901".
            string digits = NewDigits(12), phone = "+" + digits.Substring(0, 3) + " " + digits.Substring(3);
            // The stored recipient is normalised to "+" followed by the digits, with the space
            // removed.
            var state = app.Call("addSmsRecipient", new { phone }, "setSmsState", a => a[0].GetProperty("recipients").EnumerateArray().Any(r => r.GetString() == "+" + digits))[0];
            Assert.Equal("GenericHttp", state.GetProperty("activeProvider").GetString());
            Assert.Contains("+" + digits, App.ReadConfig().GetProperty("Sms").GetProperty("Recipients").EnumerateArray().Select(r => r.GetString()));

            Assert.Equal("success", SmsTest(app, "+" + digits));
            var sent = JsonDocument.Parse(Assert.Single(SmsLog(), s => s.body.Contains(digits)).body).RootElement;
            // The gateway receives the number in "to" without its leading "+".
            Assert.Equal(digits, sent.GetProperty("to").GetString());
            Assert.Contains(sent.GetProperty("text").GetString(), TestSms);

            // Switching notifications off is persisted as SendBackupNotifications false. The test
            // then turns them back on and removes the recipient, so later tests start from the
            // same state.
            app.Call("toggleSmsNotifications", new { enabled = false }, "setSmsState", a => !a[0].GetProperty("notificationsEnabled").GetBoolean());
            Assert.False(App.ReadConfig().GetProperty("Sms").GetProperty("SendBackupNotifications").GetBoolean());
            app.Call("toggleSmsNotifications", new { enabled = true }, "setSmsState", a => a[0].GetProperty("notificationsEnabled").GetBoolean());
            app.Call("removeSmsRecipient", new { phone = "+" + digits }, "setSmsState", a => a[0].GetProperty("recipients").EnumerateArray().All(r => r.GetString() != "+" + digits));
        }

        [Fact]
        public void PhonesAreNormalisedAndNumbersOutsideEightToFifteenDigitsRefused()
        {
            var app = App.Instance;
            string d12 = NewDigits(12), d10 = NewDigits(10);
            // Surrounding blanks, inner spaces and hyphens are stripped, while the leading "+" is
            // kept.
            var recipients = app.Call("addSmsRecipient", new { phone = $" +{d12.Substring(0, 3)} {d12.Substring(3, 2)}-{d12.Substring(5)} " }, "setSmsState")[0].GetProperty("recipients");
            Assert.Contains("+" + d12, recipients.EnumerateArray().Select(r => r.GetString()));
            // Parentheses and spaces are removed too, and a number entered without "+" is stored
            // without one.
            recipients = app.Call("addSmsRecipient", new { phone = $"({d10.Substring(0, 4)}) {d10.Substring(4)}" }, "setSmsState")[0].GetProperty("recipients");
            Assert.Contains(d10, recipients.EnumerateArray().Select(r => r.GetString()));

            // 7 digits is below and 16 digits above the accepted range of 8 to 15. Each is refused
            // with a warning, and the config is checked to show it was not saved.
            foreach (var bad in new[] { "+" + NewDigits(7), NewDigits(16) })
            {
                var toast = app.Call("addSmsRecipient", new { phone = bad }, "toast");
                Assert.Equal("warning", toast[1].GetString());
                Assert.DoesNotContain(App.ReadConfig().GetProperty("Sms").GetProperty("Recipients").EnumerateArray(), r => r.GetString().EndsWith(bad.TrimStart('+')));
            }
            // Removes both added numbers so later tests start without them.
            foreach (var phone in new[] { "+" + d12, d10 }) app.Call("removeSmsRecipient", new { phone }, "setSmsState");
        }

        [Fact]
        public void GenericProviderFillsItsTemplateEncodedInTheUrlAndEscapedInTheBody()
        {
            var app = App.Instance;
            // The sender contains a space and an ampersand. In a URL it has to be percent-encoded,
            // or the "&" would split the query into an extra field.
            const string sender = "Drv Sync&Co";
            string digits = NewDigits(11);
            UseGateway(app, Gateway + "?to={recipient}&text={message}&from={sender}", "GET", "", sender);
            Assert.Equal("success", SmsTest(app, "+" + digits));
            // The recipient is read from the decoded query without its "+"; the message text and
            // sender must come back intact.
            var query = Assert.Single(SmsLog(), s => s.query.TryGetValue("to", out var to) && to == digits).query;
            Assert.Contains(query["text"], TestSms);
            Assert.Equal(sender, query["from"]);

            digits = NewDigits(11);
            UseGateway(app, Gateway, "POST", "to={recipient}&text={message}&from={sender}", sender);
            Assert.Equal("success", SmsTest(app, "+" + digits));
            // The form body is split on "&" and "=", then each value is unescaped, so the sender's
            // own "&" must have been escaped in the body.
            var form = Assert.Single(SmsLog(), s => s.body.Contains(digits)).body.Split('&').Select(f => f.Split('=')).ToDictionary(f => f[0], f => Uri.UnescapeDataString(f[1]));
            Assert.Equal(digits, form["to"]);
            Assert.Contains(form["text"], TestSms);
            Assert.Equal(sender, form["from"]);

            digits = NewDigits(11);
            // In a JSON body, the quotes inside the sender must be escaped so the body still
            // parses and "from" reads back unchanged.
            UseGateway(app, Gateway, "POST", "{\"to\":\"{recipient}\",\"from\":\"{sender}\"}", "Drv \"Sync\"");
            Assert.Equal("success", SmsTest(app, "+" + digits));
            var json = JsonDocument.Parse(Assert.Single(SmsLog(), s => s.body.Contains(digits)).body).RootElement;
            Assert.Equal("Drv \"Sync\"", json.GetProperty("from").GetString());
        }

        [Fact]
        public void CredentialsArePushedBackMaskedAndClearingTheActiveProviderStopsSms()
        {
            var app = App.Instance;
            // activate: false saves the provider without making it the active one.
            var twilio = Provider(SaveProvider(app, "Twilio", new { accountSid = "AC0011223344", authToken = "token-secret-9876", fromNumber = "+15550001111" }, activate: false), "Twilio");
            var creds = twilio.GetProperty("creds");
            // Masking keeps the last four characters and puts one bullet for each character before
            // them: 12 characters become 8 bullets followed by "3344". fromNumber is sent back
            // unmasked.
            Assert.Equal("••••••••3344", creds.GetProperty("accountSid").GetString());
            Assert.Equal("•••••••••••••9876", creds.GetProperty("authToken").GetString());
            Assert.Equal("+15550001111", creds.GetProperty("fromNumber").GetString());
            Assert.False(twilio.GetProperty("active").GetBoolean());
            // The config file itself still holds the full, unmasked token.
            Assert.Equal("token-secret-9876", App.ReadConfig().GetProperty("Sms").GetProperty("Providers").GetProperty("Twilio").GetProperty("AuthToken").GetString());

            app.Call("setSmsActive", new { key = "Twilio" }, "toast", a => a[0].GetString().EndsWith("Twilio"));
            int mark = app.Mark();
            // Clearing the active provider removes it from the config and sets the active provider
            // to None, after which a test send only produces a warning.
            app.Send("clearSmsProvider", new { key = "Twilio" });
            app.Expect(mark, "toast");
            var state = app.Expect(mark, "setSmsState")[0];
            Assert.False(Provider(state, "Twilio").GetProperty("configured").GetBoolean());
            Assert.Equal("None", state.GetProperty("activeProvider").GetString());
            Assert.False(App.ReadConfig().GetProperty("Sms").GetProperty("Providers").TryGetProperty("Twilio", out _));
            Assert.Equal("warning", SmsTest(app, "+" + NewDigits(11)));
        }

        /// <summary>
        /// Backs up one new source with SMS on through runSourceNow, Backblaze B2 active on the
        /// stand-in with the bucket given; returns the source name once the run is over.
        /// </summary>
        static string BackUpNewSource(App app, string bucket)
        {
            // Saves the bucket settings for localhost:9443, then makes that storage active with
            // activeStorage 1.
            app.Call("saveBackblaze", new { endpoint = "localhost:9443", bucketName = bucket, keyId = "k", appKey = "s", prefix = "" }, "toast", a => a[1].GetString() == "success");
            app.Call("saveStorageProvider", new { activeStorage = 1 }, "toast", a => a[1].GetString() == "success");
            string name = Unique("notify"), dir = Directory.CreateDirectory(Path.Combine(App.Home, name)).FullName;
            File.WriteAllText(Path.Combine(dir, "a.txt"), name);
            // Two files are written, so a fully successful run reports two successes.
            File.WriteAllText(Path.Combine(dir, "b.txt"), "second");
            var paths = app.Call("savePath", new { index = -1, source = new { name, path = dir, sendSmsNotification = true } }, "setPaths",
                a => a[0].EnumerateArray().Any(p => p.GetProperty("name").GetString() == name))[0];
            // runSourceNow takes the source's position in the pushed list, not its name.
            int index = paths.EnumerateArray().ToList().FindIndex(p => p.GetProperty("name").GetString() == name);
            // Waits up to 90 s for setBackupRunning to turn false, which marks the end of the run.
            app.Call("runSourceNow", new { index }, "setBackupRunning", a => !a[0].GetBoolean(), seconds: 90);
            return name;
        }

        [Fact]
        public void ABackupMailsItsReportAndTextsOneSummaryForItsSource()
        {
            var app = App.Instance;
            string to = Unique("report") + "@example.test";
            // sendGlobalNotifications turned on makes the backup mail its report to this
            // recipient.
            SaveEmail(app, new { smtpServer = "127.0.0.1", smtpPort = 2525, senderEmail = "drivsync@example.test", recipients = new[] { to }, enableSsl = false, sendGlobalNotifications = true });
            UseGateway(app, Gateway, "POST", "{\"to\":\"{recipient}\",\"text\":\"{message}\"}");
            string digits = NewDigits(12);
            app.Call("addSmsRecipient", new { phone = "+" + digits }, "setSmsState");
            app.Call("toggleSmsNotifications", new { enabled = true }, "setSmsState");
            try
            {
                string name = BackUpNewSource(app, "drivsync");

                var report = Assert.Single(MailsTo(to));
                Assert.Contains("✅ تم النسخ", report.body);
                // The report must show 2 successes and 0 failures, and the single SMS names the
                // source and its 2 files.
                Assert.Contains("نجاح: 2 | فشل: 0", report.body);
                var sms = Assert.Single(SmsLog(), s => s.body.Contains(name) && s.body.Contains(digits));
                Assert.Equal($"✅ تم نسخ {name} بنجاح (2 ملف)", JsonDocument.Parse(sms.body).RootElement.GetProperty("text").GetString());
            }
            finally
            {
                // Turns global mails off again and removes the recipient, even if an assertion
                // above failed.
                SaveEmail(app, new { sendGlobalNotifications = false });
                app.Call("removeSmsRecipient", new { phone = "+" + digits }, "setSmsState");
            }
        }

        [Fact]
        public void ASourceWithAFailedFileSendsNoSms()
        {
            var app = App.Instance;
            UseGateway(app, Gateway, "POST", "{\"to\":\"{recipient}\",\"text\":\"{message}\"}");
            string digits = NewDigits(12);
            app.Call("addSmsRecipient", new { phone = "+" + digits }, "setSmsState");
            app.Call("toggleSmsNotifications", new { enabled = true }, "setSmsState");
            try
            {
                // The bucket does not exist, so every upload of the source fails.
                int mark = app.Mark();
                // Every upload of this source fails, because its bucket name has never been
                // created.
                string name = BackUpNewSource(app, Unique("no-such-bucket"));
                // The mark is taken before the run, so the final with-errors status sent during it
                // is found right away.
                app.Expect(mark, "setStatus", a => a[0].GetString() == "⚠️ تم مع أخطاء", seconds: 1);
                // No SMS names this source, as a run with a failed file sends none.
                Assert.DoesNotContain(SmsLog(), s => s.body.Contains(name));
            }
            finally { app.Call("removeSmsRecipient", new { phone = "+" + digits }, "setSmsState"); }
        }
    }
}
