using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace Zentario.Desk;

internal sealed record IndexLocation(string Folder, string[] Retained)
{
    private const string SettingsName = "index-location.json";
    internal const string LayoutName = "ZentaRio_Desk";
    internal const string IndexFolderName = "Index";

    // A profile whose index was already built keeps its index where it is; everyone
    // else starts from the ordinary per-user location.
    internal static IndexLocation Default(string profile)
    {
        // A database at either the main or the body path counts as an index already built in the
        // profile root.
        var existing = Path.Exists(Path.Combine(profile, "index.db")) ||
            Path.Exists(Path.Combine(profile, "body", "body.db"));
        return new IndexLocation(existing ? profile : Path.Combine(profile, LayoutName, IndexFolderName), Array.Empty<string>());
    }

    // Every retained root must be an absolute path; a missing settings file means the
    // default location.
    internal static IndexLocation Load(string profile)
    {
        var file = Path.Combine(profile, SettingsName);
        FileStream stream;
        try
        {
            stream = File.OpenRead(file);
        }
        catch (FileNotFoundException)
        {
            return Default(profile);
        }
        catch (DirectoryNotFoundException) when (!Directory.Exists(profile))
        {
            // The whole profile is gone: fall back to the default location.
            return Default(profile);
        }

        using (stream)
        {
            try
            {
                var location = JsonSerializer.Deserialize<IndexLocation>(stream);
                // A missing property deserializes as null, so Folder, Retained and each retained
                // entry are checked explicitly; relative paths are rejected because they would
                // resolve against the working directory.
                if (location?.Folder is null || !Path.IsPathFullyQualified(location.Folder) ||
                    location.Retained is null || location.Retained.Any(path => !Path.IsPathFullyQualified(path ?? "")))
                {
                    throw new InvalidDataException(DeskLanguage.Text("索引位置配置无效。", "The index location configuration is invalid."));
                }

                return location;
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException(DeskLanguage.Text("索引位置配置无法读取。", "Could not read the index location configuration."), exception);
            }
        }
    }

    internal List<string> MoveTo(string profile, string folder)
    {
        // Compare a normalized full path.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // Moving to the current folder does nothing; the comparison ignores case, as Windows paths
        // do.
        if (folder.Equals(Folder, StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        if (VaultLocation.IsPrivatePath(folder) || Under(folder, Path.Combine(profile, "passwords")))
        {
            throw new InvalidDataException(DeskLanguage.Text("不能把密码库目录用作索引目录。", "A vault folder cannot be used for indexes."));
        }

        // Validate every folder before the first create can touch the destination.
        var oldBody = Path.Combine(Folder, "body");
        var newBody = Path.Combine(folder, "body");
        var oldVideo = Path.Combine(Folder, "video");
        var newVideo = Path.Combine(folder, "video");
        StorageMove.ValidateFolder(Folder, false);
        StorageMove.ValidateFolder(folder, false);
        StorageMove.ValidateFolder(oldBody, true);
        StorageMove.ValidateFolder(newBody, true);
        StorageMove.ValidateFolder(oldVideo, true);
        StorageMove.ValidateFolder(newVideo, true);

        var oldSearch = Path.Combine(Folder, "index.db");
        var oldBodyDatabase = Path.Combine(oldBody, "body.db");
        var newSearch = Path.Combine(folder, "index.db");
        var newBodyDatabase = Path.Combine(newBody, "body.db");
        var oldVideoDatabase = Path.Combine(oldVideo, "video.db");
        var newVideoDatabase = Path.Combine(newVideo, "video.db");
        // Every pre-existing member of any database set at the destination is a
        // conflict.
        foreach (var path in DatabaseFiles(newSearch).Concat(DatabaseFiles(newBodyDatabase)).Concat(DatabaseFiles(newVideoDatabase)))
        {
            // This includes stray -wal, -shm or -journal files, which SQLite could otherwise apply
            // to the new database.
            StorageMove.RequireVacant(path);
        }

        var sources = new List<(string Source, string Destination)> { (oldSearch, newSearch) };
        // The body and video databases are optional: each moves only if any of its files exist,
        // while the search database is always required.
        if (DatabaseFiles(oldBodyDatabase).Any(StorageMove.Exists))
        {
            sources.Add((oldBodyDatabase, newBodyDatabase));
        }

        if (DatabaseFiles(oldVideoDatabase).Any(StorageMove.Exists))
        {
            sources.Add((oldVideoDatabase, newVideoDatabase));
        }

        foreach (var (source, _) in sources)
        {
            RequireDatabase(source);
        }

        // This also creates the destination folder itself. Staging the databases there needs the
        // folders to exist.
        Directory.CreateDirectory(newBody);
        Directory.CreateDirectory(newVideo);

        // Each entry pairs a temporary staging name with its final name, and is recorded before
        // the staging file is created so cleanup can find partial files.
        var staged = new List<(string Staging, string File)>();
        try
        {
            foreach (var (source, destination) in sources)
            {
                StageDatabase(source, destination, staged);
            }

            // The profile root and the folder left behind stay in Retained so that Contains still
            // recognizes old locations and any files that could not be removed there, and the new
            // folder is left out of it.
            var next = new IndexLocation(folder, Retained.Append(profile).Append(Folder)
                .Where(path => !path.Equals(folder, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());
            // The settings file and the staged databases are committed together; if this throws,
            // the old location stays in use.
            StorageMove.Commit(Path.Combine(profile, SettingsName), stream => JsonSerializer.Serialize(stream, next), staged);
        }
        finally
        {
            // This runs on success too. Anything still under a staging name, including SQLite side
            // files, is removed.
            foreach (var entry in staged)
            {
                foreach (var temporary in DatabaseFiles(entry.Staging))
                {
                    StorageMove.CleanTemporaryFile(temporary);
                }
            }
        }

        var failures = new List<string>();
        foreach (var (source, _) in sources)
        {
            // Side files are removed only after the main file is gone, so a database whose main
            // file is kept is never left without its journal or log.
            if (StorageMove.RemoveFile(source, failures))
            {
                foreach (var sideFile in DatabaseFiles(source).Skip(1))
                {
                    StorageMove.RemoveFile(sideFile, failures);
                }
            }
        }

        // Remove folders only when empty.
        StorageMove.RemoveEmptyFolder(oldBody, failures);
        StorageMove.RemoveEmptyFolder(oldVideo, failures);
        // The profile root is never removed, even when it is empty.
        if (!Folder.Equals(profile, StringComparison.OrdinalIgnoreCase))
        {
            StorageMove.RemoveEmptyFolder(Folder, failures);
        }

        return failures;
    }

    /// <summary>
    /// Main file first; MoveTo relies on that order when it skips the first entry.
    /// </summary>
    private static string[] DatabaseFiles(string path) => [path, path + "-wal", path + "-shm", path + "-journal"];

    // Staged copies are written beside the destination under a temporary name: on the
    // same drive they are hardlinked when possible, otherwise copied by backup.
    private static void StageDatabase(string source, string destination, List<(string Staging, string File)> staged)
    {
        // The staging file sits beside the destination, so Commit can rename it within one folder.
        var staging = StorageMove.TemporaryName(destination);
        staged.Add((staging, destination));
        if (StorageMove.SameDrive(source, staging))
        {
            // Fold the write-ahead log into the main file, then refuse while any reader
            // still holds the source.
            using (var connection = Open(source, SqliteOpenMode.ReadWrite))
            using (var checkpoint = connection.CreateCommand())
            {
                checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                using var result = checkpoint.ExecuteReader();
                // The first column is the busy flag; a nonzero value means a reader blocked the
                // full checkpoint, and a hard link would then miss committed log content.
                if (!result.Read() || result.GetInt64(0) != 0L)
                {
                    throw new IOException(DeskLanguage.Text(
                        "索引仍在使用，无法移动：" + source,
                        "The index is still in use and cannot be moved: " + source));
                }
            }

            // If linking fails, for example on a file system without hard links, the code falls
            // back to a backup copy.
            if (StorageMove.TryLink(source, staging))
            {
                return;
            }
        }

        Backup(source, staging);
    }

    private static void Backup(string source, string destination)
    {
        RequireDatabase(source);
        // CreateNew fails if the staging name already exists, so an existing file is never
        // overwritten.
        using (new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
        }

        using var input = Open(source, SqliteOpenMode.ReadOnly);
        using var output = Open(destination, SqliteOpenMode.ReadWrite);
        // The online backup gives a consistent snapshot even while the source has an open log.
        input.BackupDatabase(output);
        using var command = output.CreateCommand();
        // Demand a standalone file: the journal mode must switch to DELETE.
        command.CommandText = "PRAGMA journal_mode=DELETE";
        if (!string.Equals(command.ExecuteScalar() as string, "delete", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(DeskLanguage.Text("无法将目标索引保存为独立文件：" + destination, "Could not save the destination index as a standalone file: " + destination));
        }

        command.CommandText = "PRAGMA quick_check";
        // Exactly one row with the single value 'ok'.
        using var result = command.ExecuteReader();
        if (!result.Read() || result.GetString(0) != "ok" || result.Read())
        {
            throw new InvalidDataException(DeskLanguage.Text("复制的索引未通过完整性检查：" + destination, "The copied index failed its integrity check: " + destination));
        }
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // Pooling is off so closing really releases the file handles before a rename or delete.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch (SqliteException)
        {
            // Release the connection before rethrowing.
            connection.Dispose();
            throw;
        }
    }

    private static void RequireDatabase(string path)
    {
        // A directory, reparse point or missing file is refused.
        if (!File.Exists(path) || (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new IOException(DeskLanguage.Text("索引文件缺失或不是普通文件：" + path, "The index file is missing or is not a regular file: " + path));
        }
    }

    /// <summary>
    /// The added separator keeps a path such as C:\Index2 from counting as under C:\Index.
    /// </summary>
    internal static bool Under(string path, string folder) =>
        path.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Retained roots count too, so files under an earlier index location are still recognized.
    /// </summary>
    internal bool Contains(string path) => Under(path, Folder) || Retained.Any(folder => Under(path, folder));
}
