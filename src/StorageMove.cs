using System.Runtime.InteropServices;

namespace Zentario.Desk;

/// <summary>
/// Moves database and vault files between folders so that either the old or the new location is
/// in use, never a mix of both.
/// </summary>
internal static class StorageMove
{
    // A folder that would hold moved files must be a plain local folder. A nested folder sits
    // inside one already checked, so only the folder itself is looked at.
    internal static void ValidateFolder(string folder, bool nested)
    {
        if (Exists(folder) && (File.GetAttributes(folder) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
        {
            throw new IOException(DeskLanguage.Text("此位置不是普通文件夹（可能是文件或链接）：" + folder, "This location is not a regular folder (it may be a file or a link): " + folder));
        }

        if (nested)
        {
            return;
        }

        // A UNC root is a share; a mapped drive reports itself as a network drive.
        var root = Path.GetPathRoot(Path.GetFullPath(folder))!;
        if (root.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(root).DriveType == DriveType.Network)
        {
            throw new IOException(DeskLanguage.Text("不能使用网络位置：" + folder, "A network location cannot be used: " + folder));
        }
    }

    internal static void RequireVacant(string path)
    {
        if (Exists(path))
        {
            throw new IOException(DeskLanguage.Text("目标位置已有同名文件，不会覆盖：" + path, "The destination already holds this file and it will not be overwritten: " + path));
        }
    }

    // Any entry counts, including a folder or a broken link. An entry that cannot be checked
    // throws instead of reading as absent.
    internal static bool Exists(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    internal static string TemporaryName(string destination) => destination + $".{Guid.NewGuid():N}.tmp";

    internal static bool SameDrive(string a, string b) =>
        string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    // Hard links are made through Windows only; elsewhere, and whenever the file system refuses,
    // the caller copies instead.
    internal static bool TryLink(string source, string destination) =>
        OperatingSystem.IsWindows() && CreateHardLink(destination, source, IntPtr.Zero);

    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

    internal static void Commit(string settingsPath, Action<Stream> write, IReadOnlyList<(string Staging, string File)> staged)
    {
        var temporarySettings = TemporaryName(settingsPath);
        var renamed = new List<string>();
        try
        {
            using (var stream = new FileStream(temporarySettings, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(true);
            }

            foreach (var (staging, file) in staged)
            {
                // Overwrite false: a file that appeared at the destination after the checks is
                // never replaced.
                File.Move(staging, file, false);
                renamed.Add(file);
            }

            // Replacing the settings file is the switch itself; until it succeeds the old
            // location stays in use.
            File.Move(temporarySettings, settingsPath, true);
        }
        catch
        {
            // The renamed files are copies or links of sources that are still in place.
            foreach (var file in renamed)
            {
                CleanTemporaryFile(file);
            }

            CleanTemporaryFile(temporarySettings);
            throw;
        }
    }

    internal static void CleanTemporaryFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    // True once the file is gone, whether removed now or already absent.
    internal static bool RemoveFile(string path, List<string> failures)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failures.Add(path);
            return false;
        }
    }

    // A folder that still holds anything is kept on purpose and is not a failure.
    internal static void RemoveEmptyFolder(string folder, List<string> failures)
    {
        try
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder, false);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failures.Add(folder);
        }
    }
}
