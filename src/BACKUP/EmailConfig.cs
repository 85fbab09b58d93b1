using System.Collections.Generic;

namespace BACKUP
{
    public class EmailConfig
    {
        public string SmtpServer { get; set; } = "";
        /// <summary>
        /// 587 is the standard SMTP submission port. EnableSsl defaults to true alongside it.
        /// </summary>
        public int SmtpPort { get; set; } = 587;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string SenderEmail { get; set; } = "";
        public List<string> Recipients { get; set; } = new List<string>();
        public bool EnableSsl { get; set; } = true;
        public bool SendGlobalNotifications { get; set; } = false;
    }
}
