/*
 * The NAS access dialog's store and the share connection, through stubs/net (on PATH in the
 * README's test command), whose NAS accepts NAS_USER and NAS_PASSWORD. The settings go to a
 * temp folder's application data.
 */
using Bravonix.AdminBackup.Core.Services;

namespace Bravonix.AdminBackup.Restore.Tests;

public sealed class NasAccessTests : IDisposable
{
    private const string BackupRoot = @"\\nas\backups\week1";
    /// <summary>
    /// Temporary folder used as the configuration home, so saved credentials never reach the real
    /// profile.
    /// </summary>
    private readonly BackupFolder _home = new();

    public NasAccessTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home.Root);
        Environment.SetEnvironmentVariable("NAS_USER", "anna");
        Environment.SetEnvironmentVariable("NAS_PASSWORD", "s3cret");
    }

    /// <summary>
    /// Deleting the temporary home discards whatever the store saved during the test.
    /// </summary>
    public void Dispose() => _home.Dispose();

    [Fact]
    public void SavedAccount_ConnectsTheShareOfAUncBackupRoot()
    {
        NasAccessCredentialStore store = new();
        store.SaveUsernameAndOptionalPassword("anna", "s3cret");

        Assert.Equal("anna", store.Load()!.Username);
        Assert.True(store.IsPasswordConfigured());
        // Connects the share behind the UNC root with the saved account. The test passes as long
        // as nothing is thrown.
        new NasConnectionService().EnsureConnectionForPath(BackupRoot);
    }

    [Fact]
    public void EmptyPasswordKeepsTheSavedOne_AndAFailedNetUseThrowsItsMessage()
    {
        NasAccessCredentialStore store = new();
        NasConnectionService connections = new();
        // A fresh configuration home has no saved account and no password.
        Assert.Null(store.Load());
        Assert.False(store.IsPasswordConfigured());
        store.SaveUsernameAndOptionalPassword("anna", "");
        // No exception is expected here even though no password was ever stored.
        connections.EnsureConnectionForPath(BackupRoot);

        store.SaveUsernameAndOptionalPassword("anna", "wrong");
        // An empty password keeps the previously saved one, so "wrong" stays stored and the flag
        // below is true.
        store.SaveUsernameAndOptionalPassword("anna", "");
        Assert.True(store.IsPasswordConfigured());
        // The forward-slash spelling reaches the same share. The thrown message carries the net
        // command's error output from its first line to its last.
        InvalidOperationException failure = Assert.Throws<InvalidOperationException>(() => connections.EnsureConnectionForPath("//nas/backups/week1"));
        Assert.StartsWith("System error 86 has occurred.", failure.Message);
        Assert.EndsWith("The specified network password is not correct.", failure.Message);
        // A local path does not throw despite the wrong stored password, so no share connection is
        // attempted for it.
        connections.EnsureConnectionForPath(_home.Root);
    }
}
