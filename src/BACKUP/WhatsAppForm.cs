using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BACKUP
{
    /// <summary>
    /// The WhatsApp window. It owns the local WhatsApp service (node server.js in the program's
    /// folder, on the configured port), opens its session, follows the pairing state and sends the
    /// backup reports through WhatsAppService.
    /// </summary>
    public class WhatsAppForm : Form
    {
        private const string ServiceScript = "server.js";

        private readonly BackupManager _backupManager;
        private readonly WhatsAppService _service;
        private readonly System.Windows.Forms.Timer _statusTimer;
        private Process _serviceProcess;
        private Label _lblService, _lblSession, _lblRecipients;

        public WhatsAppForm(BackupManager manager)
        {
            _backupManager = manager;
            _service = new WhatsAppService(msg => { Log(msg); return Task.CompletedTask; });
            _service.SetApiBaseUrl(ApiUrl);
            BuildUi();
            // The pairing state is polled while the form lives, so IsConnected stays current.
            _statusTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _statusTimer.Tick += async (s, e) => { await _service.CheckConnectionStatus(); RefreshLabels(); };
            FormClosing += (s, e) =>
            {
                // Closing only hides the window; the session keeps running for notifications.
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            };
        }

        public bool IsConnected => _service.IsConnected;

        private WhatsAppConfig Config => _backupManager.Config.WhatsApp;
        private int Port => Config.ServicePort > 0 ? Config.ServicePort : 3000;
        private string ApiUrl => $"http://localhost:{Port}";

        /// <summary>Starts the service when it is down, then opens the session, in the background.</summary>
        public void StartWhatsAppAutoConnect()
        {
            _service.SetApiBaseUrl(ApiUrl);
            _statusTimer.Start();
            _ = Task.Run(async () =>
            {
                if (!await _service.CheckServiceRunning())
                {
                    if (!StartService()) return;
                    for (int i = 0; i < 20 && !await _service.CheckServiceRunning(); i++) await Task.Delay(1000);
                }
                await _service.StartSessionAsync();
            });
        }

        private bool StartService()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string script = Path.Combine(dir, ServiceScript);
            if (!File.Exists(script)) { Log("❌ " + script + " not found"); return false; }
            try
            {
                var psi = new ProcessStartInfo("node", "\"" + script + "\"")
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                psi.EnvironmentVariables["PORT"] = Port.ToString();
                _serviceProcess = Process.Start(psi);
                Log("▶️ node " + ServiceScript + " :" + Port);
                return _serviceProcess != null;
            }
            catch (Exception ex)
            {
                Log("❌ node: " + ex.Message);
                return false;
            }
        }

        public void ShowInterface()
        {
            RefreshLabels();
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            _ = Task.Run(async () => { await _service.CheckServiceRunning(); await _service.CheckConnectionStatus(); BeginInvoke(new Action(RefreshLabels)); });
        }

        /// <summary>
        /// Sends the message to the saved number and every recipient. A failed send throws with
        /// the service's message, so the caller can retry or recover the session.
        /// </summary>
        public async Task SendBackupFileNotification(string filePath, string message)
        {
            var numbers = new List<string>();
            if (!string.IsNullOrWhiteSpace(Config.PhoneNumber)) numbers.Add(Config.PhoneNumber.Trim());
            numbers.AddRange((Config.Recipients ?? new List<string>()).Where(r => !string.IsNullOrWhiteSpace(r)));
            if (!string.IsNullOrEmpty(filePath)) message += "\n📎 " + Path.GetFileName(filePath);
            foreach (string number in numbers.Distinct())
            {
                var result = await _service.SendMessageAsync(number, message);
                if (!result.Success) throw new Exception(result.Message);
            }
        }

        public void DisconnectDevice() => _ = _service.DisconnectAsync();

        private void Log(string msg)
        {
            try { File.AppendAllText(Path.Combine(Application.StartupPath, "backup_log.txt"), $"{DateTime.Now} [WhatsApp] {msg}\n"); } catch { }
        }

        private void RefreshLabels()
        {
            if (IsDisposed) return;
            _lblService.Text = "🖥️ الخدمة: " + ApiUrl;
            _lblSession.Text = IsConnected ? "🟢 واتساب متصل" : "⚪ واتساب غير متصل";
            var all = new List<string> { Config.PhoneNumber };
            all.AddRange(Config.Recipients ?? new List<string>());
            _lblRecipients.Text = "👥 المستلمون: " + string.Join("، ", all.Where(r => !string.IsNullOrWhiteSpace(r)));
        }

        private void BuildUi()
        {
            Text = "واتساب — DrivSync";
            ClientSize = new Size(460, 200);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BackColor = Color.White;
            var header = new Label
            {
                Text = "💬 إشعارات واتساب",
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Label line(int top) => new Label { Left = 20, Top = top, Width = 420, Height = 28, Font = new Font("Segoe UI", 10f) };
            _lblService = line(65);
            _lblSession = line(100);
            _lblRecipients = line(135);
            Controls.AddRange(new Control[] { _lblService, _lblSession, _lblRecipients, header });
        }
    }
}
