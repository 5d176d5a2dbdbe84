/*
 * A WPF settings window that loads stored sync settings from the registry, checks the client ID
 * and key against an external API, and writes the folders and credentials under
 * HKEY_LOCAL_MACHINE. The API result kept in _response, and the prefixes copied from it, are
 * shared state that the cloud size query and the manual sync both need; each refuses to run until
 * a save or the startup load has filled it. A manual sync runs the options dialog, a first
 * authorization, a scan of the cloud files, a confirmation dialog, a second authorization carrying
 * the size, and then the download. Progress from the scan and the download reaches the UI through
 * UpdateProgressBar.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Security.Principal;
using System.Diagnostics;
using System.IO;
using S3SyncCommon;


namespace S3SyncUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Endpoint that CallExternalApiAsync uses to check the client ID and key; a missing key
        /// becomes an empty string.
        /// </summary>
        private readonly string _apiUrl;
        /// <summary>
        /// Audit endpoint passed to ExecuteSync along with _auditDownload.
        /// </summary>
        private readonly string _auditUrl;
        /// <summary>
        /// Endpoint for the manual sync authorization calls made before and after the scan.
        /// </summary>
        private readonly string _manualAuthUrl;
        private readonly string _version;
        /// <summary>
        /// Copied from the API response's AuditDownload on each successful check.
        /// </summary>
        private bool _auditDownload = false;
        /// <summary>
        /// Result of the last successful client check, or null if no check has run yet or the last
        /// one failed; the size and sync handlers test it first.
        /// </summary>
        private SyncLoginResponse? _response;
        /// <summary>
        /// Path prefix from the API response; it limits both the size listing and the sync scan. It
        /// is overwritten only when the response carries a non-null value, so a null keeps the
        /// earlier prefix.
        /// </summary>
        private string _prefix = "";
        /// <summary>
        /// Prefix passed to the sync scan and to the network folder config; it follows the same
        /// null-keeps-old rule as _prefix.
        /// </summary>
        private string _removePrefix = "";
        private string _backupPrefix = "";
        /// <summary>
        /// Filled by LoadSavedSettingsFromRegistry and changed in memory by Save and Sync; the same
        /// instance goes to SyncOptionsDialog and Synchronizer.
        /// </summary>
        private SyncSetting setting;
        private readonly ILogger<MainWindow> _logger;
        private readonly ILoggerFactory _loggerFactory;

        public MainWindow(IConfiguration configuration, ILogger<MainWindow> logger, ILoggerFactory loggerFactory)
        {

            _configuration = configuration;
            _logger = logger;
            _loggerFactory = loggerFactory;
            // Missing configuration keys give empty URLs; a missing version shows as "Unknown" in
            // the title.
            _apiUrl = _configuration["authUrl"] ?? "";
            _auditUrl = _configuration["auditUrl"] ?? "";
            _manualAuthUrl = _configuration["manualAuthUrl"] ?? "";
            _version = _configuration["version"] ?? "Unknown";
            // remove '/' at the end of the URL
            if (_apiUrl.EndsWith('/'))
                _apiUrl = _apiUrl.Substring(0, _apiUrl.Length - 1);
            // Only one trailing slash is removed from each URL, so a value that ends in two
            // slashes keeps one.
            if (_auditUrl.EndsWith('/'))
                _auditUrl = _auditUrl.Substring(0, _auditUrl.Length - 1);
            if (_manualAuthUrl.EndsWith('/'))
                _manualAuthUrl = _manualAuthUrl.Substring(0, _manualAuthUrl.Length - 1);
            // The controls must exist before the title is set and before the load writes into the
            // text boxes and buttons.
            InitializeComponent();
            Title = "S3 Sync Settings v" + _version;
            // This call is not awaited. The window opens at once, and the load resumes on the UI
            // thread after each await, filling the controls and _response once the API call
            // returns.
            LoadSavedSettingsFromRegistry();
        }

        /// <summary>
        /// Uses the Windows Forms folder picker; on cancel the path text stays as it was.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PathTextBox.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Same picker as BrowseButton_Click, but it fills the network folder box.
        /// </summary>
        private void NetworkBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                NetworkPathTextBox.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Shows the network folder controls; the stored folder is only validated and kept when
        /// Save runs.
        /// </summary>
        private void NetworkMappingCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            NetworkFolderLabel.Visibility = Visibility.Visible;
            NetworkPathTextBox.Visibility = Visibility.Visible;
            NetworkBrowseButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the controls but leaves their text in place; Save then sets setting.NetworkFolder
        /// to null because the box is unchecked.
        /// </summary>
        private void NetworkMappingCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            NetworkFolderLabel.Visibility = Visibility.Collapsed;
            NetworkPathTextBox.Visibility = Visibility.Collapsed;
            NetworkBrowseButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Checks run from cheap to costly: input presence, elevation, the network folder, then the
        /// API call. Registry writes happen only after all of them pass. Fields of setting are
        /// assigned as the checks go, so a save that stops partway still leaves the new values in
        /// memory for later Sync clicks, without writing them to the registry.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate Client ID and Client Key
            if (string.IsNullOrWhiteSpace(ClientId.Text) || string.IsNullOrWhiteSpace(ClientKey.Text))
            {
                MessageBox.Show("Please enter a valid Client ID and Client Key.");
                return;
            }
            // Check if running as administrator
            if (!IsAdministrator())
            {
                // Need to restart with admin privileges to save to HKEY_LOCAL_MACHINE
                MessageBox.Show("Please run the application as an administrator to save to HKEY_LOCAL_MACHINE.");
                // On a successful relaunch the current instance shuts down. If the UAC prompt is
                // declined, it keeps running and nothing is saved.
                RestartAsAdministrator();
                return;
            }
            // Trimmed values are written back to the boxes so the UI shows exactly what will be
            // stored.
            setting.ClientId = ClientId.Text.Trim();
            ClientId.Text = setting.ClientId;
            setting.ClientKey = ClientKey.Text.Trim();
            ClientKey.Text = setting.ClientKey;
            setting.NetworkMappingEnabled = NetworkMappingCheckBox.IsChecked == true;
            
            // Validate network folder if network mapping is enabled
            if (setting.NetworkMappingEnabled)
            {
                string networkFolder = NetworkPathTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(networkFolder))
                {
                    MessageBox.Show("Please select a network folder when network mapping is enabled.");
                    return;
                }
                
                // Check if network folder exists and is accessible
                if (!Directory.Exists(networkFolder))
                {
                    MessageBox.Show("Network folder is not accessible. Please check the path and try again.");
                    return;
                }
                
                // Check if network folder is different from sync folder
                if (string.Equals(networkFolder, PathTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Network folder must be different from the local sync folder.");
                    return;
                }
                
                // The network folder is stored only after it passes all three checks.
                setting.NetworkFolder = networkFolder;
                NetworkPathTextBox.Text = networkFolder;
            }
            else
            {
                // Only NetworkMappingEnabled=False is written in this case; any NetworkFolder
                // value saved earlier stays in the registry.
                setting.NetworkFolder = null; // Clear network folder if mapping is disabled
            }
            
            //validate Client ID and Client Key
            try
            {
                // A failed check throws into the catch below, which nulls _response so the size
                // and sync buttons refuse to run. On success the Sync button's visibility follows
                // ManualSyncEnabled.
                _response = await SyncSettingHelper.CallExternalApiAsync(_apiUrl, setting.ClientId, setting.ClientKey);
                SyncButton.Visibility = _response.ManualSyncEnabled ? Visibility.Visible : Visibility.Hidden;
                if (_response.BackupPrefix != null)
                {
                    _backupPrefix = _response.BackupPrefix;
                }
                if (_response.PathPrefix != null)
                {
                    _prefix = _response.PathPrefix;
                }
                if(_response.RemovePrefix != null)
                {
                    _removePrefix = _response.RemovePrefix;
                }
                _auditDownload = _response.AuditDownload;
            }
            catch (Exception ex)
            {
                _response = null;
                MessageBox.Show("Failed to validate client: " + ex.Message);
                return;
            }
            // Save the selected folder path to registry
            string syncFolderPath = PathTextBox.Text;
            // If no folder is given, the API check has already updated _response and the prefixes,
            // but nothing is written to the registry.
            if (!string.IsNullOrWhiteSpace(syncFolderPath))
            {
                syncFolderPath = syncFolderPath.Trim();
                PathTextBox.Text = syncFolderPath;
                setting.SyncFolder = syncFolderPath;
                // Check this is not a network path
                if (syncFolderPath.StartsWith(@"\\"))
                {
                    MessageBox.Show("Local sync folder cannot be a network path (UNC path). Please select a local folder on your computer.");
                    return;
                }
                
                // Validate that sync folder and network folder are not the same
                if (setting.NetworkMappingEnabled && !string.IsNullOrEmpty(setting.NetworkFolder))
                {
                    if (string.Equals(syncFolderPath, setting.NetworkFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("Local sync folder cannot be the same as the network folder.");
                        return;
                    }
                    
                    // Check if sync folder is a subfolder of network folder or vice versa
                    if (syncFolderPath.StartsWith(setting.NetworkFolder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("Local sync folder cannot be inside the network folder.");
                        return;
                    }
                    
                    // Same test the other way round. With sync folder C:\Sync, a network folder of
                    // C:\Sync\Net is rejected.
                    if (setting.NetworkFolder.StartsWith(syncFolderPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("Network folder cannot be inside the local sync folder.");
                        return;
                    }
                }
                
                try
                {
                    //check if directory with full path is exist
                    if (!System.IO.Directory.Exists(syncFolderPath))
                    {
                        // CreateDirectory also creates any missing parent folders.
                        System.IO.Directory.CreateDirectory(syncFolderPath);
                    }
                    // Save to registry under the settings registry path
                    SaveToRegistry(S3SyncConstants.SettingsRegistryPath, "SyncFolder", syncFolderPath);
                    // The client ID and key go to the same registry key as the folder, under names
                    // taken from S3SyncConstants.
                    SaveToRegistry(S3SyncConstants.SettingsRegistryPath, S3SyncConstants.ClientIdRegistryKeyName, setting.ClientId);
                    SaveToRegistry(S3SyncConstants.SettingsRegistryPath, S3SyncConstants.ClientKeyRegistryKeyName, setting.ClientKey);
                    SaveToRegistry(S3SyncConstants.SettingsRegistryPath, "NetworkMappingEnabled", setting.NetworkMappingEnabled.ToString());
                    // NetworkFolder is written only when mapping is on and a folder is set.
                    if (setting.NetworkMappingEnabled && !string.IsNullOrEmpty(setting.NetworkFolder))
                    {
                        SaveToRegistry(S3SyncConstants.SettingsRegistryPath, "NetworkFolder", setting.NetworkFolder);
                    }

                    MessageBox.Show("Settings saved to registry.");
                }
                catch (Exception ex)
                {
                    // This catch covers both the directory creation and the registry writes. If a
                    // write throws partway, the values written before it stay in the registry.
                    MessageBox.Show("Failed to save folder path: " + ex.Message);
                }
            }
            else
            {
                MessageBox.Show("Please select a folder first.");
            }
        }

        // Save a value to the Windows Registry under HKEY_LOCAL_MACHINE
        private void SaveToRegistry(string subKey, string keyName, string keyValue)
        {
            // Open or create the registry key under HKEY_LOCAL_MACHINE
            RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(subKey);

            // CreateSubKey opens an existing key or creates it. Writing under LocalMachine needs
            // elevation, which SaveButton_Click checks before it gets here.
            if (registryKey != null)
            {
                // A string value is stored as REG_SZ. Close releases the key handle after each
                // single write.
                registryKey.SetValue(keyName, keyValue);
                registryKey.Close();
            }
        }

        // Check if the application is running with administrator privileges
        private bool IsAdministrator()
        {
            // Under UAC this is true only for an elevated token; an administrator running
            // unelevated gets false.
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        // Restart the application with administrator privileges
        private void RestartAsAdministrator()
        {
            // The "runas" verb works only through the shell, which is why UseShellExecute is true.
            // The new process runs the same executable.
            var processInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = Process.GetCurrentProcess().MainModule!.FileName,
                Verb = "runas" // This triggers the UAC prompt
            };

            try
            {
                // If the user declines the UAC prompt, Process.Start throws; the catch reports it
                // and the current instance keeps running. Shutdown runs only after the start
                // succeeds.
                Process.Start(processInfo);
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to restart as administrator: " + ex.Message);
            }
        }

        private async void GetS3SizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Needs the bucket and identity pool from a successful client check.
            if (_response == null || string.IsNullOrWhiteSpace(_response.ClientId))
            {
                MessageBox.Show("Please save settings first to validate client.");
                return;
            }
            

            string bucketName = _response.BucketName;
            string identityPoolId = _response.IdentityPoolId;
            // The region comes from configuration and falls back to us-east-1 when the key is
            // missing.
            string region = _configuration["AWS:Region"] ?? "us-east-1"; // default region if not set
            try
            {
                // The red "calculating" text stays visible while the listing is awaited; the UI
                // thread stays free during the wait.
                S3SizeTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                S3SizeTextBlock.Text = "Calculating cloud storage size...";
                long sizeInBytes = await GetS3BucketSizeAsync(bucketName, identityPoolId, region);
                // Binary gigabytes: 1610612736 bytes / 1073741824 gives 1.50.
                double sizeInGB = (double)sizeInBytes / (1024 * 1024 * 1024); // Convert bytes to GB
                S3SizeTextBlock.Foreground = System.Windows.Media.Brushes.Black;
                // StorageSize is treated as a quota in GB. For example, 1.50 GB used of a 10 GB
                // quota shows "1.50 GB, 15.00% of Quota 10.00 GB".
                S3SizeTextBlock.Text = $"{sizeInGB:F2} GB, {sizeInGB*100/_response.StorageSize:F2}% of Quota {_response.StorageSize:F2} GB";
            }
            catch (Exception ex)
            {
                S3SizeTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                S3SizeTextBlock.Text = "Failed to get cloud storage size: " + ex.Message;
                MessageBox.Show("Failed to get cloud storage size: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces setting with the stored values, makes sure a customer ID exists, re-checks
        /// saved credentials with the API, and then fills the controls. The API errors are reported
        /// in message boxes instead of being thrown.
        /// </summary>
        public async Task LoadSavedSettingsFromRegistry()
        {
            setting = await SyncSettingHelper.LoadSavedSettingsFromRegistry();
            // A customer ID is generated only when none is stored, and it is saved at once, so
            // later runs reuse it.
            string? customerId = setting.CustomerId ?? "";
            if (string.IsNullOrWhiteSpace(customerId))
            {
                // Generate a random customer ID if not set
                // Sanitize machine name to keep only alphanumeric, underscore, and dash
                string sanitizedMachineName = StringUtils.SanitizeWorkstationName(Environment.MachineName);
                // Generate a random suffix for uniqueness
                string randomSuffix = StringUtils.GenerateRandomString(6);
                // For example, a machine named WS01 would get an ID of WS01, a dash, and six
                // generated characters.
                customerId = sanitizedMachineName + "-" + randomSuffix;
                setting.CustomerId = customerId;
                await SyncSettingHelper.SaveSettingsToRegistry(S3SyncConstants.CustomerIdRegistryKeyName, customerId);
            }
            // LastSyncTime uses a 24-hour, sortable format, and "Never" when no time is stored.
            LastSyncTime.Text = setting.LastSyncTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Never";
            if (!string.IsNullOrEmpty(setting.ClientId) && !string.IsNullOrEmpty(setting.ClientKey))
            {
                ClientId.Text = (setting.ClientId ?? "").Trim();
                ClientKey.Text = (setting.ClientKey ?? "").Trim();
                if (!string.IsNullOrEmpty(setting.ClientId) && !string.IsNullOrEmpty(setting.ClientKey))
                {
                    try
                    {
                        // This is the same check as in Save. Each catch below shows a message for
                        // its error type and leaves _response null. A TaskCanceledException is how
                        // an HttpClient timeout surfaces.
                        _response = await SyncSettingHelper.CallExternalApiAsync(_apiUrl, setting.ClientId, setting.ClientKey);
                        SyncButton.Visibility = _response.ManualSyncEnabled ? Visibility.Visible : Visibility.Hidden;
                    }
                    catch (HttpRequestException ex)
                    {
                        MessageBox.Show($"HTTP request failed: {ex.Message}");
                        _response = null;
                    }
                    catch (TaskCanceledException ex)
                    {
                        MessageBox.Show($"Request timed out: {ex.Message}");
                        _response = null;
                    }
                    catch (System.Text.Json.JsonException ex)
                    {
                        MessageBox.Show($"JSON serialization/deserialization error: {ex.Message}");
                        _response = null;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"An unexpected error occurred: {ex.Message}");
                        _response = null;
                    }
                }
            }
            // Without a valid response the prefixes keep their empty defaults and _auditDownload
            // stays false.
            if(_response != null)
            {
                if (_response.BackupPrefix != null)
                {
                    _backupPrefix = _response.BackupPrefix;
                }
                if (_response.PathPrefix != null)
                {
                    _prefix = _response.PathPrefix;
                }
                if (_response.RemovePrefix != null)
                {
                    _removePrefix = _response.RemovePrefix;
                }
                _auditDownload = _response.AuditDownload;
            }
            string path = (setting.SyncFolder ?? "").Trim();
            PathTextBox.Text = path;
            NetworkMappingCheckBox.IsChecked = setting.NetworkMappingEnabled;
            // The network controls are shown directly here when a mapped folder is stored, so they
            // appear after the load even though they start hidden.
            if (setting.NetworkMappingEnabled && !string.IsNullOrEmpty(setting.NetworkFolder))
            {
                NetworkPathTextBox.Text = setting.NetworkFolder;
                NetworkFolderLabel.Visibility = Visibility.Visible;
                NetworkPathTextBox.Visibility = Visibility.Visible;
                NetworkBrowseButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Sums object sizes under _prefix, read from the field, so the total covers only this
        /// client's area of the bucket. It uses Cognito identity-pool credentials and returns 0
        /// when nothing matches.
        /// </summary>
        private async Task<long> GetS3BucketSizeAsync(string bucketName, string identityPoolId, string region)
        {
            CognitoAWSCredentials credentials = new CognitoAWSCredentials(
                identityPoolId,
                RegionEndpoint.GetBySystemName(region)
            );
            // The client is disposed when the method returns, whether it returns normally or by
            // throwing.
            using var s3Client = new AmazonS3Client(credentials, RegionEndpoint.GetBySystemName(region));
            long totalSize = 0;

            var request = new ListObjectsV2Request
            {
                BucketName = bucketName,
                Prefix = _prefix,
                MaxKeys = 1000
            };

            // Each call returns up to MaxKeys objects. The continuation token from one page starts
            // the next, and the loop ends when S3 returns no token. For example, 2500 objects take
            // three calls: 1000, 1000 and 500.
            do
            {
                var response = await s3Client.ListObjectsV2Async(request);
                totalSize += response.S3Objects.Sum(obj => obj.Size); // Size is in bytes
                request.ContinuationToken = response.NextContinuationToken;
            } while (request.ContinuationToken != null);

            return totalSize;
        }

        private async void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.LogInformation("Starting sync operation...");
                // Validate inputs
                if (_response == null || string.IsNullOrWhiteSpace(_response.ClientId))
                {
                    MessageBox.Show("Please save settings first to validate client.");
                    return;
                }
                string bucketName = _response.BucketName;
                string identityPoolId = _response.IdentityPoolId;

                string region = _configuration["AWS:Region"] ?? "us-east-1";
                var awsRegion = RegionEndpoint.GetBySystemName(region);
                // Treated as megabytes in the messages below; the server may raise or lower it
                // during authorization.
                int maxFileSize = _response.MaxDownloadSize;
                bool imageOnly = _response.ImageOnly;
                // Additional validation
                if (string.IsNullOrEmpty(identityPoolId))
                {
                    MessageBox.Show("Identity Pool ID is not available. Please save settings first to validate client.", "Configuration Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // This S3 service and its client are used by the options dialog; the download
                // later uses a separate client.
                var s3Service = new S3Service(
                        new AmazonS3Client(
                            new CognitoAWSCredentials(identityPoolId, awsRegion),
                            awsRegion),
                        bucketName,
                        _loggerFactory.CreateLogger<S3Service>(),
                        null);
                
                // Create NetworkFolderSynchronizer if network mapping is enabled
                S3SyncCommon.NetworkFolderSynchronizer? networkSynchronizer = null;
                // Network mirroring is set up only when mapping is on and a folder is stored. It
                // retries up to 3 times, 5 seconds apart.
                if (setting.NetworkMappingEnabled && !string.IsNullOrEmpty(setting.NetworkFolder))
                {
                    var networkConfig = new S3SyncCommon.NetworkSyncConfig
                    {
                        NetworkFolder = setting.NetworkFolder,
                        LocalFolder = setting.SyncFolder,
                        NetworkSyncSchedule = "", // Not needed for manual sync
                        EnableRetry = true,
                        RetryAttempts = 3,
                        RetryDelaySeconds = 5,
                        RemovePrefix = _removePrefix
                    };
                    
                    networkSynchronizer = new S3SyncCommon.NetworkFolderSynchronizer(networkConfig, _loggerFactory.CreateLogger<S3SyncCommon.NetworkFolderSynchronizer>());
                }

                // Sync options dialog; the sync stops here if the user cancels
                var optionsDialog = new SyncOptionsDialog(
                    _loggerFactory.CreateLogger<SyncOptionsDialog>(),
                    _loggerFactory,
                    s3Service,
                    setting,
                    bucketName,
                    _prefix,
                    _removePrefix,
                    maxFileSize,
                    imageOnly,
                    ignoreTimestamp: _response.IgnoreTimestamp,
                    ignoreSize: _response.IgnoreSize,
                    manualSyncEnabled: _response.ManualSyncEnabled,
                    imageOnlyFromResponse: _response.ImageOnly,
                    networkSynchronizer
                ) { Owner = this };
                
                // ShowDialog returns a nullable bool; closing the dialog any way other than
                // accepting gives false or null and ends the sync.
                if (optionsDialog.ShowDialog() != true)
                {
                    return;
                }
                
                // Authorize sync with server BEFORE discovery
                // Discovery is resource-intensive and should only happen after authorization
                (bool isAuthorized, string message, int newMaxFileSizeMB, bool imageOnly1) = await SyncSettingHelper.CallManualSyncAuthAsync(_manualAuthUrl, setting.ClientId, setting.ClientKey, setting.CustomerId, -1);
                if (!isAuthorized)
                {
                    MessageBox.Show(message, "Sync Authorization", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else if (newMaxFileSizeMB > 0)
                {
                    // Only a positive value overrides the limit; 0 or less keeps the value from
                    // the client check.
                    maxFileSize = newMaxFileSizeMB;
                    _logger.LogInformation($"Updated max download size to {maxFileSize}MB from initial manual sync auth");
                }
                // Unlike the size limit, the image-only flag is always replaced by the server's
                // value before the scan.
                imageOnly = imageOnly1; // Use the new imageOnly value from the response
                // The handler already runs on the UI thread, so Invoke runs this block at once.
                Dispatcher.Invoke(() =>
                {
                    progressBar.Value = 0;
                    progressBar.Visibility = Visibility.Visible; // Show progress bar
                    S3SizeTextBlock.Text = "Scanning cloud files for synchronization...";
                    S3SizeTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
                });
                // The download client, the transfer utility and the HttpClient are disposed when
                // the handler leaves, on every return path.
                using var s3Client = new AmazonS3Client(
                        new CognitoAWSCredentials(identityPoolId, awsRegion),
                        awsRegion);
                using var transferUtility = new TransferUtility(s3Client);
                using var httpClient = new HttpClient();

                // First, prepare for sync and get the exact count and size of files to download using TransferUtility
                Synchronizer.ConfigureLogger(_logger);
                // The scan decides which files need downloading, applying the size limit and the
                // image-only filter. It reports progress through UpdateProgressBar.
                var prepResult = await Synchronizer.PrepareSyncWithS3(setting, false, bucketName, _prefix, _removePrefix, transferUtility, maxFileSize, imageOnly, UpdateProgressBar, default);
                
                // Check if any files need to be downloaded based on TransferUtility analysis
                if (prepResult.TotalFilesToDownload == 0)
                {
                    // For example, with nothing to download, 3 oversized files and a 100 MB limit,
                    // the message reads "No files to synchronize. 3 files skipped due to size
                    // limit of 100MB."
                    string noFilesMessage = "No files to synchronize.";
                    if (prepResult.SkippedLargeFileCount > 0)
                    {
                        noFilesMessage += $" {prepResult.SkippedLargeFileCount} files skipped due to size limit of {maxFileSize}MB.";
                    }
                    if (prepResult.SkippedNonImageFileCount > 0)
                    {
                        noFilesMessage += $" {prepResult.SkippedNonImageFileCount} Non-Image files skipped.";
                    }
                    // Reset UI
                    Dispatcher.Invoke(() => {
                        progressBar.Visibility = Visibility.Hidden;
                        S3SizeTextBlock.Text = noFilesMessage;
                        S3SizeTextBlock.Foreground = System.Windows.Media.Brushes.Black;
                    });
                    MessageBox.Show(noFilesMessage, "Sync Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Confirm download with exact count and size from TransferUtility
                var confirmDialog = new SyncConfirmationDialog(
                    prepResult.TotalFilesToDownload,
                    prepResult.TotalSizeInMB,
                    prepResult.SkippedLargeFileCount,
                    maxFileSize,
                    prepResult.SkippedNonImageFileCount
                ) { Owner = this };
                
                // The confirmation shows the exact count and size, so the user can stop before
                // anything is downloaded.
                if (confirmDialog.ShowDialog() != true)
                {
                    // User canceled the sync after seeing the file count
                    return;
                }
                (isAuthorized, message, newMaxFileSizeMB, imageOnly1) = await SyncSettingHelper.CallManualSyncAuthAsync(_manualAuthUrl, setting.ClientId, setting.ClientKey, setting.CustomerId, (int)prepResult.TotalSizeInMB);
                if (!isAuthorized)
                {
                    MessageBox.Show(message, "Sync Authorization", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else if (newMaxFileSizeMB > 0)
                {
                    maxFileSize = newMaxFileSizeMB;
                    _logger.LogInformation($"Updated max download size to {maxFileSize}MB from manual sync auth");
                }
                
                // Update status to show we're about to start downloading
                Dispatcher.Invoke(() =>
                {
                    S3SizeTextBlock.Text = $"Downloading {prepResult.TotalFilesToDownload} files ({prepResult.TotalSizeInMB:F1} MB) from cloud...";
                    S3SizeTextBlock.Foreground = System.Windows.Media.Brushes.Blue;
                });
                
                // Execute sync
                var (downloadedCount, success, syncMessage) = await Synchronizer.ExecuteSync(prepResult, setting, bucketName, transferUtility, _auditDownload, _auditUrl, httpClient, maxFileSize, UpdateProgressBar, null, default);

                // The sync time is recorded even when the download reports failure, and it is also
                // passed to SyncTimeRecorder.
                setting.LastSyncTime = DateTime.Now;
                SyncTimeRecorder.RecordLastSyncTime(setting.LastSyncTime.Value);

                // Update UI with results
                Dispatcher.Invoke(() =>
                {
                    progressBar.Visibility = Visibility.Hidden;
                    S3SizeTextBlock.Text = success ? $"Sync complete: {downloadedCount} files downloaded from cloud." : syncMessage;
                    S3SizeTextBlock.Foreground = success ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
                });
                LastSyncTime.Text = setting.LastSyncTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Never";
                // On success the message gives the download count plus any size-limit skips; on
                // failure it is replaced by the message from ExecuteSync.
                string resultMessage = $"{downloadedCount} files downloaded.";
                if (prepResult.SkippedLargeFileCount > 0) {
                    resultMessage += $" {prepResult.SkippedLargeFileCount} files skipped due to size limit of {maxFileSize}MB.";
                }
                if (!success) {
                    resultMessage = syncMessage;
                }
                MessageBox.Show(resultMessage, success ? "Sync Complete" : "Sync Error", MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                // Every exception, including those from the authorization and the scan, is logged
                // and shown here, and the handler then ends.
                _logger.LogError(ex, "Error during sync operation");
                MessageBox.Show("Error during sync: " + ex.Message);
            }
        }

        /// <summary>
        /// Progress callback for the scan and the download. A progress value of 0 starts a new
        /// phase: it sets Maximum to total and resets the bar. Any other value moves the bar. For
        /// example, (250, 0) and then (250, 125) leaves the bar half full. Invoke marshals the
        /// update to the UI thread and blocks the caller until it is done, so it is safe to call
        /// from background work.
        /// </summary>
        public void UpdateProgressBar(int total, int progress)
        {
            Dispatcher.Invoke(() =>
            {
                if (progress == 0)
                {
                    progressBar.Maximum = total;
                    progressBar.Value = 0;
                }
                else
                {
                    progressBar.Value = progress;
                }
            });
        }
    }
}
