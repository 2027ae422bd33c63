/*
 * Keeps the NAS account in nas-access.json under the user's application data
 * (Bravonix/AdminBackup). On Windows the password is protected with DPAPI for the current user;
 * elsewhere, where DPAPI does not exist, it is kept base64-encoded. Saving an empty password keeps
 * the one already saved.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bravonix.AdminBackup.Core.Services;

public sealed class NasAccessSettings
{
    public string? Username { get; set; }

    /// <summary>
    /// Base64 of the protected password bytes.
    /// </summary>
    public string? ProtectedPassword { get; set; }
}

public sealed class NasAccessCredentialStore
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Bravonix",
        "AdminBackup",
        "nas-access.json");

    /// <summary>
    /// Null when nothing is saved.
    /// </summary>
    public NasAccessSettings? Load()
    {
        string path = SettingsPath;
        return File.Exists(path) ? JsonSerializer.Deserialize<NasAccessSettings>(File.ReadAllText(path)) : null;
    }

    public bool IsPasswordConfigured()
    {
        return !string.IsNullOrEmpty(Load()?.ProtectedPassword);
    }

    public void SaveUsernameAndOptionalPassword(string username, string password)
    {
        NasAccessSettings settings = Load() ?? new NasAccessSettings();
        settings.Username = username;
        if (!string.IsNullOrEmpty(password))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(password);
            settings.ProtectedPassword = Convert.ToBase64String(OperatingSystem.IsWindows()
                ? ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)
                : bytes);
        }

        string path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings));
    }

    /// <summary>
    /// The password of loaded settings in plain text, or null when none is saved.
    /// </summary>
    internal static string? GetPassword(NasAccessSettings? settings)
    {
        string? protectedPassword = settings?.ProtectedPassword;
        if (string.IsNullOrEmpty(protectedPassword))
        {
            return null;
        }

        byte[] bytes = Convert.FromBase64String(protectedPassword);
        return Encoding.UTF8.GetString(OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)
            : bytes);
    }
}
