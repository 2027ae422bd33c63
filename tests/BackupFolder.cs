/*
 * A backup folder made on disk for one test: zips, manifest.json files and the places items are
 * restored to, all under one temp folder that goes when the test ends.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Bravonix.AdminBackup.Restore.Tests;

internal sealed class BackupFolder : IDisposable
{
    public BackupFolder()
    {
        Directory.CreateDirectory(Root);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "iar-tests-" + Guid.NewGuid().ToString("N"));

    public string PathOf(params string[] parts) => Path.Combine([Root, .. parts]);

    /// <summary>
    /// The command line counts an argument starting with '/' as a switch, so paths are passed relative.
    /// </summary>
    public string RelativePathOf(params string[] parts) => Path.GetRelativePath(Environment.CurrentDirectory, PathOf(parts));

    /// <summary>
    /// The usual backup: a Folder item "documents" (a.txt, sub/b.txt) and a File item "pst", each
    /// restored under target/.
    /// </summary>
    public static BackupFolder CreateWithDocumentsAndOutlook()
    {
        BackupFolder folder = new();
        folder.AddZip("backup/documents.zip", ("a.txt", "alpha"), ("sub/b.txt", "beta"));
        folder.AddZip("backup/outlook.zip", ("Outlook.pst", "mail"));
        folder.WriteManifest("backup", new
        {
            items = new object[]
            {
                Item("documents", "Documents", "Folder", "User folders", folder.PathOf("target", "Documents"), 2048, "documents.zip"),
                Item("pst", "Outlook.pst", "File", "Outlook", folder.PathOf("target", "Outlook.pst"), 1024, "outlook.zip")
            }
        });
        return folder;
    }

    public static object Item(string id, string displayName, string kind, string group, string sourcePath, long bytes, params string[] archives)
    {
        return new { id, displayName, kind, group, sourcePath, archives, bytes };
    }

    public void AddZip(string relativePath, params (string Name, string Content)[] entries)
    {
        string path = PathOf(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach ((string name, string content) in entries)
        {
            using StreamWriter writer = new(zip.CreateEntry(name).Open());
            writer.Write(content);
        }
    }

    public void WriteManifest(string relativeFolder, object manifest)
    {
        Directory.CreateDirectory(PathOf(relativeFolder));
        File.WriteAllText(PathOf(relativeFolder, "manifest.json"), JsonSerializer.Serialize(manifest));
    }

    public void Dispose()
    {
        Directory.Delete(Root, recursive: true);
    }
}
