/*
 * Tests SafeManualSync against a fresh bucket for each test, through a real S3Service. Each file
 * built here carries a fixed UTC edit time, so the upload, download and bidirectional runs can be
 * checked against that time in object metadata and on disk. The tests also check that a failing
 * item is collected into Errors while the rest of the list goes on, that an
 * OperationCanceledException thrown from a progress callback stops the run between files, and that
 * S3Service still has the private field names that other code reads by reflection.
 */
using System.Globalization;
using System.Reflection;
using Amazon.S3;
using Microsoft.Extensions.Logging.Abstractions;

namespace S3SyncCommon.Tests
{
    public class SafeManualSyncTests
    {
        private static readonly DateTime EditTime = new DateTime(2022, 3, 4, 5, 6, 8, DateTimeKind.Utc);

        private static SafeManualSync NewSync(TestBucket bucket, string folder) => new SafeManualSync(NullLogger<SafeManualSync>.Instance,
            new S3Service(bucket.Client, bucket.Name, NullLogger<S3Service>.Instance, null), folder, "", 0, false, verbose: false);

        /// <summary>
        /// Writes content derived from the name and stamps EditTime on the file, then pairs the
        /// local path with the target key.
        /// </summary>
        private static FileToSync LocalFile(string folder, string name, string key)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "content of " + name);
            File.SetLastWriteTimeUtc(path, EditTime);
            return new FileToSync { S3Key = key, LocalPath = path };
        }

        [Fact]
        public async Task UploadsTheListWithTheEditTimeAsMetadata()
        {
            var bucket = await TestBucket.CreateAsync();
            var folder = TestServices.NewTempFolder();
            var progress = new List<(int, int)>();
            var files = new List<FileToSync> { LocalFile(folder, "a.jpg", "p/a.jpg"), LocalFile(folder, "b.jpg", "p/b.jpg") };

            var result = await NewSync(bucket, folder).SyncLocalToS3FromListAsync(files, default, (total, done) => progress.Add((total, done)));

            Assert.True(result.Success);
            // A list-only upload is reported as additive, with every listed file processed.
            Assert.Equal((2, 2, true), (result.FilesProcessed, result.FilesToProcess, result.IsAdditiveOnly));
            Assert.Equal(new[] { (2, 0), (2, 1), (2, 2) }, progress);
            var metadata = await bucket.Client.GetObjectMetadataAsync(bucket.Name, "p/b.jpg");
            // The original edit time is stored as object metadata and must parse back,
            // culture-invariantly, to the same ticks as EditTime.
            Assert.Equal(EditTime, DateTime.Parse(metadata.Metadata["x-amz-meta-original-lastmodified"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }

        [Fact]
        public async Task BidirectionalRunDownloadsWithTheObjectTimeAndNotifiesEachDownload()
        {
            var bucket = await TestBucket.CreateAsync();
            var source = TestServices.NewTempFolder();
            var folder = TestServices.NewTempFolder();
            var sync = NewSync(bucket, folder);
            // The object is uploaded from a separate folder, so the later download must create
            // sub/cloud.jpg itself and restore EditTime from the metadata.
            await sync.SyncLocalToS3FromListAsync(new List<FileToSync> { LocalFile(source, "cloud.jpg", "p/sub/cloud.jpg") }, default, (_, _) => { });
            var notified = new List<(string, string)>();
            var downloadPath = Path.Combine(folder, "sub", "cloud.jpg");

            // The first list is downloaded and the second uploaded, and the last callback is
            // awaited once for each download with its local path and key.
            var result = await sync.SyncBidirectionalFromListsAsync(
                new List<FileToSync> { new FileToSync { S3Key = "p/sub/cloud.jpg", LocalPath = downloadPath } },
                new List<FileToSync> { LocalFile(folder, "local.jpg", "p/local.jpg") },
                default, (_, _) => { }, (_, _) => { },
                (path, key) => { notified.Add((path, key)); return Task.CompletedTask; });

            // FilesProcessed counts both directions: one download plus one upload.
            Assert.Equal((true, 2), (result.Success, result.FilesProcessed));
            // Only the download triggers the notification, not the upload.
            Assert.Equal(new[] { (downloadPath, "p/sub/cloud.jpg") }, notified);
            Assert.Equal("content of cloud.jpg", File.ReadAllText(downloadPath));
            Assert.Equal(EditTime, File.GetLastWriteTimeUtc(downloadPath));
            // A 200 from the metadata call confirms that the upload half of the run stored the
            // object.
            Assert.Equal(200, (int)(await bucket.Client.GetObjectMetadataAsync(bucket.Name, "p/local.jpg")).HttpStatusCode);
        }

        [Fact]
        public async Task MissingObjectLandsInErrorsWhileTheOthersComplete()
        {
            var bucket = await TestBucket.CreateAsync();
            var folder = TestServices.NewTempFolder();
            await bucket.PutAsync("p/there.jpg", "there");

            // The missing key comes first, so the second file being downloaded shows that one
            // failure does not end the run.
            var result = await NewSync(bucket, folder).SyncS3ToLocalFromListAsync(new List<FileToSync>
            {
                new FileToSync { S3Key = "p/missing.jpg", LocalPath = Path.Combine(folder, "missing.jpg") },
                new FileToSync { S3Key = "p/there.jpg", LocalPath = Path.Combine(folder, "there.jpg") }
            }, default, (_, _) => { }, (_, _) => Task.CompletedTask);

            Assert.False(result.Success);
            Assert.Equal(1, result.FilesProcessed);
            // Exactly one error, and it names the failing key.
            Assert.Contains("p/missing.jpg", Assert.Single(result.Errors));
            Assert.Equal("there", File.ReadAllText(Path.Combine(folder, "there.jpg")));
        }

        [Fact]
        public async Task CancellationThrownByTheProgressCallbackStopsTheRun()
        {
            var bucket = await TestBucket.CreateAsync();
            var folder = TestServices.NewTempFolder();
            var files = new List<FileToSync> { LocalFile(folder, "a.jpg", "p/a.jpg"), LocalFile(folder, "b.jpg", "p/b.jpg") };

            // A cancellation thrown from the progress callback comes out of the run unchanged
            // instead of being recorded as a file error.
            await Assert.ThrowsAsync<OperationCanceledException>(() => NewSync(bucket, folder).SyncLocalToS3FromListAsync(files, default,
                (_, done) => { if (done == 1) throw new OperationCanceledException("Sync was cancelled by user"); }));

            var listed = await bucket.Client.ListObjectsV2Async(new() { BucketName = bucket.Name });
            // Only a.jpg is in the bucket, so the callback runs after each upload and before the
            // next upload starts.
            Assert.Equal(new[] { "p/a.jpg" }, listed.S3Objects.Select(o => o.Key));
        }

        [Fact]
        public void CloudBrowserReflectionFindsTheClientAndBucket()
        {
            // A bucket object made without CreateAsync is enough here, because nothing is sent to
            // S3.
            var bucket = new TestBucket();
            object service = new S3Service(bucket.Client, bucket.Name, NullLogger<S3Service>.Instance, null);
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;

            // The private fields _s3Client and _bucketName are read by reflection elsewhere, so
            // renaming either one breaks that code and fails this test.
            Assert.Same(bucket.Client, service.GetType().GetField("_s3Client", flags)?.GetValue(service) as IAmazonS3);
            Assert.Equal(bucket.Name, service.GetType().GetField("_bucketName", flags)?.GetValue(service)?.ToString());
        }
    }
}
