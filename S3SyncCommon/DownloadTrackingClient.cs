using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace S3SyncForWindows
{
    /// <summary>
    /// Tells the background service over its named pipe which files a manual sync downloaded, so the
    /// service does not take them for local changes. One line "DOWNLOADED path" is answered "OK".
    /// </summary>
    public class DownloadTrackingClient : IDisposable
    {
        private readonly ILogger<DownloadTrackingClient> _logger;
        private readonly string _pipeName;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private NamedPipeClientStream? _pipe;
        private StreamReader? _reader;
        private StreamWriter? _writer;

        public DownloadTrackingClient(ILogger<DownloadTrackingClient> logger, string pipeName)
        {
            _logger = logger;
            _pipeName = pipeName;
        }

        public bool IsConnected => _pipe?.IsConnected == true;

        /// <summary>
        /// False when no service answers within timeoutMs.
        /// </summary>
        public async Task<bool> Connect(int timeoutMs)
        {
            var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(timeoutMs);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                _logger.LogWarning("Download tracking service not reachable on pipe {PipeName}: {Message}", _pipeName, ex.Message);
                pipe.Dispose();
                return false;
            }
            _pipe = pipe;
            _reader = new StreamReader(pipe);
            _writer = new StreamWriter(pipe) { AutoFlush = true };
            return true;
        }

        /// <summary>
        /// True once the service acknowledged the file.
        /// </summary>
        public async Task<bool> MarkFileAsDownloaded(string localPath)
        {
            if (!IsConnected)
            {
                return false;
            }
            await _lock.WaitAsync();
            try
            {
                await _writer!.WriteLineAsync("DOWNLOADED " + localPath);
                return await _reader!.ReadLineAsync() == "OK";
            }
            catch (IOException ex)
            {
                _logger.LogWarning("Could not mark {Path} as downloaded: {Message}", localPath, ex.Message);
                return false;
            }
            finally
            {
                _lock.Release();
            }
        }

        public void Dispose()
        {
            _pipe?.Dispose();
            _lock.Dispose();
        }
    }
}
