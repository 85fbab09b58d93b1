namespace BACKUP
{
    /// <summary>
    /// One SMS gateway's credentials; each provider reads only its own fields (see
    /// Form1.IsProviderConfigured).
    /// </summary>
    public class SmsProviderCredentials
    {
        public string ApiKey { get; set; } = "";
        public string ApiSecret { get; set; } = "";
        public string SenderId { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string AccountSid { get; set; } = "";
        public string AuthToken { get; set; } = "";
        public string FromNumber { get; set; } = "";
        public string CustomUrl { get; set; } = "";
        public string CustomMethod { get; set; } = "POST";
        public string CustomBody { get; set; } = "";
    }
}
