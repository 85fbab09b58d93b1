namespace BACKUP
{
    /// <summary>
    /// PushStorageStateToWeb counts B2 as configured only when every field but Prefix is non-blank.
    /// </summary>
    public class BackblazeB2Config
    {
        public string Endpoint { get; set; } = "";
        public string BucketName { get; set; } = "";
        public string KeyId { get; set; } = "";
        public string AppKey { get; set; } = "";
        public string Prefix { get; set; } = "";
    }
}
