/*
 * Connects the app to two stores: the HKEY_LOCAL_MACHINE settings key, and the HTTP servers for
 * the licence and manual-sync checks. Loading builds a SyncSetting from string values, and any
 * missing value falls back to a default. Saving writes one string value at a time. Both HTTP calls
 * share one HttpClient and web-style JSON options, which write camelCase fields and read answers
 * case-insensitively. The two calls fail differently: the licence call throws, while the
 * manual-sync call turns failures into a false result.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace S3SyncCommon
{
    /// <summary>
    /// Reads and writes the settings in the registry and calls the licence and manual-sync servers.
    /// </summary>
    public static class SyncSettingHelper
    {
        /// <summary>
        /// One client is shared by every call for the life of the process. A timeout on it surfaces
        /// as TaskCanceledException.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        [SupportedOSPlatform("windows")]
        public static Task<SyncSetting> LoadSavedSettingsFromRegistry()
        {
            var setting = new SyncSetting();
            // OpenSubKey opens the key read-only and gives null when the key does not exist. In
            // that case every field keeps SyncSetting's defaults.
            using var key = Registry.LocalMachine.OpenSubKey(S3SyncConstants.SettingsRegistryPath);
            if (key != null)
            {
                // A value not stored as a string, such as a DWORD, reads as null, exactly like a
                // missing value.
                string? Read(string name) => key.GetValue(name) as string;
                setting.SyncFolder = Read("SyncFolder") ?? string.Empty;
                setting.ClientId = Read(S3SyncConstants.ClientIdRegistryKeyName) ?? string.Empty;
                setting.ClientKey = Read(S3SyncConstants.ClientKeyRegistryKeyName) ?? string.Empty;
                // Only the text "True", in any letter case, turns mapping on. Anything else,
                // including a missing value, leaves it off.
                setting.NetworkMappingEnabled = string.Equals(Read("NetworkMappingEnabled"), "True", StringComparison.OrdinalIgnoreCase);
                // NetworkFolder is the one field that stays null when the value is missing,
                // instead of becoming empty.
                setting.NetworkFolder = Read("NetworkFolder");
                setting.CustomerId = Read(S3SyncConstants.CustomerIdRegistryKeyName) ?? string.Empty;
                // Round-trip parsing keeps an ISO 8601 string ending in Z as a Utc DateTime. A
                // missing or unparsable value leaves LastSyncTime untouched.
                if (DateTime.TryParse(Read(S3SyncConstants.LastSyncTimeRegistryKeyName), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastSync))
                {
                    setting.LastSyncTime = lastSync;
                }
            }
            // The registry work runs synchronously, and the method returns an already completed
            // task.
            return Task.FromResult(setting);
        }

        [SupportedOSPlatform("windows")]
        public static Task SaveSettingsToRegistry(string name, string value)
        {
            WriteRegistryValue(name, value);
            return Task.CompletedTask;
        }

        [SupportedOSPlatform("windows")]
        internal static void WriteRegistryValue(string name, string value)
        {
            // CreateSubKey opens the key for writing and creates it if it is absent. Without write
            // access to HKEY_LOCAL_MACHINE it throws.
            using var key = Registry.LocalMachine.CreateSubKey(S3SyncConstants.SettingsRegistryPath);
            key.SetValue(name, value);
        }

        /// <summary>
        /// The licence call. A refused answer throws HttpRequestException and an unreadable one
        /// JsonException; only an accepted answer returns.
        /// </summary>
        public static async Task<SyncLoginResponse> CallExternalApiAsync(string url, string clientId, string clientKey)
        {
            using var response = await Http.PostAsJsonAsync(url, new { clientId, clientKey }, JsonOptions);
            // A refusal such as 401 ends here as HttpRequestException, and the answer body is
            // never read.
            response.EnsureSuccessStatusCode();
            // A body of JSON null deserialises to null and is turned into a JsonException, so
            // callers never receive null.
            return await response.Content.ReadFromJsonAsync<SyncLoginResponse>(JsonOptions)
                ?? throw new JsonException("The licence server sent an empty answer.");
        }

        /// <summary>
        /// Asks whether a manual sync of sizeMB (-1 before the scan) may run. A refused or failed call
        /// returns false with a message for the user.
        /// </summary>
        public static async Task<(bool isAuthorized, string message, int newMaxFileSizeMB, bool imageOnly)> CallManualSyncAuthAsync(
            string url, string clientId, string clientKey, string customerId, int sizeMB)
        {
            try
            {
                using var response = await Http.PostAsJsonAsync(url, new { clientId, clientKey, customerId, sizeMB }, JsonOptions);
                // The body is read before the status is checked, so a refusal's own message can
                // reach the user. A body that is not JSON reads as null.
                var answer = await ReadManualSyncAnswer(response);
                if (!response.IsSuccessStatusCode || answer == null || !answer.IsAuthorized)
                {
                    // A 403 whose body carries a message returns that message. A 500 with an empty
                    // body gives "Manual sync was not authorized (500 Internal Server Error)."
                    var message = string.IsNullOrWhiteSpace(answer?.Message)
                        ? $"Manual sync was not authorized ({(int)response.StatusCode} {response.ReasonPhrase})."
                        : answer.Message;
                    return (false, message, 0, false);
                }
                // newMaxFileSizeMB and imageOnly are 0 and false when the server omits them. Every
                // refusal also returns 0, so the limit means something only when isAuthorized is
                // true.
                return (true, answer.Message ?? string.Empty, answer.MaxFileSizeMB, answer.ImageOnly);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Network failures and timeouts become a refusal. Any other exception still
                // propagates to the caller.
                return (false, $"Could not reach the sync authorization server: {ex.Message}", 0, false);
            }
        }

        private static async Task<ManualSyncAuthAnswer?> ReadManualSyncAnswer(HttpResponseMessage response)
        {
            try
            {
                return await response.Content.ReadFromJsonAsync<ManualSyncAuthAnswer>(JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Shape of the manual-sync answer. Its property names match camelCase JSON through the web
        /// options.
        /// </summary>
        private sealed class ManualSyncAuthAnswer
        {
            public bool IsAuthorized { get; set; }
            public string? Message { get; set; }
            public int MaxFileSizeMB { get; set; }
            public bool ImageOnly { get; set; }
        }
    }
}
