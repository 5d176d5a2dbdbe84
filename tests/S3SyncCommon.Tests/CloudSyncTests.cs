using Amazon.S3.Transfer;
using Microsoft.Extensions.Logging.Abstractions;

namespace S3SyncCommon.Tests
{
    public class CloudSyncTests
    {
        private static readonly DateTime OldTime = new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Utc);
        private static readonly DateTime NewTime = new DateTime(2023, 5, 6, 7, 8, 10, DateTimeKind.Utc);

        private static S3Service Service(TestBucket bucket) =>
            new S3Service(bucket.Client, bucket.Name, NullLogger<S3Service>.Instance, null);

        /// <summary>
        /// Stamps the file with the given UTC write time, so the sync can compare it against the
        /// time stored with an uploaded object.
        /// </summary>
        private static string WriteFile(string folder, string relative, string content, DateTime time)
        {
            var path = Path.Combine(folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
            File.SetLastWriteTimeUtc(path, time);
            return path;
        }

        [Fact]
        public async Task MainWindowRunDownloadsWhatIsNewAndAuditsEachFile()
        {
            var bucket = await TestBucket.CreateAsync();
            var service = Service(bucket);
            var source = TestServices.NewTempFolder();
            var syncFolder = TestServices.NewTempFolder();
            // An empty body under the prefix itself acts as a folder marker, so the bucket holds
            // six keys under "clients/c1/".
            await bucket.PutAsync("clients/c1/", "");
            // 1536 * 1024 zero bytes is 1.5 MiB, above the size limit of 1 passed to
            // PrepareSyncWithS3 below, so this image is counted as skipped large.
            await bucket.Client.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest
            {
                BucketName = bucket.Name, Key = "clients/c1/photos/big.jpg", InputStream = new MemoryStream(new byte[1536 * 1024])
            });
            await bucket.PutAsync("clients/c1/docs/readme.txt", "text");
            // same.jpg is uploaded through S3Service with its old time, and an identical local
            // copy with the same time exists, so it is not downloaded again.
            await service.PutObjectAsync(WriteFile(source, "same.jpg", "same", OldTime), "clients/c1/photos/same.jpg");
            WriteFile(syncFolder, Path.Combine("photos", "same.jpg"), "same", OldTime);
            await service.PutObjectAsync(WriteFile(source, "new.png", "new picture", NewTime), "clients/c1/photos/2024/new.png");
            await bucket.PutAsync("clients/c1/photos/plain.gif", "gif");
            // This key lies outside the prefix and must never appear in any count.
            await bucket.PutAsync("other/outside.jpg", "elsewhere");

            var setting = new SyncSetting { SyncFolder = syncFolder, ClientId = "client-" + Guid.NewGuid().ToString("N"), CustomerId = "WS-01-abc123" };
            var transferUtility = new TransferUtility(bucket.Client);
            var progress = new List<(int total, int done)>();
            Synchronizer.ConfigureLogger(NullLogger.Instance);

            var prepared = await Synchronizer.PrepareSyncWithS3(setting, false, bucket.Name, "clients/c1/", "clients/c1/", transferUtility,
                1, true, (total, done) => progress.Add((total, done)), default);

            // Six keys sit under the prefix, yet the first report gives a total of five with none
            // done.
            Assert.Equal((5, 0), progress[0]);
            // Two downloads (new.png, plain.gif), big.jpg skipped for size, readme.txt skipped as
            // not an image, and same.jpg left out as unchanged.
            Assert.Equal((2, 1, 1), (prepared.TotalFilesToDownload, prepared.SkippedLargeFileCount, prepared.SkippedNonImageFileCount));
            // Only the two downloads count toward the size: "new picture" (11 bytes) plus "gif" (3
            // bytes) is 14 bytes, divided by 1024 * 1024 to give MB.
            Assert.Equal(14m / (1024 * 1024), prepared.TotalSizeInMB);

            progress.Clear();
            using var http = new HttpClient();
            var (downloaded, success, _) = await Synchronizer.ExecuteSync(prepared, setting, bucket.Name, transferUtility, true,
                TestServices.StandInUrl + "/api/audit", http, 1, (total, done) => progress.Add((total, done)), null, default);

            Assert.Equal((2, true), (downloaded, success));
            // One report comes before any download and one after each file.
            Assert.Equal(new[] { (2, 0), (2, 1), (2, 2) }, progress);
            var newPath = Path.Combine(syncFolder, "photos", "2024", "new.png");
            Assert.Equal("new picture", File.ReadAllText(newPath));
            // The downloaded file gets the edit time that was stored with the object when it was
            // uploaded, not the time of the download.
            Assert.Equal(NewTime, File.GetLastWriteTimeUtc(newPath));
            Assert.Equal("gif", File.ReadAllText(Path.Combine(syncFolder, "photos", "plain.gif")));
            Assert.False(File.Exists(Path.Combine(syncFolder, "photos", "big.jpg")));
            var audits = (await TestServices.GetListAsync("/api/audit")).Where(a => (string?)a!["clientId"] == setting.ClientId).ToList();
            Assert.Equal(new[] { "clients/c1/photos/2024/new.png", "clients/c1/photos/plain.gif" }, audits.Select(a => (string?)a!["key"]).Order());
            Assert.All(audits, a => Assert.Equal("WS-01-abc123", (string?)a!["customerId"]));
        }

        [Fact]
        public async Task KeyResolvingOutsideTheSyncFolderIsLeftOut()
        {
            var bucket = await TestBucket.CreateAsync();
            var syncFolder = TestServices.NewTempFolder();
            await bucket.PutAsync("c1/inside.jpg", "in");
            // The raw key would resolve two levels above the sync folder.
            await bucket.PutRawKeyAsync("c1/../../escape.jpg", "out");

            var prepared = await Synchronizer.PrepareSyncWithS3(new SyncSetting { SyncFolder = syncFolder }, false, bucket.Name, "c1/", "c1/",
                new TransferUtility(bucket.Client), 0, false, (_, _) => { }, default);

            Assert.Equal(new[] { "c1/inside.jpg" }, prepared.FilesToDownload.Select(f => f.S3Key));
            // The key really exists in the bucket, so its absence above comes from the sync
            // leaving it out and not from the put being normalised.
            Assert.Contains((await bucket.Client.ListObjectsV2Async(new() { BucketName = bucket.Name })).S3Objects, o => o.Key == "c1/../../escape.jpg");
        }
    }
}
