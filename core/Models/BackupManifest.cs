/*
 * The contents of a backup folder's manifest.json: the restorable items and, in a week folder of a
 * scheduled backup, the set of Full and Differential snapshots. Archive paths are relative to the
 * folder of the manifest that names them.
 */
namespace Bravonix.AdminBackup.Core.Models;

public sealed class BackupManifest
{
    public List<BackupManifestItem> Items { get; set; } = [];

    /// <summary>
    /// Null unless the folder is a scheduled set.
    /// </summary>
    public ScheduledBackupSet? ScheduledSet { get; set; }
}

public sealed class BackupManifestItem
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public RestoreItemKind Kind { get; set; }
    public string? Group { get; set; }
    public string SourcePath { get; set; } = "";
    public List<string> Archives { get; set; } = [];
    public long? Bytes { get; set; }
}

public sealed class ScheduledBackupSet
{
    public List<ScheduledSnapshot> Snapshots { get; set; } = [];
}

/// <summary>
/// One run of a scheduled backup; Folder holds its own manifest.json, relative to the week folder.
/// </summary>
public sealed class ScheduledSnapshot
{
    public string Id { get; set; } = "";
    public ScheduledSnapshotKind Kind { get; set; }
    public DateTime StartedAt { get; set; }
    public string Folder { get; set; } = "";
    public bool Completed { get; set; }
}
