/*
 * Drives a restore window. Each load reconnects to the backup path, reads the root manifest, fills
 * the restore-point picker when the manifest has a scheduled set, and resolves the manifest for
 * the chosen point. It then runs a dry-run preview whose items become checkable rows.
 * _activeManifest carries that resolved manifest into both the preview and the real run, so a
 * restore uses the same point that was previewed. Proceed checks the selection, local cache space
 * and a confirmation, then runs the engine on a worker thread and maps the result statuses onto
 * rows by id. _running blocks reloads and destination edits during a run, and
 * _loadingRestorePoints stops the picker's own selection events from triggering reloads while it
 * is repopulated.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravonix.AdminBackup.Core.Models;
using Bravonix.AdminBackup.Core.Services;
using WinForms = System.Windows.Forms;

namespace Bravonix.AdminBackup.Restore;

public partial class RestoreWindow : Window
{
    /// <summary>
    /// Beyond 15 rows the window stops growing and the list scrolls. These four constants are pixel
    /// estimates used only by ResizeToRestoreItems.
    /// </summary>
    private const int MaxAutoVisibleRestoreItems = 15;
    private const double RestoreItemRowHeight = 24;
    private const double RestoreGroupHeaderHeight = 34;
    private const double RestoreListChromeHeight = 48;

    private readonly RestoreEngine _engine = new();
    private readonly NasConnectionService _nasConnections = new();
    private readonly RestoreWindowViewModel _viewModel = new();
    /// <summary>
    /// Command-line values that supply the default cache settings, the work root and the base
    /// options for the preview.
    /// </summary>
    private readonly RestoreCommandLine _arguments;

    /// <summary>
    /// True from the confirmed Proceed until the run ends; the finally block always clears it, even
    /// when the run throws.
    /// </summary>
    private bool _running;
    private bool _loadingRestorePoints;
    /// <summary>
    /// Null until the first load succeeds; every successful load replaces it, and it becomes
    /// ManifestOverride for both the preview and the restore.
    /// </summary>
    private BackupManifest? _activeManifest;
    /// <summary>
    /// Raised by each load; a load that finds it raised after an await was overtaken and drops its
    /// results.
    /// </summary>
    private int _loadVersion;

    internal RestoreWindow(string backupRoot, RestoreCommandLine arguments)
    {
        InitializeComponent();
        _arguments = arguments;
        _viewModel.BackupRoot = backupRoot;
        // Command-line values win; null means the default is derived from the backup root.
        _viewModel.LocalRestoreRoot = arguments.LocalRestoreRoot ?? RestoreEngine.GetDefaultLocalRestoreRoot(backupRoot);
        _viewModel.UseLocalRestore = arguments.UseLocalRestore ?? RestoreEngine.ShouldUseLocalRestoreCacheByDefault(backupRoot);
        DataContext = _viewModel;
        SetMascotState(false);
        // The async Loaded lambda cannot surface exceptions, but LoadPlanAsync catches its own
        // failures.
        Loaded += async (_, _) => await LoadPlanAsync();
    }

    private async Task LoadPlanAsync()
    {
        // A reload during a run would clear the rows whose statuses the run is about to update.
        if (_running)
        {
            return;
        }

        int loadVersion = ++_loadVersion;
        try
        {
            // The connection is made before the manifest read; any failure here lands in the catch
            // below with the list already cleared or unchanged.
            _nasConnections.EnsureConnectionForPath(_viewModel.BackupRoot);
            _viewModel.CurrentOperation = "Reading manifest...";
            _viewModel.StatusText = string.Empty;
            _viewModel.ProgressValue = 0;
            // Rows are cleared before any await, so a failed read leaves an empty list rather than
            // rows from a different restore point.
            _viewModel.Items.Clear();
            SetStatusLogLink(false);

            // Order matters: ConfigureRestorePoints sets the picker selection that
            // BuildSelectedRestoreManifest reads, and _activeManifest must be set before
            // BuildOptions copies it.
            BackupManifest rootManifest = await _engine.LoadManifestAsync(_viewModel.BackupRoot);
            if (loadVersion != _loadVersion)
            {
                return;
            }

            ConfigureRestorePoints(rootManifest);
            _activeManifest = BuildSelectedRestoreManifest(rootManifest);
            RestoreRunResult preview = await _engine.PreviewAsync(BuildOptions(dryRun: true));
            if (loadVersion != _loadVersion)
            {
                return;
            }

            // Non-folders get key 0 and sort first, then items are ordered by the Kind enum value
            // and by name, ignoring case. For example, a file "b" comes before a folder "A".
            foreach (RestorePlanItem item in preview.Items
                         .OrderBy(item => item.Kind == RestoreItemKind.Folder ? 1 : 0)
                         .ThenBy(item => item.Kind)
                         .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                RestorePlanItemViewModel itemViewModel = new(item);
                // Each new row gets its own handler so that ticking a checkbox updates the totals;
                // the old rows and their handlers are dropped by the Clear above.
                itemViewModel.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(RestorePlanItemViewModel.IsSelected))
                    {
                        _viewModel.RefreshSummary();
                    }
                };
                _viewModel.Items.Add(itemViewModel);
            }
            // One refresh after the loop gives the initial totals, because adding rows does not
            // raise IsSelected changes.
            _viewModel.RefreshSummary();
            ResizeToRestoreItems();
            _viewModel.CurrentOperation = "Ready.";
            _viewModel.StatusText = preview.Items.Count == 0
                ? "No restore items were found in manifest.json."
                : "Select items and click Proceed to restore.";
        }
        catch (Exception exception)
        {
            _viewModel.CurrentOperation = "Manifest read failed.";
            _viewModel.StatusText = exception.Message;
            // Failures stay in the window, with the message shown both in the status line and in a
            // dialog.
            MessageBox.Show(this, exception.Message, "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Grows the window so that up to 15 rows and their group headers fit, and never shrinks it.
    /// The work is queued on the dispatcher so it runs after the list has taken the new items.
    /// </summary>
    private void ResizeToRestoreItems()
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            int itemCount = _viewModel.Items.Count;
            if (itemCount == 0)
            {
                return;
            }

            // Forces a layout pass so that ActualHeight reflects the rows that were just added.
            UpdateLayout();
            int visibleCount = Math.Min(itemCount, MaxAutoVisibleRestoreItems);
            // Counts distinct non-blank group names, ignoring case, to reserve room for each group
            // header. For example, 20 items in 3 groups give 48 + 15×24 + 3×34 = 510 pixels.
            int groupCount = _viewModel.Items
                .Select(item => item.GroupName)
                .Where(group => !string.IsNullOrWhiteSpace(group))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            double preferredListHeight = RestoreListChromeHeight
                                         + visibleCount * RestoreItemRowHeight
                                         + groupCount * RestoreGroupHeaderHeight;
            // RenderSize is a fallback for a list that has not reported an actual height yet.
            double actualListHeight = RestoreItemsList.ActualHeight > 0
                ? RestoreItemsList.ActualHeight
                : RestoreItemsList.RenderSize.Height;

            // Stops if the list has no measured height, or if the preferred height already fits
            // within a 4-pixel tolerance.
            if (actualListHeight <= 0 || preferredListHeight <= actualListHeight + 4)
            {
                return;
            }

            // The cap is the work area minus one row height, but never below MinHeight. Setting
            // MaxHeight also stops the user from dragging past it. For example, a 640-pixel window
            // with a 300-pixel list and a preferred height of 510 becomes 850 pixels if the cap
            // allows it.
            double max = Math.Max(MinHeight, SystemParameters.WorkArea.Height - RestoreItemRowHeight);
            MaxHeight = max;
            Height = Math.Clamp(Height + preferredListHeight - actualListHeight, MinHeight, max);
        });
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadPlanAsync();
    }

    /// <summary>
    /// Choosing another point rebuilds the manifest and the preview. Programmatic changes made
    /// while the list is loading are ignored by the flag check.
    /// </summary>
    private async void RestorePointBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingRestorePoints || _running)
        {
            return;
        }

        await LoadPlanAsync();
    }

    /// <summary>
    /// Hides the picker when there is no scheduled set or no points. Otherwise it lists a "latest"
    /// entry first, then every point, with full snapshots first and newest first within each kind.
    /// </summary>
    private void ConfigureRestorePoints(BackupManifest rootManifest)
    {
        if (rootManifest.ScheduledSet is null)
        {
            RestorePointRow.Visibility = Visibility.Collapsed;
            RestorePointBox.ItemsSource = null;
            return;
        }

        IReadOnlyList<ScheduledRestorePoint> restorePoints = ScheduledBackupSetService.GetRestorePoints(_viewModel.BackupRoot);
        if (restorePoints.Count == 0)
        {
            RestorePointRow.Visibility = Visibility.Collapsed;
            RestorePointBox.ItemsSource = null;
            return;
        }

        // Keeps the user's choice across reloads; on the first load this is null, so the first
        // entry is chosen.
        string? currentId = (RestorePointBox.SelectedItem as RestorePointChoice)?.RestorePointId;
        // First cannot throw here, because the empty case returned above.
        ScheduledRestorePoint latest = restorePoints.OrderByDescending(point => point.StartedAt).First();
        // The latest point appears twice under the same id, so restoring the selection by id
        // always lands on this first "Latest" entry, even if the user had picked the point's own
        // entry.
        List<RestorePointChoice> choices =
        [
            new(latest.Id, $"Latest successful backup ({latest.StartedAt:dd.MM.yyyy HH:mm:ss})")
        ];
        choices.AddRange(restorePoints
            .OrderBy(point => point.Kind == ScheduledSnapshotKind.Full ? 0 : 1)
            .ThenByDescending(point => point.StartedAt)
            .Select(point => new RestorePointChoice(point.Id, point.DisplayName)));

        // Setting ItemsSource and SelectedItem both raise SelectionChanged, so the flag must be
        // raised first; finally lowers it even if a step throws.
        _loadingRestorePoints = true;
        try
        {
            RestorePointRow.Visibility = Visibility.Visible;
            RestorePointBox.ItemsSource = choices;
            RestorePointBox.SelectedItem = choices.FirstOrDefault(choice => choice.RestorePointId.Equals(currentId, StringComparison.OrdinalIgnoreCase))
                                           ?? choices[0];
        }
        finally
        {
            _loadingRestorePoints = false;
        }
    }

    /// <summary>
    /// Falls back to the root manifest when there is no scheduled set, no choice, or the service
    /// returns null for the chosen point.
    /// </summary>
    private BackupManifest BuildSelectedRestoreManifest(BackupManifest rootManifest)
    {
        if (rootManifest.ScheduledSet is null || RestorePointBox.SelectedItem is not RestorePointChoice choice)
        {
            return rootManifest;
        }

        return ScheduledBackupSetService.BuildRestoreManifest(_viewModel.BackupRoot, choice.RestorePointId)
               ?? rootManifest;
    }

    private void BrowseLocalRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        using WinForms.FolderBrowserDialog dialog = new()
        {
            Description = "Select local restore cache folder",
            UseDescriptionForTitle = true
        };
        // Starts from the current cache folder if it exists, otherwise from the default derived
        // from the backup root.
        dialog.SelectedPath = Directory.Exists(_viewModel.LocalRestoreRoot)
            ? _viewModel.LocalRestoreRoot
            : RestoreEngine.GetDefaultLocalRestoreRoot(_viewModel.BackupRoot);
        dialog.ShowNewFolderButton = true;

        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            _viewModel.LocalRestoreRoot = dialog.SelectedPath;
            // Picking a folder also turns the cache on, which enables the bound path box.
            _viewModel.UseLocalRestore = true;
        }
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (RestorePlanItemViewModel item in _viewModel.Items)
        {
            item.IsSelected = true;
        }

        // Brings the totals up to date after the bulk change.
        _viewModel.RefreshSummary();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (RestorePlanItemViewModel item in _viewModel.Items)
        {
            item.IsSelected = false;
        }

        _viewModel.RefreshSummary();
    }

    private async void ProceedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            return;
        }

        // The gates run in this order: a non-empty selection, cache space (which may switch the
        // cache off), then confirmation. Only after all three is _running set.
        List<RestorePlanItemViewModel> selected = _viewModel.Items.Where(item => item.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Select at least one restore item.", "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A false result means the user declined; a true result may have set UseLocalRestore to
        // false, and the options below read it afterwards.
        if (!EnsureLocalRestoreCacheSpace(selected))
        {
            return;
        }

        if (MessageBox.Show(this, $"Restore {selected.Count} selected item(s)? Existing files may be overwritten.", "Start restore", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _running = true;
        SetMascotState(true);
        try
        {
            foreach (RestorePlanItemViewModel item in _viewModel.Items)
            {
                // Unticked rows show Skipped and ticked rows show Pending until the engine reports
                // back.
                item.Status = item.IsSelected ? RestoreItemStatus.Pending : RestoreItemStatus.Skipped;
            }

            // ManifestOverride ties this run to the restore point that was previewed.
            RestoreOptions options = new()
            {
                BackupRoot = _viewModel.BackupRoot,
                ManifestOverride = _activeManifest,
                DryRun = false,
                WorkRoot = _arguments.WorkRoot,
                UseLocalRestoreCache = _viewModel.UseLocalRestore,
                LocalRestoreRoot = _viewModel.LocalRestoreRoot
            };
            // Overrides are sent for every row, but ItemIds limits what is restored to the ticked
            // ones. The indexer means a repeated id keeps the last path.
            foreach (RestorePlanItemViewModel item in _viewModel.Items)
            {
                options.DestinationOverrides[item.Id] = item.DestinationPath;
            }
            foreach (RestorePlanItemViewModel item in selected)
            {
                options.ItemIds.Add(item.Id);
            }

            _viewModel.ProgressValue = 0;
            _viewModel.CurrentOperation = "Restore started...";
            _viewModel.StatusText = string.Empty;
            _viewModel.FilesText = string.Empty;
            _viewModel.SizeText = string.Empty;

            // Created on the UI thread, so the callbacks are posted back to it even though the
            // engine runs on a worker. A blank message keeps the previous operation text, while
            // null file and size texts clear those lines.
            Progress<RestoreProgress> progressReporter = new(progress =>
            {
                _viewModel.ProgressValue = progress.Percent;
                if (!string.IsNullOrWhiteSpace(progress.Message))
                {
                    _viewModel.CurrentOperation = progress.Message;
                }

                _viewModel.FilesText = progress.FilesText ?? string.Empty;
                _viewModel.SizeText = progress.SizeText ?? string.Empty;
            });

            // Task.Run keeps the window responsive while the engine works.
            RestoreRunResult result = await Task.Run(() => _engine.RunAsync(options, progressReporter));

            _viewModel.LogPath = result.LogPath;
            foreach (RestorePlanItem resultItem in result.Items)
            {
                // Results are matched to rows by id, ignoring case; results with no matching row
                // are ignored.
                RestorePlanItemViewModel? uiItem = _viewModel.Items.FirstOrDefault(item => item.Id.Equals(resultItem.Id, StringComparison.OrdinalIgnoreCase));
                if (uiItem is not null)
                {
                    uiItem.Status = resultItem.Status;
                }
            }
            // Forces a full bar whatever percentage the engine last reported.
            _viewModel.ProgressValue = 100;
            if (result.Warnings.Count == 0)
            {
                _viewModel.CurrentOperation = "Restore finished OK.";
                _viewModel.StatusText = "Done.";
                SetStatusLogLink(false);
            }
            else
            {
                _viewModel.CurrentOperation = "Restore finished with warnings.";
                _viewModel.StatusText = $"Warnings: {result.Warnings.Count}. Open log for details.";
                // The status line becomes a log link only when there are warnings.
                SetStatusLogLink(true);
                MessageBox.Show(this, "Restore finished with warnings. Open the log for details.", "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception exception)
        {
            _viewModel.CurrentOperation = "Restore failed.";
            _viewModel.StatusText = exception.Message;
            SetStatusLogLink(false);
            MessageBox.Show(this, exception.Message, "Restore failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _running = false;
            SetMascotState(false);
        }
    }

    /// <summary>
    /// Returns true to continue the restore. The check is skipped when the cache is off, when no
    /// selected item has a known positive size, or when free space cannot be read. When space is
    /// short, the user either stops (false) or continues with the cache switched off (true).
    /// </summary>
    private bool EnsureLocalRestoreCacheSpace(IReadOnlyList<RestorePlanItemViewModel> selected)
    {
        if (!_viewModel.UseLocalRestore)
        {
            return true;
        }

        // `is > 0` skips null and non-positive sizes. For example, sizes 100, null, 0 and 50 give
        // 150.
        long required = selected.Where(item => item.Bytes is > 0).Sum(item => item.Bytes!.Value);
        if (required <= 0)
        {
            return true;
        }

        long? available = FolderSizeEstimator.GetAvailableBytesForPath(_viewModel.LocalRestoreRoot);
        if (available is null)
        {
            return true;
        }

        // Free space is compared against the requirement plus whatever reserve ApplySpaceReserve
        // adds.
        long withReserve = FolderSizeEstimator.ApplySpaceReserve(required);
        if (available.Value >= withReserve)
        {
            return true;
        }

        if (MessageBox.Show(
                this,
                "Local restore cache does not have enough free space." + Environment.NewLine +
                Environment.NewLine +
                "Required: " + FolderSizeEstimator.FormatBytes(withReserve) + Environment.NewLine +
                "Available: " + FolderSizeEstimator.FormatBytes(available.Value) + Environment.NewLine +
                Environment.NewLine +
                "Restore directly from the backup source instead?",
                "Restore",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return false;
        }

        _viewModel.UseLocalRestore = false;
        return true;
    }

    /// <summary>
    /// Used only for the preview. It starts from the command-line options and overlays the window's
    /// current cache settings and active manifest.
    /// </summary>
    private RestoreOptions BuildOptions(bool dryRun)
    {
        RestoreOptions options = _arguments.ToOptions(_viewModel.BackupRoot, dryRun);
        options.UseLocalRestoreCache = _viewModel.UseLocalRestore;
        options.LocalRestoreRoot = _viewModel.LocalRestoreRoot;
        options.ManifestOverride = _activeManifest;
        return options;
    }

    private void OpenLogButton_Click(object sender, RoutedEventArgs e)
    {
        OpenLog();
    }

    private void StatusTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OpenLog();
    }

    /// <summary>
    /// Does nothing without an existing log file; shell execution opens the file with its
    /// associated program.
    /// </summary>
    private void OpenLog()
    {
        if (string.IsNullOrWhiteSpace(_viewModel.LogPath) || !File.Exists(_viewModel.LogPath))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(_viewModel.LogPath) { UseShellExecute = true });
    }

    /// <summary>
    /// Only changes the look of the status line; its click handler is always attached and opens any
    /// existing log.
    /// </summary>
    private void SetStatusLogLink(bool enabled)
    {
        StatusTextBlock.Cursor = enabled ? Cursors.Hand : Cursors.Arrow;
        StatusTextBlock.TextDecorations = enabled ? TextDecorations.Underline : null;
        StatusTextBlock.Foreground = enabled
            ? new SolidColorBrush(Color.FromRgb(253, 186, 116))
            : new SolidColorBrush(Color.FromRgb(203, 213, 225));
        StatusTextBlock.ToolTip = enabled ? "Open restore log" : null;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the context menu on a left click, since a context menu otherwise opens only on a
        // right click.
        SettingsButton.ContextMenu!.IsOpen = true;
    }

    /// <summary>
    /// After the NAS access dialog is confirmed, reconnects and reloads so that the new access
    /// applies to the manifest read.
    /// </summary>
    private async void NasAccessMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (new RestoreNasAccessWindow { Owner = this }.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _nasConnections.EnsureConnectionForPath(_viewModel.BackupRoot);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "NAS Access", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await LoadPlanAsync();
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        RestoreHelpService.ShowHelp(this);
    }

    /// <summary>
    /// Uses the highlighted row, not the checkbox state; edits are refused during a run.
    /// </summary>
    private void RestoreItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_running || RestoreItemsList.SelectedItem is not RestorePlanItemViewModel item)
        {
            return;
        }

        EditDestination(item);
    }

    /// <summary>
    /// Builds a modal dialog in code. OK rejects a blank path, and only OK commits the trimmed
    /// text; setting DialogResult closes the dialog.
    /// </summary>
    private void EditDestination(RestorePlanItemViewModel item)
    {
        Window dialog = new()
        {
            Title = "Restore destination",
            Owner = this,
            Width = 760,
            Height = 190,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White,
            FontFamily = FontFamily
        };

        Grid grid = new() { Margin = new Thickness(16) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock nameText = new()
        {
            Text = item.Kind + ": " + item.DisplayName,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetColumnSpan(nameText, 2);
        grid.Children.Add(nameText);

        TextBox pathBox = new()
        {
            Text = item.DestinationPath,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12.5,
            Padding = new Thickness(8, 5, 8, 5),
            MinHeight = 32
        };
        Grid.SetRow(pathBox, 1);
        grid.Children.Add(pathBox);

        Button browseButton = new()
        {
            Content = "...",
            Width = 42,
            Height = 32,
            Margin = new Thickness(10, 0, 0, 0)
        };
        browseButton.Click += (_, _) =>
        {
            // A cancelled browse returns null and leaves the typed text unchanged.
            string? selected = BrowseDestinationForItem(item, pathBox.Text);
            if (!string.IsNullOrWhiteSpace(selected))
            {
                pathBox.Text = selected;
            }
        };
        Grid.SetRow(browseButton, 1);
        Grid.SetColumn(browseButton, 1);
        grid.Children.Add(browseButton);

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        Button okButton = new()
        {
            Content = "OK",
            Width = 86,
            Height = 32
        };
        Button cancelButton = new()
        {
            Content = "Cancel",
            Width = 86,
            Height = 32,
            Margin = new Thickness(8, 0, 0, 0)
        };
        okButton.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(pathBox.Text))
            {
                MessageBox.Show(dialog, "Destination path is empty.", "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            dialog.DialogResult = true;
        };
        cancelButton.Click += (_, _) => dialog.DialogResult = false;
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        Grid.SetRow(buttons, 2);
        Grid.SetColumnSpan(buttons, 2);
        grid.Children.Add(buttons);

        dialog.Content = grid;
        // Selecting the text first means typing replaces the whole path.
        pathBox.SelectAll();
        pathBox.Focus();

        if (dialog.ShowDialog() == true)
        {
            item.DestinationPath = pathBox.Text.Trim();
        }
    }

    /// <summary>
    /// For file items, keeps the file name from the item's committed destination and appends it to
    /// the picked folder. For example, C:\Data\report.txt with D:\Restore picked gives
    /// D:\Restore\report.txt.
    /// </summary>
    private static string? BrowseDestinationForItem(RestorePlanItemViewModel item, string currentPath)
    {
        using WinForms.FolderBrowserDialog dialog = new()
        {
            Description = "Select restore destination",
            UseDescriptionForTitle = true,
            SelectedPath = FindExistingFolder(currentPath),
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() != WinForms.DialogResult.OK)
        {
            return null;
        }

        if (item.ItemKind == RestoreItemKind.File)
        {
            // The name comes from item.DestinationPath, not from currentPath, so a name typed in
            // the box but not yet committed is not used.
            string fileName = Path.GetFileName(item.DestinationPath);
            return string.IsNullOrWhiteSpace(fileName)
                ? dialog.SelectedPath
                : Path.Combine(dialog.SelectedPath, fileName);
        }

        return dialog.SelectedPath;
    }

    /// <summary>
    /// Returns the nearest existing folder on the path, or the desktop. For example,
    /// C:\A\B\file.txt with only C:\A present returns C:\A.
    /// </summary>
    private static string FindExistingFolder(string path)
    {
        if (Directory.Exists(path))
        {
            return path;
        }

        string? current = path;
        // A path without a trailing backslash has its last segment dropped once before the walk
        // starts.
        if (!string.IsNullOrWhiteSpace(current) && !current.EndsWith("\\", StringComparison.Ordinal))
        {
            current = Path.GetDirectoryName(current) ?? current;
        }

        while (!string.IsNullOrWhiteSpace(current))
        {
            if (Directory.Exists(current))
            {
                return current;
            }

            // GetDirectoryName returns null at the root, which ends the loop.
            current = Path.GetDirectoryName(current);
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    /// <summary>
    /// Each image is shown only if it has a source, so a missing image leaves that state with
    /// nothing visible.
    /// </summary>
    private void SetMascotState(bool isWorking)
    {
        RestoreMascotWorkingImage.Visibility = isWorking && RestoreMascotWorkingImage.Source is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        RestoreMascotIdleImage.Visibility = !isWorking && RestoreMascotIdleImage.Source is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// DisplayName feeds the picker's DisplayMemberPath, and the id is what the reloads match on.
    /// </summary>
    private sealed record RestorePointChoice(string RestorePointId, string DisplayName);
}
