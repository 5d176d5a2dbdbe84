/*
 * Creates and fills a uniquely named bucket for each test through the AWS SDK client, plus a raw
 * HTTP put for keys the SDK would change.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace S3SyncCommon.Tests
{
    /// <summary>
    /// A fresh bucket on moto_server for one test.
    /// </summary>
    internal sealed class TestBucket
    {
        /// <summary>
        /// Path-style addressing puts the bucket name in the URL path, which is the same layout
        /// PutRawKeyAsync builds by hand.
        /// </summary>
        public AmazonS3Client Client { get; } = new AmazonS3Client(new BasicAWSCredentials("test", "test"),
            new AmazonS3Config { ServiceURL = TestServices.S3Url, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
        /// <summary>
        /// Twelve lowercase hex characters from a Guid keep the name unique and within S3 naming
        /// rules.
        /// </summary>
        public string Name { get; } = "bucket-" + Guid.NewGuid().ToString("N")[..12];

        /// <summary>
        /// The constructor only prepares the client and name, and this method also creates the
        /// bucket.
        /// </summary>
        public static async Task<TestBucket> CreateAsync()
        {
            var bucket = new TestBucket();
            await bucket.Client.PutBucketAsync(bucket.Name);
            return bucket;
        }

        public Task PutAsync(string key, string content) =>
            Client.PutObjectAsync(new PutObjectRequest { BucketName = Name, Key = key, ContentBody = content });

        /// <summary>
        /// Stores a key exactly as written, ".." segments included, which the SDK would normalise away.
        /// </summary>
        public async Task PutRawKeyAsync(string key, string content)
        {
            // Turning off canonicalisation stops Uri from collapsing the ".." segments before the
            // request is sent.
            var uri = new Uri($"{TestServices.S3Url}/{Name}/{key}", new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true });
            using var http = new HttpClient();
            using var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Put, uri) { Content = new StringContent(content) });
            response.EnsureSuccessStatusCode();
        }
    }
}
