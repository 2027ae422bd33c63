/*
 * State of the restore window that its XAML binds: the backup and cache folders, the progress
 * lines, the log and the rows. RefreshSummary counts the ticked rows and their recorded size for
 * the "Restore items (N)" text beside the Select all and Clear buttons.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Bravonix.AdminBackup.Core.Services;

namespace Bravonix.AdminBackup.Restore;

public sealed class RestoreWindowViewModel : INotifyPropertyChanged
{
    private string _backupRoot = "";
    private string _localRestoreRoot = "";
    private bool _useLocalRestore;
    private string _currentOperation = "";
    private string _statusText = "";
    private double _progressValue;
    private string _filesText = "";
    private string _sizeText = "";
    private string? _logPath;
    private string _summaryText = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<RestorePlanItemViewModel> Items { get; } = [];

    public string BackupRoot { get => _backupRoot; set => Set(ref _backupRoot, value); }
    public string LocalRestoreRoot { get => _localRestoreRoot; set => Set(ref _localRestoreRoot, value); }
    public bool UseLocalRestore { get => _useLocalRestore; set => Set(ref _useLocalRestore, value); }
    public string CurrentOperation { get => _currentOperation; set => Set(ref _currentOperation, value); }
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    /// <summary>
    /// 0 to 100.
    /// </summary>
    public double ProgressValue { get => _progressValue; set => Set(ref _progressValue, value); }

    public string FilesText { get => _filesText; set => Set(ref _filesText, value); }
    public string SizeText { get => _sizeText; set => Set(ref _sizeText, value); }
    public string? LogPath { get => _logPath; set => Set(ref _logPath, value); }

    /// <summary>
    /// For example "Restore items (3) · 1.2 GB"; sizes the manifest does not record count as 0.
    /// </summary>
    public string SummaryText { get => _summaryText; private set => Set(ref _summaryText, value); }

    public void RefreshSummary()
    {
        List<RestorePlanItemViewModel> selected = Items.Where(item => item.IsSelected).ToList();
        SummaryText = $"Restore items ({selected.Count}) · {FolderSizeEstimator.FormatBytes(selected.Sum(item => item.Bytes ?? 0))}";
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
