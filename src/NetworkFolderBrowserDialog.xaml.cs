/*
 * Lets the user browse a folder tree under a starting path, pick one folder or file, and hand its
 * full path back through the dialog result. Each navigation or back step changes _currentPath,
 * updates the _pathHistory stack and calls LoadContent. LoadContent clears the selection and
 * refills both list boxes from the file system. The selection handlers keep _selectedItem,
 * SelectedItemName, the status text and the Confirm button in step with each other. Confirm copies
 * _selectedItem into SelectedPath and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfMessageBox = System.Windows.MessageBox;

namespace S3SyncUI;

public partial class NetworkFolderBrowserDialog : Window
{
    private readonly ILogger<NetworkFolderBrowserDialog> _logger;
    private readonly string _baseNetworkPath;
    /// <summary>
    /// Folder whose contents the two list boxes show; it is always the last entry of _pathHistory.
    /// </summary>
    private string _currentPath = "";
    /// <summary>
    /// Full path of the highlighted folder or file; Confirm does nothing while this is null or
    /// empty.
    /// </summary>
    private string? _selectedItem;
    /// <summary>
    /// Stack of visited folders whose first entry is the starting path; Back pops the top but never
    /// removes that first entry.
    /// </summary>
    private readonly List<string> _pathHistory = [];

    public string? SelectedPath { get; private set; }
    /// <summary>
    /// Updated on every selection change and not cleared on Cancel, so callers should rely on it
    /// only after a true DialogResult.
    /// </summary>
    public string? SelectedItemName { get; private set; }

    public NetworkFolderBrowserDialog(ILogger<NetworkFolderBrowserDialog> logger, string baseNetworkPath)
    {
        // Must run before LoadContent, because LoadContent writes to controls that the XAML
        // creates.
        InitializeComponent();
        _logger = logger;
        _baseNetworkPath = baseNetworkPath;
        _currentPath = baseNetworkPath;
        // Seeds the history so that the first navigation makes Count 2 and enables Back.
        _pathHistory.Add(_currentPath);
        LoadContent();
    }

    /// <summary>
    /// Clears any previous selection, then repopulates the lists for _currentPath; shared by the
    /// constructor, navigation and Back.
    /// </summary>
    private void LoadContent()
    {
        try
        {
            CurrentPathTextBlock.Text = $"Current Path: {_currentPath}";
            SelectedItemTextBlock.Text = "None selected";
            _selectedItem = null;
            SelectedItemName = null;
            ConfirmButton.IsEnabled = false;

            LoadNetworkContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading network content");
            WpfMessageBox.Show($"Error loading content: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LoadNetworkContent()
    {
        // Clears both lists first, so a missing folder or a failed read leaves them empty rather
        // than stale.
        FoldersListBox.Items.Clear();
        FilesListBox.Items.Clear();

        // A folder that has vanished only logs a warning; the user sees empty lists and no message
        // box.
        if (!Directory.Exists(_currentPath))
        {
            _logger.LogWarning("Directory does not exist: {Path}", _currentPath);
            return;
        }

        try
        {
            // Load subdirectories
            var directories = Directory.GetDirectories(_currentPath)
                .OrderBy(d => Path.GetFileName(d))
                .Select(d => new FolderItem
                {
                    Name = Path.GetFileName(d),
                    FullPath = d
                });

            // The Select projection is deferred and runs during this loop, so errors from it are
            // also caught below.
            foreach (var dir in directories)
            {
                FoldersListBox.Items.Add(dir);
            }

            // Load files
            var files = Directory.GetFiles(_currentPath)
                .OrderBy(f => Path.GetFileName(f))
                .Select(f => new FileItem
                {
                    Name = Path.GetFileName(f),
                    FullPath = f,
                    Size = new FileInfo(f).Length,
                    SizeText = FormatFileSize(new FileInfo(f).Length)
                });

            // Each file's length is read here, while the items are added, so a file that cannot be
            // read fails the whole listing into the catch.
            foreach (var file in files)
            {
                FilesListBox.Items.Add(file);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading network content from {Path}", _currentPath);
            WpfMessageBox.Show($"Error loading content: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB; for example, 1536 becomes
    /// "1.5 KB", 1024 becomes "1 KB" and 500 becomes "500 B".
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        // The order cap means values of 1024 TB and above stay in TB, for example "2048 TB".
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        // "0.##" keeps at most two decimals and drops trailing zeros.
        return $"{len:0.##} {sizes[order]}";
    }

    private void FoldersListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A deselection or a non-folder item falls to the else branch, which disables Confirm.
        if (FoldersListBox.SelectedItem is FolderItem folder)
        {
            _selectedItem = folder.FullPath;
            SelectedItemName = folder.Name;
            SelectedItemTextBlock.Text = $"📁 {folder.Name}";
            ConfirmButton.IsEnabled = true;
        }
        else
        {
            _selectedItem = null;
            SelectedItemName = null;
            SelectedItemTextBlock.Text = "None selected";
            ConfirmButton.IsEnabled = false;
        }
    }

    private void FoldersListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Navigate into the folder on double-click
        if (FoldersListBox.SelectedItem is FolderItem folder)
        {
            // Navigating reloads the content, which drops the current selection.
            NavigateToPath(folder.FullPath);
        }
    }

    private void FilesListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Works like the folder handler; the two lists are independent, so the one changed last
        // decides _selectedItem.
        if (FilesListBox.SelectedItem is FileItem file)
        {
            _selectedItem = file.FullPath;
            SelectedItemName = file.Name;
            SelectedItemTextBlock.Text = $"📄 {file.Name}";
            ConfirmButton.IsEnabled = true;
        }
        else
        {
            _selectedItem = null;
            SelectedItemName = null;
            SelectedItemTextBlock.Text = "None selected";
            ConfirmButton.IsEnabled = false;
        }
    }

    private void FilesListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Auto-select file on double-click and confirm the selection
        if (FilesListBox.SelectedItem is FileItem file)
        {
            // Sets the selection directly so that the confirm call below sees a non-empty
            // _selectedItem.
            _selectedItem = file.FullPath;
            SelectedItemName = file.Name;
            ConfirmButton_Click(sender, e); // Auto-confirm on double-click
        }
    }

    private void NavigateToPath(string path)
    {
        // A path that no longer exists is ignored silently and is not pushed onto the history.
        if (!Directory.Exists(path)) return;

        try
        {
            _currentPath = path;
            _pathHistory.Add(_currentPath);
            // Enabled here only after a push; the constructor does not set the button state.
            BackButton.IsEnabled = _pathHistory.Count > 1;
            LoadContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error navigating to path: {Path}", path);
            WpfMessageBox.Show($"Error navigating to folder: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            if (_pathHistory.Count > 1)
            {
                // Remove current path and go back to previous
                _pathHistory.RemoveAt(_pathHistory.Count - 1);
                // After the pop, the new top of the stack becomes the folder to display.
                _currentPath = _pathHistory[_pathHistory.Count - 1];
                BackButton.IsEnabled = _pathHistory.Count > 1;
                LoadContent();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error navigating back");
            WpfMessageBox.Show($"Error navigating back: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ConfirmButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Guards against a confirm with nothing selected, because the dialog stays open in that
        // case.
        if (!string.IsNullOrEmpty(_selectedItem))
        {
            SelectedPath = _selectedItem;
            DialogResult = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
