/*
 * IAR.exe without a window: the command line parsed as App does, then the headless runner's exit
 * codes.
 */
namespace Bravonix.AdminBackup.Restore.Tests;

public sealed class HeadlessRestoreTests
{
    /// <summary>
    /// Mirrors the app's startup path: parse the arguments, then pass the parsed backup root to the
    /// headless runner. The null-forgiving operator relies on every call here supplying --backup.
    /// </summary>
    private static Task<int> RunAsync(params string[] args)
    {
        RestoreCommandLine arguments = RestoreCommandLine.Parse(args);
        return HeadlessRestoreRunner.RunAsync(arguments, arguments.BackupRoot!);
    }

    [Fact]
    public async Task Preview_WritesNothing_AndExitsByOutcome()
    {
        using BackupFolder folder = BackupFolder.CreateWithDocumentsAndOutlook();
        string backup = folder.RelativePathOf("backup");

        // Without --run the runner only previews. Exit code 0 with no target folder created shows
        // that a preview writes nothing.
        Assert.Equal(0, await RunAsync("--no-gui", "--backup", backup, "--only", "documents"));
        Assert.False(Directory.Exists(folder.PathOf("target")));

        // Removing the pst archive makes only that item unrestorable.
        File.Delete(folder.PathOf("backup", "outlook.zip"));
        // Limited to documents, the preview still exits 0 because the missing archive belongs to
        // an unselected item. Without --only the pst item is selected and fails, giving exit 1.
        Assert.Equal(0, await RunAsync("--no-gui", "--backup", backup, "--only", "documents"));
        Assert.Equal(1, await RunAsync("--no-gui", "--backup", backup));

        Directory.CreateDirectory(folder.PathOf("empty"));
        // A folder without a manifest gives exit 2, separate from 1 for a failed item.
        Assert.Equal(2, await RunAsync("--no-gui", "--backup", folder.RelativePathOf("empty")));
    }

    [Fact]
    public async Task Run_RestoresFolderAndFileItems_ThroughTheLocalCache()
    {
        using BackupFolder folder = BackupFolder.CreateWithDocumentsAndOutlook();

        // One folder item and one single-file item are selected with a single comma-separated
        // --only value.
        int exitCode = await RunAsync("--run", "--yes", "--no-gui", "--backup", folder.RelativePathOf("backup"),
            "--only", "documents,Outlook.pst", "--work-root", folder.RelativePathOf("work"),
            "--local-restore", folder.RelativePathOf("cache"));

        Assert.Equal(0, exitCode);
        Assert.Equal("alpha", File.ReadAllText(folder.PathOf("target", "Documents", "a.txt")));
        Assert.Equal("beta", File.ReadAllText(folder.PathOf("target", "Documents", "sub", "b.txt")));
        Assert.Equal("mail", File.ReadAllText(folder.PathOf("target", "Outlook.pst")));
        // The cache folder used by the run is left empty once it ends.
        Assert.Empty(Directory.GetFileSystemEntries(folder.PathOf("cache")));
        // The work root holds exactly one entry, the run log, named restore- followed by eight
        // digits, a dash and six digits.
        string log = Assert.Single(Directory.GetFileSystemEntries(folder.PathOf("work")));
        Assert.Matches(@"restore-\d{8}-\d{6}\.log$", log);
    }

    [Fact]
    public async Task Run_FileThatCannotBeWritten_WarnsInTheLog_AndRestoresTheRest()
    {
        using BackupFolder folder = BackupFolder.CreateWithDocumentsAndOutlook();
        // A directory occupying the pst's target path blocks writing that file, while the
        // documents folder can still be restored.
        Directory.CreateDirectory(folder.PathOf("target", "Outlook.pst"));

        int exitCode = await RunAsync("--run", "--yes", "--backup", folder.RelativePathOf("backup"),
            "--work-root", folder.RelativePathOf("work"), "--no-local-restore");

        // Exit 3 marks a run that finished with warnings, distinct from 1 for a failed preview and
        // 2 for a missing manifest.
        Assert.Equal(3, exitCode);
        Assert.Equal("alpha", File.ReadAllText(folder.PathOf("target", "Documents", "a.txt")));
        string log = File.ReadAllText(Assert.Single(Directory.GetFiles(folder.PathOf("work"))));
        // The log carries both the warning line with the blocked path and the item's result line
        // ending in Warning.
        Assert.Contains("Warning: Outlook.pst: could not write " + folder.PathOf("target", "Outlook.pst"), log);
        Assert.Contains("Outlook.pst (pst) -> " + folder.PathOf("target", "Outlook.pst") + ": Warning", log);
    }
}
