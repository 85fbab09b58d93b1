/*
 * Edits the email part of the backup manager's settings in a right-to-left dialog whose controls
 * are built in code. The constructor builds the controls and then copies the stored values into
 * them. Save and Test both copy the control values back into the same EmailConfig and persist it
 * through the manager. Test then sends one message through EmailService and shows whether it
 * succeeded.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using System.Net.Http.Json;

namespace BACKUP
{
    public class EmailSettingsForm : Form
    {
        private BackupManager _backupManager;
        private EmailConfig _config;

        public EmailSettingsForm(BackupManager manager)
        {
            // The controls must exist before LoadSettings writes into them, so this call has to
            // come first.
            InitializeComponent();
            _backupManager = manager;
            _config = _backupManager.Config.Email;
            LoadSettings();
        }

        private void LoadSettings()
        {
            txtSmtpServer.Text = _config.SmtpServer;
            // NumericUpDown throws if Value falls outside Minimum..Maximum, so the stored port is
            // clamped first: 70000 shows as 65535 and -1 shows as the minimum.
            numSmtpPort.Value = Math.Min(Math.Max(_config.SmtpPort, (int)numSmtpPort.Minimum), (int)numSmtpPort.Maximum);
            txtUsername.Text = _config.Username;
            txtPassword.Text = _config.Password;
            txtSenderEmail.Text = _config.SenderEmail;
            chkSsl.Checked = _config.EnableSsl;
            chkGlobalNotify.Checked = _config.SendGlobalNotifications;
            txtRecipients.Text = string.Join(Environment.NewLine, _config.Recipients);
        }

        private void SaveSettings()
        {
            _config.SmtpServer = txtSmtpServer.Text;
            _config.SmtpPort = (int)numSmtpPort.Value;
            _config.Username = txtUsername.Text;
            _config.Password = txtPassword.Text;
            _config.SenderEmail = txtSenderEmail.Text;
            _config.EnableSsl = chkSsl.Checked;
            _config.SendGlobalNotifications = chkGlobalNotify.Checked;
            _config.Recipients = txtRecipients.Text
                .Split(new[] { Environment.NewLine, ",", ";" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Trim())
                .ToList();

            // Every call writes the configuration out, including the one made by Test.
            _backupManager.SaveConfig();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            SaveSettings();
            MessageBox.Show("تم حفظ إعدادات البريد الإلكتروني بنجاح.", "حفظ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e) => this.Close();

        /// <summary>
        /// The button stays disabled while the send is awaited. Settings are saved before sending,
        /// so the test uses what is on screen, and those values stay saved whatever the result.
        /// </summary>
        private async void btnTest_Click(object sender, EventArgs e)
        {
            btnTest.Enabled = false;
            btnTest.Text = "جاري الإرسال...";
            
            // Save first to use in service
            SaveSettings();
            
            // The second argument is an async callback that completes at once without doing
            // anything.
            var emailService = new EmailService(_config, async (msg) => { await Task.CompletedTask; });
            // The test message goes to the sender address typed in the form, not to the recipients
            // list.
            bool result = await emailService.SendNotificationAsync("📧 اختبار النسخ الاحتياطي", 
                $"تم إرسال هذا البريد للتحقق من إعدادات الإشعارات.\nتاريخ: {DateTime.Now}", 
                txtSenderEmail.Text);

            if (result)
                MessageBox.Show("✅ تم إرسال البريد التجريبي بنجاح!", "نجاح", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show("❌ فشل الإرسال. يرجى التحقق من الإعدادات وكلمة مرور التطبيق.", "فشل", MessageBoxButtons.OK, MessageBoxIcon.Error);
            
            btnTest.Enabled = true;
            btnTest.Text = "إرسال بريد تجريبي";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer Code
        private System.ComponentModel.IContainer components = null;
        private Panel panelHeader;
        private Label lblTitle;
        private Panel panelContent;
        private TableLayoutPanel tlpMain;
        private Panel panelFooter;
        
        private Guna.UI2.WinForms.Guna2TextBox txtSmtpServer;
        private Guna.UI2.WinForms.Guna2TextBox txtUsername;
        private Guna.UI2.WinForms.Guna2TextBox txtPassword;
        private Guna.UI2.WinForms.Guna2TextBox txtSenderEmail;
        private Guna.UI2.WinForms.Guna2CheckBox chkSsl;
        private Guna.UI2.WinForms.Guna2CheckBox chkGlobalNotify;
        private Guna.UI2.WinForms.Guna2Button btnTest;
        private Guna.UI2.WinForms.Guna2Button btnSave;
        private Guna.UI2.WinForms.Guna2Button btnCancel;

        private Label lblSmtpServer, lblPort, lblUsername, lblPassword, lblSender, lblRecipients;
        private Panel panelPortSSL; // Container for Port + SSL
        private NumericUpDown numSmtpPort;
        private Panel pnlRecipientsWrapper;
        private RichTextBox txtRecipients;

        /// <summary>
        /// Builds a two-column table with labels in a fixed 160-pixel column and inputs in the
        /// remaining width. The port field and SSL box share row 1, the recipients box gets a
        /// taller row, and the footer buttons dock right and left.
        /// </summary>
        private void InitializeComponent()
        {
            Font baseFont = BACKUP.Program.AppFont ?? SystemFonts.DefaultFont;
            var currentFamily = baseFont.FontFamily;

            // Components init
            panelHeader = new Panel();
            lblTitle = new Label();
            panelFooter = new Panel();
            panelContent = new Panel();
            tlpMain = new TableLayoutPanel();
            txtSmtpServer = new Guna.UI2.WinForms.Guna2TextBox();
            txtUsername = new Guna.UI2.WinForms.Guna2TextBox();
            txtPassword = new Guna.UI2.WinForms.Guna2TextBox();
            txtSenderEmail = new Guna.UI2.WinForms.Guna2TextBox();
            lblSmtpServer = new Label();
            lblPort = new Label();
            lblUsername = new Label();
            lblPassword = new Label();
            lblSender = new Label();
            lblRecipients = new Label();
            panelPortSSL = new Panel();
            numSmtpPort = new NumericUpDown();
            chkSsl = new Guna.UI2.WinForms.Guna2CheckBox();
            chkGlobalNotify = new Guna.UI2.WinForms.Guna2CheckBox();
            pnlRecipientsWrapper = new Panel();
            txtRecipients = new RichTextBox();
            btnTest = new Guna.UI2.WinForms.Guna2Button();
            btnSave = new Guna.UI2.WinForms.Guna2Button();
            btnCancel = new Guna.UI2.WinForms.Guna2Button();

            panelHeader.SuspendLayout();
            panelContent.SuspendLayout();
            tlpMain.SuspendLayout();
            panelFooter.SuspendLayout();
            panelPortSSL.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numSmtpPort).BeginInit();
            pnlRecipientsWrapper.SuspendLayout();
            SuspendLayout();

            // -------- Header --------
            panelHeader.BackColor = Color.FromArgb(59, 130, 246);
            panelHeader.Controls.Add(lblTitle);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Height = 65;

            lblTitle.Dock = DockStyle.Fill;
            lblTitle.Font = new Font(currentFamily, 12.5f, FontStyle.Bold);
            lblTitle.TextAlign = ContentAlignment.MiddleCenter;
            lblTitle.ForeColor = Color.White;
            lblTitle.Text = "📧 إعدادات البريد الإلكتروني";

            // -------- Content --------
            panelContent.BackColor = Color.White;
            panelContent.Controls.Add(tlpMain);
            panelContent.Dock = DockStyle.Fill;
            panelContent.Padding = new Padding(20);

            tlpMain.ColumnCount = 2;
            tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
            tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpMain.RowCount = 7;
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F)); // Server
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F)); // Port/SSL
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F)); // User
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F)); // Pass
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F)); // Sender
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 120F)); // Recipients
            tlpMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // Global Notify
            tlpMain.Dock = DockStyle.Fill;
            tlpMain.RightToLeft = RightToLeft.Yes;

            // Helper to setup labels
            void SetupLabel(Label lbl, string text, int row)
            {
                lbl.Text = text;
                lbl.Font = new Font(currentFamily, 10f, FontStyle.Bold);
                lbl.ForeColor = Color.FromArgb(64, 64, 64);
                lbl.Dock = DockStyle.Fill;
                lbl.TextAlign = ContentAlignment.MiddleLeft;
                tlpMain.Controls.Add(lbl, 0, row);
            }

            SetupLabel(lblSmtpServer, "🌐 خادم SMTP:", 0);
            SetupLabel(lblPort, "🔌 المنفذ و SSL:", 1);
            SetupLabel(lblUsername, "👤 الحساب:", 2);
            SetupLabel(lblPassword, "🔑 كلمة العبور:", 3);
            SetupLabel(lblSender, "📩 عنوان المرسل:", 4);
            lblRecipients.Text = "👥 المستلمين:\n(كل بريد في سطر)";
            lblRecipients.Font = new Font(currentFamily, 9f, FontStyle.Regular);
            lblRecipients.ForeColor = Color.DimGray;
            lblRecipients.Dock = DockStyle.Fill;
            lblRecipients.TextAlign = ContentAlignment.TopLeft;
            lblRecipients.Padding = new Padding(0, 10, 0, 0);
            tlpMain.Controls.Add(lblRecipients, 0, 5);

            // Helper to setup TextBoxes
            void SetupBox(Guna.UI2.WinForms.Guna2TextBox box, string text, int row)
            {
                box.BackColor = Color.White;
                box.FillColor = Color.FromArgb(245, 247, 250);
                box.FocusedState.BorderColor = Color.FromArgb(59, 130, 246);
                box.BorderColor = Color.LightGray;
                box.ForeColor = Color.FromArgb(40, 40, 40);
                box.BorderRadius = 8;
                box.Font = new Font(currentFamily, 10f);
                box.Dock = DockStyle.Top;
                box.Height = 35;
                box.Margin = new Padding(0, 8, 0, 0);
                box.Text = text;
                tlpMain.Controls.Add(box, 1, row);
            }

            SetupBox(txtSmtpServer, "smtp.gmail.com", 0);
            SetupBox(txtUsername, "", 2);
            SetupBox(txtPassword, "", 3);
            txtPassword.UseSystemPasswordChar = true;
            SetupBox(txtSenderEmail, "", 4);

            // Port and SSL container
            panelPortSSL.Dock = DockStyle.Top;
            panelPortSSL.Height = 40;
            panelPortSSL.Margin = new Padding(0, 5, 0, 0);
            
            numSmtpPort.Dock = DockStyle.Left;
            numSmtpPort.Width = 100;
            numSmtpPort.Font = new Font(currentFamily, 11f);
            numSmtpPort.Maximum = 65535;
            numSmtpPort.Value = 587;
            // Numbers read left to right; Mono draws a right-to-left NumericUpDown cut short.
            numSmtpPort.RightToLeft = RightToLeft.No;
            
            var pnlSpaceSSL = new Panel { Dock = DockStyle.Left, Width = 20 };
            
            chkSsl.Dock = DockStyle.Left;
            chkSsl.Text = "تفعيل SSL";
            chkSsl.Font = new Font(currentFamily, 10f);
            chkSsl.Checked = true;
            chkSsl.CheckedState.BorderColor = Color.FromArgb(59, 130, 246);
            chkSsl.Width = 150;
            chkSsl.Cursor = Cursors.Hand;

            panelPortSSL.Controls.Add(chkSsl);
            panelPortSSL.Controls.Add(pnlSpaceSSL);
            panelPortSSL.Controls.Add(numSmtpPort);
            tlpMain.Controls.Add(panelPortSSL, 1, 1);

            // Recipients Multi-line
            pnlRecipientsWrapper.Dock = DockStyle.Fill;
            pnlRecipientsWrapper.BackColor = Color.FromArgb(245, 247, 250);
            pnlRecipientsWrapper.Padding = new Padding(1);
            pnlRecipientsWrapper.Margin = new Padding(0, 5, 0, 5);
            
            txtRecipients.Dock = DockStyle.Fill;
            txtRecipients.BorderStyle = BorderStyle.None;
            txtRecipients.BackColor = Color.FromArgb(245, 247, 250);
            txtRecipients.Font = new Font(currentFamily, 10f);
            txtRecipients.ForeColor = Color.Black;
            pnlRecipientsWrapper.Controls.Add(txtRecipients);
            tlpMain.Controls.Add(pnlRecipientsWrapper, 1, 5);

            chkGlobalNotify.Text = "🔔 إرسال إشعار عند اكتمال النسخ الكلي";
            chkGlobalNotify.Font = new Font(currentFamily, 10f, FontStyle.Bold);
            chkGlobalNotify.CheckedState.BorderColor = Color.FromArgb(142, 68, 173);
            chkGlobalNotify.Dock = DockStyle.Top;
            chkGlobalNotify.Height = 30;
            chkGlobalNotify.Margin = new Padding(0, 15, 0, 0);
            chkGlobalNotify.Cursor = Cursors.Hand;
            tlpMain.Controls.Add(chkGlobalNotify, 1, 6);

            // -------- Footer --------
            panelFooter.Dock = DockStyle.Bottom;
            panelFooter.Height = 80;
            panelFooter.BackColor = Color.WhiteSmoke;
            panelFooter.Padding = new Padding(20, 15, 20, 15);
            panelFooter.Paint += (s, e) => e.Graphics.DrawLine(Pens.LightGray, 0, 0, panelFooter.Width, 0);

            void SetupButton(Guna.UI2.WinForms.Guna2Button btn, string text, Color color)
            {
                btn.Text = text;
                btn.Font = new Font(currentFamily, 11f, FontStyle.Bold);
                btn.FillColor = color;
                btn.HoverState.FillColor = ControlPaint.Dark(color, 0.1f);
                btn.PressedColor = ControlPaint.Dark(color, 0.2f);
                btn.ForeColor = Color.White;
                btn.BorderRadius = 8;
                btn.Cursor = Cursors.Hand;
                btn.Dock = DockStyle.Right;
                btn.Width = 140;
                btn.Margin = new Padding(10, 0, 0, 0);
            }

            SetupButton(btnSave, "💾 حفظ", Color.FromArgb(16, 185, 129));
            btnSave.Click += btnSave_Click;

            SetupButton(btnTest, "🛠️ تجربة", Color.FromArgb(245, 158, 11));
            btnTest.Click += btnTest_Click;

            SetupButton(btnCancel, "❌ إلغاء", Color.FromArgb(100, 116, 139));
            btnCancel.Dock = DockStyle.Left;
            btnCancel.Click += btnCancel_Click;

            panelFooter.Controls.Add(btnSave);
            var spacer = new Panel { Dock = DockStyle.Right, Width = 15 };
            panelFooter.Controls.Add(spacer);
            panelFooter.Controls.Add(btnTest);
            panelFooter.Controls.Add(btnCancel);

            // Form
            AutoScaleDimensions = new SizeF(8F, 24F);
            // The 8×24 base is the Cairo font's; with the fallback font the layout stays as drawn
            // instead of shrinking until the lower rows are cut off.
            AutoScaleMode = Program.CairoFamily != null ? AutoScaleMode.Font : AutoScaleMode.None;
            BackColor = Color.White;
            ClientSize = new Size(650, 630);
            Controls.Add(panelContent);
            Controls.Add(panelFooter);
            Controls.Add(panelHeader);
            Font = baseFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EmailSettingsForm";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "إعدادات الإيميل";

            panelHeader.ResumeLayout(false);
            panelContent.ResumeLayout(false);
            tlpMain.ResumeLayout(false);
            panelFooter.ResumeLayout(false);
            panelPortSSL.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)numSmtpPort).EndInit();
            pnlRecipientsWrapper.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion
    }
}
