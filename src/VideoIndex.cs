/*
 * Keeps a SQLite index of text taken from video and audio files under a set of root folders, and
 * searches that text. RefreshAsync walks the roots with Enumerate and passes each new or changed
 * file to VideoExtract.ReadAsync in parallel. It splits the returned segments into overlapping
 * chunks and writes them through IndexSectionsChunkedUnsafe into the sections table and two FTS5
 * tables, whose rowids equal sections.id. Search picks the trigram table, the pairs table or a
 * plain scan by term length, and confirms every candidate with a registered find_position
 * function. Root, file and exclusion changes go through _writeLock, and each call opens its own
 * connection through Open.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Threading.Tasks;

namespace Zentario.Desk;

sealed class VideoIndex
{
    /// <summary>
    /// A chunk holds at most 4096 UTF-16 units. Consecutive chunks of one segment share 128 units,
    /// so a term of up to 128 units that crosses a chunk boundary still lies whole inside the next
    /// chunk.
    /// </summary>
    const int ChunkSize = 4096;
    const int Overlap = 128;
    /// <summary>
    /// Search rejects terms longer than this. Because it equals Overlap, every accepted term fits
    /// inside the overlap between two chunks.
    /// </summary>
    internal const int MaxQueryLength = 128;
    readonly string _data;
    /// <summary>
    /// The database file lives directly inside the normalized data folder, which IsStoragePath also
    /// keeps out of indexing.
    /// </summary>
    string DatabasePath => Path.Combine(_data, "video.db");
    readonly string _connection;
    readonly bool _readOnly;
    readonly Func<string, bool>? _isFileExcluded;
    readonly Func<string, bool>? _isStoragePath;
    /// <summary>
    /// Serializes RemoveFile, AddRoots, ClearRoot and RefreshAsync within this instance.
    /// SetScanPrecisionLevel and Search do not take it.
    /// </summary>
    readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Mirrors the roots table in position order. Writers replace its contents only after their
    /// transaction commits, so a failed write leaves it unchanged.
    /// </summary>
    readonly List<string> _roots = [];
    public IReadOnlyList<string> Roots => _roots;

    /// <summary>
    /// data is made absolute and stripped of any trailing separator so Within comparisons against
    /// it behave consistently. requireExisting opens the database without creating the folder or
    /// file. readOnly opens it read-only and skips the schema setup.
    /// </summary>
    public VideoIndex(string data, Func<string, bool>? isFileExcluded = null, bool requireExisting = false, Func<string, bool>? isStoragePath = null, bool readOnly = false)
    {
        _readOnly = readOnly;
        _isFileExcluded = isFileExcluded;
        _isStoragePath = isStoragePath;
        _data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(data));
        if (!requireExisting && !readOnly) Directory.CreateDirectory(_data);
        // Pooling is off, so each Open returns a fresh connection. ForeignKeys enforces
        // sections.file_id, which is why Delete removes sections before their files row.
        _connection = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Pooling = false,
            ForeignKeys = true,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : requireExisting ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate
        }.ToString();
        // In read-only mode with no database file, the constructor returns with Roots empty; the
        // other read-only methods check the same condition and return defaults.
        if (readOnly && !File.Exists(DatabasePath)) return;
        using var db = Open();
        if (!readOnly)
        {
            using var init = db.CreateCommand();
            // WAL lets readers work alongside a writer. triples and pairs are contentless FTS5
            // tables: they keep no copy of the text, their rowids are set to sections.id, and
            // contentless_delete=1 permits the per-row DELETE that Delete issues.
            init.CommandText = """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS roots(position INTEGER PRIMARY KEY, path TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS excluded(path TEXT PRIMARY KEY COLLATE NOCASE);
            CREATE TABLE IF NOT EXISTS files(id INTEGER PRIMARY KEY, path TEXT UNIQUE COLLATE NOCASE, bytes INTEGER, modified INTEGER, duration_seconds INTEGER DEFAULT 0, resume_seconds INTEGER DEFAULT 0, issue TEXT);
            CREATE TABLE IF NOT EXISTS sections(id INTEGER PRIMARY KEY, file_id INTEGER REFERENCES files(id), seconds INTEGER DEFAULT 0, source TEXT NOT NULL, body TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS sections_file ON sections(file_id);
            CREATE VIRTUAL TABLE IF NOT EXISTS triples USING fts5(body, tokenize='trigram', content='', contentless_delete=1);
            CREATE VIRTUAL TABLE IF NOT EXISTS pairs USING fts5(tokens, tokenize='ascii', detail=none, content='', contentless_delete=1);
            """;
            init.ExecuteNonQuery();
            // CREATE TABLE IF NOT EXISTS leaves an existing files table untouched, so a table that
            // lacks resume_seconds gets the column added here.
            init.CommandText = "SELECT COUNT(*) FROM pragma_table_info('files') WHERE name='resume_seconds'";
            if ((long)init.ExecuteScalar()! == 0)
            {
                init.CommandText = "ALTER TABLE files ADD COLUMN resume_seconds INTEGER DEFAULT 0";
                init.ExecuteNonQuery();
            }
        }
        // Runs in every mode once the database file exists, loading the stored roots in their
        // saved order.
        using var command = db.CreateCommand();
        command.CommandText = "SELECT path FROM roots ORDER BY position";
        using var reader = command.ExecuteReader();
        while (reader.Read()) _roots.Add(reader.GetString(0));
    }

    /// <summary>
    /// A path counts as storage when it is the data folder or lies inside it, when
    /// VaultLocation.IsPrivatePath accepts it, or when the optional callback returns true.
    /// </summary>
    bool IsStoragePath(string path) =>
        Within(path, _data) ||
        VaultLocation.IsPrivatePath(path) ||
        (_isStoragePath?.Invoke(path) ?? false);

    /// <summary>
    /// Combines the storage check with the caller's optional exclusion callback. Both RefreshAsync
    /// and Enumerate consult these checks.
    /// </summary>
    public bool IsFileExcluded(string path) =>
        IsStoragePath(path) ||
        (_isFileExcluded?.Invoke(path) ?? false);

    /// <summary>
    /// Returns true only when at least one section row exists. Files recorded only with an issue,
    /// and therefore with no sections, do not count.
    /// </summary>
    public bool HasIndexedFiles()
    {
        if (_readOnly && !File.Exists(DatabasePath)) return false;
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM sections)";
        return (long)command.ExecuteScalar()! != 0;
    }

    /// <summary>
    /// Deletes the file's rows and its full-text rows in one transaction. With
    /// excludeFromFutureRefresh, the path is also stored in excluded, even when no files row
    /// matched.
    /// </summary>
    public void RemoveFile(string path, bool excludeFromFutureRefresh = false)
    {
        if (_readOnly) throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可修改视频索引。", "Read-only mode. Activate to modify the video index."));
        _writeLock.Wait();
        try
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            using var find = db.CreateCommand();
            find.Transaction = tx;
            find.CommandText = "SELECT id FROM files WHERE path=$path";
            find.Parameters.AddWithValue("$path", path);
            // The files.path column is COLLATE NOCASE, so the lookup ignores case.
            if (find.ExecuteScalar() is long fileId) Delete(db, tx, fileId);
            if (excludeFromFutureRefresh)
            {
                using var exclude = db.CreateCommand();
                exclude.Transaction = tx;
                exclude.CommandText = "INSERT OR IGNORE INTO excluded(path) VALUES($path)";
                exclude.Parameters.AddWithValue("$path", path);
                exclude.ExecuteNonQuery();
            }
            tx.Commit();
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Returns true when the stored root list changed. Each path is normalized; a path already
    /// covered by an existing root is ignored, and existing roots inside a new root are dropped in
    /// its favor.
    /// </summary>
    public bool AddRoots(IEnumerable<string> paths)
    {
        if (_readOnly) throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可添加视频目录。", "Read-only mode. Activate to add media folders."));
        // Roots change under the write lock, so a refresh or clear never sees them change.
        _writeLock.Wait();
        try
        {
            // Works on a copy so that a thrown InvalidDataException leaves _roots as it was.
            var roots = new List<string>(_roots);
            foreach (var item in paths)
            {
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(item));
                if (IsStoragePath(root)) throw new InvalidDataException(DeskLanguage.Text("不能把索引库目录加入视频索引。", "An index storage folder cannot be added to media indexing."));
                // For example, with roots [D:\Media\Films], adding D:\Media removes Films and adds
                // Media. Adding D:\Media\Films\New afterwards changes nothing.
                if (!roots.Any(parent => Within(root, parent)))
                {
                    roots.RemoveAll(child => Within(child, root));
                    roots.Add(root);
                }
            }
            // The comparison is order-sensitive and ignores case; when nothing changed, the
            // database is not touched.
            if (_roots.SequenceEqual(roots, StringComparer.OrdinalIgnoreCase)) return false;
            using var db = Open();
            using var tx = db.BeginTransaction();
            using var command = db.CreateCommand();
            command.Transaction = tx;
            // All rows are rewritten, so positions are assigned afresh in list order by the
            // INTEGER PRIMARY KEY.
            command.CommandText = "DELETE FROM roots";
            command.ExecuteNonQuery();
            command.CommandText = "INSERT INTO roots(path) VALUES($path)";
            var parameter = command.Parameters.Add("$path", SqliteType.Text);
            foreach (var root in roots)
            {
                parameter.Value = root;
                command.ExecuteNonQuery();
            }
            tx.Commit();
            _roots.Clear();
            _roots.AddRange(roots);
            return true;
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Removes one root together with every indexed file and exclusion inside it, in a single
    /// transaction. The token can cancel the work before the commit, and leaving without a commit
    /// discards all of it.
    /// </summary>
    public void ClearRoot(string folder, CancellationToken token)
    {
        if (_readOnly) throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可清除视频目录。", "Read-only mode. Activate to clear media folders."));
        _writeLock.Wait(token);
        try
        {
        // folder must match a stored root exactly, ignoring case. A subfolder of a root is
        // rejected.
        var root = _roots.Find(path => path.Equals(folder, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException(DeskLanguage.Text("该目录不在视频索引范围内。", "This folder is not in the media index."));
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT id,path FROM files";
        var ids = new List<long>();
        // Every files row is read, and the filtering happens in C# through Within, because the
        // prefix test is not expressed in SQL.
        using (var reader = command.ExecuteReader()) while (reader.Read())
        {
            token.ThrowIfCancellationRequested();
            if (Within(reader.GetString(1), root)) ids.Add(reader.GetInt64(0));
        }
        foreach (var id in ids) { token.ThrowIfCancellationRequested(); Delete(db, tx, id); }
        command.CommandText = "SELECT path FROM excluded";
        var excluded = new List<string>();
        using (var reader = command.ExecuteReader()) while (reader.Read())
        {
            var path = reader.GetString(0);
            if (Within(path, root)) excluded.Add(path);
        }
        if (excluded.Count > 0)
        {
            using var remove = db.CreateCommand();
            remove.Transaction = tx;
            remove.CommandText = "DELETE FROM excluded WHERE path=$p";
            var p = remove.Parameters.Add("$p", SqliteType.Text);
            foreach (var path in excluded) { p.Value = path; remove.ExecuteNonQuery(); }
        }
        command.CommandText = "DELETE FROM roots WHERE path=$path";
        command.Parameters.AddWithValue("$path", root);
        // Throwing here skips the commit, so the deletions above are discarded along with it.
        if (command.ExecuteNonQuery() != 1) throw new InvalidDataException(DeskLanguage.Text("视频目录记录未找到，未清除索引。", "The media folder record was not found. The index was not cleared."));
            token.ThrowIfCancellationRequested();
        tx.Commit();
        // The in-memory list changes only after the commit succeeds.
        _roots.Remove(root);
        }
        finally { _writeLock.Release(); }
    }


    /// <summary>
    /// Returns 50 when there is no database in read-only mode, when no setting is stored, or when
    /// the stored value is not an integer.
    /// </summary>
    public int GetScanPrecisionLevel()
    {
        if (_readOnly && !File.Exists(DatabasePath)) return 50;
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key='scan_precision'";
        var value = command.ExecuteScalar() as string;
        if (!int.TryParse(value, out var parsed)) return 50;
        // Migrate legacy discrete presets (1, 2, 3).
        if (parsed is >= 1 and <= 3 && value is "1" or "2" or "3")
            return parsed switch { 1 => 15, 3 => 85, _ => 50 };
        return Math.Clamp(parsed, 0, 100);
    }

    /// <summary>
    /// Silently ignored in read-only mode. The level is clamped before being upserted, so -5 is
    /// stored as "0".
    /// </summary>
    public void SetScanPrecisionLevel(int level)
    {
        if (_readOnly) return;
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "INSERT INTO settings(key,value) VALUES('scan_precision',$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        command.Parameters.AddWithValue("$v", Math.Clamp(level, 0, 100).ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rebuilds the index for every file under the roots and returns counts of indexed, unchanged,
    /// removed and skipped files, the indexed bytes, the elapsed time and up to 200 issues.
    /// Progress callbacks may be invoked from several worker threads.
    /// </summary>
    public async Task<BodyBuild> RefreshAsync(CancellationToken token, Action<int>? progress = null,
        Action<string>? ocrProgress = null,
        Action<IReadOnlyList<BodyFileProgress>>? fileProgress = null, Action<double>? percentProgress = null, int precisionLevel = 50)
    {
        if (_readOnly) throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可刷新视频索引。", "Read-only mode. Activate to refresh the media index."));
        if (_roots.Count == 0) throw new InvalidOperationException(DeskLanguage.Text("请先选择视频或音频目录。", "Select folders for video & audio indexing first."));
        await _writeLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        using var db = Open();
        using (var pragma = db.CreateCommand())
        {
            // These settings apply only to this connection for the length of the refresh.
            // synchronous=OFF skips syncing to disk, a negative cache_size is in KiB (64 MiB
            // here), and mmap_size is 256 MiB.
            pragma.CommandText = "PRAGMA synchronous=OFF; PRAGMA cache_size=-65536; PRAGMA temp_store=MEMORY; PRAGMA mmap_size=268435456;";
            pragma.ExecuteNonQuery();
        }
        using var ocr = new BodyIndex.OcrPool(ocrProgress, 3);
        // A snapshot of the rows as they stood before the refresh. It drives reuse, resume,
        // replacement of stale rows and the final removal pass, and it is never updated during the
        // run.
        var old = new Dictionary<string, (long Id, long Bytes, long Modified, int ResumeSeconds, string? Issue)>(StringComparer.OrdinalIgnoreCase);
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT id,path,bytes,modified,COALESCE(resume_seconds,0),issue FROM files";
            using var reader = command.ExecuteReader();
            while (reader.Read()) old.Add(reader.GetString(1), (reader.GetInt64(0), reader.GetInt64(2), reader.GetInt64(3), reader.GetInt32(4), reader.IsDBNull(5) ? null : reader.GetString(5)));
        }
        var issues = new List<BodyIssue>();
        var unreadable = new List<string>();
        int indexed = 0, unchanged = 0, skipped = 0, removed = 0, done = 0;
        long totalBytes = 0;
        // skipped keeps counting past the cap; only the issue list stops growing at 200 entries.
        void Skip(string path, string reason, bool isDirectory = false)
        {
            skipped++;
            if (issues.Count < 200) issues.Add(new BodyIssue(path, reason, isDirectory));
        }
        // Folders that could not be listed are remembered so that the removal pass keeps the rows
        // of files inside them.
        void SkipUnreadableFolder(string folder, string reason)
        {
            unreadable.Add(folder);
            Skip(folder, reason, true);
        }
        var excludedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT path FROM excluded";
            using var reader = command.ExecuteReader();
            while (reader.Read()) excludedSet.Add(reader.GetString(0));
        }
        // Enumerate is lazy, so the ToArray below completes the whole directory walk before any
        // file is processed.
        var discovered = Enumerate(token, SkipUnreadableFolder);
        // Drops paths excluded by callback, storage checks or the excluded table, and removes
        // duplicate paths ignoring case.
        var manifest = discovered.Where(file => !IsFileExcluded(file.FullName) && !excludedSet.Contains(file.FullName)).DistinctBy(file => file.FullName, StringComparer.OrdinalIgnoreCase).ToArray();
        fileProgress?.Invoke(manifest.Select(file => new BodyFileProgress(file.FullName, BodyFileState.Waiting)).ToArray());
        // Parallel per-file processing; database writes are serialized by a lock
        var seen = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        // Holds each file's latest completion fraction, keyed by path, for the overall percentage.
        var fileFractions = new System.Collections.Concurrent.ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        using var dbLock = new SemaphoreSlim(1, 1);
        // Overall percent is the sum of per-file fractions divided by the manifest size. For
        // example, with 4 files at 1, 0.5, 0 and one not yet reported, the sum is 1.5 and the
        // result is 37.5.
        void ReportFileFraction(string filePath, double fraction)
        {
            if (percentProgress is null || manifest.Length == 0) return;
            fileFractions[filePath] = Math.Clamp(fraction, 0d, 1d);
            double sum = 0d;
            foreach (var value in fileFractions.Values) sum += value;
            percentProgress(Math.Clamp(sum * 100d / manifest.Length, 0d, 100d));
        }
        async ValueTask ProcessFile(FileInfo file, CancellationToken ct)
        {
            var path = file.FullName;
            // Only files that reach this point are added to seen; the removal pass deletes old
            // rows whose paths are missing from it.
            seen.TryAdd(path, 0);
            var size = file.Length;
            var modified = file.LastWriteTimeUtc.Ticks;

            // A file is reused only when its size and write time match and it has no recorded
            // issue and no pending checkpoint. A file that failed before is therefore retried on
            // every refresh.
            if (old.TryGetValue(path, out var previous) &&
                previous.Bytes == size && previous.Modified == modified && previous.Issue is null && previous.ResumeSeconds == 0)
            {
                Interlocked.Increment(ref unchanged);
                Interlocked.Add(ref totalBytes, size);
                var reusedDone = Interlocked.Increment(ref done);
                fileProgress?.Invoke([new BodyFileProgress(path, BodyFileState.Reused)]);
                progress?.Invoke(reusedDone);
                ReportFileFraction(path, 1);
                return;
            }

            fileProgress?.Invoke([new BodyFileProgress(path, BodyFileState.Processing)]);
            ocrProgress?.Invoke(DeskLanguage.Text($"正在并发解析 · {file.Name}", $"Analyzing · {file.Name}"));

            int resumeFrom = 0;
            // A matching file with a saved checkpoint resumes from that second, and its existing
            // row and sections are kept.
            if (old.TryGetValue(path, out var resumeCandidate) && resumeCandidate.Bytes == size && resumeCandidate.Modified == modified && resumeCandidate.ResumeSeconds > 0)
                resumeFrom = resumeCandidate.ResumeSeconds;

            // activeFileId stays 0 until a row exists for this run. hadCheckpoint marks that
            // sections for this file have already been committed, either earlier or by SaveBatch.
            long activeFileId = resumeFrom > 0 ? resumeCandidate.Id : 0;
            bool hadCheckpoint = resumeFrom > 0;

            // For example, a 10000-unit text gives the chunks [0,4096), [3968,8064) and
            // [7936,10000). Each chunk starts 128 units before the previous one ended.
            void SplitChunks(IReadOnlyList<VideoSegment> segs, List<(int Seconds, string Source, string Body, string FoldedBody, string Pair)> target)
            {
                foreach (var segment in segs)
                {
                    var text = segment.Text;
                    var start = 0;
                    while (start < text.Length)
                    {
                        ct.ThrowIfCancellationRequested();
                        var end = Math.Min(start + ChunkSize, text.Length);
                        // Avoids ending a chunk between the two halves of a surrogate pair.
                        if (end < text.Length && char.IsHighSurrogate(text[end - 1])) end--;
                        var body = text[start..end];
                        // Each tuple carries the raw body for the sections table, a lowercased
                        // copy for the trigram table, and the space-joined ChinesePairs tokens for
                        // the pairs table.
                        target.Add((segment.Seconds, segment.Source, body, body.ToLowerInvariant(), string.Join(' ', BodyIndex.ChinesePairs(body))));
                        if (end == text.Length) break;
                        start = end - Overlap;
                        // Moves the start back one unit so the chunk does not begin with an
                        // orphaned low surrogate.
                        if (char.IsLowSurrogate(text[start])) start--;
                    }
                }
            }

            // Invoked by VideoExtract.ReadAsync with partial segments and the second reached. The
            // first call replaces any stale row with a new one carrying the checkpoint; later
            // calls only advance resume_seconds. Each batch commits with its checkpoint, so an
            // interrupted run resumes from there next time.
            async Task SaveBatch(int checkpointSec, IReadOnlyList<VideoSegment> batchSegs)
            {
                var batchChunks = new List<(int Seconds, string Source, string Body, string FoldedBody, string Pair)>();
                SplitChunks(batchSegs, batchChunks);

                // All workers share the single connection db, so every transaction on it runs
                // under dbLock.
                await dbLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    using var tx = db.BeginTransaction();

                    if (activeFileId == 0)
                    {
                        if (old.TryGetValue(path, out var stale)) Delete(db, tx, stale.Id);
                        using var ins = db.CreateCommand();
                        ins.Transaction = tx;
                        ins.CommandText = "INSERT INTO files(path,bytes,modified,duration_seconds,resume_seconds,issue) VALUES($path,$bytes,$modified,0,$res,NULL)";
                        ins.Parameters.AddWithValue("$path", path);
                        ins.Parameters.AddWithValue("$bytes", size);
                        ins.Parameters.AddWithValue("$modified", modified);
                        ins.Parameters.AddWithValue("$res", checkpointSec);
                        ins.ExecuteNonQuery();
                        using var idCmd = db.CreateCommand();
                        idCmd.Transaction = tx;
                        idCmd.CommandText = "SELECT last_insert_rowid()";
                        activeFileId = (long)idCmd.ExecuteScalar()!;
                    }
                    else
                    {
                        using var upd = db.CreateCommand();
                        upd.Transaction = tx;
                        upd.CommandText = "UPDATE files SET resume_seconds=$res WHERE id=$id";
                        upd.Parameters.AddWithValue("$res", checkpointSec);
                        upd.Parameters.AddWithValue("$id", activeFileId);
                        upd.ExecuteNonQuery();
                    }

                    IndexSectionsChunkedUnsafe(db, tx, activeFileId, batchChunks);

                    tx.Commit();
                    hadCheckpoint = true;
                }
                finally { dbLock.Release(); }
            }

            // issue stays null on success. Otherwise it is stored on the files row, and the file
            // is retried on the next refresh.
            string? issue = null;
            int durationSeconds = 0;
            var chunks = new List<(int Seconds, string Source, string Body, string FoldedBody, string Pair)>();
            try
            {
                var read = await VideoExtract.ReadAsync(path, ct, ocr, progressValue => ReportFileFraction(path, progressValue), resumeFrom, SaveBatch, precisionLevel).ConfigureAwait(false);
                durationSeconds = read.DurationSeconds;
                // When earlier batches were already saved through SaveBatch, an empty final
                // segment list is not treated as a failure.
                if (read.Segments.Count == 0 && !hadCheckpoint)
                {
                    issue = DeskLanguage.Text("未找到外挂字幕/歌词或可识别画面文字。", "No sidecar subtitles/lyrics or recognizable on-screen text found.");
                }
                else
                {
                    SplitChunks(read.Segments, chunks);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException or System.ComponentModel.Win32Exception)
            {
                issue = exc.Message;
                chunks.Clear();
            }

            await dbLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                using var tx = db.BeginTransaction();
                // Completes a checkpointed file in place: it records the duration, clears the
                // checkpoint and appends the chunks from the final segments.
                if (hadCheckpoint && activeFileId > 0 && issue is null)
                {
                    // Update file record with final duration and clear checkpoint
                    using var upd = db.CreateCommand();
                    upd.Transaction = tx;
                    upd.CommandText = "UPDATE files SET duration_seconds=$dur, resume_seconds=0, issue=NULL WHERE id=$id";
                    upd.Parameters.AddWithValue("$dur", durationSeconds);
                    upd.Parameters.AddWithValue("$id", activeFileId);
                    upd.ExecuteNonQuery();
                    IndexSectionsChunkedUnsafe(db, tx, activeFileId, chunks);
                    // indexed is changed only while dbLock is held. totalBytes is also added to by
                    // the reuse path above, outside the lock, so it needs Interlocked here too.
                    indexed++;
                    Interlocked.Add(ref totalBytes, size);
                    fileProgress?.Invoke([new BodyFileProgress(path, BodyFileState.Indexed)]);
                }
                else
                {
                    // Delete stale entry (including any checkpoint from interrupted run)
                    if (activeFileId > 0)
                        Delete(db, tx, activeFileId);
                    else if (old.TryGetValue(path, out var stale)) Delete(db, tx, stale.Id);

                    // Reached for a file without checkpoints, or for a checkpointed file that
                    // ended with an issue. Its old sections are dropped and a fresh row with
                    // resume_seconds 0 is inserted.
                    using var ins = db.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = "INSERT INTO files(path,bytes,modified,duration_seconds,resume_seconds,issue) VALUES($path,$bytes,$modified,$dur,0,$issue)";
                    ins.Parameters.AddWithValue("$path", path);
                    ins.Parameters.AddWithValue("$bytes", size);
                    ins.Parameters.AddWithValue("$modified", modified);
                    ins.Parameters.AddWithValue("$dur", durationSeconds);
                    ins.Parameters.AddWithValue("$issue", issue ?? (object)DBNull.Value);
                    ins.ExecuteNonQuery();

                    using var idCmd = db.CreateCommand();
                    idCmd.Transaction = tx;
                    idCmd.CommandText = "SELECT last_insert_rowid()";
                    var newId = (long)idCmd.ExecuteScalar()!;

                    // A row with no chunks is still kept, so its issue is remembered and the
                    // removal pass does not count the file as new next time.
                    if (chunks.Count > 0)
                    {
                        IndexSectionsChunkedUnsafe(db, tx, newId, chunks);
                        indexed++;
                        Interlocked.Add(ref totalBytes, size);
                        fileProgress?.Invoke([new BodyFileProgress(path, BodyFileState.Indexed)]);
                    }
                    else
                    {
                        // This runs under dbLock, which keeps the shared skipped counter and
                        // issues list from being updated by two workers at once.
                        Skip(path, issue ?? DeskLanguage.Text("无可索引内容。", "No indexable content."));
                        fileProgress?.Invoke([new BodyFileProgress(path, BodyFileState.Skipped)]);
                    }
                }

                tx.Commit();
                var completed = Interlocked.Increment(ref done);
                progress?.Invoke(completed);
                ReportFileFraction(path, 1);
            }
            finally { dbLock.Release(); }
        }

        // Files run in parallel on half the CPU cores, clamped to 2–4 workers;
        // all of them share the single OCR pool.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 2, 4),
            CancellationToken = token
        };

        // If a worker throws or the token is cancelled, the await throws and the removal pass
        // below does not run.
        await Parallel.ForEachAsync(manifest, parallelOptions, async (file, ct) => await ProcessFile(file, ct).ConfigureAwait(false)).ConfigureAwait(false);

        // Remove deleted files
        using (var tx = db.BeginTransaction())
        {
            // Deletes rows for files that were not processed this run, whether they were deleted,
            // moved out of the roots or newly excluded. Rows under folders that could not be
            // listed are kept. The workers have finished, so dbLock is not needed here.
            foreach (var entry in old)
            {
                if (!seen.ContainsKey(entry.Key) && !unreadable.Any(folder => Within(entry.Key, folder)))
                {
                    Delete(db, tx, entry.Value.Id);
                    removed++;
                }
            }
            tx.Commit();
        }

        return new BodyBuild(indexed, unchanged, removed, skipped, totalBytes, clock.Elapsed, issues);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Returns at most 200 hits ordered by path and then by second. Each hit carries a snippet
    /// around the first match in its chunk.
    /// </summary>
    public VideoResults Search(string term)
    {
        if (string.IsNullOrWhiteSpace(term) || term.Length > MaxQueryLength)
            throw new ArgumentException(DeskLanguage.Text("请输入 1 至 128 个字符。", "Enter 1 to 128 characters."), nameof(term));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Counting runes instead of UTF-16 units means a character outside the BMP counts once
        // when choosing the search plan.
        var runeCount = term.EnumerateRunes().Count();
        // pair is the single token ChinesePairs yields for a two-rune term, or null when it yields
        // none.
        var pair = runeCount == 2 ? BodyIndex.ChinesePairs(term).SingleOrDefault() : null;
        if (_readOnly && !File.Exists(DatabasePath)) return new VideoResults([], clock.Elapsed);
        using var db = Open();
        // Registered on this connection only. It returns the 1-based position of the first
        // case-insensitive match, or 0 when there is none. It is the final filter for FTS
        // candidates and the only filter when no FTS table is used.
        db.CreateFunction<string, string, int>("find_position", (body, query) => body.IndexOf(query, StringComparison.OrdinalIgnoreCase) + 1, isDeterministic: true);
        if (_isFileExcluded is not null) db.CreateFunction<string, bool>("is_excluded_file", _isFileExcluded);
        using var command = db.CreateCommand();
        // A term of three or more runes uses the trigram table, a two-rune term with a pair token
        // uses the pairs table, and anything else scans all sections.
        string from = runeCount >= 3 ? "triples JOIN sections s ON s.id=triples.rowid" : pair is not null ? "pairs JOIN sections s ON s.id=pairs.rowid" : "sections s";
        string match = runeCount >= 3 ? "AND triples MATCH $match" : pair is not null ? "AND pairs MATCH $match" : "";
        string excludedFile = _isFileExcluded is null ? "" : "AND NOT is_excluded_file(f.path)";
        command.CommandText = $"""
            SELECT f.path,s.seconds,s.source,s.body,find_position(s.body,$query),f.bytes,f.modified,f.duration_seconds
            FROM {from} JOIN files f ON f.id=s.file_id
            WHERE find_position(s.body,$query)>0 {match} {excludedFile}
            ORDER BY f.path, s.seconds
            LIMIT 200
            """;
        command.Parameters.AddWithValue("$query", term);
        // The trigram table stores lowercased text, so the term is lowercased and wrapped as an
        // FTS phrase with inner quotes doubled. For example, a"b becomes "a""b".
        if (match.Length > 0) command.Parameters.AddWithValue("$match", pair ?? "\"" + term.ToLowerInvariant().Replace("\"", "\"\"") + "\"");
        using var reader = command.ExecuteReader();
        var hits = new List<VideoHit>();
        // Overlapping chunks can produce the same snippet at the same second; this set keeps only
        // one of them.
        var seen = new HashSet<(string, int, string)>();
        while (reader.Read())
        {
            var body = reader.GetString(3);
            // Keeps 45 units before the match and 85 after it. For example, a match at 100 with a
            // 4-unit term takes [55,189), with an ellipsis on each side that was cut.
            var found = reader.GetInt32(4) - 1;
            var start = Math.Max(0, found - 45);
            var end = Math.Min(body.Length, found + term.Length + 85);
            // Widens the window by one unit so that no surrogate pair is split at either edge.
            if (char.IsLowSurrogate(body[start])) start--;
            if (end < body.Length && char.IsHighSurrogate(body[end - 1])) end++;
            var source = (start > 0 ? "…" : "") + body[start..end].Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ') + (end < body.Length ? "…" : "");
            var path = reader.GetString(0);
            var seconds = reader.GetInt32(1);
            if (seen.Add((path, seconds, source)))
                hits.Add(new VideoHit(path, reader.GetInt64(5), new DateTimeOffset(reader.GetInt64(6), TimeSpan.Zero).ToUnixTimeSeconds(), seconds, reader.GetString(2), source, reader.GetInt32(7)));
        }
        return new VideoResults(hits, clock.Elapsed);
    }

    /// <summary>
    /// A depth-first walk using an explicit stack that lazily yields supported media files. It
    /// skips storage folders, folders already visited and reparse points, and reports folders that
    /// cannot be listed through onError instead of throwing.
    /// </summary>
    IEnumerable<FileInfo> Enumerate(CancellationToken token, Action<string, string> onError)
    {
        var dirs = new Stack<string>(_roots);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (dirs.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var folder = dirs.Pop();
            if (!visited.Add(folder) || IsStoragePath(folder)) continue;
            IEnumerable<FileSystemInfo> entries;
            // Only a failure to start the listing is caught here and reported through onError.
            try { entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint }); }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { onError(folder, exc.Message); continue; }
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                // Directories that are reparse points are not descended into, which keeps the walk
                // from following links out of the roots or around in cycles.
                if (entry is DirectoryInfo directory)
                { if (!directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) dirs.Push(directory.FullName); }
                else if (entry is FileInfo file && VideoExtract.SupportsFile(file.Name)) yield return file;
            }
        }
    }

    /// <summary>
    /// Removes one file's full-text rows, sections and files row within the caller's transaction.
    /// The section ids are gathered first because the contentless FTS rows can only be deleted by
    /// rowid. Sections go before files because foreign keys are enforced.
    /// </summary>
    static void Delete(SqliteConnection db, SqliteTransaction tx, long fileId)
    {
        using var select = db.CreateCommand();
        select.Transaction = tx;
        select.CommandText = "SELECT id FROM sections WHERE file_id=$id";
        select.Parameters.AddWithValue("$id", fileId);
        var ids = new List<long>();
        using (var reader = select.ExecuteReader()) while (reader.Read()) ids.Add(reader.GetInt64(0));
        if (ids.Count > 0)
        {
            using var ft = db.CreateCommand();
            ft.Transaction = tx;
            ft.CommandText = "DELETE FROM triples WHERE rowid=$id";
            var tp = ft.Parameters.Add("$id", SqliteType.Integer);
            using var fp = db.CreateCommand();
            fp.Transaction = tx;
            fp.CommandText = "DELETE FROM pairs WHERE rowid=$id";
            var pp = fp.Parameters.Add("$id", SqliteType.Integer);
            foreach (var id in ids)
            {
                tp.Value = id; ft.ExecuteNonQuery();
                pp.Value = id; fp.ExecuteNonQuery();
            }
        }
        using var sections = db.CreateCommand();
        sections.Transaction = tx;
        sections.CommandText = "DELETE FROM sections WHERE file_id=$id";
        sections.Parameters.AddWithValue("$id", fileId);
        sections.ExecuteNonQuery();
        using var files = db.CreateCommand();
        files.Transaction = tx;
        files.CommandText = "DELETE FROM files WHERE id=$id";
        files.Parameters.AddWithValue("$id", fileId);
        files.ExecuteNonQuery();
    }

    /// <summary>
    /// Ignores case and requires a separator boundary. For example, D:\Videos contains
    /// D:\Videos\a.mp4 but not D:\Videos2\a.mp4, and a path equal to the folder counts as within
    /// it.
    /// </summary>
    static bool Within(string path, string folder) =>
        string.Equals(path, folder, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens a new connection with a 15-second busy timeout, so a locked database waits instead of
    /// failing immediately. If setup fails, the connection is disposed before the exception is
    /// rethrown.
    /// </summary>
    SqliteConnection Open()
    {
        var db = new SqliteConnection(_connection);
        try
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "PRAGMA busy_timeout=15000; PRAGMA temp_store=MEMORY; PRAGMA cache_size=-32768; PRAGMA mmap_size=268435456;";
            cmd.ExecuteNonQuery();
            return db;
        }
        catch (SqliteException)
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The caller supplies the open transaction and, in RefreshAsync, holds dbLock. Each item
    /// becomes one sections row plus one trigram row, and also one pairs row when it has tokens. An
    /// empty list returns without creating commands.
    /// </summary>
    internal static void IndexSectionsChunkedUnsafe(SqliteConnection conn, SqliteTransaction tx, long fileId, List<(int Seconds, string Source, string Body, string FoldedBody, string Pair)> items)
    {
        if (items.Count == 0) return;
        using var ins = conn.CreateCommand();
        ins.Transaction = tx;
        ins.CommandText = "INSERT INTO sections(file_id,seconds,source,body) VALUES($file,$sec,$src,$body)";
        var pFile = ins.Parameters.Add("$file", SqliteType.Integer);
        var pSec = ins.Parameters.Add("$sec", SqliteType.Integer);
        var pSrc = ins.Parameters.Add("$src", SqliteType.Text);
        var pBody = ins.Parameters.Add("$body", SqliteType.Text);

        using var insTrip = conn.CreateCommand();
        insTrip.Transaction = tx;
        insTrip.CommandText = "INSERT INTO triples(rowid,body) VALUES($id,$body)";
        var pTripId = insTrip.Parameters.Add("$id", SqliteType.Integer);
        var pTripBody = insTrip.Parameters.Add("$body", SqliteType.Text);

        using var insPair = conn.CreateCommand();
        insPair.Transaction = tx;
        insPair.CommandText = "INSERT INTO pairs(rowid,tokens) VALUES($id,$tokens)";
        var pPairId = insPair.Parameters.Add("$id", SqliteType.Integer);
        var pPairTokens = insPair.Parameters.Add("$tokens", SqliteType.Text);

        using var rid = conn.CreateCommand();
        rid.Transaction = tx;
        rid.CommandText = "SELECT last_insert_rowid()";

        foreach (var it in items)
        {
            pFile.Value = fileId; pSec.Value = it.Seconds; pSrc.Value = it.Source; pBody.Value = it.Body;
            ins.ExecuteNonQuery();
            // The new sections.id is read back so that the FTS rows share its rowid, which Delete
            // and Search rely on.
            var newId = (long)rid.ExecuteScalar()!;
            pTripId.Value = newId; pTripBody.Value = it.FoldedBody; insTrip.ExecuteNonQuery();
            // Chunks with no pair tokens get no pairs row, so two-rune searches cannot find them
            // through the pairs table.
            if (it.Pair.Length > 0) { pPairId.Value = newId; pPairTokens.Value = it.Pair; insPair.ExecuteNonQuery(); }
        }
    }
}
