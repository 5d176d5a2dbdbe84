namespace S3SyncCommon
{
    /// <summary>
    /// The licence server's answer for a client.
    /// </summary>
    public class SyncLoginResponse
    {
        public string ClientId { get; set; } = string.Empty;
        public string BucketName { get; set; } = string.Empty;
        public string IdentityPoolId { get; set; } = string.Empty;
        /// <summary>Quota in GB.</summary>
        public double StorageSize { get; set; }
        /// <summary>Largest file to download, in MB.</summary>
        public int MaxDownloadSize { get; set; }
        public bool ImageOnly { get; set; }
        public bool IgnoreTimestamp { get; set; }
        public bool IgnoreSize { get; set; }
        public bool ManualSyncEnabled { get; set; }
        public bool AuditDownload { get; set; }
        public string? PathPrefix { get; set; }
        public string? RemovePrefix { get; set; }
        public string? BackupPrefix { get; set; }
    }
}
