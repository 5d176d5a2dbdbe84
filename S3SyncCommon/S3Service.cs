using System.Globalization;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;
using S3SyncUI.Services;

namespace S3SyncCommon
{
    /// <summary>
    /// The cloud service over one bucket. The dialogs read _s3Client and _bucketName by reflection,
    /// so both fields keep these names.
    /// </summary>
    public class S3Service : IS3Service
    {
        internal const string OriginalLastModifiedKey = "x-amz-meta-original-lastmodified";

        private readonly IAmazonS3 _s3Client;
        private readonly string _bucketName;
        private readonly ILogger<S3Service> _logger;
        private readonly string _keyPrefix;

        /// <param name="keyPrefix">Put in front of every key; null or empty uses the keys as given.</param>
        public S3Service(IAmazonS3 s3Client, string bucketName, ILogger<S3Service> logger, string? keyPrefix)
        {
            _s3Client = s3Client;
            _bucketName = bucketName;
            _logger = logger;
            _keyPrefix = keyPrefix ?? string.Empty;
        }

        /// <summary>
        /// Uploads the file and stores its last write time (UTC, round-trip format) as metadata, so
        /// the comparisons see the local edit time rather than the upload time.
        /// </summary>
        public async Task PutObjectAsync(string localPath, string s3Key)
        {
            var request = new PutObjectRequest
            {
                BucketName = _bucketName,
                Key = _keyPrefix + s3Key,
                FilePath = localPath
            };
            request.Metadata.Add(OriginalLastModifiedKey, File.GetLastWriteTimeUtc(localPath).ToString("o", CultureInfo.InvariantCulture));
            await _s3Client.PutObjectAsync(request);
            _logger.LogInformation("Uploaded {LocalPath} to {Key}", localPath, request.Key);
        }

        /// <summary>
        /// Writes the object to localPath, creating its folder, and gives the file the object's time
        /// (the stored original time, else LastModified).
        /// </summary>
        public async Task DownloadFileAsync(string s3Key, string localPath)
        {
            using var response = await _s3Client.GetObjectAsync(_bucketName, _keyPrefix + s3Key);
            var folder = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            await response.WriteResponseStreamToFileAsync(localPath, false, CancellationToken.None);
            File.SetLastWriteTimeUtc(localPath, ObjectTimeUtc(response.Metadata, response.LastModified));
            _logger.LogInformation("Downloaded {Key} to {LocalPath}", response.Key, localPath);
        }

        /// <summary>
        /// The time an object stands for: its stored original time when that parses, else LastModified.
        /// </summary>
        internal static DateTime ObjectTimeUtc(MetadataCollection metadata, DateTime lastModified)
        {
            var original = metadata.Keys.Contains(OriginalLastModifiedKey) ? metadata[OriginalLastModifiedKey] : null;
            return original != null && DateTime.TryParse(original, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToUniversalTime()
                : lastModified.ToUniversalTime();
        }
    }
}
