/*
 * One row of the restore list. A row starts ticked unless the preview skipped its item (so --only
 * preselects in the window too); the destination, status and tick change while the window is open.
 */
using System.ComponentModel;
using Bravonix.AdminBackup.Core.Models;
using Bravonix.AdminBackup.Core.Services;

namespace Bravonix.AdminBackup.Restore;

public sealed class RestorePlanItemViewModel : INotifyPropertyChanged
{
    private string _destinationPath;
    private RestoreItemStatus _status;
    private bool _isSelected;

    public RestorePlanItemViewModel(RestorePlanItem item)
    {
        Id = item.Id;
        DisplayName = item.DisplayName;
        ItemKind = item.Kind;
        GroupName = item.GroupName;
        Bytes = item.Bytes;
        _destinationPath = item.DestinationPath;
        _status = item.Status;
        _isSelected = item.Status != RestoreItemStatus.Skipped;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }
    public string DisplayName { get; }
    public RestoreItemKind ItemKind { get; }

    /// <summary>
    /// Display text of the kind.
    /// </summary>
    public string Kind => ItemKind.ToString();

    public string GroupName { get; }
    public long? Bytes { get; }

    /// <summary>
    /// The backup size recorded in the manifest; blank when unknown.
    /// </summary>
    public string SizeText => Bytes is null ? "" : FolderSizeEstimator.FormatBytes(Bytes.Value);

    public string DestinationPath
    {
        get => _destinationPath;
        set
        {
            _destinationPath = value;
            OnPropertyChanged(nameof(DestinationPath));
        }
    }

    public RestoreItemStatus Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
