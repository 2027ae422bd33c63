/*
 * Parses the command line, resolves the backup root and passes it to the connection service, then
 * shows help, runs a headless restore whose return value becomes the process exit code, or opens
 * the restore window.
 */
using System;
using System.Windows;

namespace Bravonix.AdminBackup.Restore;

public partial class App : Application
{
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        var arguments = RestoreCommandLine.Parse(e.Args);
        var backupRoot = arguments.BackupRoot ?? RestorePaths.GetDefaultBackupRoot();
        try
        {
            new Core.Services.NasConnectionService().EnsureConnectionForPath(backupRoot);
        }
        catch (Exception)
        {
            // The window's load connects again and shows the failure; a headless run then fails
            // reading the manifest.
        }

        if (arguments.Help)
        {
            MessageBox.Show(RestoreCommandLine.HelpText, "Bravonix Admin Backup Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Runs headless for --no-gui, or for --run together with --yes.
        if (arguments.NoGui || (arguments.Run && arguments.Yes))
        {
            Shutdown(await HeadlessRestoreRunner.RunAsync(arguments, backupRoot));
            return;
        }

        var window = new RestoreWindow(backupRoot, arguments);
        MainWindow = window;
        window.Show();
    }
}
