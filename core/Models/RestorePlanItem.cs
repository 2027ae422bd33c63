/*
 * One manifest item as a restore sees it: where it goes, which archives it is built from, in
 * order, and how it fared.
 */
namespace Bravonix.AdminBackup.Core.Models;

public sealed class RestorePlanItem
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public RestoreItemKind Kind { get; set; }
    public string GroupName { get; set; } = "";
    public string DestinationPath { get; set; } = "";
    public long? Bytes { get; set; }
    public List<string> Archives { get; set; } = [];
    public RestoreItemStatus Status { get; set; }
}

public enum RestoreItemKind
{
    File,
    Folder
}

public enum RestoreItemStatus
{
    Pending,
    Skipped,
    Restored,
    Warning,
    Failed
}
