/*
 * Writes the last sync time to the registry as a round-trip string, for the settings loader to
 * read back.
 */
using System.Runtime.Versioning;

namespace S3SyncCommon
{
    public static class SyncTimeRecorder
    {
        /// <summary>
        /// Stores the time where SyncSettingHelper.LoadSavedSettingsFromRegistry reads LastSyncTime.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static void RecordLastSyncTime(DateTime syncTime)
        {
            // The "o" format keeps the DateTime kind, so a UTC time reads back as UTC.
            SyncSettingHelper.WriteRegistryValue(S3SyncConstants.LastSyncTimeRegistryKeyName, syncTime.ToString("o"));
        }
    }
}
