namespace S3SyncUI.Services
{
    /// <summary>
    /// The cloud operations the dialogs and the sync engine use.
    /// </summary>
    public interface IS3Service
    {
        Task DownloadFileAsync(string s3Key, string localPath);
        Task PutObjectAsync(string localPath, string s3Key);
    }
}
