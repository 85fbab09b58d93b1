/*
 * Sends a plain-text notification email over SMTP using EmailConfig, and reports success, skipping
 * or failure through the log delegate instead of throwing. The recipient is the address passed in
 * if there is one, otherwise the configured list, otherwise the sender's own address.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace BACKUP
{
    public class EmailService
    {
        private readonly EmailConfig _config;
        private readonly Func<string, Task> _logDelegate;

        public EmailService(EmailConfig config, Func<string, Task> logDelegate)
        {
            _config = config;
            _logDelegate = logDelegate;
        }

        public async Task<bool> SendNotificationAsync(string subject, string body, string specificRecipient = null)
        {
            // Without a server and a sender address, no connection is attempted and the method
            // returns false.
            if (string.IsNullOrWhiteSpace(_config.SmtpServer) || string.IsNullOrWhiteSpace(_config.SenderEmail))
            {
                await _logDelegate("⚠️ تخطي إرسال الإيميل: الإعدادات غير مكتملة.");
                return false;
            }

            try
            {
                using var client = new SmtpClient(_config.SmtpServer, _config.SmtpPort)
                {
                    EnableSsl = _config.EnableSsl,
                    Credentials = new NetworkCredential(_config.Username, _config.Password)
                };

                using var mail = new MailMessage
                {
                    From = new MailAddress(_config.SenderEmail),
                    Subject = subject,
                    Body = body
                };

                if (!string.IsNullOrEmpty(specificRecipient))
                    mail.To.Add(specificRecipient);
                else if (_config.Recipients != null && _config.Recipients.Any())
                {
                    // Blank entries are skipped; a list made only of blanks leaves no recipient,
                    // the send then fails, and the catch reports it.
                    foreach (var r in _config.Recipients)
                        if (!string.IsNullOrWhiteSpace(r)) mail.To.Add(r);
                }
                else
                    mail.To.Add(_config.SenderEmail); // fallback to self

                await client.SendMailAsync(mail);
                await _logDelegate("📧 تم إرسال إشعار إيميل: " + subject);
                return true;
            }
            catch (Exception ex)
            {
                // An invalid address, an authentication error or a send failure all end here as a
                // logged message and false.
                await _logDelegate("❌ فشل إرسال الإيميل: " + ex.Message);
                return false;
            }
        }
    }
}
