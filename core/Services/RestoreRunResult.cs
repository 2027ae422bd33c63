/*
 * The outcome of a restore or a preview: every manifest item with its status, the warnings in the
 * order they arose, and the log (null for a dry run).
 */
using Bravonix.AdminBackup.Core.Models;

namespace Bravonix.AdminBackup.Core.Services;

public sealed class RestoreRunResult
{
    /// <summary>
    /// False when any item failed.
    /// </summary>
    public bool Success { get; set; }

    public List<RestorePlanItem> Items { get; } = [];
    public List<string> Warnings { get; } = [];
    public string? LogPath { get; set; }
}

public sealed class RestoreProgress
{
    /// <summary>
    /// Share of the selected items done, 0 to 100.
    /// </summary>
    public int Percent { get; init; }

    public string? Message { get; init; }
    public string? FilesText { get; init; }
    public string? SizeText { get; init; }
}
