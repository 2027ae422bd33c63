/*
 * The rules the restore jobs rest on: how the command line becomes options, which items a run
 * selects, how it fails, and the sizes behind the local cache check.
 */
using Bravonix.AdminBackup.Core.Models;
using Bravonix.AdminBackup.Core.Services;

namespace Bravonix.AdminBackup.Restore.Tests;

public sealed class RestoreRulesTests
{
    [Fact]
    public void CommandLine_ListsOnlyValues_AndChoosesTheCacheByBackupRoot()
    {
        // Trace: "a, b;;c" splits on commas and semicolons, is trimmed and drops empty pieces. The
        // following bare "d" also counts as an --only value. "-ONLY" with one dash and upper case
        // still adds "e".
        RestoreCommandLine arguments = RestoreCommandLine.Parse(["--only", "a, b;;c", "d", "-ONLY", "e", "--run", "--dry-run"]);
        // dryRun is false here because --run was given, yet DryRun is asserted true, so the
        // --dry-run flag wins over the argument.
        RestoreOptions options = arguments.ToOptions(@"\\nas\backups\week1", dryRun: !arguments.Run);

        Assert.Equal(["a", "b", "c", "d", "e"], options.Only);
        Assert.True(options.DryRun);
        // A UNC backup root turns the cache on by default. LocalRestoreRoot stays null so the
        // default folder is derived later.
        Assert.True(options.UseLocalRestoreCache);
        Assert.Null(options.LocalRestoreRoot);
        // A plain relative root leaves the cache off.
        Assert.False(arguments.ToOptions("backup", dryRun: false).UseLocalRestoreCache);
        // --no-local-restore turns the cache off even for a forward-slash network root.
        Assert.False(RestoreCommandLine.Parse(["--no-local-restore"]).ToOptions("//nas/backups", false).UseLocalRestoreCache);
        // --run counts no matter where --dry-run appears relative to it.
        Assert.True(RestoreCommandLine.Parse(["--dry-run", "--run", "--local-restore", "--yes"]).Run);
        // The default cache is the temp folder, then "IAB Restore Cache", then the backup root's
        // last segment. A trailing backslash does not change that segment.
        Assert.Equal(Path.Combine(Path.GetTempPath(), "IAB Restore Cache", "week1"), RestoreEngine.GetDefaultLocalRestoreRoot(@"\\nas\backups\week1\"));
    }

    [Fact]
    public async Task Preview_SelectsByItemIdsAndOnly_AndFailsItemsWithMissingArchives()
    {
        using BackupFolder folder = BackupFolder.CreateWithDocumentsAndOutlook();
        File.Delete(folder.PathOf("backup", "outlook.zip"));
        RestoreOptions options = new() { BackupRoot = folder.PathOf("backup") };
        // --only entries match an item's display name ignoring case.
        options.Only.Add("OUTLOOK.PST");
        // Destination overrides are keyed by item id, and "PST" matches the id "pst" ignoring
        // case.
        options.DestinationOverrides["PST"] = folder.PathOf("moved.pst");

        RestoreRunResult preview = await new RestoreEngine().PreviewAsync(options);

        // Items keep manifest order. Documents is unselected and so Skipped. The pst item is
        // selected but its archive is gone, so it is Failed and the preview fails.
        Assert.Equal([RestoreItemStatus.Skipped, RestoreItemStatus.Failed], preview.Items.Select(item => item.Status));
        Assert.Equal(folder.PathOf("moved.pst"), preview.Items[1].DestinationPath);
        Assert.Equal("Outlook.pst: archive outlook.zip is missing.", Assert.Single(preview.Warnings));
        Assert.False(preview.Success);
        // A preview writes no log, so LogPath stays null.
        Assert.Null(preview.LogPath);

        options.Only.Clear();
        // ItemIds selects by id. With the pst item unselected, its missing archive no longer fails
        // the preview.
        options.ItemIds.Add("Documents");
        preview = await new RestoreEngine().PreviewAsync(options);
        Assert.Equal([RestoreItemStatus.Pending, RestoreItemStatus.Skipped], preview.Items.Select(item => item.Status));
        Assert.True(preview.Success);
    }

    [Fact]
    public async Task Run_FailsTheItemWithAnUnreadableArchive_AndCleansUp()
    {
        using BackupFolder folder = BackupFolder.CreateWithDocumentsAndOutlook();
        // Plain text under the archive's name, so opening it as a zip fails.
        File.WriteAllText(folder.PathOf("backup", "documents.zip"), "not a zip");
        RestoreOptions options = new()
        {
            BackupRoot = folder.PathOf("backup"),
            WorkRoot = folder.PathOf("work"),
            UseLocalRestoreCache = true,
            LocalRestoreRoot = folder.PathOf("cache")
        };

        RestoreRunResult result = await new RestoreEngine().RunAsync(options);

        Assert.False(result.Success);
        // The bad archive fails only its own item; the next item is still restored.
        Assert.Equal([RestoreItemStatus.Failed, RestoreItemStatus.Restored], result.Items.Select(item => item.Status));
        Assert.StartsWith("Documents: ", Assert.Single(result.Warnings));
        Assert.Equal("mail", File.ReadAllText(folder.PathOf("target", "Outlook.pst")));
        // The cache is emptied even after a failed item, and the work root holds only the log that
        // the result points to.
        Assert.Empty(Directory.GetFileSystemEntries(folder.PathOf("cache")));
        Assert.Equal([result.LogPath], Directory.GetFileSystemEntries(folder.PathOf("work")));
    }

    [Fact]
    public async Task LoadManifest_WithoutManifest_ThrowsNamingIt()
    {
        using BackupFolder folder = new();

        // The message names the missing manifest.json rather than just the folder.
        FileNotFoundException missing = await Assert.ThrowsAsync<FileNotFoundException>(() => new RestoreEngine().LoadManifestAsync(folder.Root));

        Assert.Contains("manifest.json", missing.Message);
    }

    [Fact]
    public void Sizes_AreFormatted1024Based_WithAReserve_AndFreeSpaceOfTheNearestFolder()
    {
        // Values under 1024 print as whole bytes. Larger values use 1024-based units with one
        // decimal, e.g. 1536 / 1024 = 1.5 KB.
        Assert.Equal(["512 B", "1.5 KB", "20.0 MB", "1.0 GB"], new long[] { 512, 1536, 20 * 1024 * 1024, 1L << 30 }.Select(FolderSizeEstimator.FormatBytes));
        // The reserve adds a tenth: 1000 becomes 1100.
        Assert.Equal(1100, FolderSizeEstimator.ApplySpaceReserve(1000));
        // The path does not exist, yet free space is still positive, so it comes from the nearest
        // existing folder above it.
        Assert.True(FolderSizeEstimator.GetAvailableBytesForPath(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "cache")) > 0);
        // A whitespace-only path yields null instead of a size.
        Assert.Null(FolderSizeEstimator.GetAvailableBytesForPath(" "));
    }
}
