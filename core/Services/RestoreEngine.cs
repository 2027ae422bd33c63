/*
 * Reads a backup folder's manifest.json and restores its items. Each selected item's zip archives
 * are taken in order, copied to the local cache first when asked, extracted to a fresh folder under
 * the work root and copied over the item's destination, so a later archive (a Differential's
 * changes) overwrites what an earlier one (the Full) put there. A file that can't be written is a
 * warning and the restore goes on; an archive that is missing or can't be read fails its item. A
 * dry run only checks that the archives are there and writes nothing.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bravonix.AdminBackup.Core.Models;

namespace Bravonix.AdminBackup.Core.Services;

public sealed class RestoreEngine
{
    private const string ManifestFileName = "manifest.json";

    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Runs on a worker thread, since the backup folder may sit on a slow share.
    /// </summary>
    public Task<BackupManifest> LoadManifestAsync(string backupRoot)
    {
        return Task.Run(() => ReadManifest(backupRoot));
    }

    public Task<RestoreRunResult> PreviewAsync(RestoreOptions options)
    {
        options.DryRun = true;
        return RunAsync(options);
    }

    public async Task<RestoreRunResult> RunAsync(RestoreOptions options, IProgress<RestoreProgress>? progress = null)
    {
        BackupManifest manifest = options.ManifestOverride ?? await Task.Run(() => LoadLatestManifest(options.BackupRoot));
        RestoreRunResult result = new();
        foreach (BackupManifestItem manifestItem in manifest.Items)
        {
            result.Items.Add(new RestorePlanItem
            {
                Id = manifestItem.Id,
                DisplayName = manifestItem.DisplayName,
                Kind = manifestItem.Kind,
                GroupName = manifestItem.Group ?? "",
                DestinationPath = options.DestinationOverrides.TryGetValue(manifestItem.Id, out string? destination)
                    ? destination
                    : manifestItem.SourcePath,
                Bytes = manifestItem.Bytes,
                Archives = [.. manifestItem.Archives],
                Status = IsSelected(options, manifestItem) ? RestoreItemStatus.Pending : RestoreItemStatus.Skipped
            });
        }

        List<RestorePlanItem> selected = result.Items.Where(item => item.Status == RestoreItemStatus.Pending).ToList();
        if (options.DryRun)
        {
            foreach (RestorePlanItem item in selected)
            {
                string? missing = item.Archives.FirstOrDefault(archive => !File.Exists(Path.Combine(options.BackupRoot, archive)));
                if (missing is not null)
                {
                    item.Status = RestoreItemStatus.Failed;
                    result.Warnings.Add($"{item.DisplayName}: archive {missing} is missing.");
                }
            }
        }
        else
        {
            await Task.Run(() => Restore(options, selected, result, progress));
        }

        result.Success = result.Items.All(item => item.Status != RestoreItemStatus.Failed);
        return result;
    }

    /// <summary>
    /// A network path is restored through the local cache unless the user says otherwise.
    /// </summary>
    public static bool ShouldUseLocalRestoreCacheByDefault(string backupRoot)
    {
        return IsNetworkPath(backupRoot);
    }

    public static string GetDefaultLocalRestoreRoot(string backupRoot)
    {
        // Splits on both separators, so a \\server\share path names its folder off Windows too.
        string folderName = backupRoot.TrimEnd('\\', '/').Split('\\', '/')[^1];
        return Path.Combine(Path.GetTempPath(), "IAB Restore Cache", folderName);
    }

    /// <summary>
    /// True for \\server\share... or //server/....
    /// </summary>
    internal static bool IsNetworkPath(string path)
    {
        return path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
    }

    internal static BackupManifest ReadManifest(string folder)
    {
        string path = Path.Combine(folder, ManifestFileName);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{ManifestFileName} was not found in {folder}.", path);
        }

        return JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path), ManifestJsonOptions)
               ?? throw new InvalidDataException($"{path} is empty.");
    }

    /// <summary>
    /// The root manifest, or for a scheduled set the manifest of its latest completed point.
    /// </summary>
    private static BackupManifest LoadLatestManifest(string backupRoot)
    {
        BackupManifest rootManifest = ReadManifest(backupRoot);
        if (rootManifest.ScheduledSet is null)
        {
            return rootManifest;
        }

        ScheduledSnapshot? latest = ScheduledBackupSetService.GetCompletedSnapshots(rootManifest).MaxBy(snapshot => snapshot.StartedAt);
        return (latest is null ? null : ScheduledBackupSetService.BuildRestoreManifest(backupRoot, rootManifest, latest.Id)) ?? rootManifest;
    }

    private static bool IsSelected(RestoreOptions options, BackupManifestItem item)
    {
        return (options.ItemIds.Count == 0 || options.ItemIds.Contains(item.Id))
               && (options.Only.Count == 0 || options.Only.Any(only =>
                   only.Equals(item.Id, StringComparison.OrdinalIgnoreCase)
                   || only.Equals(item.DisplayName, StringComparison.OrdinalIgnoreCase)));
    }

    private static void Restore(RestoreOptions options, List<RestorePlanItem> selected, RestoreRunResult result, IProgress<RestoreProgress>? progress)
    {
        string workRoot = string.IsNullOrWhiteSpace(options.WorkRoot)
            ? Path.Combine(Path.GetTempPath(), "IAB Restore")
            : options.WorkRoot;
        string? cacheRoot = !options.UseLocalRestoreCache
            ? null
            : string.IsNullOrWhiteSpace(options.LocalRestoreRoot)
                ? GetDefaultLocalRestoreRoot(options.BackupRoot)
                : options.LocalRestoreRoot;
        Directory.CreateDirectory(workRoot);
        result.LogPath = Path.Combine(workRoot, $"restore-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        using StreamWriter log = new(result.LogPath);
        log.WriteLine($"Restore from {options.BackupRoot}" + (cacheRoot is null ? "" : $" through local cache {cacheRoot}"));

        long filesCopied = 0;
        long bytesCopied = 0;
        for (int index = 0; index < selected.Count; index++)
        {
            RestorePlanItem item = selected[index];
            int warningsBefore = result.Warnings.Count;
            try
            {
                foreach (string archive in item.Archives)
                {
                    RestoreArchive(Path.Combine(options.BackupRoot, archive), cacheRoot, workRoot, item, result.Warnings, ref filesCopied, ref bytesCopied);
                }

                item.Status = result.Warnings.Count == warningsBefore ? RestoreItemStatus.Restored : RestoreItemStatus.Warning;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                item.Status = RestoreItemStatus.Failed;
                result.Warnings.Add($"{item.DisplayName}: {exception.Message}");
            }

            foreach (string warning in result.Warnings.Skip(warningsBefore))
            {
                log.WriteLine("Warning: " + warning);
            }

            log.WriteLine($"{item.DisplayName} ({item.Id}) -> {item.DestinationPath}: {item.Status}");
            progress?.Report(new RestoreProgress
            {
                Percent = (index + 1) * 100 / selected.Count,
                Message = $"Restoring {item.DisplayName}...",
                FilesText = $"{filesCopied} files",
                SizeText = FolderSizeEstimator.FormatBytes(bytesCopied)
            });
        }

        log.WriteLine($"Restore finished: {selected.Count(item => item.Status != RestoreItemStatus.Failed)} of {selected.Count} item(s) restored, {result.Warnings.Count} warning(s).");
    }

    /// <summary>
    /// A Folder item's zip holds the folder's contents; a File item's zip holds the one file.
    /// </summary>
    private static void RestoreArchive(string archivePath, string? cacheRoot, string workRoot, RestorePlanItem item, List<string> warnings, ref long filesCopied, ref long bytesCopied)
    {
        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException($"archive {archivePath} is missing.", archivePath);
        }

        string? cachedCopy = null;
        string extractFolder = Path.Combine(workRoot, Guid.NewGuid().ToString("N"));
        try
        {
            if (cacheRoot is not null)
            {
                Directory.CreateDirectory(cacheRoot);
                cachedCopy = Path.Combine(cacheRoot, Path.GetFileName(archivePath));
                File.Copy(archivePath, cachedCopy, overwrite: true);
                archivePath = cachedCopy;
            }

            ZipFile.ExtractToDirectory(archivePath, extractFolder);
            foreach (string file in Directory.EnumerateFiles(extractFolder, "*", SearchOption.AllDirectories))
            {
                string target = item.Kind == RestoreItemKind.Folder
                    ? Path.Combine(item.DestinationPath, Path.GetRelativePath(extractFolder, file))
                    : item.DestinationPath;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
                    File.Copy(file, target, overwrite: true);
                    filesCopied++;
                    bytesCopied += new FileInfo(file).Length;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    warnings.Add($"{item.DisplayName}: could not write {target}: {exception.Message}");
                }
            }
        }
        finally
        {
            if (Directory.Exists(extractFolder))
            {
                Directory.Delete(extractFolder, recursive: true);
            }

            if (cachedCopy is not null)
            {
                File.Delete(cachedCopy);
            }
        }
    }
}
