/*
 * Defaults the backup root to the folder that holds the running executable, and falls back to the
 * current working directory when the process path or its folder can't be determined.
 */
using System;
using System.IO;

namespace Bravonix.AdminBackup.Restore;

internal static class RestorePaths
{
    public static string GetDefaultBackupRoot()
    {
        var executablePath = Environment.ProcessPath;
        var executableDirectory = string.IsNullOrWhiteSpace(executablePath)
            ? null
            : Path.GetDirectoryName(executablePath);

        return string.IsNullOrWhiteSpace(executableDirectory)
            ? Directory.GetCurrentDirectory()
            : executableDirectory;
    }
}
