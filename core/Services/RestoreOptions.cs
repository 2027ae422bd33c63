/*
 * What one restore run does. Ids in ItemIds and DestinationOverrides compare ignoring case; an
 * empty ItemIds or Only selects every item.
 */
using Bravonix.AdminBackup.Core.Models;

namespace Bravonix.AdminBackup.Core.Services;

public sealed class RestoreOptions
{
    public string BackupRoot { get; set; } = "";
    public bool DryRun { get; set; }

    /// <summary>
    /// Extraction folder and home of the log; null means the temp folder's "IAB Restore".
    /// </summary>
    public string? WorkRoot { get; set; }

    public bool UseLocalRestoreCache { get; set; }

    /// <summary>
    /// Null or blank means RestoreEngine.GetDefaultLocalRestoreRoot.
    /// </summary>
    public string? LocalRestoreRoot { get; set; }

    /// <summary>
    /// Used instead of the backup root's manifest; its archive paths are relative to BackupRoot.
    /// </summary>
    public BackupManifest? ManifestOverride { get; set; }

    /// <summary>
    /// Item ids or display names, ignoring case.
    /// </summary>
    public List<string> Only { get; } = [];

    public HashSet<string> ItemIds { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> DestinationOverrides { get; } = new(StringComparer.OrdinalIgnoreCase);
}
