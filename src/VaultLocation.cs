using System.Text;

namespace Zentario.Desk;

/// <summary>
/// Where the password vault file lives: the profile's passwords folder unless vault-location.txt
/// names another file.
/// </summary>
internal sealed class VaultLocation
{
    private const string SettingsName = "vault-location.txt";
    private const string FileName = "vault.json";
    private const string FolderName = "ZentaRio Desk Vault";

    // Every vault folder this process has loaded or moved to. Scans read it from worker threads,
    // so the array is replaced, never changed in place.
    private static string[] _privateFolders = [];
    private static readonly object Gate = new();

    private VaultLocation(string filePath, bool isCustom)
    {
        FilePath = filePath;
        IsCustom = isCustom;
    }

    internal string FilePath { get; }

    internal bool IsCustom { get; }

    internal static VaultLocation Load(string profile)
    {
        string text;
        try
        {
            text = File.ReadAllText(Path.Combine(profile, SettingsName)).Trim();
        }
        catch (Exception exception) when (exception is FileNotFoundException || (exception is DirectoryNotFoundException && !Directory.Exists(profile)))
        {
            return Register(new VaultLocation(Path.Combine(profile, "passwords", FileName), false));
        }

        // A relative path would resolve against the working directory.
        if (!Path.IsPathFullyQualified(text))
        {
            throw new InvalidDataException(DeskLanguage.Text("密码库位置配置无效。", "The vault location configuration is invalid."));
        }

        return Register(new VaultLocation(Path.GetFullPath(text), true));
    }

    // A folder holding a vault gives that vault; any other folder gets a new vault folder inside it.
    internal static string SelectedVaultPath(string folder)
    {
        folder = Path.GetFullPath(folder);
        var file = Path.Combine(folder, FileName);
        return File.Exists(file) ? file : Path.Combine(folder, FolderName, FileName);
    }

    internal List<string> MoveTo(string profile, string file)
    {
        file = Path.GetFullPath(file);
        var folder = Path.GetDirectoryName(file)!;
        var oldFolder = Path.GetDirectoryName(FilePath)!;
        StorageMove.ValidateFolder(folder, false);
        // An existing vault at the destination is never overwritten.
        StorageMove.RequireVacant(file);
        // Without a vault file there is nothing to move; only the setting changes.
        var moving = StorageMove.Exists(FilePath);
        if (moving)
        {
            StorageMove.ValidateFolder(oldFolder, false);
        }

        Directory.CreateDirectory(folder);
        var staged = new List<(string Staging, string File)>();
        try
        {
            if (moving)
            {
                var staging = StorageMove.TemporaryName(file);
                staged.Add((staging, file));
                File.Copy(FilePath, staging, false);
            }

            StorageMove.Commit(Path.Combine(profile, SettingsName), stream => stream.Write(Encoding.UTF8.GetBytes(file)), staged);
        }
        finally
        {
            foreach (var entry in staged)
            {
                StorageMove.CleanTemporaryFile(entry.Staging);
            }
        }

        // The old folder stays private too, in case its file could not be removed.
        Register(new VaultLocation(file, true));
        var failures = new List<string>();
        if (moving && StorageMove.RemoveFile(FilePath, failures))
        {
            StorageMove.RemoveEmptyFolder(oldFolder, failures);
        }

        return failures;
    }

    // An unplugged drive must not turn into a new, empty vault.
    internal static void RequireVault(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(DeskLanguage.Text("找不到密码库文件，所在磁盘可能未连接：" + path, "The vault file was not found. Its drive may be disconnected: " + path), path);
        }
    }

    internal static bool IsPrivatePath(string path)
    {
        foreach (var folder in Volatile.Read(ref _privateFolders))
        {
            if (IndexLocation.Under(path, folder))
            {
                return true;
            }
        }

        return false;
    }

    private static VaultLocation Register(VaultLocation location)
    {
        var folder = Path.GetDirectoryName(location.FilePath)!;
        lock (Gate)
        {
            if (!_privateFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                Volatile.Write(ref _privateFolders, [.. _privateFolders, folder]);
            }
        }

        return location;
    }
}
