using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using S3SyncForWindows;

namespace S3SyncCommon.Tests
{
    public class NetworkSyncTests
    {
        /// <summary>
        /// Keeps only the (current, total) pair of each report and drops the message, so tests can
        /// compare sequences directly.
        /// </summary>
        private sealed class ListProgress : IProgress<(int current, int total, string message)>
        {
            public List<(int current, int total)> Reports { get; } = new();
            public void Report((int current, int total, string message) value) => Reports.Add((value.current, value.total));
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own pair of empty
        /// folders.
        /// </summary>
        private readonly string _local = TestServices.NewTempFolder();
        private readonly string _network = TestServices.NewTempFolder();

        /// <summary>
        /// A retry delay of 0 makes the failing-copy test retry at once instead of waiting.
        /// </summary>
        private ManualNetworkSync NewSync(int retryAttempts = 3) => new ManualNetworkSync(
            new NetworkFolderSynchronizer(new NetworkSyncConfig
            {
                NetworkFolder = _network, LocalFolder = _local, EnableRetry = true, RetryAttempts = retryAttempts, RetryDelaySeconds = 0
            }, NullLogger<NetworkFolderSynchronizer>.Instance),
            _local, _network, NullLogger<ManualNetworkSync>.Instance);

        private string LocalFile(string relative, string content)
        {
            var path = Path.Combine(_local, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public async Task ConfirmedListIsCopiedToTheSameRelativePaths()
        {
            var files = new List<string> { LocalFile("a.jpg", "a"), LocalFile(Path.Combine("x", "y", "b.jpg"), "b") };
            // A stale file already at the destination must be overwritten by the local copy.
            File.WriteAllText(Path.Combine(_network, "a.jpg"), "older");
            var progress = new ListProgress();

            await NewSync().SyncLocalToNetworkFromListAsync(files, false, progress, default);

            Assert.Equal("a", File.ReadAllText(Path.Combine(_network, "a.jpg")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(_network, "x", "y", "b.jpg")));
            // One report after each file and none before the first, unlike the S3 runs, which also
            // report (total, 0).
            Assert.Equal(new[] { (1, 2), (2, 2) }, progress.Reports);
        }

        [Fact]
        public async Task LocalFilesForAFileAFolderAndNoSelection()
        {
            var top = LocalFile("top.jpg", "t");
            var nested = LocalFile(Path.Combine("sub", "deep", "n.jpg"), "n");
            var sync = NewSync();

            Assert.Equal(new[] { top }, await sync.GetLocalFiles(top));
            Assert.Equal(new[] { nested }, await sync.GetLocalFiles(Path.Combine(_local, "sub")));
            // With no selection the whole local folder is listed recursively and returned in
            // ordinal order.
            Assert.Equal(new[] { nested, top }.Order(StringComparer.Ordinal), await sync.GetLocalFiles(null));
        }

        [Fact]
        public async Task DownloadedFileIsCopiedToItsPlaceUnderTheNetworkFolder()
        {
            var downloaded = LocalFile(Path.Combine("photos", "d.jpg"), "downloaded");

            await NewSync().CopyFileToNetwork(downloaded, "clients/c1/photos/d.jpg");

            // The target photos/d.jpg matches the file's relative path under the local folder.
            Assert.Equal("downloaded", File.ReadAllText(Path.Combine(_network, "photos", "d.jpg")));
        }

        [Fact]
        public async Task CopyThatKeepsFailingIsRetriedThenReportedAfterTheRest()
        {
            var blocked = LocalFile("blocked.jpg", "x");
            var fine = LocalFile("fine.jpg", "y");
            // A directory with the file's name at the destination makes every copy of blocked.jpg
            // fail.
            Directory.CreateDirectory(Path.Combine(_network, "blocked.jpg"));

            var error = await Assert.ThrowsAsync<IOException>(() =>
                NewSync(retryAttempts: 2).SyncLocalToNetworkFromListAsync(new List<string> { blocked, fine }, false, new ListProgress(), default));

            // retryAttempts 2 gives three tries in all: the first plus two retries.
            Assert.Contains("after 3 attempts", error.Message);
            // fine.jpg comes after blocked.jpg in the list yet is still copied, so the failure is
            // raised only after the rest of the list is done.
            Assert.Equal("y", File.ReadAllText(Path.Combine(_network, "fine.jpg")));
        }

        [Fact]
        public async Task TrackingClientHasADownloadAcknowledgedByTheService()
        {
            using var client = new DownloadTrackingClient(NullLogger<DownloadTrackingClient>.Instance, "S3SyncDownloadTracking");
            // A unique path means the check below cannot match a record left by an earlier run.
            var path = Path.Combine(_local, Guid.NewGuid().ToString("N") + ".jpg");

            Assert.True(await client.Connect(5000));
            Assert.True(await client.MarkFileAsDownloaded(path));

            Assert.Contains((await TestServices.GetListAsync("/pipe/downloads")).Select(p => (string?)p), p => p == path);
        }

        [Fact]
        public async Task ConnectAnswersFalseWithinItsTimeoutWhenNothingListens()
        {
            using var client = new DownloadTrackingClient(NullLogger<DownloadTrackingClient>.Instance, "nobody-" + Guid.NewGuid().ToString("N"));
            var watch = Stopwatch.StartNew();

            Assert.False(await client.Connect(300));
            // The 300 ms timeout must be honoured, with generous slack for a slow test machine.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3));
            Assert.False(client.IsConnected);
        }
    }
}
