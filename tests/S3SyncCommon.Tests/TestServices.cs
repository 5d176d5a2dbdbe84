/*
 * Reads the service addresses from environment variables and provides JSON lookups and unique temp
 * folders for the tests.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace S3SyncCommon.Tests
{
    /// <summary>
    /// The addresses test.sh hands over: moto_server for S3 and the stand-in services.
    /// </summary>
    internal static class TestServices
    {
        /// <summary>
        /// Read on every access, so a missing variable throws at the first use with a hint to run
        /// the script.
        /// </summary>
        public static string S3Url => Environment.GetEnvironmentVariable("S3SYNC_S3_URL") ?? throw new InvalidOperationException("S3SYNC_S3_URL is not set: run ./test.sh");
        public static string StandInUrl => Environment.GetEnvironmentVariable("S3SYNC_STANDIN_URL") ?? throw new InvalidOperationException("S3SYNC_STANDIN_URL is not set: run ./test.sh");

        public static async Task<JsonArray> GetListAsync(string path)
        {
            using var http = new HttpClient();
            return (await http.GetFromJsonAsync<JsonArray>(StandInUrl + path))!;
        }

        public static string NewTempFolder()
        {
            // A Guid folder under a shared temp root keeps parallel tests apart, and nothing here
            // deletes it.
            var path = Path.Combine(Path.GetTempPath(), "s3sync-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
