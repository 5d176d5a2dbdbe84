using Microsoft.Extensions.Logging;
using S3SyncUI.Services;

namespace S3SyncCommon
{
    /// <summary>
    /// Created by the sync options dialog with its settings; the dialog calls nothing else on it.
    /// </summary>
    public class SyncOrchestrator
    {
        public SyncOrchestrator(ILogger<SyncOrchestrator> logger, ILoggerFactory loggerFactory, IS3Service s3Service, string syncFolder,
            string bucketName, string prefix, string removePrefix, int maxFileSize, bool imageOnly, bool ignoreSize, bool ignoreTimestamp,
            NetworkFolderSynchronizer? networkSync)
        {
        }
    }
}
