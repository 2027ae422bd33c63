/*
 * Connects the share that holds a backup folder before it is read, with the account saved in
 * NasAccessCredentialStore, through `net use \\server\share PASSWORD /user:USER /persistent:no`.
 * Nothing is done for a local path, for a share that is already reachable, or when no username and
 * password are saved.
 */
using System.Diagnostics;

namespace Bravonix.AdminBackup.Core.Services;

public sealed class NasConnectionService
{
    private readonly NasAccessCredentialStore _store = new();

    /// <summary>
    /// Throws with net's own message when the connection fails.
    /// </summary>
    public void EnsureConnectionForPath(string path)
    {
        string? shareRoot = GetShareRoot(path);
        if (shareRoot is null || Directory.Exists(shareRoot))
        {
            return;
        }

        NasAccessSettings? settings = _store.Load();
        string? username = settings?.Username;
        string? password = NasAccessCredentialStore.GetPassword(settings);
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            return;
        }

        ProcessStartInfo startInfo = new("net")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (string argument in new[] { "use", shareRoot, password, "/user:" + username, "/persistent:no" })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(startInfo)!;
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            string message = error.Result.Trim();
            throw new InvalidOperationException(message.Length > 0 ? message : output.Trim());
        }
    }

    /// <summary>
    /// \\server\share for a path under it (also written //server/share/...), else null.
    /// </summary>
    private static string? GetShareRoot(string path)
    {
        if (!RestoreEngine.IsNetworkPath(path))
        {
            return null;
        }

        string[] parts = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 2 ? null : $@"\\{parts[0]}\{parts[1]}";
    }
}
