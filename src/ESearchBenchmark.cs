/*
 * Copies the E:\ rows of a source SQLite index into two scratch databases in a fresh temp folder,
 * then times the same search against each. Build must run first. It fills original.db with a
 * row-for-row copy that keeps the full path and parent text. It then derives compact.db, where
 * each distinct parent string becomes one directories row and each entry points to it by integer
 * id. Compare opens both files read-only, keeps one result set from each and reports median
 * timings, and Dispose deletes both files, their sidecars and the folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Zentario.Desk;

internal sealed class ESearchBenchmark : IDisposable
{
    private const string Root = "E:\\";
    /// <summary>
    /// Median picks the middle pair by fixed indices, so it relies on exactly eight timings.
    /// </summary>
    private const int Runs = 8;
    /// <summary>
    /// Shared column list: the placeholder takes "path,parent" for the copy and "parent_id" for the
    /// compact table.
    /// </summary>
    private const string Fields = "id,root,{0},name,folded,is_dir,bytes,modified,added,seen";
    private const string EntryColumns = """
        name TEXT NOT NULL, folded TEXT NOT NULL, is_dir INTEGER NOT NULL,
        bytes INTEGER NOT NULL, modified INTEGER NOT NULL, added INTEGER NOT NULL, seen INTEGER NOT NULL
        """;
    private readonly DirectoryInfo _temp = Directory.CreateTempSubdirectory("Zentario-E-Search-");
    private string OriginalPath => Path.Combine(_temp.FullName, "original.db");
    private string CompactPath => Path.Combine(_temp.FullName, "compact.db");
    public long EntryCount { get; private set; }
    public long OriginalBytes => new FileInfo(OriginalPath).Length;
    public long CompactBytes => new FileInfo(CompactPath).Length;

    public void Build(string sourcePath, CancellationToken token)
    {
        using (var original = Open(OriginalPath, SqliteOpenMode.ReadWriteCreate))
        {
            Execute(original, """
                CREATE TABLE entries(
                  id INTEGER PRIMARY KEY, root TEXT NOT NULL COLLATE NOCASE,
                  path TEXT NOT NULL COLLATE NOCASE UNIQUE, parent TEXT NOT NULL, name TEXT NOT NULL, folded TEXT NOT NULL, is_dir INTEGER NOT NULL,
                bytes INTEGER NOT NULL, modified INTEGER NOT NULL, added INTEGER NOT NULL, seen INTEGER NOT NULL
                );
                """);
            CopyOriginal(sourcePath, original, token);
            token.ThrowIfCancellationRequested();
            // The indexes and the full-text table are added after the bulk copy, so the inserts do
            // not have to maintain them.
            BuildIndexes(original, "parent COLLATE NOCASE", "parent");
        }

        token.ThrowIfCancellationRequested();
        using var compact = Open(CompactPath, SqliteOpenMode.ReadWriteCreate);
        using (var command = compact.CreateCommand())
        {
            // The path is passed as a parameter, and the attached file supplies original.entries
            // to the script below.
            command.CommandText = "ATTACH DATABASE $path AS original";
            command.Parameters.AddWithValue("$path", OriginalPath);
            command.ExecuteNonQuery();
        }
        // The join matches each entry's parent text exactly, so every copied row gets the id of
        // its own directories row. Entries keep their source ids, so both databases give the
        // full-text table the same rowids.
        Execute(compact, $"""
            BEGIN;
            CREATE TABLE directories(id INTEGER PRIMARY KEY, path TEXT NOT NULL COLLATE BINARY UNIQUE);
            INSERT INTO directories(path) SELECT DISTINCT parent FROM original.entries ORDER BY parent;
            CREATE TABLE entries(
              id INTEGER PRIMARY KEY, root TEXT NOT NULL COLLATE NOCASE,
              parent_id INTEGER NOT NULL REFERENCES directories(id), {EntryColumns},
              UNIQUE(parent_id,name COLLATE NOCASE)
            );
            INSERT INTO entries({string.Format(Fields, "parent_id")})
            SELECT e.id,e.root,d.id,e.name,e.folded,e.is_dir,e.bytes,e.modified,e.added,e.seen
            FROM original.entries e JOIN directories d ON d.path=e.parent ORDER BY e.id;
            COMMIT;
            DETACH DATABASE original;
            """);
        token.ThrowIfCancellationRequested();
        BuildIndexes(compact, "parent_id", "parent_id");
        token.ThrowIfCancellationRequested();
    }

    private void CopyOriginal(string sourcePath, SqliteConnection destination, CancellationToken token)
    {
        using var source = Open(sourcePath, SqliteOpenMode.ReadOnly);
        using var read = source.CreateCommand();
        var fields = string.Format(Fields, "path,parent");
        // Columns come back in the same order as names, which lets the loop below bind parameter i
        // from reader column i.
        read.CommandText = $"SELECT {fields} FROM entries WHERE root=$root ORDER BY id";
        read.Parameters.AddWithValue("$root", Root);
        using var rows = read.ExecuteReader();

        using var transaction = destination.BeginTransaction();
        using var insert = destination.CreateCommand();
        insert.Transaction = transaction;
        var names = fields.Split(',');
        insert.CommandText = $"INSERT INTO entries({fields}) VALUES({string.Join(',', names.Select(name => "$" + name))})";
        foreach (var name in names)
            insert.Parameters.Add("$" + name, name is "root" or "path" or "parent" or "name" or "folded" ? SqliteType.Text : SqliteType.Integer);
        insert.Prepare();

        while (rows.Read())
        {
            token.ThrowIfCancellationRequested();
            var parent = rows.GetString(3);
            var name = rows.GetString(4);
            // The compact database keeps no full path, so each row must be rebuildable from its
            // parent plus its name. A root parent already ends in a backslash: "E:\" + "a" gives
            // "E:\a", while "E:\x" + "b" gives "E:\x\b". Any mismatch stops the whole build.
            var expected = parent.EndsWith('\\') ? parent + name : parent + "\\" + name;
            if (!string.Equals(expected, rows.GetString(2), StringComparison.Ordinal))
                throw new InvalidDataException("有记录的完整路径无法精确还原，已停止测速，避免比较不一致的数据。");
            for (var i = 0; i < names.Length; i++)
                insert.Parameters[i].Value = rows.GetValue(i);
            insert.ExecuteNonQuery();
            EntryCount++;
        }
        // This check runs before Commit, so an empty copy throws and the disposed transaction
        // rolls back without committing anything.
        if (EntryCount == 0)
            throw new InvalidDataException("正式索引里没有 E:\\ 的记录。请先用正式版索引 E 盘。");
        transaction.Commit();
    }

    /// <summary>
    /// parent and scanParent are spliced into the index definitions, so one script indexes parent
    /// text in original.db and parent_id in compact.db.
    /// </summary>
    private static void BuildIndexes(SqliteConnection db, string parent, string scanParent) => Execute(db, $$"""
        BEGIN;
        CREATE INDEX entries_root ON entries(root, seen);
        CREATE INDEX entries_scan_children ON entries(root, {{scanParent}}, seen) WHERE is_dir=1;
        CREATE INDEX entries_parent ON entries(root, {{parent}});
        CREATE INDEX entries_added ON entries(added DESC) WHERE added > 0;
        CREATE INDEX entries_size ON entries(bytes DESC) WHERE is_dir=0;
        CREATE VIRTUAL TABLE names USING fts5(folded, content='entries', content_rowid='id', tokenize='trigram');
        INSERT INTO names(names) VALUES('rebuild');
        COMMIT;
        """);

    public SearchComparison Compare(string query, CancellationToken token)
    {
        using var original = Open(OriginalPath, SqliteOpenMode.ReadOnly);
        using var compact = Open(CompactPath, SqliteOpenMode.ReadOnly);
        // These untimed searches supply the returned rows and also warm both connections before
        // any timing starts.
        var originalRows = FileIndex.Search(original, query, false, true);
        var compactRows = FileIndex.Search(compact, query, true, true);
        var originalTimes = new double[Runs];
        var compactTimes = new double[Runs];
        for (var i = 0; i < Runs; i++)
        {
            token.ThrowIfCancellationRequested();
            // The order swaps on each pass, so neither database is always measured second.
            if (i % 2 == 0)
            {
                originalTimes[i] = Measure(original, query, false);
                compactTimes[i] = Measure(compact, query, true);
            }
            else
            {
                compactTimes[i] = Measure(compact, query, true);
                originalTimes[i] = Measure(original, query, false);
            }
        }
        return new(originalRows, compactRows, Median(originalTimes), Median(compactTimes));
    }

    private static double Measure(SqliteConnection db, string query, bool compact)
    {
        var started = Stopwatch.GetTimestamp();
        FileIndex.Search(db, query, compact, true);
        return Stopwatch.GetElapsedTime(started).TotalMilliseconds;
    }

    private static double Median(double[] durations)
    {
        Array.Sort(durations);
        // After sorting, indices 3 and 4 hold the middle two of eight values. For example, sorted
        // times 1 to 8 give (4+5)/2 = 4.5.
        return (durations[3] + durations[4]) / 2;
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = mode, Pooling = false, ForeignKeys = true
        }.ToString());
        // A connection that fails to open is disposed, so the failed attempt leaves no handle
        // behind.
        try { db.Open(); return db; }
        catch (SqliteException) { db.Dispose(); throw; }
    }

    private static void Execute(SqliteConnection db, string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // File.Delete does not throw for a missing file, so every possible sidecar name can be
        // tried. The folder can only be removed once it is empty.
        foreach (var file in new[] { OriginalPath, CompactPath })
            foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" })
                File.Delete(file + suffix);
        _temp.Delete();
    }
}
