/*
 * Builds the dialog's sync preview by working out which files would move and by fetching details
 * of S3 objects. The network path goes through the files of the selected local folder, keeps those
 * that ShouldUploadNetworkFile flags, and sums their count and size into a NetworkFileCounts whose
 * download side is zero. The three S3 helpers read the S3 client and the bucket name from private
 * fields of the S3 service by reflection. They then look up objects by key with metadata requests,
 * or list a prefix page by page. Each S3 helper prefers a parsed
 * "x-amz-meta-original-lastmodified" metadata value over the object's own LastModified and logs
 * lookup errors instead of throwing them.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace S3SyncUI;

/// <summary>
/// Dialog for configuring sync options (server to local)
/// </summary>
public partial class SyncOptionsDialog
{
    /// <summary>
    /// Counts and sizes the files a local-to-network sync would upload; the result carries both the
    /// totals and the FileToSync list the caller can show.
    /// </summary>
    private async Task<NetworkFileCounts> GetNetworkFileCounts(SyncOptions options)
    {
        // The missing-service check sits outside the try block, so this InvalidOperationException
        // reaches the caller instead of being logged and turned into a result.
        if (_manualNetworkSync == null)
        {
            throw new InvalidOperationException("Network sync is not available.");
        }
        // Fields are assigned only after the whole loop finishes, so a failure or cancellation
        // caught below returns this object with the values it was constructed with rather than
        // partial counts.
        var result = new NetworkFileCounts();
        try
        {
            // Check for cancellation
            _cancellationTokenSource?.Token.ThrowIfCancellationRequested();

            // Get local files for upload
            var localFiles = await _manualNetworkSync.GetLocalFiles(options.SelectedLocalPath);

            var filesToUpload = new List<FileToSync>();

            foreach (var localFilePath in localFiles)
            {
                // Check for cancellation
                _cancellationTokenSource?.Token.ThrowIfCancellationRequested();

                try
                {
                    // Each file is mapped to its network path and judged on its own; an exception
                    // from the mapping, the comparison or FileInfo only skips this file after the
                    // warning below.
                    var networkFilePath = GetNetworkPathFromLocalPath(localFilePath);
                    // forceSync is false, so files are judged only on whether they need
                    // uploading.
                    var shouldUpload = ShouldUploadNetworkFile(localFilePath, networkFilePath, forceSync: false);

                    if (shouldUpload)
                    {
                        // Size and LastWriteTime are read from disk only for files that passed the
                        // check, so the listed values reflect the file at counting time.
                        var fileInfo = new FileInfo(localFilePath);
                        filesToUpload.Add(new FileToSync
                        {
                            LocalPath = localFilePath,
                            Size = fileInfo.Length,
                            LastModified = fileInfo.LastWriteTime
                        });
                    }
                }
                catch (Exception ex)
                {
                    // The loop continues after the warning, so one unreadable or unmappable file
                    // is left out of the totals without stopping the count.
                    _logger.LogWarning(ex, "Error processing file for upload: {FilePath}", localFilePath);
                }
            }

            // Populate both count fields and file lists
            result.FilesToUpload = filesToUpload.Count;
            result.FilesToDownload = 0; // No download operations for network sync
            result.TotalFiles = filesToUpload.Count;
            result.FilesToUploadList = filesToUpload;
            result.FilesToDownloadList = new List<FileToSync>(); // Empty for network sync
            // Casting the byte sum to decimal before dividing keeps the fraction: 1,572,864 bytes
            // / 1,048,576 gives 1.5 MB, where integer division would give 1. An empty list sums to
            // 0.
            result.UploadSizeMB = (decimal)filesToUpload.Sum(f => f.Size) / (1024 * 1024);
            result.DownloadSizeMB = 0; // No download operations for network sync
            result.TotalSizeMB = result.UploadSizeMB;
        }
        catch (Exception ex)
        {
            // OperationCanceledException is not caught separately in this method, so a cancel also
            // lands here, is logged as an error and is not rethrown.
            _logger.LogError(ex, "Error calculating network file counts");
        }
        return result;
    }

    /// <summary>
    /// Gets S3 files for the selected path, either as a file or folder
    /// </summary>
    /// <param name="selectedCloudPath">The selected cloud path/file</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    /// <returns>List of S3 files</returns>
    private async Task<List<S3FileInfo>> GetS3FilesForPath(string selectedCloudPath, CancellationToken cancellationToken)
    {
        // An empty list from this method can mean no matching objects as well as no service, no
        // readable client or a failed lookup.
        var files = new List<S3FileInfo>();
        if (_s3Service == null)
            return files;
        try
        {
            // Use the IAmazonS3 client held by the S3 service
            var s3ServiceType = _s3Service.GetType();
            // GetField on the runtime type with NonPublic and Instance finds only a private field
            // declared on that exact type; if it is absent or its value is not an IAmazonS3, the
            // empty list is returned.
            var s3ClientField = s3ServiceType.GetField("_s3Client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (s3ClientField?.GetValue(_s3Service) is not Amazon.S3.IAmazonS3 s3Client)
                return files;
            var bucketField = s3ServiceType.GetField("_bucketName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // If the _bucketName field is missing or null, the bucket name falls back to an empty
            // string and the requests below still run.
            var bucketName = bucketField?.GetValue(_s3Service)?.ToString() ?? "";

            // An empty selection falls back to the dialog's _prefix; this value is used only by
            // the listing branch.
            var prefix = !string.IsNullOrEmpty(selectedCloudPath) ? selectedCloudPath : _prefix;

            // First, try to get the specific file directly (in case it's a file)
            if (!string.IsNullOrEmpty(selectedCloudPath) && !selectedCloudPath.EndsWith("/"))
            {
                // A non-empty path without a trailing slash is treated as one object key and
                // fetched with a single metadata request: "docs/a.txt" takes this branch, while
                // "docs/" or an empty selection goes to the listing branch.
                _logger.LogInformation($"Getting single S3 file: {selectedCloudPath}");

                try
                {
                    var getObjectMetadataRequest = new Amazon.S3.Model.GetObjectMetadataRequest
                    {
                        BucketName = bucketName,
                        Key = selectedCloudPath
                    };

                    var metadataResponse = await s3Client.GetObjectMetadataAsync(getObjectMetadataRequest);

                    // Use the original last modified time from metadata if it exists, otherwise fall back to S3's LastModified
                    var actualLastModified = metadataResponse.LastModified;
                    // The metadata value wins only when it is present and parses; RoundtripKind
                    // keeps the kind the text implies, so a value ending in Z comes back with Kind
                    // Utc.
                    var originalLastModifiedStr = metadataResponse.Metadata.Keys.Contains("x-amz-meta-original-lastmodified")
                        ? metadataResponse.Metadata["x-amz-meta-original-lastmodified"]
                        : null;
                    if (originalLastModifiedStr != null && DateTime.TryParse(originalLastModifiedStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var originalLastModified))
                    {
                        actualLastModified = originalLastModified;
                    }
                    else
                    {
                        // The fallback converts the response's LastModified to UTC; a parsed
                        // metadata value without a zone marker keeps Unspecified kind and is not
                        // converted.
                        actualLastModified = metadataResponse.LastModified.ToUniversalTime();
                    }

                    var fileInfo = new S3FileInfo
                    {
                        Key = selectedCloudPath,
                        Size = metadataResponse.ContentLength,
                        LastModified = actualLastModified,
                        Metadata = new Dictionary<string, string>()
                    };

                    // Copy metadata
                    foreach (var key in metadataResponse.Metadata.Keys)
                    {
                        // Metadata is copied key by key into a fresh dictionary, so the S3FileInfo
                        // holds its own dictionary and not the SDK response's collection.
                        fileInfo.Metadata[key] = metadataResponse.Metadata[key];
                    }

                    files.Add(fileInfo);
                    _logger.LogInformation($"Found single file: {selectedCloudPath} ({metadataResponse.ContentLength} bytes)");
                }
                catch (Amazon.S3.AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 only logs a warning and leaves the list empty; any other S3 error
                    // falls through to the outer catch, which also returns the list as it stands.
                    _logger.LogWarning($"Selected file not found: {selectedCloudPath}");
                }
            }
            else
            {
                _logger.LogInformation($"Getting S3 files from: {prefix}");

                // If prefix ends with "/", it's a folder. Otherwise, it might be a file.
                var searchPrefix = prefix;
                if (!string.IsNullOrEmpty(selectedCloudPath) && !selectedCloudPath.EndsWith("/"))
                {
                    searchPrefix += "/";
                }

                // Listing is paged at up to 1,000 keys per call, so 2,500 objects under the prefix
                // take three list calls.
                var listObjectsV2Request = new Amazon.S3.Model.ListObjectsV2Request
                {
                    BucketName = bucketName,
                    Prefix = searchPrefix,
                    MaxKeys = 1000
                };

                Amazon.S3.Model.ListObjectsV2Response listObjectsV2Response;
                do
                {
                    // Cancellation is checked only here, once per page; the S3 requests are not
                    // given the token, so a cancel takes effect before the next page.
                    cancellationToken.ThrowIfCancellationRequested();

                    listObjectsV2Response = await s3Client.ListObjectsV2Async(listObjectsV2Request);

                    // Keys ending in "/" are folder markers and are left out. Each remaining
                    // object costs one extra metadata request, so 2,500 files mean 2,500 calls on
                    // top of the listing.
                    foreach (var s3Object in listObjectsV2Response.S3Objects.Where(o => !o.Key.EndsWith("/")))
                    {
                        // Get metadata for check-in time
                        var metadata = new Dictionary<string, string>();
                        try
                        {
                            var metadataResponse = await s3Client.GetObjectMetadataAsync(bucketName, s3Object.Key);
                            foreach (var key in metadataResponse.Metadata.Keys)
                            {
                                metadata[key] = metadataResponse.Metadata[key];
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed metadata lookup keeps the object with empty metadata, which
                            // sends its timestamp through the LastModified fallback below.
                            _logger.LogWarning($"Failed to get metadata for {s3Object.Key}: {ex.Message}");
                        }

                        // Use the original last modified time from metadata if it exists, otherwise fall back to S3's LastModified
                        var actualLastModified = s3Object.LastModified; // Default to S3's LastModified
                        var originalLastModifiedStr = metadata.Keys.Contains("x-amz-meta-original-lastmodified")
                            ? metadata["x-amz-meta-original-lastmodified"]
                            : null;
                        if (originalLastModifiedStr != null && DateTime.TryParse(originalLastModifiedStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var originalLastModified))
                        {
                            actualLastModified = originalLastModified;
                        }
                        else
                        {
                            // Same precedence as the single-file branch: the parsed original time
                            // first, otherwise the listing's LastModified converted to UTC.
                            actualLastModified = s3Object.LastModified.ToUniversalTime();
                        }

                        files.Add(new S3FileInfo
                        {
                            Key = s3Object.Key,
                            Size = s3Object.Size,
                            LastModified = actualLastModified,
                            Metadata = metadata
                        });
                    }

                    // On the last page NextContinuationToken is null or empty, which ends the
                    // loop; otherwise the same request object is sent again with the token to get
                    // the next page.
                    listObjectsV2Request.ContinuationToken = listObjectsV2Response.NextContinuationToken;
                }
                while (!string.IsNullOrEmpty(listObjectsV2Request.ContinuationToken));
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("S3 file listing was cancelled");
            // This catch comes before the general one, so cancellation reaches the caller instead
            // of being logged as an error and turned into a partial list.
            throw; // Re-throw to propagate cancellation
        }
        catch (Exception ex)
        {
            // Any other failure, including one in the middle of the listing, returns the files
            // gathered so far.
            _logger.LogError(ex, "Error getting S3 files");
        }
        return files;
    }

    /// <summary>
    /// Gets S3 files for selected local files
    /// </summary>
    /// <param name="localFiles">List of local file paths</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    /// <returns>List of S3 files corresponding to local files</returns>
    private async Task<List<S3FileInfo>> GetS3FilesForLocalFiles(List<string> localFiles, CancellationToken cancellationToken)
    {
        // Looks up each local file's object by key rather than listing a prefix; files absent from
        // the bucket have no entry, so the result can be shorter than localFiles and does not line
        // up with it by index.
        var files = new List<S3FileInfo>();
        try
        {
            // localFiles must not be null: reading Count here would throw, and the catch below
            // would turn that into an empty list.
            _logger.LogInformation($"Getting S3 files for {localFiles.Count} selected local files");

            // Use the IAmazonS3 client held by the S3 service
            var s3ServiceType = _s3Service.GetType();
            var s3ClientField = s3ServiceType.GetField("_s3Client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Same reflection read as in GetS3FilesForPath; a client that cannot be read returns
            // the empty list before any file is checked.
            if (s3ClientField?.GetValue(_s3Service) is not Amazon.S3.IAmazonS3 s3Client)
                return files;
            var bucketField = s3ServiceType.GetField("_bucketName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var bucketName = bucketField?.GetValue(_s3Service)?.ToString() ?? "";

            foreach (var localFilePath in localFiles)
            {
                // A cancel is seen once per file; the outer catch of this method handles it like
                // any other exception, so the files found so far are returned.
                cancellationToken.ThrowIfCancellationRequested();

                // Calculate the S3 key for this local file
                var s3Key = GetS3Key(localFilePath);

                // The per-file try keeps one failing lookup from stopping the rest; an exception
                // from GetS3Key is outside it and goes to the outer handler, which ends the loop.
                try
                {
                    // Try to get the specific file directly
                    var getObjectMetadataRequest = new Amazon.S3.Model.GetObjectMetadataRequest
                    {
                        BucketName = bucketName,
                        Key = s3Key
                    };

                    var metadataResponse = await s3Client.GetObjectMetadataAsync(getObjectMetadataRequest);

                    // Use the original last modified time from metadata if it exists, otherwise fall back to S3's LastModified
                    var actualLastModified = metadataResponse.LastModified;
                    var originalLastModifiedStr = metadataResponse.Metadata.Keys.Contains("x-amz-meta-original-lastmodified")
                        ? metadataResponse.Metadata["x-amz-meta-original-lastmodified"]
                        : null;
                    if (originalLastModifiedStr != null && DateTime.TryParse(originalLastModifiedStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var originalLastModified))
                    {
                        actualLastModified = originalLastModified;
                    }
                    else
                    {
                        actualLastModified = metadataResponse.LastModified.ToUniversalTime();
                    }

                    var fileInfo = new S3FileInfo
                    {
                        Key = s3Key,
                        Size = metadataResponse.ContentLength,
                        LastModified = actualLastModified,
                        Metadata = new Dictionary<string, string>()
                    };

                    // Copy metadata
                    foreach (var key in metadataResponse.Metadata.Keys)
                    {
                        fileInfo.Metadata[key] = metadataResponse.Metadata[key];
                    }

                    files.Add(fileInfo);
                    _logger.LogInformation($"Found S3 file: {s3Key} ({metadataResponse.ContentLength} bytes)");
                }
                catch (Amazon.S3.AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 is the expected answer for a file not yet in the bucket, so it is
                    // logged at information level and the file is skipped.
                    _logger.LogInformation($"S3 file not found: {s3Key} (will be uploaded)");
                }
                catch (Exception ex)
                {
                    // Other errors for one key are logged as warnings, and that file is left out
                    // of the result.
                    _logger.LogWarning(ex, $"Error checking S3 file: {s3Key}");
                }
            }
        }
        catch (Exception ex)
        {
            // Reaching this catch ends the loop and returns only the files collected up to that
            // point.
            _logger.LogError(ex, "Error getting S3 files for selected local files");
        }
        return files;
    }

    /// <summary>
    /// Gets a specific S3 file by its key
    /// </summary>
    /// <param name="s3Key">The S3 key to retrieve</param>
    /// <param name="cancellationToken">Cancellation token to cancel the operation</param>
    /// <returns>The S3 file if found, null otherwise</returns>
    private async Task<S3FileInfo?> GetSpecificS3File(string s3Key, CancellationToken cancellationToken)
    {
        // Returns null both when the key is absent and when no S3 service, client or successful
        // lookup is available.
        if (_s3Service == null)
            return null;
        try
        {
            // Use the IAmazonS3 client held by the S3 service
            var s3ServiceType = _s3Service.GetType();
            // Same reflection read of _s3Client and _bucketName as in the other helpers; if the
            // service has no readable _s3Client that holds an IAmazonS3, this returns null.
            var s3ClientField = s3ServiceType.GetField("_s3Client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (s3ClientField?.GetValue(_s3Service) is not Amazon.S3.IAmazonS3 s3Client)
                return null;
            var bucketField = s3ServiceType.GetField("_bucketName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var bucketName = bucketField?.GetValue(_s3Service)?.ToString() ?? "";

            _logger.LogInformation($"Getting specific S3 file: {s3Key}");

            // Only a 404 is handled by the inner catch; other S3 errors pass to the outer catch,
            // which logs them and also returns null.
            try
            {
                var getObjectMetadataRequest = new Amazon.S3.Model.GetObjectMetadataRequest
                {
                    BucketName = bucketName,
                    Key = s3Key
                };

                var metadataResponse = await s3Client.GetObjectMetadataAsync(getObjectMetadataRequest);

                // Use the original last modified time from metadata if it exists, otherwise fall back to S3's LastModified
                var actualLastModified = metadataResponse.LastModified;
                // The returned object uses the same timestamp precedence as the other helpers: a
                // parseable original-lastmodified metadata value, otherwise the response's
                // LastModified in UTC.
                var originalLastModifiedStr = metadataResponse.Metadata.Keys.Contains("x-amz-meta-original-lastmodified")
                    ? metadataResponse.Metadata["x-amz-meta-original-lastmodified"]
                    : null;
                if (originalLastModifiedStr != null && DateTime.TryParse(originalLastModifiedStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var originalLastModified))
                {
                    actualLastModified = originalLastModified;
                }
                else
                {
                    actualLastModified = metadataResponse.LastModified.ToUniversalTime();
                }

                var fileInfo = new S3FileInfo
                {
                    Key = s3Key,
                    Size = metadataResponse.ContentLength,
                    LastModified = actualLastModified,
                    Metadata = new Dictionary<string, string>()
                };

                // Copy metadata
                foreach (var key in metadataResponse.Metadata.Keys)
                {
                    fileInfo.Metadata[key] = metadataResponse.Metadata[key];
                }

                _logger.LogInformation($"Found specific S3 file: {s3Key} ({metadataResponse.ContentLength} bytes)");
                return fileInfo;
            }
            catch (Amazon.S3.AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogInformation($"S3 file not found: {s3Key}");
                return null;
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("S3 file retrieval was cancelled");
            // Rethrown so that a cancel stays distinct from a missing file, which returns null.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error getting specific S3 file: {s3Key}");
            // Any other failure is logged with the key and returns null, the same result as a
            // missing object.
            return null;
        }
    }
}
