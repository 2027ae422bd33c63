/*
 * Runs one restore without any UI and maps its outcome to an exit code: 0 for success without
 * warnings, 3 for success with warnings, 1 for failure, and 2 for any exception.
 */
using System.Threading.Tasks;
using Bravonix.AdminBackup.Core.Services;

namespace Bravonix.AdminBackup.Restore;

internal static class HeadlessRestoreRunner
{
    public static async Task<int> RunAsync(RestoreCommandLine arguments, string backupRoot)
    {
        try
        {
            var engine = new RestoreEngine();
            // Without --run the engine gets a dry run.
            var options = arguments.ToOptions(backupRoot, dryRun: !arguments.Run);
            var result = await engine.RunAsync(options);
            if (!result.Success)
            {
                return 1;
            }

            return result.Warnings.Count == 0 ? 0 : 3;
        }
        catch
        {
            return 2;
        }
    }
}
