using System.Diagnostics;

namespace DalvaRio.Launcher.Core.Update;

/// <summary>Client-folder facts the update and repair steps need before touching files.</summary>
public static class UpdateService
{
    /// <summary>Folder under the client root that holds the pak journals (a protected .launcher- path).</summary>
    public const string PakJournalFolder = ".launcher-pak-journal";

    /// <summary>True while a client process (archeage) runs from a file under <paramref name="clientRoot"/>.</summary>
    public static bool IsClientRunning(string clientRoot)
    {
        var root = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcessesByName("archeage"))
        {
            using (process)
            {
                try
                {
                    var exe = process.MainModule?.FileName;
                    if (exe is not null && Path.GetFullPath(exe).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch
                {
                    // The process exited or belongs to another user; it cannot be one of ours to check.
                }
            }
        }
        return false;
    }

    /// <summary>Each pak gets its own journal folder, named after its path relative to the root.</summary>
    public static string GetPakJournalDir(string clientRoot, string pakPath)
    {
        var root = Path.GetFullPath(clientRoot);
        var relative = Path.GetRelativePath(root, Path.GetFullPath(pakPath));
        var name = relative.Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_');
        return Path.Combine(root, PakJournalFolder, name);
    }
}
