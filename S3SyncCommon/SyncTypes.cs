/*
 * Data types for a sync: a direction, a cloud object's key, size and time, one planned transfer,
 * and a run's outcome.
 */
namespace S3SyncCommon
{
    public enum SyncDirection
    {
        Bidirectional,
        LocalToS3,
        S3ToLocal
    }

    public class S3FileInfo
    {
        public string Key { get; set; } = string.Empty;
        public long Size { get; set; }
        /// <summary>
        /// The dialog fills this from the stored original modification time when it parses,
        /// otherwise from the storage time converted to UTC.
        /// </summary>
        public DateTime LastModified { get; set; }
    }

    /// <summary>
    /// One file to transfer. LastModified is the object's time (UTC) for a download and the local
    /// write time for an upload.
    /// </summary>
    public class FileToSync
    {
        public string S3Key { get; set; } = string.Empty;
        public string LocalPath { get; set; } = string.Empty;
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public S3FileInfo? ExistingS3File { get; set; }
    }

    public class SafeSyncResult
    {
        public SyncDirection Direction { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsAdditiveOnly { get; set; }
        public int FilesToProcess { get; set; }
        public int FilesProcessed { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so errors can be added without a null check.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
    }
}
