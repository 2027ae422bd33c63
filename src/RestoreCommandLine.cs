/*
 * Turns raw arguments into an immutable set of switches and converts them into restore options.
 * Parse walks the arguments once and writes into a private mutable builder, because the public
 * properties are init-only; Build then copies the result out. Switch names are matched
 * case-insensitively after leading dashes or slashes are stripped. Unknown switches are ignored,
 * and later switches override earlier ones. ToOptions is called afterwards with the resolved
 * backup root and fills in the defaults the command line left open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bravonix.AdminBackup.Core.Services;

namespace Bravonix.AdminBackup.Restore;

internal sealed class RestoreCommandLine
{
    public bool Help { get; private init; }

    /// <summary>
    /// False means preview, because the headless runner passes !Run as the dry-run flag.
    /// </summary>
    public bool Run { get; private init; }

    public bool Yes { get; private init; }

    public bool NoPause { get; private init; }

    public bool NoGui { get; private init; }

    public string? BackupRoot { get; private init; }

    public string? WorkRoot { get; private init; }

    /// <summary>
    /// Null when neither a local-cache switch nor a direct switch appeared, which leaves the choice
    /// to ToOptions.
    /// </summary>
    public bool? UseLocalRestore { get; private init; }

    public string? LocalRestoreRoot { get; private init; }

    /// <summary>
    /// Holds the raw values as given; comma and semicolon lists are split only in ToOptions.
    /// </summary>
    public List<string> Only { get; } = [];

    public static string HelpText =>
        """
        Bravonix Admin Backup Restore

        Usage:
          IAR.exe
          IAR.exe --run --yes --no-gui [--backup PATH] [--only ITEM]

        Options:
          --backup PATH       Backup folder that contains manifest.json. Default: IAR.exe folder.
          --run               Execute restore.
          --yes               Do not ask for confirmation in no-gui mode.
          --only ITEM         Restore only matching items. Repeat or comma-separate values.
          --work-root PATH    Temporary extraction folder.
          --local-restore PATH
                              Copy restore sources to a local cache first.
          --no-local-restore  Restore directly from the backup folder.
          --no-gui            Run without GUI.
          --help              Show this help.
        """;

    public RestoreOptions ToOptions(string backupRoot, bool dryRun)
    {
        // An unspecified cache choice falls back to the engine's default for this backup root, and
        // WorkRoot and LocalRestoreRoot pass through as null when not given.
        var options = new RestoreOptions
        {
            BackupRoot = backupRoot,
            DryRun = dryRun,
            WorkRoot = WorkRoot,
            UseLocalRestoreCache = UseLocalRestore ?? RestoreEngine.ShouldUseLocalRestoreCacheByDefault(backupRoot),
            LocalRestoreRoot = LocalRestoreRoot
        };

        // Each raw value may hold a list: "a, b;;c" yields a, b and c, trimmed, with empty parts
        // dropped.
        foreach (var item in Only.SelectMany(SplitList))
        {
            options.Only.Add(item);
        }

        return options;
    }

    public static RestoreCommandLine Parse(IReadOnlyList<string> args)
    {
        var builder = new RestoreCommandLineBuilder();

        for (var index = 0; index < args.Count; index++)
        {
            // Accepts --run, -RUN and /run alike; a null argument becomes empty and matches no
            // case.
            var arg = (args[index] ?? "").TrimStart('-', '/').ToLowerInvariant();
            switch (arg)
            {
                case "help" or "?" or "h":
                    builder.Help = true;
                    break;
                case "run" or "restore":
                    builder.Run = true;
                    break;
                case "dry-run" or "preview" or "dryrun":
                    // Order matters: --run --dry-run ends as a preview, while --dry-run --run ends
                    // as a real restore.
                    builder.Run = false;
                    break;
                case "yes" or "y":
                    builder.Yes = true;
                    break;
                case "nopause" or "no-pause":
                    builder.NoPause = true;
                    break;
                case "no-gui" or "nogui":
                    builder.NoGui = true;
                    break;
                case "backup" or "backup-root" or "b":
                    // A value is consumed only if one is present and not switch-like; otherwise
                    // the path is left unset and the next argument is parsed normally.
                    if (TryReadValue(args, index, out var backupRoot))
                    {
                        builder.BackupRoot = backupRoot;
                        index++;
                    }
                    break;
                case "workroot" or "work-root":
                    if (TryReadValue(args, index, out var workRoot))
                    {
                        builder.WorkRoot = workRoot;
                        index++;
                    }
                    break;
                case "local-cache" or "local-restore" or "localrestore" or "localcache":
                    // The cache is enabled even when no path follows, because the path is
                    // optional.
                    builder.UseLocalRestore = true;
                    if (TryReadValue(args, index, out var localCacheRoot))
                    {
                        builder.LocalRestoreRoot = localCacheRoot;
                        index++;
                    }
                    break;
                case "direct" or "no-local-restore" or "nolocalrestore":
                    builder.UseLocalRestore = false;
                    break;
                case "only":
                    // Collects consecutive values: for "--only a b --run", a and b are added and
                    // index stops on b, so the for loop's increment moves on to --run.
                    while (TryReadValue(args, index, out var only))
                    {
                        builder.Only.Add(only);
                        index++;
                        if (index + 1 >= args.Count || IsSwitch(args[index + 1]))
                        {
                            break;
                        }
                    }
                    break;
            }
        }

        return builder.Build();
    }

    /// <summary>
    /// Splits on commas and semicolons, trims each part and drops empty ones.
    /// </summary>
    private static IEnumerable<string> SplitList(string value)
    {
        return value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !string.IsNullOrWhiteSpace(item));
    }

    /// <summary>
    /// Looks one argument ahead; when this returns true, the caller must advance index itself.
    /// </summary>
    private static bool TryReadValue(IReadOnlyList<string> args, int index, out string value)
    {
        value = "";
        if (index + 1 >= args.Count || IsSwitch(args[index + 1]))
        {
            return false;
        }

        value = args[index + 1];
        return true;
    }

    /// <summary>
    /// Any argument beginning with a dash or a slash counts as a switch, so such text is never
    /// taken as a value.
    /// </summary>
    private static bool IsSwitch(string value)
    {
        return value.StartsWith('-') || value.StartsWith('/');
    }

    private sealed class RestoreCommandLineBuilder
    {
        public bool Help { get; set; }
        public bool Run { get; set; }
        public bool Yes { get; set; }
        public bool NoPause { get; set; }
        public bool NoGui { get; set; }
        public string? BackupRoot { get; set; }
        public string? WorkRoot { get; set; }
        public bool? UseLocalRestore { get; set; }
        public string? LocalRestoreRoot { get; set; }
        public List<string> Only { get; } = [];

        /// <summary>
        /// Copies the scalar values and the Only entries into a new instance, so the builder's list
        /// is not shared.
        /// </summary>
        public RestoreCommandLine Build()
        {
            var command = new RestoreCommandLine
            {
                Help = Help,
                Run = Run,
                Yes = Yes,
                NoPause = NoPause,
                NoGui = NoGui,
                BackupRoot = BackupRoot,
                WorkRoot = WorkRoot,
                UseLocalRestore = UseLocalRestore,
                LocalRestoreRoot = LocalRestoreRoot
            };
            command.Only.AddRange(Only);
            return command;
        }
    }
}
