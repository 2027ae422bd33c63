/*
 * Restore points of a scheduled backup's week folder. The week folder's manifest.json lists the
 * snapshots; each snapshot folder holds a manifest.json of its own with items alone. Only a
 * completed snapshot is a restore point. A Differential point is restored as the latest Full
 * before it with the Differential's archives applied after the Full's.
 */
using Bravonix.AdminBackup.Core.Models;

namespace Bravonix.AdminBackup.Core.Services;

public static class ScheduledBackupSetService
{
    /// <summary>
    /// Empty for a folder without a scheduled set.
    /// </summary>
    public static IReadOnlyList<ScheduledRestorePoint> GetRestorePoints(string backupRoot)
    {
        return GetCompletedSnapshots(RestoreEngine.ReadManifest(backupRoot))
            .Select(snapshot => new ScheduledRestorePoint
            {
                Id = snapshot.Id,
                Kind = snapshot.Kind,
                StartedAt = snapshot.StartedAt,
                DisplayName = $"{snapshot.Kind} backup ({snapshot.StartedAt:dd.MM.yyyy HH:mm:ss})"
            })
            .ToList();
    }

    /// <summary>
    /// Null for an id that is no completed point. Archive paths come out relative to the week
    /// folder.
    /// </summary>
    public static BackupManifest? BuildRestoreManifest(string backupRoot, string restorePointId)
    {
        return BuildRestoreManifest(backupRoot, RestoreEngine.ReadManifest(backupRoot), restorePointId);
    }

    /// <summary>
    /// The same, from a root manifest the caller has already read.
    /// </summary>
    internal static BackupManifest? BuildRestoreManifest(string backupRoot, BackupManifest rootManifest, string restorePointId)
    {
        List<ScheduledSnapshot> snapshots = GetCompletedSnapshots(rootManifest);
        ScheduledSnapshot? point = snapshots.FirstOrDefault(snapshot => snapshot.Id.Equals(restorePointId, StringComparison.OrdinalIgnoreCase));
        if (point is null)
        {
            return null;
        }

        ScheduledSnapshot? full = point.Kind == ScheduledSnapshotKind.Full
            ? point
            : snapshots
                .Where(snapshot => snapshot.Kind == ScheduledSnapshotKind.Full && snapshot.StartedAt < point.StartedAt)
                .MaxBy(snapshot => snapshot.StartedAt);

        BackupManifest manifest = new();
        if (full is not null)
        {
            manifest.Items.AddRange(ReadSnapshotItems(backupRoot, full));
        }

        if (point != full)
        {
            foreach (BackupManifestItem change in ReadSnapshotItems(backupRoot, point))
            {
                BackupManifestItem? item = manifest.Items.FirstOrDefault(item => item.Id.Equals(change.Id, StringComparison.OrdinalIgnoreCase));
                if (item is null)
                {
                    manifest.Items.Add(change);
                }
                else
                {
                    item.Archives.AddRange(change.Archives);
                }
            }
        }

        return manifest;
    }

    internal static List<ScheduledSnapshot> GetCompletedSnapshots(BackupManifest rootManifest)
    {
        return rootManifest.ScheduledSet?.Snapshots.Where(snapshot => snapshot.Completed).ToList() ?? [];
    }

    private static List<BackupManifestItem> ReadSnapshotItems(string backupRoot, ScheduledSnapshot snapshot)
    {
        List<BackupManifestItem> items = RestoreEngine.ReadManifest(Path.Combine(backupRoot, snapshot.Folder)).Items;
        foreach (BackupManifestItem item in items)
        {
            item.Archives = item.Archives.Select(archive => Path.Combine(snapshot.Folder, archive)).ToList();
        }

        return items;
    }
}
