/*
 * A week folder of a scheduled set: a Full, a completed Differential and one that did not complete.
 */
using Bravonix.AdminBackup.Core.Models;
using Bravonix.AdminBackup.Core.Services;

namespace Bravonix.AdminBackup.Restore.Tests;

public sealed class ScheduledBackupSetTests
{
    /// <summary>
    /// Three snapshots in the top manifest, whose own item list is empty, with the last not
    /// completed. Each snapshot folder holds its own manifest and archives.
    /// </summary>
    private static BackupFolder CreateWeekFolder()
    {
        BackupFolder folder = new();
        string documents = folder.PathOf("target", "Documents");
        folder.WriteManifest("week", new
        {
            items = Array.Empty<object>(),
            scheduledSet = new
            {
                snapshots = new object[]
                {
                    new { id = "full", kind = "Full", startedAt = "2026-12-06T22:00:00", folder = "Full", completed = true },
                    new { id = "d1", kind = "Differential", startedAt = "2026-12-07T22:00:00", folder = "Diff1", completed = true },
                    new { id = "d2", kind = "Differential", startedAt = "2026-12-08T22:00:00", folder = "Diff2", completed = false }
                }
            }
        });
        // Full holds a.txt and b.txt. Diff1 replaces a.txt and adds a notes item. Diff2 changes
        // a.txt again but never completed.
        folder.AddZip("week/Full/documents.zip", ("a.txt", "full a"), ("b.txt", "full b"));
        folder.WriteManifest("week/Full", new { items = new[] { BackupFolder.Item("documents", "Documents", "Folder", "User folders", documents, 10, "documents.zip") } });
        folder.AddZip("week/Diff1/documents.zip", ("a.txt", "d1 a"));
        folder.AddZip("week/Diff1/notes.zip", ("notes.txt", "d1 notes"));
        folder.WriteManifest("week/Diff1", new
        {
            items = new[]
            {
                BackupFolder.Item("documents", "Documents", "Folder", "User folders", documents, 4, "documents.zip"),
                BackupFolder.Item("notes", "notes.txt", "File", "User folders", folder.PathOf("target", "notes.txt"), 8, "notes.zip")
            }
        });
        folder.AddZip("week/Diff2/documents.zip", ("a.txt", "d2 a"));
        folder.WriteManifest("week/Diff2", new { items = new[] { BackupFolder.Item("documents", "Documents", "Folder", "User folders", documents, 4, "documents.zip") } });
        return folder;
    }

    [Fact]
    public async Task Run_InWeekFolder_RestoresTheLatestCompletedDifferential()
    {
        using BackupFolder folder = CreateWeekFolder();
        RestoreCommandLine arguments = RestoreCommandLine.Parse(["--run", "--yes", "--backup", folder.RelativePathOf("week"),
            "--work-root", folder.RelativePathOf("work"), "--no-local-restore"]);

        // A week folder given as the backup root is restored at its latest completed snapshot, d1.
        Assert.Equal(0, await HeadlessRestoreRunner.RunAsync(arguments, arguments.BackupRoot!));

        // a.txt comes from Diff1 and b.txt is kept from Full because Diff1's archive lacks it.
        // Diff2's version of a.txt is ignored.
        Assert.Equal("d1 a", File.ReadAllText(folder.PathOf("target", "Documents", "a.txt")));
        Assert.Equal("full b", File.ReadAllText(folder.PathOf("target", "Documents", "b.txt")));
        Assert.Equal("d1 notes", File.ReadAllText(folder.PathOf("target", "notes.txt")));
    }

    [Fact]
    public void RestorePoints_AreTheCompletedSnapshots_AndEachBuildsItsOwnManifest()
    {
        using BackupFolder folder = CreateWeekFolder();
        string week = folder.PathOf("week");

        IReadOnlyList<ScheduledRestorePoint> points = ScheduledBackupSetService.GetRestorePoints(week);

        // Only completed snapshots are restore points, in set order; d2 is left out.
        Assert.Equal(["full", "d1"], points.Select(point => point.Id));
        // The display name is the kind followed by the start time, written day first with dots.
        Assert.Equal(["Full backup (06.12.2026 22:00:00)", "Differential backup (07.12.2026 22:00:00)"], points.Select(point => point.DisplayName));
        // The incomplete snapshot yields no manifest.
        Assert.Null(ScheduledBackupSetService.BuildRestoreManifest(week, "d2"));
        // Snapshot ids match ignoring case. Archive paths are made relative to the week folder by
        // prefixing the snapshot folder.
        BackupManifestItem fullDocuments = Assert.Single(ScheduledBackupSetService.BuildRestoreManifest(week, "FULL")!.Items);
        Assert.Equal([Path.Combine("Full", "documents.zip")], fullDocuments.Archives);
        BackupManifest differential = ScheduledBackupSetService.BuildRestoreManifest(week, "d1")!;
        // A differential item lists the Full archive first, then its own, so later contents
        // overlay the base.
        Assert.Equal([Path.Combine("Full", "documents.zip"), Path.Combine("Diff1", "documents.zip")], differential.Items[0].Archives);
        // Items present only in the differential, such as notes, join those from Full.
        Assert.Equal(["documents", "notes"], differential.Items.Select(item => item.Id));
        // A snapshot folder's own manifest has no scheduled set, so it offers no restore points.
        Assert.Empty(ScheduledBackupSetService.GetRestorePoints(folder.PathOf("week", "Full")));
    }
}
