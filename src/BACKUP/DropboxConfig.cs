namespace BACKUP
{
    public class DropboxConfig
    {
        public string AppKey { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        /// <summary>ISO 8601 ("o") UTC time at which AccessToken expires.</summary>
        public string TokenExpiryUtc { get; set; } = "";
        public string AccountName { get; set; } = "";
        /// <summary>
        /// SaveDropboxFromWeb also stores a blank root as this same default.
        /// </summary>
        public string RootPath { get; set; } = "/DrivSync";
    }
}
