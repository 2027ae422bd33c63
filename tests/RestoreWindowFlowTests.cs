/*
 * The restore window's job without WPF: the calls RestoreWindow makes on load (manifest, preview,
 * rows) and on Proceed (space check, selected ids, destinations, progress, statuses by id).
 */
using Bravonix.AdminBackup.Core.Models;
using Bravonix.AdminBackup.Core.Services;

namespace Bravonix.AdminBackup.Restore.Tests;

public sealed class RestoreWindowFlowTests
{
    /// <summary>
    /// Records reports synchronously in call order. This differs from Progress&lt;T&gt;, which
    /// posts through a synchronization context, so the list is complete as soon as RunAsync
    /// returns.
    /// </summary>
    private sealed class ProgressLog : IProgress<RestoreProgress>
    {
        public List<RestoreProgress> Reports { get; } = [];

        public void Report(RestoreProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task LoadPreviewTickAndProceed_RestoresTheTickedRowsToTheirDestinations()
    {
        using BackupFolder folder = BackupFolder.CreateWithDocumentsAndOutlook();
        string backupRoot = folder.PathOf("backup");
        // --only pst preselects just the pst row; the other rows are still listed, unticked.
        RestoreCommandLine arguments = RestoreCommandLine.Parse(["--only", "pst", "--work-root", folder.RelativePathOf("work")]);
        RestoreEngine engine = new();
        RestoreWindowViewModel viewModel = new()
        {
            BackupRoot = backupRoot,
            LocalRestoreRoot = folder.PathOf("cache"),
            UseLocalRestore = true
        };

        // LoadPlanAsync
        BackupManifest manifest = await engine.LoadManifestAsync(backupRoot);
        // Preview options come from the command line as a dry run. The view model's cache settings
        // and the already loaded manifest then replace the defaults, so the manifest is read only
        // once.
        RestoreOptions previewOptions = arguments.ToOptions(backupRoot, dryRun: true);
        previewOptions.UseLocalRestoreCache = viewModel.UseLocalRestore;
        previewOptions.LocalRestoreRoot = viewModel.LocalRestoreRoot;
        previewOptions.ManifestOverride = manifest;
        RestoreRunResult preview = await engine.PreviewAsync(previewOptions);
        foreach (RestorePlanItem item in preview.Items)
        {
            RestorePlanItemViewModel row = new(item);
            // Without this handler, ticking a row would leave the summary showing the old count
            // and size.
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(RestorePlanItemViewModel.IsSelected))
                {
                    viewModel.RefreshSummary();
                }
            };
            viewModel.Items.Add(row);
        }
        // The summary is computed once after all rows exist, since no selection has changed yet.
        viewModel.RefreshSummary();

        RestorePlanItemViewModel documents = viewModel.Items.Single(row => row.Id == "documents");
        RestorePlanItemViewModel pst = viewModel.Items.Single(row => row.Id == "pst");
        Assert.Equal(("User folders", "Folder", false), (documents.GroupName, documents.Kind, documents.IsSelected));
        Assert.True(pst.IsSelected);
        // The summary counts ticked rows and sums their manifest sizes: only the pst row, 1 KB.
        Assert.Equal("Restore items (1) · 1.0 KB", viewModel.SummaryText);
        Assert.False(File.Exists(pst.DestinationPath));

        documents.IsSelected = true;
        // Ticking documents adds its 2 KB: 1 + 2 = 3.0 KB over two items.
        Assert.Equal("Restore items (2) · 3.0 KB", viewModel.SummaryText);
        Assert.Equal("2.0 KB", documents.SizeText);
        documents.DestinationPath = folder.PathOf("elsewhere");

        // ProceedButton_Click
        List<RestorePlanItemViewModel> selected = viewModel.Items.Where(row => row.IsSelected).ToList();
        // Required space is the ticked bytes plus the reserve, about 3072 plus a tenth.
        // Bytes!.Value assumes every ticked row has a known size.
        long required = FolderSizeEstimator.ApplySpaceReserve(selected.Sum(row => row.Bytes!.Value));
        Assert.True(FolderSizeEstimator.GetAvailableBytesForPath(viewModel.LocalRestoreRoot) >= required);
        RestoreOptions options = new()
        {
            BackupRoot = backupRoot,
            ManifestOverride = manifest,
            WorkRoot = arguments.WorkRoot,
            UseLocalRestoreCache = viewModel.UseLocalRestore,
            LocalRestoreRoot = viewModel.LocalRestoreRoot
        };
        // Overrides are set for every row, ticked or not; only the ids added below are restored.
        foreach (RestorePlanItemViewModel row in viewModel.Items)
        {
            options.DestinationOverrides[row.Id] = row.DestinationPath;
        }
        foreach (RestorePlanItemViewModel row in selected)
        {
            // Ids are sent upper-cased, and the run still finds them, so id selection ignores
            // case.
            options.ItemIds.Add(row.Id.ToUpperInvariant());
        }

        ProgressLog progress = new();
        RestoreRunResult result = await engine.RunAsync(options, progress);
        foreach (RestorePlanItem resultItem in result.Items)
        {
            // Results are matched back to rows ignoring case, because the ids went out
            // upper-cased.
            viewModel.Items.Single(row => row.Id.Equals(resultItem.Id, StringComparison.OrdinalIgnoreCase)).Status = resultItem.Status;
        }

        Assert.True(result.Success);
        Assert.Empty(result.Warnings);
        Assert.All(viewModel.Items, row => Assert.Equal(RestoreItemStatus.Restored, row.Status));
        Assert.Equal("alpha", File.ReadAllText(folder.PathOf("elsewhere", "a.txt")));
        Assert.Equal("mail", File.ReadAllText(folder.PathOf("target", "Outlook.pst")));
        // Documents went to the overridden folder, so its default target was never created.
        Assert.False(Directory.Exists(folder.PathOf("target", "Documents")));
        // One report per item: 50 after the first of two, 100 after the second.
        Assert.Equal([50, 100], progress.Reports.Select(report => report.Percent));
        // The counts are actual file totals, not manifest sizes: alpha 5 + beta 4 + mail 4 = 13
        // bytes in 3 files.
        Assert.Equal(("Restoring Outlook.pst...", "3 files", "13 B"),
            (progress.Reports[1].Message, progress.Reports[1].FilesText, progress.Reports[1].SizeText));
        Assert.Contains("Restore finished: 2 of 2 item(s) restored, 0 warning(s).", File.ReadAllText(result.LogPath!));
    }
}
