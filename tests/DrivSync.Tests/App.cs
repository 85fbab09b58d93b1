using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using BACKUP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrivSync.Tests
{
    /// <summary>
    /// The desktop program as a user runs it: one Form1 on its own UI thread (the program allows
    /// one instance per process), its page played through the WebView2 stand-in — page messages
    /// are written to its stdin and the DrivSync.* calls it makes are read from its stdout.
    /// </summary>
    public sealed class App
    {
        static readonly Lazy<App> Shared = new Lazy<App>(() => new App());
        public static App Instance => Shared.Value;

        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        public static readonly string Stubs = Environment.GetEnvironmentVariable("DRIVSYNC_STUBS") ?? "/tmp/drivsync-stubs";
        public static readonly string ConfigDir = Path.Combine(Home, ".config", "DriveBackupSystem");
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        readonly BlockingCollection<string> _input = new BlockingCollection<string>();
        readonly List<string> _lines = new List<string>();
        public Form1 Form { get; private set; }

        App()
        {
            // The home is emptied before the program (or Mono's registry) first reads it.
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            File.WriteAllText(Path.Combine(BinDir, "server.json"), "{ \"apiBaseUrl\": \"http://127.0.0.1:8089\" }");
            // The program keeps these beside the executable it runs in: under the test host, the
            // host's own folder.
            foreach (var f in new[] { "license.key", "backup_log.txt" }) File.Delete(Path.Combine(Application.StartupPath, f));

            Console.SetIn(new QueueReader(_input));
            Console.SetOut(new LineWriter(this));
            var started = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Form = new Form1();
                started.Set();
                Application.Run(Form);
            }) { IsBackground = true, Name = "DrivSync UI" };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            started.Wait();
            Send("ready");
            Expect(Mark0, "updateLicense");
        }

        const int Mark0 = 0;

        /// <summary>The number of lines printed so far: pass it to Expect to see only later lines.</summary>
        public int Mark() { lock (_lines) return _lines.Count; }

        public void Send(string action, object payload = null)
            => _input.Add(JsonSerializer.Serialize(new { action, payload = payload ?? new { } }));

        /// <summary>Sends the action and waits for the call that answers it.</summary>
        public JsonElement Call(string action, object payload, string fn, Func<JsonElement, bool> match = null, int seconds = 20)
        {
            int mark = Mark();
            Send(action, payload);
            return Expect(mark, fn, match, seconds);
        }

        /// <summary>
        /// Waits for a DrivSync.fn(...) line printed after the mark whose arguments (a JSON array)
        /// satisfy match, and returns the arguments.
        /// </summary>
        public JsonElement Expect(int mark, string fn, Func<JsonElement, bool> match = null, int seconds = 20)
        {
            string prefix = "DrivSync." + fn + "(";
            var until = DateTime.UtcNow.AddSeconds(seconds);
            int seen = mark;
            while (true)
            {
                lock (_lines)
                {
                    for (; seen < _lines.Count; seen++)
                    {
                        string line = _lines[seen];
                        if (!line.StartsWith(prefix) || !line.EndsWith(")")) continue;
                        var args = JsonDocument.Parse("[" + line.Substring(prefix.Length, line.Length - prefix.Length - 1) + "]").RootElement;
                        if (match == null || match(args)) return args;
                    }
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException($"No {prefix}...) after line {mark}. Printed since:\n" + string.Join("\n", _lines.Skip(mark).Select(l => l.Length > 300 ? l.Substring(0, 300) : l)));
                    Monitor.Wait(_lines, left);
                }
            }
        }

        /// <summary>The toasts shown after the mark, as "type: text".</summary>
        public string[] Toasts(int mark)
        {
            lock (_lines)
                return _lines.Skip(mark).Where(l => l.StartsWith("DrivSync.toast("))
                    .Select(l => JsonDocument.Parse("[" + l.Substring(15, l.Length - 16) + "]").RootElement)
                    .Select(a => a[1].GetString() + ": " + a[0].GetString()).ToArray();
        }

        /// <summary>Runs code on the UI thread and returns its result.</summary>
        public T OnUi<T>(Func<T> f) => (T)Form.Invoke(f);

        /// <summary>Waits for an open window of the type, e.g. a dialog the page opened.</summary>
        public T WaitForWindow<T>(int seconds = 15) where T : System.Windows.Forms.Form
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var w = OnUi(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));
                if (w != null) return w;
                Thread.Sleep(200);
            }
            throw new TimeoutException("No " + typeof(T).Name + " window opened");
        }

        public static JsonElement ReadConfig()
            => JsonDocument.Parse(File.ReadAllText(Path.Combine(ConfigDir, "config.json"))).RootElement;

        void Printed(string line)
        {
            lock (_lines)
            {
                _lines.Add(line);
                Monitor.PulseAll(_lines);
            }
        }

        sealed class QueueReader : TextReader
        {
            readonly BlockingCollection<string> _queue;
            public QueueReader(BlockingCollection<string> queue) { _queue = queue; }
            public override string ReadLine() => _queue.Take();
        }

        sealed class LineWriter : TextWriter
        {
            readonly App _app;
            readonly StringBuilder _line = new StringBuilder();
            public LineWriter(App app) { _app = app; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value)
            {
                lock (_line)
                {
                    if (value == '\n') { _app.Printed(_line.ToString().TrimEnd('\r')); _line.Clear(); }
                    else _line.Append(value);
                }
            }
            public override void WriteLine(string value) { lock (_line) { Write(value); Write('\n'); } }
        }
    }
}
