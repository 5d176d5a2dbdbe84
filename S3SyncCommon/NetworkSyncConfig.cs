/*
 * Settings for copying into the network folder. Of these, NetworkFolderSynchronizer reads only
 * EnableRetry, RetryAttempts and RetryDelaySeconds, the last as seconds to wait between tries.
 */
namespace S3SyncCommon
{
    public class NetworkSyncConfig
    {
        public string NetworkFolder { get; set; } = string.Empty;
        public string LocalFolder { get; set; } = string.Empty;
        public string NetworkSyncSchedule { get; set; } = string.Empty;
        public bool EnableRetry { get; set; }
        /// <summary>Further tries after a failed copy, when EnableRetry is on.</summary>
        public int RetryAttempts { get; set; }
        public int RetryDelaySeconds { get; set; }
        public string RemovePrefix { get; set; } = string.Empty;
    }
}
