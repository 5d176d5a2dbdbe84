/*
 * Registry value names shared by the settings code. LastSyncTimeRegistryKeyName is internal, so
 * through this constant only its own assembly can use that name.
 */
namespace S3SyncCommon
{
    public static class S3SyncConstants
    {
        /// <summary>The settings key under HKEY_LOCAL_MACHINE.</summary>
        public const string SettingsRegistryPath = @"SOFTWARE\zenbevo\S3Sync\Settings";

        public const string ClientIdRegistryKeyName = "ClientId";
        public const string ClientKeyRegistryKeyName = "ClientKey";
        public const string CustomerIdRegistryKeyName = "CustomerId";
        internal const string LastSyncTimeRegistryKeyName = "LastSyncTime";
    }
}
