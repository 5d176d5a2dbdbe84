namespace S3SyncCommon
{
    /// <summary>
    /// The settings kept in the registry; a value that is not stored stays empty.
    /// </summary>
    public class SyncSetting
    {
        public string SyncFolder { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string ClientKey { get; set; } = string.Empty;
        public bool NetworkMappingEnabled { get; set; }
        public string? NetworkFolder { get; set; }
        public string CustomerId { get; set; } = string.Empty;
        public DateTime? LastSyncTime { get; set; }
    }
}
