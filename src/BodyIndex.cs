/*
 * Keeps a SQLite full-text index of document text for files under user-chosen root folders, stored
 * as body.db in the data folder. Roots are saved in a roots table. Refresh walks every root and
 * compares each file's size and write time with its stored row. Changed files go through a
 * pipeline: one producer, ten extraction workers, and the calling thread writing rows in batched
 * transactions. Rows for files no longer found are then removed. SyncPaths does the same for a
 * given list of paths, and Search picks a trigram, Han-pair or plain scan by query length. Every
 * write runs under one semaphore, and each operation opens its own connection.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace Zentario.Desk;

/// <summary>User-selected documents only. Writes are serialized under one lock and queries may run concurrently with a reindex.</summary>
internal sealed class BodyIndex
{
    /// <summary>
    /// Loaded from the roots table in the constructor and replaced only after a successful commit
    /// in AddRoots or ClearRoot.
    /// </summary>
    public IReadOnlyList<string> Roots => _roots;
    /// <summary>
    /// Chunk length in UTF-16 code units; a chunk may be one shorter so it never ends on a high
    /// surrogate.
    /// </summary>
    private const int ChunkSize = 4096;
    /// <summary>
    /// Consecutive chunks share at least this many characters, which equals MaxQueryLength. A match
    /// of up to 128 characters therefore lies wholly inside some chunk, and Search can find it with
    /// a per-chunk IndexOf.
    /// </summary>
    private const int Overlap = 128;
    internal const int MaxQueryLength = 128;
    /// <summary>
    /// Absolute path of the data folder with no trailing separator; IsStoragePath keeps this folder
    /// out of indexing.
    /// </summary>
    private readonly string _data;
    private string DatabasePath => Path.Combine(_data, "body.db");
    /// <summary>
    /// Built once; Open makes a fresh unpooled connection from it on every call.
    /// </summary>
    private readonly string _connection;
    private readonly bool _readOnly;
    private readonly Func<string, bool>? _isFileExcluded;
    private readonly Func<string, bool>? _isStoragePath;
    /// <summary>
    /// One permit; AddRoots, ClearRoot, RemoveFile, Refresh and SyncPaths all take it, so writes
    /// and root changes never overlap.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(initialCount: 1, maxCount: 1);
    private readonly List<string> _roots = [];

    /// <summary>
    /// readOnly opens the file read-only. requireExisting opens it ReadWrite, so a missing database
    /// fails instead of being created. Otherwise the folder and file are created if needed. Schema
    /// setup and the one-time migration run only when not read-only.
    /// </summary>
    public BodyIndex(string data, Func<string, bool>? isFileExcluded = null, bool requireExisting = false, Func<string, bool>? isStoragePath = null, bool readOnly = false)
    {
        _readOnly = readOnly;
        _isFileExcluded = isFileExcluded;
        _isStoragePath = isStoragePath;
        // Normalized so Within comparisons against this folder match how root paths are normalized
        // in AddRoots.
        _data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(data));
        if (!requireExisting && !readOnly) Directory.CreateDirectory(_data);
        _connection = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Pooling = false, ForeignKeys = true,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : (requireExisting ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate)
        }.ToString();
        if (readOnly && !File.Exists(DatabasePath)) return; // 只读且没有库：等于没被索引
        using var db = Open();
        if (!readOnly)
        {
            using var schema = db.CreateCommand();
            // WAL journaling lets queries read while a write transaction is open. The triples and
            // pairs FTS5 tables store no text of their own (content=''). contentless_delete=1
            // allows deleting their rows by rowid, and each row's rowid is the sections.id it
            // indexes.
            schema.CommandText = """
                PRAGMA journal_mode=WAL;
                CREATE TABLE IF NOT EXISTS roots(position INTEGER PRIMARY KEY, path TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS files(id INTEGER PRIMARY KEY, path TEXT UNIQUE COLLATE NOCASE, bytes INTEGER, modified INTEGER, issue TEXT);
                CREATE TABLE IF NOT EXISTS sections(id INTEGER PRIMARY KEY, file_id INTEGER REFERENCES files(id), location TEXT, body TEXT);
                CREATE INDEX IF NOT EXISTS sections_file ON sections(file_id);
                CREATE VIRTUAL TABLE IF NOT EXISTS triples USING fts5(body, tokenize='trigram', content='', contentless_delete=1);
                CREATE VIRTUAL TABLE IF NOT EXISTS pairs USING fts5(tokens, tokenize='ascii', detail=none, content='', contentless_delete=1);
                """;
            schema.ExecuteNonQuery();
            // A user_version of 0 means the migration below has not run. Setting modified=0 on PDF
            // and image rows makes their stored time differ from the file's, so the next Refresh
            // extracts them again. The version is bumped in the same transaction, so this happens
            // once.
            schema.CommandText = "PRAGMA user_version";
            if ((long)schema.ExecuteScalar()! == 0)
            {
                schema.CommandText = """
                    BEGIN IMMEDIATE;
                    UPDATE files SET modified=0 WHERE lower(path) GLOB '*.pdf' OR lower(path) GLOB '*.png'
                        OR lower(path) GLOB '*.jpg' OR lower(path) GLOB '*.jpeg' OR lower(path) GLOB '*.bmp';
                    PRAGMA user_version=1;
                    COMMIT;
                    """;
                schema.ExecuteNonQuery();
            }
        }
        // Roots come back in insertion order because position is the rowid-backed key assigned on
        // insert.
        using var read = db.CreateCommand();
        read.CommandText = "SELECT path FROM roots ORDER BY position";
        using var reader = read.ExecuteReader();
        while (reader.Read()) _roots.Add(reader.GetString(0));
    }

    /// <summary>
    /// True for the data folder and anything under it, for paths VaultLocation.IsPrivatePath
    /// reports, and for paths the optional callback accepts.
    /// </summary>
    private bool IsStoragePath(string path)
        => Within(path, _data) || VaultLocation.IsPrivatePath(path) || _isStoragePath?.Invoke(path) == true;

    /// <summary>
    /// Storage paths are always excluded; the caller's callback can exclude more.
    /// </summary>
    public bool IsFileExcluded(string path) => IsStoragePath(path) || (_isFileExcluded?.Invoke(path) ?? false);

    /// <summary>
    /// Removes one file's rows in its own transaction under the write lock. A path with no row does
    /// nothing.
    /// </summary>
    public void RemoveFile(string path)
    {
        if (_readOnly) throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可修改正文索引。", "Read-only mode. Activate to modify the content index."));
        _writeLock.Wait(); try
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            RemoveFile(db, tx, path);
            tx.Commit();
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Uses the caller's transaction. The lookup compares with the files.path column, which is
    /// declared COLLATE NOCASE.
    /// </summary>
    private static void RemoveFile(SqliteConnection db, SqliteTransaction tx, string path)
    {
        using var select = db.CreateCommand();
        select.Transaction = tx;
        select.CommandText = "SELECT id FROM files WHERE path=$path";
        select.Parameters.AddWithValue("$path", path);
        if (select.ExecuteScalar() is long file) Delete(db, tx, file);
    }

    /// <summary>
    /// Checks sections rather than files: a database whose only rows are failed files (which store
    /// no sections) reports false.
    /// </summary>
    public bool HasIndexedFiles()
    {
        if (_readOnly && !File.Exists(DatabasePath)) return false;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM sections)";
        return (long)cmd.ExecuteScalar()! != 0;
    }

    /// <summary>
    /// Merges new folders into the root list so that no root lies inside another. Returns false
    /// when the result is unchanged, and true after the new list is saved.
    /// </summary>
    public bool AddRoots(IEnumerable<string> paths)
    {
        if (_readOnly) throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可添加正文目录。", "Read-only mode. Activate to add content folders."));
        // Roots change under the write lock, so a refresh, sync or clear never sees them change.
        _writeLock.Wait(); try
        {
            // Works on a copy so _roots stays as it was if a path is rejected or the write fails.
            var next = new List<string>(_roots);
            foreach (var input in paths)
            {
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(input));
                if (IsStoragePath(root)) throw new InvalidDataException(DeskLanguage.Text("不能把索引库目录加入正文索引。", "An index storage folder cannot be added to content indexing."));
                // Example with roots [C:\Docs]: adding C:\Docs\A is skipped because an existing
                // root covers it. Adding C:\ first removes C:\Docs, then adds C:\.
                if (!next.Any(parent => Within(root, parent)))
                {
                    next.RemoveAll(child => Within(child, root));
                    next.Add(root);
                }
            }
            // Compares order as well as content, ignoring case; an equal list skips the database
            // write.
            if (_roots.SequenceEqual(next, StringComparer.OrdinalIgnoreCase)) return false;
            using var db = Open();
            using var tx = db.BeginTransaction();
            using var clear = db.CreateCommand();
            // The whole table is rewritten so positions follow the new list's order.
            clear.Transaction = tx; clear.CommandText = "DELETE FROM roots"; clear.ExecuteNonQuery();
            clear.CommandText = "INSERT INTO roots(path) VALUES($path)";
            var pathParameter = clear.Parameters.Add("$path", SqliteType.Text);
            foreach (var root in next) { pathParameter.Value = root; clear.ExecuteNonQuery(); }
            // Memory is updated only after the commit succeeds, so a failed write leaves both in
            // their old state.
            tx.Commit(); _roots.Clear(); _roots.AddRange(next); return true;
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Deletes every indexed file under the named root, then the root itself, in one transaction.
    /// The root must match an existing entry ignoring case, or InvalidDataException is thrown. A
    /// cancellation before the commit rolls everything back when the transaction is disposed.
    /// </summary>
    public void ClearRoot(string folder, CancellationToken token)
    {
        if (_readOnly) throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可清除正文目录。", "Read-only mode. Activate to clear content folders."));
        _writeLock.Wait(token); try
        {
            var removed = _roots.Find(path => path.Equals(folder, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException(DeskLanguage.Text("该目录不在正文索引范围内。", "This folder is not in the content index."));
            using var db = Open();
            using var tx = db.BeginTransaction();
            using var query = db.CreateCommand();
            query.Transaction = tx; query.CommandText = "SELECT id,path FROM files";
            var remove = new List<long>();
            using (var reader = query.ExecuteReader())
                while (reader.Read()) { token.ThrowIfCancellationRequested(); if (Within(reader.GetString(1), removed)) remove.Add(reader.GetInt64(0)); }
            foreach (var id in remove) { token.ThrowIfCancellationRequested(); Delete(db, tx, id); }
            query.CommandText = "DELETE FROM roots WHERE path=$path"; query.Parameters.AddWithValue("$path", removed);
            // Exactly one row must go; otherwise the throw rolls back the file deletions too.
            if (query.ExecuteNonQuery() != 1) throw new InvalidDataException(DeskLanguage.Text("正文目录记录未找到，未清除索引。", "The content folder record was not found. The index was not cleared."));
            token.ThrowIfCancellationRequested(); tx.Commit(); _roots.Remove(removed);
        }
        finally { _writeLock.Release(); }
    }
    /// <summary>
    /// True when path equals folder or lies below it, ignoring case. The added separator keeps
    /// C:\Doc from matching C:\Docs\x, since the prefix tested is C:\Doc\.
    /// </summary>
    private static bool Within(string path, string folder)
        => string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Full reindex of every root. It loads every stored row, enumerates files, and reuses rows
    /// whose size and time match. Other files are extracted in parallel and written in batches.
    /// Rows for files no longer found are removed, and the write log is checkpointed. Throws if
    /// read-only or no roots are set.
    /// </summary>
    public BodyBuild Refresh(CancellationToken token, Action<int>? progress = null, Action<string>? ocrProgress = null, Action<IReadOnlyList<BodyFileProgress>>? fileProgress = null)
    {
        if (_readOnly) throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可刷新正文索引。", "Read-only mode. Activate to refresh the content index."));
        if (_roots.Count == 0) throw new InvalidOperationException(DeskLanguage.Text("请先选择正文索引目录。", "Select folders for content indexing first."));
        _writeLock.Wait(token); try
        {
            var timing = Stopwatch.StartNew();
            using var db = Open();
            // Bulk-load settings for this connection only: no fsync per commit (set back to NORMAL
            // at the end), a 64 MiB page cache (SQLite counts a negative size in KiB), temp data
            // in memory and a 256 MiB memory map.
            using (var tune = db.CreateCommand()) { tune.CommandText = "PRAGMA synchronous=OFF; PRAGMA cache_size=-65536; PRAGMA temp_store=MEMORY; PRAGMA mmap_size=268435456;"; tune.ExecuteNonQuery(); }
            // At most three OCR engines are rented at once across all workers.
            using var ocrPool = new OcrPool(ocrProgress, 3);
            // Every stored row keyed by path, ignoring case. Each found file removes its entry, so
            // what is left afterwards are files that were not seen.
            var previous = new Dictionary<string, (long Id, long Bytes, long Modified, string? Issue)>(StringComparer.OrdinalIgnoreCase);
            using (var read = db.CreateCommand())
            {
                read.CommandText = "SELECT id,path,bytes,modified,issue FROM files";
                using var reader = read.ExecuteReader();
                while (reader.Read()) previous.Add(reader.GetString(1), (reader.GetInt64(0), reader.GetInt64(2), reader.GetInt64(3), reader.IsDBNull(4) ? null : reader.GetString(4)));
            }
            var issues = new List<BodyIssue>();
            var unreadable = new List<string>();
            var reused = 0; var changed = 0; var removed = 0; var skipped = 0;
            var analyzed = 0;
            // Every issue counts toward skipped, but only the first 200 are kept with details.
            void AddIssue(string path, string reason, bool isDirectory = false) { skipped++; if (issues.Count < 200) issues.Add(new BodyIssue(path, reason, isDirectory)); }
            // Enumeration is lazy. Folders that could not be read are recorded, and the cleanup
            // below keeps old rows under them.
            var found = Enumerate(token, (folder, reason) => { unreadable.Add(folder); AddIssue(folder, reason, isDirectory: true); });
            // With a file listener, the list is built up front so every file can be reported as
            // Waiting first. Duplicates and excluded files are dropped here, so those files never
            // get a Skipped event.
            if (fileProgress is not null) { var files = found.Where(file => !IsFileExcluded(file.FullName)).DistinctBy(file => file.FullName, StringComparer.OrdinalIgnoreCase).ToArray(); fileProgress(files.Select(file => new BodyFileProgress(file.FullName, BodyFileState.Waiting)).ToArray()); found = files; }
            var workItems = new List<(FileInfo File, bool Existed, (long Id, long Bytes, long Modified, string? Issue) Previous)>();
            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in found)
            {
                token.ThrowIfCancellationRequested();
                var path = file.FullName;
                // A path already handled in this run, ignoring case, is skipped.
                if (!seenFiles.Add(path)) continue;
                if (IsFileExcluded(path)) { fileProgress?.Invoke([new BodyFileProgress(path, BodyFileState.Skipped)]); continue; }
                // Removing the entry both fetches the old row and marks the file as still present
                // for the cleanup pass.
                var matched = previous.Remove(path, out var old);
                // A row is reused only if the file is not a link and has the same length, the same
                // UTC write ticks and no stored issue. When matched is false, old is the default
                // tuple and the file is always queued.
                if (matched && file.Exists && file.Attributes.HasFlag(FileAttributes.ReparsePoint) == false && old.Bytes == file.Length)
                {
                    // 成功条目复用旧记录；失败（Issue != null）始终重做——这是「刷新后重试」的真正含义
                    if (old.Modified == file.LastWriteTimeUtc.Ticks && old.Issue is null)
                    {
                        reused++;
                        if (++analyzed % 10 == 0) progress?.Invoke(analyzed);
                        fileProgress?.Invoke([new BodyFileProgress(path, BodyFileState.Reused)]);
                        continue;
                    }
                }
                workItems.Add((file, matched, old));
            }
            // Pipeline: the producer feeds a bounded input channel (40) and ten workers extract
            // into a bounded output channel (80). This thread is the only database writer. The
            // bounds make the producer and workers wait, which limits how much extracted text is
            // held in memory.
            if (workItems.Count > 0)
            {
                var inputChannel = Channel.CreateBounded<(FileInfo File, bool Existed, (long Id, long Bytes, long Modified, string? Issue) Previous)>(new BoundedChannelOptions(capacity: 40) { SingleWriter = true, SingleReader = false });
                var outputChannel = Channel.CreateBounded<ExtractedFileWork>(new BoundedChannelOptions(capacity: 80) { SingleWriter = false, SingleReader = true });
                // Lets only one worker at a time run the PDF text reader and the .doc, .xls, .ppt
                // and .rtf extractors.
                using var serialComLock = new SemaphoreSlim(1, 1);
                // Stopping the workers on their own token lets a failed write end them too.
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);

                var producer = Task.Run(async () =>
                {
                    try
                    {
                        foreach (var work in workItems)
                            await inputChannel.Writer.WriteAsync(work, stop.Token).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Completing in finally ends the workers' ReadAllAsync even when writing
                        // stopped early.
                        inputChannel.Writer.Complete();
                    }
                }, stop.Token);

                // ExtractFileWork is synchronous. It turns expected read failures into an Issue on
                // the result, so one bad file does not stop a worker.
                var consumers = Enumerable.Range(0, 10).Select(_ => Task.Run(async () =>
                {
                    await foreach (var work in inputChannel.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
                    {
                        fileProgress?.Invoke([new BodyFileProgress(work.File.FullName, BodyFileState.Processing)]);
                        var extracted = ExtractFileWork(work.File, work.Existed, work.Previous, serialComLock, ocrPool, stop.Token);
                        await outputChannel.Writer.WriteAsync(extracted, stop.Token).ConfigureAwait(false);
                    }
                }, stop.Token)).ToArray();

                // Once every worker has ended, the output channel is marked complete so the write
                // loop below can see its end.
                var aggregatorTask = Task.WhenAll(consumers).ContinueWith(_ => outputChannel.Writer.Complete(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                // A batch is committed after 128 files, 2048 chunks or 500 ms since the last
                // commit, whichever comes first. The time limit is checked only when an item
                // arrives, and the final flush covers the rest.
                const int batchLimit = 128;
                const int batchChunkLimit = 2048;
                const int batchIntervalMs = 500;
                SqliteTransaction? batchTx = null;
                BatchWriter? writer = null;
                int batchFiles = 0;
                int batchChunks = 0;
                long lastCommit = Stopwatch.GetTimestamp();

                try
                {
                    // TryRead drains what is ready. WaitToReadAsync blocks this thread until more
                    // arrives. Its false result means the channel is complete and empty, which
                    // ends the loop.
                    while (true)
                    {
                        if (outputChannel.Reader.TryRead(out var work))
                        {
                            // A cancellation throws into the catch below, which rolls back only
                            // the open batch; earlier batches stay committed.
                            token.ThrowIfCancellationRequested();

                            if (++analyzed % 10 == 0) progress?.Invoke(analyzed);

                            // The worker's re-check found the stored row current, so nothing is
                            // written.
                            if (work.Reused) { reused++; fileProgress?.Invoke([new BodyFileProgress(work.Path, BodyFileState.Reused)]); continue; }

                            // The transaction and the writer's prepared commands are made on the
                            // first write of each batch and dropped in FlushBatch.
                            batchTx ??= db.BeginTransaction();
                            writer ??= new BatchWriter(db, batchTx);

                            // Exclusion is checked again at write time; a file excluded by now has
                            // its old rows removed instead of new ones written.
                            if (IsFileExcluded(work.Path))
                            {
                                RemoveFile(db, batchTx, work.Path);
                                batchFiles++;
                                fileProgress?.Invoke([new BodyFileProgress(work.Path, BodyFileState.Skipped)]);
                            }
                            else
                            {
                                // The old rows go in the same transaction before the insert, so
                                // the UNIQUE path never sees two rows for one file.
                                if (work.Existed) Delete(db, batchTx, work.PreviousId);
                                // A failed file still gets a files row carrying its issue and no
                                // chunks. Because rows with an issue are never reused, the next
                                // Refresh tries it again.
                                if (work.Issue is not null) AddIssue(work.Path, work.Issue);
                                else changed++;

                                var fileId = writer.InsertFile(work.Path, work.Size, work.Modified, work.Issue);
                                foreach (var chunk in work.Chunks)
                                {
                                    writer.InsertChunk(fileId, chunk.Location, chunk.Body, chunk.Folded, chunk.Tokens);
                                    batchChunks++;
                                }
                                batchFiles++;
                                fileProgress?.Invoke([new BodyFileProgress(work.Path, work.Issue is null ? BodyFileState.Indexed : BodyFileState.Failed)]);
                            }

                            if (batchFiles >= batchLimit || batchChunks >= batchChunkLimit || Stopwatch.GetElapsedTime(lastCommit) >= TimeSpan.FromMilliseconds(batchIntervalMs))
                                FlushBatch();
                        }
                        else if (outputChannel.Reader.WaitToReadAsync(token).AsTask().GetAwaiter().GetResult())
                        {
                            // Read new items in the next iteration
                        }
                        else
                        {
                            // The channel has ended: the last partial batch is committed, then the
                            // producer and the completion task are awaited so their exceptions
                            // surface here.
                            FlushBatch();
                            producer.GetAwaiter().GetResult();
                            aggregatorTask.GetAwaiter().GetResult();
                            break;
                        }
                    }
                }
                catch
                {
                    // Disposing the uncommitted transaction rolls back this batch only.
                    writer?.Dispose();
                    batchTx?.Dispose();
                    // The workers are stopped and awaited, so none waits on a full channel or
                    // uses the OCR pool after it is disposed.
                    stop.Cancel();
                    try { Task.WaitAll(producer, aggregatorTask); } catch (AggregateException) { }
                    throw;
                }

                // Commits the open batch if there is one, then resets the counters and the timer.
                // The writer is disposed before the commit because its commands are bound to that
                // transaction.
                void FlushBatch()
                {
                    if (batchTx is null) return;
                    writer?.Dispose();
                    writer = null;
                    batchTx.Commit();
                    batchTx.Dispose();
                    batchTx = null;
                    batchFiles = 0;
                    batchChunks = 0;
                    lastCommit = Stopwatch.GetTimestamp();
                }
            }

            // Entries still in previous were not found this run. Excluded paths are removed.
            // Others are deleted unless they sit under a folder that could not be read. Example:
            // if D:\Docs\Old failed to list, D:\Docs\Old\a.txt keeps its row.
            using (var tx = db.BeginTransaction())
            {
                foreach (var missing in previous)
                {
                    token.ThrowIfCancellationRequested();
                    if (IsFileExcluded(missing.Key)) { RemoveFile(db, tx, missing.Key); removed++; }
                    else if (!unreadable.Any(folder => Within(missing.Key, folder))) { Delete(db, tx, missing.Value.Id); removed++; }
                }
                tx.Commit();
            }

            using (var end = db.CreateCommand())
            {
                // Restores normal syncing, then runs a passive checkpoint. ExecuteScalar reads the
                // first result column, the busy flag, and anything other than 0 is reported as an
                // IOException.
                end.CommandText = "PRAGMA synchronous=NORMAL; PRAGMA wal_checkpoint(PASSIVE)";
                if (end.ExecuteScalar() is not long busy || busy != 0)
                    throw new IOException(DeskLanguage.Text("无法同步正文索引的临时写入日志。", "Could not checkpoint the content index's write log."));
            }
            // The reported size is the main database file's length only.
            return new(changed, reused, removed, skipped, new FileInfo(DatabasePath).Length, timing.Elapsed, issues);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>自动索引的增量路径。<paramref name="paths"/> 是索引器的日记快照（路径已规范化），
    /// 返回 (新建, 删除, 失败) 计数，供监控历史登记。</summary>
    public (int Indexed, int Removed, int Failed) SyncPaths(IReadOnlyCollection<string> paths, CancellationToken token)
    {
        // Unlike Refresh, it returns zeros here without throwing or taking the lock.
        if (_readOnly || paths.Count == 0 || _roots.Count == 0) return (0, 0, 0);
        _writeLock.Wait(token);
        try
        {
            using var db = Open();
            using (var tune = db.CreateCommand()) { tune.CommandText = "PRAGMA synchronous=OFF; PRAGMA cache_size=-65536; PRAGMA temp_store=MEMORY; PRAGMA mmap_size=268435456;"; tune.ExecuteNonQuery(); }
            using var ocrPool = new OcrPool(null, 3);
            // Only paths under a current root are considered, after full-path normalization and
            // de-duplication ignoring case.
            var candidates = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Where(path => _roots.Any(root => Within(path, root))).ToArray();
            if (candidates.Length == 0) return (0, 0, 0);
            var previous = new Dictionary<string, (long Id, long Bytes, long Modified, string? Issue)>(StringComparer.OrdinalIgnoreCase);
            using (var read = db.CreateCommand())
            {
                // One prepared lookup per candidate, instead of loading the whole files table as
                // Refresh does.
                read.CommandText = "SELECT id,bytes,modified,issue FROM files WHERE path=$path";
                var pathParameter = read.Parameters.Add("$path", SqliteType.Text); read.Prepare();
                foreach (var path in candidates)
                {
                    token.ThrowIfCancellationRequested(); pathParameter.Value = path;
                    using var reader = read.ExecuteReader();
                    if (reader.Read()) previous[path] = (reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), reader.IsDBNull(3) ? null : reader.GetString(3));
                }
            }
            var removals = new List<long>();
            var work = new List<(FileInfo File, bool Existed, (long Id, long Bytes, long Modified, string? Issue) Previous)>();
            foreach (var path in candidates)
            {
                token.ThrowIfCancellationRequested();
                var existed = previous.TryGetValue(path, out var old);
                // A path that is excluded, gone or of an unsupported type only loses its old rows,
                // if it had any.
                if (IsFileExcluded(path) || !File.Exists(path) || !ContentExtract.SupportsFile(Path.GetFileName(path)))
                {
                    if (existed) removals.Add(old.Id); continue;
                }
                var file = new FileInfo(path);
                // Skipped with the same reuse test as Refresh, so unchanged files cost one stat
                // call.
                if (existed && !file.Attributes.HasFlag(FileAttributes.ReparsePoint) && old.Bytes == file.Length
                    && old.Modified == file.LastWriteTimeUtc.Ticks && old.Issue is null) continue;
                work.Add((file, existed, old));
            }
            int indexedCount = 0, removedCount = 0, failedCount = 0;
            var extractedWork = new List<ExtractedFileWork>(work.Count);
            if (work.Count > 0)
            {
                using var serialComLock = new SemaphoreSlim(1, 1);
                var batch = new ConcurrentBag<ExtractedFileWork>();
                // Up to four files are extracted at once, and all extraction finishes before any
                // write. ConcurrentBag gives no order, so rows are inserted in no particular
                // order.
                Parallel.ForEach(work, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(work.Count, 4), CancellationToken = token },
                    item => batch.Add(ExtractFileWork(item.File, item.Existed, item.Previous, serialComLock, ocrPool, token)));
                extractedWork.AddRange(batch);
            }
            // All removals and inserts commit together, so a failure leaves the index as it was
            // before this call.
            if (removals.Count > 0 || extractedWork.Count > 0)
            {
                using var tx = db.BeginTransaction();
                foreach (var id in removals) { Delete(db, tx, id); removedCount++; }
                using var batchWriter = new BatchWriter(db, tx);
                foreach (var extracted in extractedWork)
                {
                    if (extracted.Reused) continue;
                    if (extracted.Existed) Delete(db, tx, extracted.PreviousId);
                    if (extracted.Issue is not null) failedCount++; else indexedCount++;
                    var fileId = batchWriter.InsertFile(extracted.Path, extracted.Size, extracted.Modified, extracted.Issue);
                    foreach (var chunk in extracted.Chunks) batchWriter.InsertChunk(fileId, chunk.Location, chunk.Body, chunk.Folded, chunk.Tokens);
                }
                tx.Commit();
            }
            using var end = db.CreateCommand();
            end.CommandText = "PRAGMA synchronous=NORMAL; PRAGMA wal_checkpoint(PASSIVE)";
            // Unlike Refresh, the checkpoint result is not checked.
            end.ExecuteNonQuery();
            return (indexedCount, removedCount, failedCount);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Re-reads the file's state, extracts its text and splits it into overlapping chunks. Expected
    /// read failures become the returned Issue with no chunks. A file that turns out unchanged and
    /// previously fine comes back with Reused set.
    /// </summary>
    private static ExtractedFileWork ExtractFileWork(FileInfo file, bool existed, (long Id, long Bytes, long Modified, string? Issue) previous, SemaphoreSlim serialComLock, OcrPool ocrPool, CancellationToken token)
    {
        // If the file is gone before its length is read, the result keeps size -1 and modified 0.
        // The stored row then never matches a real file, so it is retried.
        var path = file.FullName; long size = -1; long modified = 0; string? issue = null;
        var chunks = new List<ExtractedChunk>();
        try
        {
            // Refresh drops the cached state from enumeration, so a file moved or turned into a
            // link since the scan is caught here.
            file.Refresh(); if (!file.Exists || file.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException(DeskLanguage.Text("文件已移走或变成链接，请刷新索引。", "The file moved or became a link. Refresh the index."));
            size = file.Length; modified = file.LastWriteTimeUtc.Ticks;
            if (existed && previous.Bytes == size && previous.Modified == modified && previous.Issue is null)
                return new ExtractedFileWork(path, existed, previous.Id, size, modified, null, true, chunks);

            var isLog = ContentExtract.IsLog(path);
            // Logs and other files have separate size limits; over the limit, the file fails
            // before any reading.
            if (size > (isLog ? ContentExtract.MaxLogBytes : ContentExtract.MaxFileBytes)) throw new InvalidDataException(isLog ? DeskLanguage.Text("日志超过 50 MiB，不收集此文件。", "This log exceeds the 50 MiB limit.") : DeskLanguage.Text("文件超过 32 MiB。", "This file exceeds the 32 MiB limit."));
            var extension = Path.GetExtension(path);
            var extracted = new List<ContentSection>(); var characters = 0; var hadContent = false;
            // Counts characters across all sections and fails non-log files past MaxCharacters.
            // hadContent records whether any raw text was non-blank, even if SearchableText left
            // nothing; it picks the error message when nothing searchable remains.
            void CollectSections(IEnumerable<ContentSection> sections)
            {
                foreach (var section in sections)
                {
                    token.ThrowIfCancellationRequested(); characters += section.Text.Length;
                    if (!isLog && characters > ContentExtract.MaxCharacters) throw new InvalidDataException(ContentExtract.TextLimitMessage);
                    hadContent |= !string.IsNullOrWhiteSpace(section.Text);
                    var searchable = ContentExtract.SearchableText(section.Text);
                    if (searchable.Length > 0) extracted.Add(section with { Text = searchable });
                }
            }
            if (OfflineOcr.IsImage(extension))
            {
                // The engine is returned in finally, so a failed read still frees its pool slot.
                var ocr = ocrPool.Rent(token);
                try
                {
                    CollectSections(ocr.Read(path, token));
                }
                finally
                {
                    ocrPool.Return(ocr);
                }
            }
            else if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                ContentSection[] nativeSections;
                // PDF text is first read natively under the serial lock. An OCR engine then gets
                // those sections to produce the final sections, including text from images.
                serialComLock.Wait(token);
                try { nativeSections = ContentExtract.ReadPdfNative(path, token); } finally { serialComLock.Release(); }
                var ocr = ocrPool.Rent(token);
                try { CollectSections(ocr.ReadPdfWithImages(path, nativeSections, token)); } finally { ocrPool.Return(ocr); }
            }
            else
            {
                var serialize = extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) || extension.Equals(".xls", StringComparison.OrdinalIgnoreCase) || extension.Equals(".ppt", StringComparison.OrdinalIgnoreCase) || extension.Equals(".rtf", StringComparison.OrdinalIgnoreCase);
                if (serialize) serialComLock.Wait(token);
                try { CollectSections(ContentExtract.Read(path, token, null!)); } finally { if (serialize) serialComLock.Release(); }
            }
            // No searchable text makes the file fail with one of three messages: there was text
            // but nothing searchable, a PDF yielded nothing, or any other file yielded nothing.
            if (extracted.Count == 0) throw new InvalidDataException(hadContent ? DeskLanguage.Text("内容没有可检索的文字或数字，可能只有编码串或符号。", "No searchable letters or numbers. The contents may be encoded data or symbols.") : extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? DeskLanguage.Text("PDF 没有可提取或识别的文字。", "No text could be extracted or recognized in this PDF.") : DeskLanguage.Text("没有可提取的文字。", "No text could be extracted."));
            // A second stat after reading: a change in length or write time during extraction
            // fails the file, so mismatched text is not stored under the new time.
            file.Refresh();
            if (!file.Exists || file.Length != size || file.LastWriteTimeUtc.Ticks != modified)
                throw new IOException(DeskLanguage.Text("读取期间文件发生变化，请刷新索引。", "The file changed while being read. Refresh the index."));
            foreach (var section in extracted)
            {
                // Example for a 10,000-character section: chunks [0,4096), [3968,8064) and
                // [7936,10000); each start is the previous end minus 128. Each chunk stores its
                // body, an invariant-lowercase copy for triples and its space-joined Han pairs for
                // pairs.
                for (var start = 0; start < section.Text.Length;)
                {
                    token.ThrowIfCancellationRequested();
                    var end = Math.Min(start + ChunkSize, section.Text.Length);
                    // Ending on a high surrogate would split a pair, so the chunk ends one
                    // earlier. Likewise a start on a low surrogate steps back to include its high
                    // half.
                    if (end < section.Text.Length && char.IsHighSurrogate(section.Text[end - 1])) end--;
                    var body = section.Text[start..end];
                    chunks.Add(new(section.Location, body, body.ToLowerInvariant(), string.Join(' ', ChinesePairs(body))));
                    if (end == section.Text.Length) break;
                    start = end - Overlap;
                    if (char.IsLowSurrogate(section.Text[start])) start--;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or COMException or Win32Exception or XmlException or DecoderFallbackException) { issue = ex.Message; chunks.Clear(); }
        // Only the exception types in the filter above become an Issue with the chunks cleared;
        // any other exception propagates to the caller.
        return new ExtractedFileWork(path, existed, previous.Id, size, modified, issue, false, chunks);
    }

    /// <summary>
    /// Depth-first walk using a stack. Roots are pushed in reverse so the first root is read first.
    /// Reparse points are skipped by the options. IgnoreInaccessible is false, so access errors
    /// raise and are reported through issue instead of being dropped silently. Being an iterator,
    /// it runs only as the caller consumes it.
    /// </summary>
    private IEnumerable<FileInfo> Enumerate(CancellationToken token, Action<string, string> issue)
    {
        var pending = new Stack<string>(_roots.AsEnumerable().Reverse());
        var options = new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        while (pending.TryPop(out var folder))
        {
            token.ThrowIfCancellationRequested();
            if (IsStoragePath(folder)) continue;
            FileSystemInfo[] entries;
            try
            {
                var directory = new DirectoryInfo(folder);
                // A root or folder that became a link after being queued is reported instead of
                // followed.
                if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException(DeskLanguage.Text("目录已变成链接，未读取。", "The folder became a link and was not read."));
                entries = directory.GetFileSystemInfos("*", options);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                issue(folder, DeskLanguage.Text("目录未能刷新，若有上次索引则保留：" + ex.Message, "Could not refresh the folder. Any existing index was kept: " + ex.Message));
                continue;
            }
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                // Subfolders are pushed to the stack; only files of supported types are returned.
                if (entry is DirectoryInfo) pending.Push(entry.FullName);
                else if (entry is FileInfo file && ContentExtract.SupportsFile(file.Name)) yield return file;
            }
        }
    }

    /// <summary>
    /// Folded is the invariant-lowercase body for the triples table; Tokens is the space-separated
    /// Han pair list for the pairs table.
    /// </summary>
    private sealed record ExtractedChunk(string Location, string Body, string Folded, string Tokens);

    /// <summary>
    /// Reused true means nothing is written. PreviousId is the old row's id and is used only when
    /// Existed is set.
    /// </summary>
    private sealed record ExtractedFileWork(string Path, bool Existed, long PreviousId, long Size, long Modified, string? Issue, bool Reused, List<ExtractedChunk> Chunks);

    /// <summary>
    /// Caps the number of OCR engines out at once with a semaphore of capacity slots. Returned
    /// engines are kept and reused, and new ones are made only when none is idle. _all tracks every
    /// engine made, so Dispose can release them.
    /// </summary>
    internal sealed class OcrPool(Action<string>? progress, int capacity) : IDisposable
    {
        private readonly SemaphoreSlim _slots = new(capacity, capacity);
        private readonly ConcurrentBag<OfflineOcr> _idle = [];
        private readonly ConcurrentBag<OfflineOcr> _all = [];
        public OfflineOcr Rent(CancellationToken token)
        {
            _slots.Wait(token);
            return AcquireOrCreate();
        }
        public async Task<OfflineOcr> RentAsync(CancellationToken token)
        {
            await _slots.WaitAsync(token).ConfigureAwait(false);
            return AcquireOrCreate();
        }
        private OfflineOcr AcquireOrCreate()
        {
            if (_idle.TryTake(out var ocr)) return ocr;
            // If making an engine fails, its slot is released, so a failed creation does not
            // shrink the pool.
            try { ocr = new OfflineOcr(progress); _all.Add(ocr); return ocr; }
            catch { _slots.Release(); throw; }
        }
        public void Return(OfflineOcr ocr) { _idle.Add(ocr); _slots.Release(); }
        /// <summary>
        /// Disposes every engine ever made, rented or idle, so all renters must have finished
        /// first.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in _all) item.Dispose();
            _slots.Dispose();
        }
    }
    /// <summary>
    /// Holds two prepared commands with reusable parameters, bound to one transaction, for
    /// inserting many files and chunks quickly.
    /// </summary>
    private sealed class BatchWriter : IDisposable
    {
        private readonly SqliteCommand _insertFile;
        private readonly SqliteParameter _filePath;
        private readonly SqliteParameter _fileBytes;
        private readonly SqliteParameter _fileModified;
        private readonly SqliteParameter _fileIssue;

        private readonly SqliteCommand _insertSection;
        private readonly SqliteParameter _secFileId;
        private readonly SqliteParameter _secLocation;
        private readonly SqliteParameter _secBody;
        private readonly SqliteParameter _secFolded;
        private readonly SqliteParameter _secTokens;

        public BatchWriter(SqliteConnection db, SqliteTransaction tx)
        {
            _insertFile = db.CreateCommand();
            _insertFile.Transaction = tx;
            _insertFile.CommandText = "INSERT INTO files(path,bytes,modified,issue) VALUES($path,$bytes,$modified,$issue) RETURNING id";
            _filePath = _insertFile.Parameters.Add("$path", SqliteType.Text);
            _fileBytes = _insertFile.Parameters.Add("$bytes", SqliteType.Integer);
            _fileModified = _insertFile.Parameters.Add("$modified", SqliteType.Integer);
            _fileIssue = _insertFile.Parameters.Add("$issue", SqliteType.Text);
            _insertFile.Prepare();

            _insertSection = db.CreateCommand();
            _insertSection.Transaction = tx;
            // Each statement reads last_insert_rowid() from the sections insert, so the two FTS
            // rows take the new section's id. Delete and Search join on that id.
            _insertSection.CommandText = """
                INSERT INTO sections(file_id,location,body) VALUES($file,$location,$body);
                INSERT INTO triples(rowid,body) VALUES(last_insert_rowid(),$folded);
                INSERT INTO pairs(rowid,tokens) VALUES(last_insert_rowid(),$tokens);
                """;
            _secFileId = _insertSection.Parameters.Add("$file", SqliteType.Integer);
            _secLocation = _insertSection.Parameters.Add("$location", SqliteType.Text);
            _secBody = _insertSection.Parameters.Add("$body", SqliteType.Text);
            _secFolded = _insertSection.Parameters.Add("$folded", SqliteType.Text);
            _secTokens = _insertSection.Parameters.Add("$tokens", SqliteType.Text);
            _insertSection.Prepare();
        }

        /// <summary>
        /// Returns the new files.id from RETURNING; the chunks of this file reference it.
        /// </summary>
        public long InsertFile(string path, long bytes, long modified, string? issue)
        {
            _filePath.Value = path;
            _fileBytes.Value = bytes;
            _fileModified.Value = modified;
            // A null issue is stored as SQL NULL, which marks a successful file and lets its row
            // be reused later.
            _fileIssue.Value = issue is null ? (object)DBNull.Value : issue;
            return (long)_insertFile.ExecuteScalar()!;
        }

        public void InsertChunk(long fileId, string location, string body, string folded, string tokens)
        {
            _secFileId.Value = fileId;
            _secLocation.Value = location;
            _secBody.Value = body;
            _secFolded.Value = folded;
            _secTokens.Value = tokens;
            _insertSection.ExecuteNonQuery();
        }

        public void Dispose()
        {
            _insertFile.Dispose();
            _insertSection.Dispose();
        }
    }

    // 只删父行而不清空关联 FTS5 内容，逻辑上等于删除索引文本，却会留下分词形态体积。
    private static void Delete(SqliteConnection db, SqliteTransaction tx, long file)
    {
        // FTS rows are deleted first because they are found through sections.file_id, which
        // disappears once the sections rows are gone.
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            DELETE FROM triples WHERE rowid IN (SELECT id FROM sections WHERE file_id=$id);
            DELETE FROM pairs WHERE rowid IN (SELECT id FROM sections WHERE file_id=$id);
            DELETE FROM sections WHERE file_id=$id;
            DELETE FROM files WHERE id=$id;
            """;
        cmd.Parameters.AddWithValue("$id", file);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Code point ranges of CJK ideographs, including the BMP blocks and the supplementary-plane
    /// extensions up to U+323AF.
    /// </summary>
    private static bool IsHan(Rune rune) => rune.Value is (>= 0x3400 and <= 0x4DBF) or (>= 0x4E00 and <= 0x9FFF) or (>= 0xF900 and <= 0xFAFF) or (>= 0x20000 and <= 0x323AF);
    /// <summary>
    /// Yields each distinct pair of adjacent Han characters as 12 hex digits, 6 per code point.
    /// Example: "中文" gives "004e2d006587". The default Rune is U+0000, so the first character
    /// yields nothing, and any non-Han character between two Han ones breaks the pair.
    /// </summary>
    internal static IEnumerable<string> ChinesePairs(string text)
    {
        Rune previous = default;
        var unique = new HashSet<string>();
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsHan(previous) && IsHan(rune))
            {
                var pair = $"{previous.Value:x6}{rune.Value:x6}";
                if (unique.Add(pair)) yield return pair;
            }
            previous = rune;
        }
    }

    /// <summary>
    /// Validates the term, then chooses a path. Three or more runes use a trigram MATCH on the
    /// lowercased phrase. Exactly two Han runes use the pairs table. Anything else scans all
    /// sections. In every case find_position confirms a case-insensitive match, and at most 200
    /// rows are read.
    /// </summary>
    public BodyResults Search(string term)
    {
        if (string.IsNullOrWhiteSpace(term) || term.Length > MaxQueryLength) throw new ArgumentException(DeskLanguage.Text("请输入 1 至 128 个字符。", "Enter 1 to 128 characters."), nameof(term));
        var timing = Stopwatch.StartNew();
        var units = term.EnumerateRunes().Count();
        // Two runes yield at most one pair, so SingleOrDefault is null unless both runes are Han.
        var pair = units == 2 ? ChinesePairs(term).SingleOrDefault() : null;
        if (_readOnly && !File.Exists(DatabasePath)) return new BodyResults([], timing.Elapsed);
        using var db = Open();
        // Registered per connection. The +1 makes 0 mean not found and turns the result into a
        // 1-based position.
        db.CreateFunction("find_position", (string body, string query) => body.IndexOf(query, StringComparison.OrdinalIgnoreCase) + 1, isDeterministic: true);
        // Only the caller's callback filters here, applied to each joined file path.
        if (_isFileExcluded is not null) db.CreateFunction("is_excluded_file", _isFileExcluded);
        using var cmd = db.CreateCommand();
        var source = units >= 3 ? "triples JOIN sections s ON s.id=triples.rowid" : pair is not null ? "pairs JOIN sections s ON s.id=pairs.rowid" : "sections s";
        var match = units >= 3 ? "AND triples MATCH $match" : pair is not null ? "AND pairs MATCH $match" : "";
        var filter = _isFileExcluded is null ? "" : "AND NOT is_excluded_file(f.path)";
        cmd.CommandText = $"""
            SELECT f.path,s.location,s.body,find_position(s.body,$query),f.bytes,f.modified
            FROM {source} JOIN files f ON f.id=s.file_id
            WHERE find_position(s.body,$query)>0 {match} {filter}
            LIMIT 200
            """;
        cmd.Parameters.AddWithValue("$query", term);
        // The term becomes a quoted FTS5 phrase with inner quotes doubled. Example: Ab"c becomes
        // "ab""c". For the two-Han case the hex pair is used as a single token.
        if (match.Length > 0) cmd.Parameters.AddWithValue("$match", pair ?? "\"" + term.ToLowerInvariant().Replace("\"", "\"\"") + "\"");
        using var reader = cmd.ExecuteReader();
        var hits = new List<BodyHit>();
        var seen = new HashSet<(string, string, string)>();
        while (reader.Read())
        {
            var body = reader.GetString(2); var found = reader.GetInt32(3) - 1;
            // The preview keeps 45 characters before the match and 85 after it. Example: a match
            // at index 100 of length 5 gives the slice [55,190), with an ellipsis on each side
            // that was cut.
            var start = Math.Max(0, found - 45); var end = Math.Min(body.Length, found + term.Length + 85);
            if (char.IsLowSurrogate(body[start])) start--;               // 不切开代理对
            if (end < body.Length && char.IsHighSurrogate(body[end - 1])) end++;
            var prefix = start > 0 ? "…" : "";
            var preview = prefix + body[start..end].Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ') + (end < body.Length ? "…" : "");
            var path = reader.GetString(0);
            var location = reader.GetString(1);
            // Overlapping chunks can give the same preview twice for one file and location; only
            // the first is kept.
            if (seen.Add((path, location, preview)))
                hits.Add(new(path, reader.GetInt64(4), new DateTimeOffset(reader.GetInt64(5), TimeSpan.Zero).ToUnixTimeSeconds(), location, preview));
        }
        return new(hits, timing.Elapsed);
    }
    /// <summary>
    /// Each call opens a new connection and applies its settings: wait up to 15 seconds on a locked
    /// database, keep temp data in memory, use a 32 MiB cache and a 256 MiB memory map. If any of
    /// this fails, the connection is disposed before the error is rethrown.
    /// </summary>
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(_connection);
        try
        {
            db.Open();
            using (var cmd = db.CreateCommand()) { cmd.CommandText = "PRAGMA busy_timeout=15000; PRAGMA temp_store=MEMORY; PRAGMA cache_size=-32768; PRAGMA mmap_size=268435456;"; cmd.ExecuteNonQuery(); }
            return db;
        }
        catch (SqliteException)
        {
            db.Dispose();
            throw;
        }
    }
}
