/*
 * A completed snapshot of a scheduled set that can be restored.
 */
namespace Bravonix.AdminBackup.Core.Models;

public sealed class ScheduledRestorePoint
{
    public string Id { get; set; } = "";
    public ScheduledSnapshotKind Kind { get; set; }
    public DateTime StartedAt { get; set; }
    public string DisplayName { get; set; } = "";
}

public enum ScheduledSnapshotKind
{
    Full,
    Differential
}
