/*
 * Exercises the WhatsApp features through the program's messages: the local service's start,
 * restart and stop, pairing by QR, recipients, the notification and port settings, the window, and
 * backup reports. Results are read from pushed messages, the saved config, a TCP probe on the
 * service port, and whatsapp.log under App.Stubs, one JSON object per line. Start, Stop and Paired
 * wait for setWaSetup or setWaPhase to settle before going on. The class fixture runs once after
 * all the tests to remove recipients and D10 sources, disconnect and stop the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using BACKUP;
using Xunit;

namespace DrivSync.Tests
{
    /// <summary>Leaves no WhatsApp recipient, source, pairing or running service behind.</summary>
    public sealed class WhatsAppCleanup : IDisposable
    {
        /// <summary>
        /// Runs once after all the class's tests.
        /// </summary>
        public void Dispose()
        {
            var app = App.Instance;
            foreach (var phone in WhatsAppTests.Recipients) app.Call("removeWaRecipient", new { phone }, "setWhatsAppState");
            var paths = app.Call("getPaths", null, "setPaths")[0];
            // Paths are deleted from the last index down, since a deletion shifts the rows after
            // it and the list is not re-read.
            for (int i = paths.GetArrayLength() - 1; i >= 0; i--)
                if (paths[i].GetProperty("name").GetString().StartsWith("D10 ")) app.Call("deletePath", new { index = i }, "setPaths");
            // Disconnects before stopping the service.
            app.Call("whatsAppDisconnect", null, "setWaPhase", a => WhatsAppTests.Phase(a) == "disconnected");
            WhatsAppTests.Stop(app);
        }
    }

    /// <summary>
    /// D10 through the program's own service control, against the stand-in that the program starts
    /// as server.js beside it (it keeps each message sent in whatsapp.log under the stand-ins' folder).
    /// </summary>
    public class WhatsAppTests : IClassFixture<WhatsAppCleanup>
    {
        /// <summary>
        /// The fixed numbers used by the tests; the cleanup removes both.
        /// </summary>
        internal static readonly string[] Recipients = { "+966500000710", "+966500000711" };

        internal static string Phase(JsonElement a) => a[0].GetProperty("phase").GetString();
        /// <summary>
        /// Settled when the running flag matches the wanted state and no operation is busy.
        /// </summary>
        static bool Ready(JsonElement a, bool running) => a[0].GetProperty("serviceRunning").GetBoolean() == running && !a[0].GetProperty("serviceBusy").GetBoolean();

        internal static void Stop(App app)
        {
            int mark = app.Mark();
            app.Send("waStopService");
            // Allows 30 seconds to stop; starting allows 40.
            app.Expect(mark, "setWaSetup", a => Ready(a, false), 30);
        }

        static void Start(App app, string action = "waStartService")
        {
            int mark = app.Mark();
            app.Send(action);
            app.Expect(mark, "setWaSetup", a => Ready(a, true), 40);
        }

        static void Paired(App app)
        {
            Start(app);
            // Pairing may take up to 60 seconds.
            app.Call("whatsAppConnect", null, "setWaPhase", a => Phase(a) == "connected", 60);
        }

        /// <summary>
        /// Tries a TCP connection on the loopback address; a refusal throws SocketException and
        /// means nothing is listening.
        /// </summary>
        static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        static JsonElement[] Messages()
        {
            string log = Path.Combine(App.Stubs, "whatsapp.log");
            // No log file yet means no messages; each line is parsed as its own JSON document.
            return File.Exists(log) ? File.ReadAllLines(log).Select(l => JsonDocument.Parse(l).RootElement).ToArray() : new JsonElement[0];
        }

        static string[] Listed(JsonElement state) => state[0].GetProperty("recipients").EnumerateArray().Select(r => r.GetString()).ToArray();

        [Fact]
        public void ServiceIsStartedRestartedAndStopped()
        {
            var app = App.Instance;
            Start(app);
            var setup = app.Call("getWaSetup", null, "setWaSetup")[0];
            Assert.True(setup.GetProperty("serviceRunning").GetBoolean());
            Assert.True(setup.GetProperty("nodeInstalled").GetBoolean());
            // 3000 is the port used when none is changed.
            Assert.True(Listening(3000));

            int mark = app.Mark();
            Start(app, "waRestartService");
            // A restart must log its stop entry and then listen again.
            app.Expect(mark, "addWaLog", a => a[0].GetProperty("msg").GetString() == "⏹️ stopped (1)");
            Assert.True(Listening(3000));

            Stop(app);
            Assert.False(app.Call("getWaSetup", null, "setWaSetup")[0].GetProperty("serviceRunning").GetBoolean());
            Assert.False(Listening(3000));
        }

        [Fact]
        public void ConnectShowsAQrThenPairs()
        {
            var app = App.Instance;
            Start(app);
            // Disconnects and stops first, so the connect below starts from a stopped service.
            app.Call("whatsAppDisconnect", null, "setWaPhase", a => Phase(a) == "disconnected");
            Stop(app);

            // From a stopped service: started, a QR shown, then the phone pairs.
            int mark = app.Mark();
            app.Send("whatsAppConnect");
            // The state with hasQr carries a non-empty qr and is not yet connected.
            var qr = app.Expect(mark, "setWhatsAppState", a => a[0].GetProperty("hasQr").GetBoolean(), 40)[0];
            Assert.False(qr.GetProperty("connected").GetBoolean());
            Assert.False(string.IsNullOrEmpty(qr.GetProperty("qr").GetString()));
            app.Expect(mark, "setWaPhase", a => Phase(a) == "connected", 60);

            // A paired device needs none of the automatic connection's setup.
            app.Call("whatsAppAutoConnect", null, "setWaPhase", a => Phase(a) == "connected");
            app.Call("whatsAppDisconnect", null, "setWhatsAppState", a => !a[0].GetProperty("connected").GetBoolean());
        }

        [Fact]
        public void TestMessageReachesTheService()
        {
            var app = App.Instance;
            Paired(app);
            app.Call("addWaRecipient", new { phone = Recipients[0] }, "setWhatsAppState");
            string text = "D10 test " + Guid.NewGuid().ToString("N");
            // A number that does not normalise is refused, not replaced by the first recipient.
            app.Call("whatsAppSendTest", new { phone = "12", message = text }, "toast", a => a[1].GetString() == "warning");
            // With no phone given, the send succeeds while Recipients[0] is listed, and the log
            // must hold the text exactly once.
            app.Call("whatsAppSendTest", new { message = text }, "toast", a => a[1].GetString() == "success");
            Assert.Single(Messages(), m => m.GetProperty("message").GetString() == text);
        }

        [Fact]
        public void RecipientsAreNormalisedKeptOnceAndRemoved()
        {
            var app = App.Instance;
            // Spaces and dashes are dropped: " +966 50-000-0711 " is kept as +966500000711.
            var state = app.Call("addWaRecipient", new { phone = " +966 50-000-0711 " }, "setWhatsAppState");
            Assert.Contains(Recipients[1], Listed(state));
            state = app.Call("addWaRecipient", new { phone = Recipients[1] }, "setWhatsAppState");
            // Adding the same number again leaves one entry.
            Assert.Single(Listed(state), r => r == Recipients[1]);
            // A number like "050 123" is refused with a warning.
            Assert.Equal("warning", app.Call("addWaRecipient", new { phone = "050 123" }, "toast")[1].GetString());
            Assert.Contains(Recipients[1], App.ReadConfig().GetProperty("WhatsApp").GetProperty("Recipients").EnumerateArray().Select(r => r.GetString()));

            // Removal normalises too: "+966 500-000-711" becomes +966500000711.
            state = app.Call("removeWaRecipient", new { phone = "+966 500-000-711" }, "setWhatsAppState");
            Assert.DoesNotContain(Recipients[1], Listed(state));
            Assert.DoesNotContain(Recipients[1], App.ReadConfig().GetProperty("WhatsApp").GetProperty("Recipients").EnumerateArray().Select(r => r.GetString()));
        }

        [Fact]
        public void NotificationSwitchIsSavedAndShown()
        {
            var app = App.Instance;
            // Each switch is checked in the pushed setup and in the saved SendBackupNotifications
            // flag.
            Assert.False(app.Call("toggleWaNotifications", new { enabled = false }, "setWaSetup")[0].GetProperty("notifyOnBackup").GetBoolean());
            Assert.False(App.ReadConfig().GetProperty("WhatsApp").GetProperty("SendBackupNotifications").GetBoolean());
            Assert.True(app.Call("toggleWaNotifications", new { enabled = true }, "setWaSetup")[0].GetProperty("notifyOnBackup").GetBoolean());
            Assert.True(App.ReadConfig().GetProperty("WhatsApp").GetProperty("SendBackupNotifications").GetBoolean());
        }

        [Fact]
        public void FreePortIsSuggestedSavedAndServedOn()
        {
            var app = App.Instance;
            Start(app);
            // The suggested port is above 3000, and nothing listens on it yet.
            int port = app.Call("waFindFreePort", null, "setWaFreePort")[0].GetInt32();
            Assert.True(port > 3000 && !Listening(port));
            try
            {
                app.Call("waSavePort", new { port }, "setWaSetup", a => a[0].GetProperty("port").GetInt32() == port);
                Assert.Equal($"http://localhost:{port}", App.ReadConfig().GetProperty("WhatsApp").GetProperty("ApiBaseUrl").GetString());
                // Restarts so that the service listens on the new port.
                Start(app, "waRestartService");
                Assert.True(Listening(port));
                // Port 80 is refused with a warning.
                Assert.Equal("warning", app.Call("waSavePort", new { port = 80 }, "toast")[1].GetString());
            }
            finally
            {
                // Stops, then sets 3000 back so the other tests find the service there.
                Stop(app);
                app.Call("waSavePort", new { port = 3000 }, "setWaSetup", a => a[0].GetProperty("port").GetInt32() == 3000);
            }
        }

        [Fact]
        public void UnsetPortFallsBackTo3000()
        {
            var app = App.Instance;
            // Reads the form's private _backupManager field by reflection to set ServicePort to 0
            // directly.
            var manager = (BackupManager)typeof(Form1).GetField("_backupManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Form);
            manager.Config.WhatsApp.ServicePort = 0;
            // Port 0 is reported as 3000; the finally sets 3000 back.
            try { Assert.Equal(3000, app.Call("getWaSetup", null, "setWaSetup")[0].GetProperty("port").GetInt32()); }
            finally { manager.Config.WhatsApp.ServicePort = 3000; }
        }

        [Fact]
        public void OpenWhatsAppShowsTheWindowWithTheState()
        {
            var app = App.Instance;
            app.Call("addWaRecipient", new { phone = Recipients[1] }, "setWhatsAppState");
            app.Send("openWhatsApp");
            var window = app.WaitForWindow<WhatsAppForm>();
            // Label texts are read on the UI thread, and then the window is hidden.
            var texts = app.OnUi(() => window.Controls.OfType<Label>().Select(l => l.Text).ToArray());
            app.OnUi(() => { window.Hide(); return 0; });
            // The labels must include the address on port 3000 and the added recipient.
            Assert.Contains(texts, t => t.Contains("http://localhost:3000"));
            Assert.Contains(texts, t => t.Contains("متصل"));
            Assert.Contains(texts, t => t.Contains(Recipients[1]));
        }

        /// <summary>
        /// Creates a folder under App.Home named after the source, with spaces as dashes, and
        /// writes f0.txt onward. It then adds a source with the WhatsApp flag and returns the
        /// source's index in the pushed list.
        /// </summary>
        static int Source(App app, string name, bool whatsApp, int files)
        {
            string dir = Directory.CreateDirectory(Path.Combine(App.Home, name.Replace(' ', '-'))).FullName;
            for (int i = 0; i < files; i++) File.WriteAllText(Path.Combine(dir, $"f{i}.txt"), name + i);
            var paths = app.Call("savePath", new { index = -1, source = new { name, path = dir, sendWhatsAppNotification = whatsApp } }, "setPaths",
                a => a[0].EnumerateArray().Any(p => p.GetProperty("name").GetString() == name))[0];
            return paths.EnumerateArray().ToList().FindIndex(p => p.GetProperty("name").GetString() == name);
        }

        /// <summary>
        /// Saves Backblaze settings at localhost:9443, selects storage 1 and runs one source.
        /// whileRunning acts between sending the run and waiting up to 180 seconds for
        /// setBackupRunning false. No toast after the mark may start with error.
        /// </summary>
        static void RunWithB2(App app, int index, Action whileRunning = null)
        {
            app.Call("saveBackblaze", new { endpoint = "localhost:9443", bucketName = "drivsync", keyId = "k", appKey = "s" }, "toast");
            app.Call("saveStorageProvider", new { activeStorage = 1 }, "toast", a => a[1].GetString() == "success");
            int mark = app.Mark();
            app.Send("runSourceNow", new { index });
            whileRunning?.Invoke();
            app.Expect(mark, "setBackupRunning", a => !a[0].GetBoolean(), 180);
            Assert.DoesNotContain(app.Toasts(mark), t => t.StartsWith("error"));
        }

        [Fact]
        public void BackupSendsOneReportPerSourceWithWhatsAppOn()
        {
            var app = App.Instance;
            Paired(app);
            app.Call("toggleWaNotifications", new { enabled = true }, "setWaSetup");
            app.Call("addWaRecipient", new { phone = Recipients[0] }, "setWhatsAppState");
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Two sources share one id; only the first has WhatsApp on.
            RunWithB2(app, Source(app, "D10 on " + id, true, 2));
            RunWithB2(app, Source(app, "D10 off " + id, false, 1));

            // Reports are matched by the id and by the number without its leading plus.
            var reports = Messages().Where(m => m.GetProperty("message").GetString().Contains(id) && m.GetProperty("number").GetString() == Recipients[0].TrimStart('+')).ToArray();
            // Exactly one report, the flagged source's, which lists both of its files.
            var report = Assert.Single(reports).GetProperty("message").GetString();
            Assert.Contains("تقرير نسخ: D10 on " + id, report);
            Assert.Contains("f0.txt", report);
            Assert.Contains("f1.txt", report);
        }

        [Fact]
        public void ReportRestartsAServiceThatStoppedDuringTheBackup()
        {
            var app = App.Instance;
            Paired(app);
            app.Call("toggleWaNotifications", new { enabled = true }, "setWaSetup");
            app.Call("addWaRecipient", new { phone = Recipients[0] }, "setWhatsAppState");
            string name = "D10 recover " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Sixty files give the backup time for the stop to happen during its uploads.
            int index = Source(app, name, true, 60);
            int mark = app.Mark();
            // The service goes down once the uploads have begun, after the check before the backup.
            RunWithB2(app, index, () => { app.Expect(mark, "setStatus", a => a[0].GetString().StartsWith("☁️")); Stop(app); });
            // Waits for a log entry mentioning Session Closed.
            app.Expect(mark, "addLogEntry", a => a[0].GetProperty("details").GetString().Contains("Session Closed"));
            // The report still arrives, and the service is listening on 3000 again afterwards.
            Assert.Contains(Messages(), m => m.GetProperty("message").GetString().Contains(name));
            Assert.True(Listening(3000));
        }
    }
}
