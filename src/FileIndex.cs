/*
 * Keeps a SQLite index of the files and folders under user-chosen roots and answers name search,
 * recent-addition and large-file queries from it. The constructor creates the schema in one of two
 * layouts. The flat layout stores full paths in entries. The compact layout stores each parent
 * path once in directories, and the entry_paths view rebuilds full paths. In both, an FTS5 trigram
 * table is kept in step by triggers. Each root gets its own background worker, linked to a shared
 * stop token, that loops through MonitorAsync and retries after errors. Scans are resumable: a
 * scan_runs generation stamps every row checked, scan_folders and scan_pending record progress,
 * and CloseScan commits the result and drops rows that were not seen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
namespace Zentario.Desk;

sealed partial class FileIndex : IDisposable {
    /// <summary>
    /// Built from the constant below, so it comes to 15 minutes; a const is a compile-time value,
    /// so declaring it later in the class does not matter.
    /// </summary>
    static readonly TimeSpan RepairRetryInterval = TimeSpan.FromMinutes(RepairRetryMinutes);
    /// <summary>
    /// ShouldDeferRepair treats a reconciliation started within this window as recent enough to
    /// skip another full repair.
    /// </summary>
    static readonly TimeSpan FullRepairInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// These trigger texts are matched by string equality in ShouldDeferRepair, so editing one
    /// changes which checks get deferred.
    /// </summary>
    const string ScheduledCheck = "监听期间定期补查";
    const string ScheduledRetry = "定期补查重试";
    const string StartupCheck = "启动补查";
    const int RepairRetryMinutes = 15;
    /// <summary>
    /// Lower bound on the actual/learned ratio in AdjustEstimate, so a remembered estimate is never
    /// scaled below 35 percent of the raw record count.
    /// </summary>
    const double MinEstimateRatio = 0.35;
    /// <summary>
    /// Parent token for every worker: each root's token is linked to it, and Dispose cancels it to
    /// stop all of them at once.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One monitoring task per root, keyed case-insensitively; Start does nothing for a root that
    /// is already present here.
    /// </summary>
    readonly Dictionary<string, Task> _workers = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, CancellationTokenSource> _workerStops =
        new(StringComparer.OrdinalIgnoreCase);
    readonly SemaphoreSlim _fullScanLock = new(1, 1);
    /// <summary>
    /// Used as a concurrent set (the byte value is ignored) of roots whose manual full scan has
    /// been requested; TryAdd reports whether a request was new.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> _requestedScans =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// In-memory mirror of the excluded_files table, loaded in the constructor and extended by
    /// ExcludeFile, so checks during scans need no query.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> _excludedFiles=new(StringComparer.OrdinalIgnoreCase);
    readonly string _data; readonly string[] _storageFolders; readonly string _connection; readonly TimeProvider _clock; readonly bool _compact; readonly bool _readOnly;
    /// <summary>
    /// Read with Volatile in RequestFullScan: while it is non-null, no new manual full scan request
    /// is accepted for any root.
    /// </summary>
    string? _activeScanRoot; readonly bool _manualFullScans; readonly bool _useVolumeJournal;
    /// <summary>
    /// Matched case-insensitively against each segment of a path relative to its root in Allowed,
    /// and against single entry names in IncludeEntry.
    /// </summary>
    static readonly HashSet<string> Excluded=new(StringComparer.OrdinalIgnoreCase){"$Recycle.Bin","System Volume Information","Windows","Program Files","Program Files (x86)","AppData",".git","node_modules","ZentaRio Desk Vault"};
    /// <summary>
    /// The compact layout reads through the entry_paths view, which supplies the same path and
    /// parent columns as the flat table, so Recent and Space share their SQL.
    /// </summary>
    string EntryPaths=>_compact?"entry_paths":"entries";
    public event Action<string,string>? Status; public event Action<string,ScanProgress>? Progress;
    public event Action<string,Reconciliation>? ReconciliationStarted; public event Action? Updated;
    public string DatabasePath=>Path.Combine(_data,"index.db");
    public FileIndex(string data,TimeProvider? clock=null,bool compact=false,bool manualFullScans=false,
        bool useVolumeJournal=true,IEnumerable<string>? otherStorageFolders=null,bool requireExisting=false,
        bool readOnly=false){
        _clock=clock??TimeProvider.System; _compact=compact; _readOnly=readOnly;
        _manualFullScans=manualFullScans;_useVolumeJournal=useVolumeJournal;
        // Normalising to a full path lets Under compare the data folder against candidate roots by
        // prefix.
        _data=Path.GetFullPath(data);
        // The data folder always comes first among the storage folders, so neither ValidateRoot
        // nor IncludeEntry lets the index scan its own files.
        _storageFolders=new[]{_data}.Concat(otherStorageFolders??[]).ToArray();
        // The folder is only created when the database may be created; read-only or
        // require-existing opens leave the disk untouched.
        if(!requireExisting&&!readOnly)Directory.CreateDirectory(_data);
        // Open mode follows the flags: read-only opens ReadOnly, requireExisting opens ReadWrite
        // and fails on a missing file, and anything else may create the file. Foreign keys are
        // only enabled for the compact layout, whose entries reference directories.
        _connection=new SqliteConnectionStringBuilder{DataSource=DatabasePath,DefaultTimeout=5,ForeignKeys=compact,
            Mode=readOnly?SqliteOpenMode.ReadOnly:requireExisting?SqliteOpenMode.ReadWrite:SqliteOpenMode.ReadWriteCreate}.ToString();
        // A read-only index without a database file returns before any connection is opened.
        // Roots, ReadDetails and ReadReconciliations check the same condition and return empty
        // results.
        if(readOnly&&!File.Exists(DatabasePath))return;
        using var db=Open(); using var command=db.CreateCommand();
        if(!readOnly){
            command.CommandText="PRAGMA journal_mode;";
            // The current journal mode is read first; together with the object count below, it
            // decides whether the schema script must run.
            bool walMode=string.Equals(command.ExecuteScalar() as string,"wal",StringComparison.OrdinalIgnoreCase);
            command.CommandText=
                "SELECT COUNT(*) FROM sqlite_master WHERE name IN "+
                "('roots','entries','scan_pending','scan_queue_runs','entries_parent_seen','names')";
            // The long schema script is skipped only when the database is already in WAL mode and
            // all six named objects exist. Both layouts define entries_parent_seen, so the count
            // of six holds for either layout.
            if(!walMode||(long)command.ExecuteScalar()!<6)
            {
            // In the compact layout, the view adds a backslash (char 92) between parent and name
            // only when the parent lacks one. For example, C:\ plus a gives C:\a, and C:\x plus a
            // gives C:\x\a. UNIQUE(parent_id,name) plays the role of the flat layout's unique
            // path.
            var layout=compact?@"-- 每个父目录仅保存一份完整路径，记录以目录编号和名称唯一定位。
CREATE TABLE IF NOT EXISTS directories(
  id INTEGER PRIMARY KEY, path TEXT NOT NULL COLLATE NOCASE UNIQUE
);
CREATE TABLE IF NOT EXISTS entries(
  id INTEGER PRIMARY KEY, root TEXT NOT NULL COLLATE NOCASE,
  parent_id INTEGER NOT NULL REFERENCES directories(id), name TEXT NOT NULL COLLATE NOCASE,
  folded TEXT NOT NULL, is_dir INTEGER NOT NULL, bytes INTEGER NOT NULL, modified INTEGER NOT NULL,
  added INTEGER NOT NULL, seen INTEGER NOT NULL, UNIQUE(parent_id,name)
);
CREATE VIEW IF NOT EXISTS entry_paths AS
  SELECT e.*, d.path AS parent,
         d.path || CASE WHEN substr(d.path,-1)=char(92) THEN '' ELSE char(92) END || e.name AS path
  FROM entries e JOIN directories d ON d.id=e.parent_id;
CREATE INDEX IF NOT EXISTS entries_scan_children ON entries(root,parent_id,seen) WHERE is_dir=1;
CREATE INDEX IF NOT EXISTS entries_parent_seen ON entries(parent_id,root,seen);":@"CREATE TABLE IF NOT EXISTS entries(
  id INTEGER PRIMARY KEY, root TEXT NOT NULL COLLATE NOCASE, path TEXT NOT NULL COLLATE NOCASE UNIQUE,
  parent TEXT NOT NULL, name TEXT NOT NULL, folded TEXT NOT NULL, is_dir INTEGER NOT NULL,
  bytes INTEGER NOT NULL, modified INTEGER NOT NULL, added INTEGER NOT NULL, seen INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS entries_scan_children ON entries(root, parent, seen) WHERE is_dir=1;
CREATE INDEX IF NOT EXISTS entries_parent ON entries(root, parent COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS entries_parent_seen ON entries(root, parent COLLATE NOCASE, seen);";
            // Shared part of the schema: switches to WAL, then adds the progress tables and an
            // external-content FTS5 table over entries.folded. The triggers mirror inserts and
            // deletes into names; the update trigger only fires when folded actually changes, so
            // rewrites of size or time leave the text index alone.
            command.CommandText=$@"PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS roots(path TEXT PRIMARY KEY COLLATE NOCASE, baseline INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS excluded_files(path TEXT PRIMARY KEY NOT NULL);
{layout}
CREATE INDEX IF NOT EXISTS entries_root ON entries(root, seen);
CREATE INDEX IF NOT EXISTS entries_added ON entries(added DESC) WHERE added > 0;
CREATE INDEX IF NOT EXISTS entries_size ON entries(bytes DESC) WHERE is_dir=0;
-- 每个范围最多有一次未完成扫描。generation 关联本轮已核对的条目。
CREATE TABLE IF NOT EXISTS scan_runs(root TEXT PRIMARY KEY COLLATE NOCASE, generation INTEGER NOT NULL);
-- 每个范围只保留最近一次完整核对的原因和开始时间（Unix 秒）；续扫不覆盖原始原因。
CREATE TABLE IF NOT EXISTS last_reconciliations(
  root TEXT PRIMARY KEY COLLATE NOCASE, reason TEXT NOT NULL, started INTEGER NOT NULL
);
-- 仅在本轮索引提交后推进；日志重建或截断时丢弃断点。
CREATE TABLE IF NOT EXISTS journal_positions(
  root TEXT PRIMARY KEY COLLATE NOCASE, journal_id INTEGER NOT NULL, next_usn INTEGER NOT NULL
);
-- 正在扫描的范围保留扫描开始时的日志位置，续扫不能改用新的位置。
CREATE TABLE IF NOT EXISTS scan_journal_anchors(
  root TEXT PRIMARY KEY COLLATE NOCASE, journal_id INTEGER NOT NULL, next_usn INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS journal_coverage(root TEXT PRIMARY KEY COLLATE NOCASE, skipped INTEGER NOT NULL);
-- 只标记已提交全部条目的目录；中断后只需重新枚举未完成的目录。
CREATE TABLE IF NOT EXISTS scan_folders(
  root TEXT NOT NULL COLLATE NOCASE, path TEXT NOT NULL, processed INTEGER NOT NULL, skipped INTEGER NOT NULL,
  PRIMARY KEY(root, path)
);
-- generation 区分旧版断点和已初始化的队列；estimated_total 是可跨轮复用的目录项概数。
CREATE TABLE IF NOT EXISTS scan_queue_runs(
  root TEXT PRIMARY KEY COLLATE NOCASE, generation INTEGER NOT NULL, estimated_total INTEGER
);
-- 未完成的目录（含当前目录），行号保留加入顺序，用于重启后恢复深度优先扫描。
CREATE TABLE IF NOT EXISTS scan_pending(
  root TEXT NOT NULL COLLATE NOCASE, path TEXT NOT NULL, PRIMARY KEY(root, path)
);
CREATE VIRTUAL TABLE IF NOT EXISTS names USING fts5(folded, content='entries', content_rowid='id', tokenize='trigram');
CREATE TRIGGER IF NOT EXISTS names_insert AFTER INSERT ON entries BEGIN
  INSERT INTO names(rowid,folded) VALUES(new.id,new.folded);
END;
CREATE TRIGGER IF NOT EXISTS names_delete AFTER DELETE ON entries BEGIN
  INSERT INTO names(names,rowid,folded) VALUES('delete',old.id,old.folded);
END;
CREATE TRIGGER IF NOT EXISTS names_update AFTER UPDATE OF folded ON entries WHEN old.folded<>new.folded BEGIN
  INSERT INTO names(names,rowid,folded) VALUES('delete',old.id,old.folded);
  INSERT INTO names(rowid,folded) VALUES(new.id,new.folded);
END;";
            command.ExecuteNonQuery();
            }
        }
        // The excluded list is loaded on every open, read-only ones included, so IsFileExcluded
        // reflects the stored table from the start.
        command.CommandText="SELECT path FROM excluded_files";
        using var excluded=command.ExecuteReader();
        while(excluded.Read())_excludedFiles.TryAdd(excluded.GetString(0),0);
    }
    SqliteConnection Open(){ var db=new SqliteConnection(_connection); db.Open(); using var cmd=db.CreateCommand(); cmd.CommandText="PRAGMA busy_timeout=30000;"; cmd.ExecuteNonQuery(); return db; }
    /// <summary>
    /// Copies one root from another database into this compact index. It refuses unless the index
    /// is compact and has no roots yet. Pooling is off, so disposing the connection really closes
    /// it. The TRUNCATE checkpoint's first column must then be 0 (not blocked), otherwise the
    /// method throws even though the import itself committed.
    /// </summary>
    internal void ImportCompactScope(string source,string root,CancellationToken token){
        if(!_compact||Roots().Length!=0)throw new InvalidOperationException("只能向空的瘦身索引导入范围。");
        var builder=new SqliteConnectionStringBuilder(_connection){DataSource=new Uri(DatabasePath).AbsoluteUri,
            Pooling=false};
        using(var db=new SqliteConnection(builder.ToString())){
            db.Open();ImportScope(db,source,root,token);using var checkpoint=db.CreateCommand();
            checkpoint.CommandText="PRAGMA wal_checkpoint(TRUNCATE)";
            if(checkpoint.ExecuteScalar() is not (long and 0))throw new IOException("E 盘记录已导入，但未能回收独立库的临时写入日志。请重新打开应用。");
        }
    }
    /// <summary>
    /// Attaches the source read-only through a URI with mode=ro and copies one root from its flat
    /// layout into the compact tables, all in one transaction. The transaction is declared inside
    /// the try block, so it has ended before the finally block runs DETACH. Any exception or
    /// cancellation before Commit leaves this database unchanged.
    /// </summary>
    static void ImportScope(SqliteConnection db,string source,string root,CancellationToken token){
        using(var attach=db.CreateCommand()){
            attach.CommandText="ATTACH DATABASE $source AS source";
            attach.Parameters.AddWithValue("$source",new Uri(Path.GetFullPath(source)).AbsoluteUri+"?mode=ro");
            attach.ExecuteNonQuery();
        }
        try{
            using var tx=db.BeginTransaction(true);using var command=db.CreateCommand();command.Transaction=tx;
            command.Parameters.AddWithValue("$root",root);
            command.CommandText="SELECT 1 FROM source.roots WHERE path=$root";
            // The source must already list this root; otherwise there is nothing consistent to
            // import.
            if(command.ExecuteScalar()is null)throw new InvalidDataException("正式索引没有 "+root+" 的记录，请先用正式版添加该盘。");
            token.ThrowIfCancellationRequested();
            // Parents are made distinct under NOCASE, so two source parents that differ only in
            // letter case share one directories row. Entries keep their source ids, and the insert
            // trigger fills the names table for each one.
            command.CommandText="""
INSERT INTO directories(path) SELECT DISTINCT parent COLLATE NOCASE FROM source.entries WHERE root=$root ORDER BY parent;
INSERT INTO entries(id,root,parent_id,name,folded,is_dir,bytes,modified,added,seen)
SELECT e.id,e.root,d.id,e.name,e.folded,e.is_dir,e.bytes,e.modified,e.added,e.seen
FROM source.entries e JOIN directories d ON d.path=e.parent
WHERE e.root=$root ORDER BY e.id;
""";
            command.ExecuteNonQuery();token.ThrowIfCancellationRequested();
            // Checks that every source row came across and that its path, rebuilt by the view,
            // matches byte for byte. For example, parents C:\Docs and C:\docs collapse into one
            // directories row, the rebuilt path of one of them differs in case, and the import is
            // aborted.
            command.CommandText="""
SELECT 1 FROM source.entries s LEFT JOIN entry_paths d ON d.id=s.id
WHERE s.root=$root AND (d.id IS NULL OR s.path COLLATE BINARY<>d.path) LIMIT 1
""";
            if(command.ExecuteScalar()is not null)throw new InvalidDataException("有路径无法精确还原，已取消导入，正式库未修改。");
            // Progress and journal state are copied as-is, so an unfinished scan can resume here.
            // scan_pending is inserted in rowid order because ReadScanQueue rebuilds its stack
            // from that order.
            command.CommandText="""
INSERT INTO roots SELECT * FROM source.roots WHERE path=$root;
INSERT INTO journal_positions SELECT * FROM source.journal_positions WHERE root=$root;
INSERT INTO journal_coverage SELECT * FROM source.journal_coverage WHERE root=$root;
INSERT INTO scan_runs SELECT * FROM source.scan_runs WHERE root=$root;
INSERT INTO scan_journal_anchors SELECT * FROM source.scan_journal_anchors WHERE root=$root;
INSERT INTO scan_folders SELECT * FROM source.scan_folders WHERE root=$root;
INSERT INTO scan_queue_runs SELECT * FROM source.scan_queue_runs WHERE root=$root;
INSERT INTO scan_pending SELECT * FROM source.scan_pending WHERE root=$root ORDER BY rowid;
INSERT INTO last_reconciliations SELECT * FROM source.last_reconciliations WHERE root=$root;
""";
            // Cancellation is checked once more before Commit, so a cancel at this point still
            // rolls everything back.
            command.ExecuteNonQuery();token.ThrowIfCancellationRequested();tx.Commit();
        }finally{
            using var detach=db.CreateCommand();detach.Parameters.Clear();detach.CommandText="DETACH DATABASE source";
            detach.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Exact lookup, ignoring case; callers need to pass the same full path form that ExcludeFile
    /// stores.
    /// </summary>
    public bool IsFileExcluded(string path)=>_excludedFiles.ContainsKey(path);
    /// <summary>
    /// Records a file exclusion and deletes that file's row (file rows only, is_dir=0) in one
    /// transaction. The compact layout finds the row by its parent directory row and its name. The
    /// in-memory set is updated before Commit. If Commit throws a SqliteException, the path is
    /// removed again, but only when this call added it.
    /// </summary>
    public void ExcludeFile(string path){
        if(_readOnly)throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可移除或排除文件。","Read-only mode. Activate to exclude files."));
        path=Path.GetFullPath(path);
        using var db=Open();using var tx=db.BeginTransaction();using var command=db.CreateCommand();
        command.Transaction=tx;command.CommandText=_compact?"""
INSERT OR IGNORE INTO excluded_files(path) VALUES($path);
DELETE FROM entries WHERE is_dir=0 AND
  parent_id=(SELECT id FROM directories WHERE path=$parent) AND name=$name;
""":"""
INSERT OR IGNORE INTO excluded_files(path) VALUES($path);
DELETE FROM entries WHERE is_dir=0 AND path=$path;
""";
        command.Parameters.AddWithValue("$path",path);
        if(_compact){command.Parameters.AddWithValue("$parent",Path.GetDirectoryName(path)??"");command.Parameters.AddWithValue("$name",Path.GetFileName(path));}
        command.ExecuteNonQuery();var added=_excludedFiles.TryAdd(path,0);
        try{tx.Commit();}catch(SqliteException){if(added)_excludedFiles.TryRemove(path,out _);throw;}
        Updated?.Invoke();
    }

    /// <summary>
    /// Returns the configured roots sorted by path, or an empty array for a read-only index without
    /// a file.
    /// </summary>
    public string[] Roots(){
        if(_readOnly&&!File.Exists(DatabasePath))return Array.Empty<string>();
        using var db=Open();using var command=db.CreateCommand();command.CommandText="SELECT path FROM roots ORDER BY path";
        using var reader=command.ExecuteReader(); var roots=new List<string>(); while(reader.Read())roots.Add(reader.GetString(0)); return roots.ToArray();
    }
    /// <summary>
    /// Per-root totals: files = COUNT(*) - SUM(is_dir), folders = SUM(is_dir), bytes = SUM(bytes).
    /// Folder rows are written with 0 bytes, so bytes equals file bytes. The size adds the -wal and
    /// -shm side files, each counted as 0 when missing.
    /// </summary>
    public IndexDetails ReadDetails(){
        long OptionalFileSize(string path){ try{ return new FileInfo(path).Length; } catch(FileNotFoundException){ return 0; } }
        if(_readOnly&&!File.Exists(DatabasePath))return new IndexDetails(new(),0);
        using var db=Open();using var command=db.CreateCommand();
        command.CommandText="SELECT root, COUNT(*) - SUM(is_dir), SUM(is_dir), SUM(bytes) FROM entries GROUP BY root";
        var scopes=new Dictionary<string,ScopeTotals>(StringComparer.OrdinalIgnoreCase);
        using(var reader=command.ExecuteReader())while(reader.Read())
            scopes.Add(reader.GetString(0),new(reader.GetInt64(1),reader.GetInt64(2),reader.GetInt64(3)));
        var size=new FileInfo(DatabasePath).Length+OptionalFileSize(DatabasePath+"-wal")+OptionalFileSize(DatabasePath+"-shm");
        return new(scopes,size);
    }
    /// <summary>
    /// Lists roots whose last completed scan skipped folders it could not read, as stored by
    /// CloseScan.
    /// </summary>
    public List<CoverageIssue> ReadCoverageIssues(){
        using var db=Open();using var command=db.CreateCommand();
        command.CommandText="SELECT root, skipped FROM journal_coverage WHERE skipped > 0 ORDER BY root";
        using var reader=command.ExecuteReader();var issues=new List<CoverageIssue>();
        while(reader.Read())issues.Add(new(reader.GetString(0),reader.GetInt64(1)));
        return issues;
    }
    /// <summary>
    /// Quick bounded count used before adding a root. It returns null when more than 4000 entries
    /// are seen, when any folder is skipped, or when the time budget (650 ms by default) runs out.
    /// For example, the 4001st entry returns null at once. Cancellation caused by the shared stop
    /// token is not caught, so shutdown still propagates.
    /// </summary>
    public long? EstimateEntryCount(string path,TimeSpan? budget=null){
        var root=ValidateRoot(path);
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        lifetime.CancelAfter(budget??TimeSpan.FromMilliseconds(650));
        try{
            long count=0;bool skipped=false;
            foreach(var _ in Walk(root,root,lifetime.Token,()=>skipped=true))if(++count>4000)return null;
            lifetime.Token.ThrowIfCancellationRequested();
            return skipped?null:count;
        }catch(OperationCanceledException)when(lifetime.IsCancellationRequested&&!_stop.IsCancellationRequested){return null;}
    }
    /// <summary>
    /// Normalises the path and rejects it when it is missing, lies inside a storage or private
    /// vault folder, is a directory link, or overlaps an existing root in either direction. For
    /// example, D:\Work is refused when D:\ or D:\Work\Sub is already a root.
    /// </summary>
    string ValidateRoot(string path){
        var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if(!Directory.Exists(root))throw new IOException(DeskLanguage.Text("目录不可访问。","The folder is unavailable."));
        if(IsStoragePath(root)||File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint))throw new IOException(DeskLanguage.Text("不能添加索引数据目录或目录链接。","Index data folders and folder links cannot be added."));
        if(Roots().Any(p=>Under(root,p)||Under(p,root)))throw new IOException(DeskLanguage.Text("此范围与已有索引重叠。","This location overlaps an existing indexed location."));
        return root;
    }
    /// <summary>
    /// The roots insert must come before Start, because the worker reads its root's state from the
    /// database. In manual-full-scan mode the new root is queued for a full scan so that its first
    /// index is built.
    /// </summary>
    public void AddRoot(string path,long? estimatedTotal=null){
        if(_readOnly)throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可添加索引范围。","Read-only mode. Activate to add indexed locations."));
        var root=ValidateRoot(path);
        using(var db=Open())using(var c=db.CreateCommand()){c.CommandText="INSERT INTO roots(path) VALUES($root)";c.Parameters.AddWithValue("$root",root);c.ExecuteNonQuery();}
        if(_manualFullScans)_requestedScans.TryAdd(root,0);
        Start(root,estimatedTotal);
    }
    /// <summary>
    /// Returns true only when the index is writable, in manual mode, no scan is active, the root
    /// has a worker and no request is already queued; TryAdd is last so a refused request leaves
    /// the set unchanged.
    /// </summary>
    public bool RequestFullScan(string root){
        return !_readOnly&&_manualFullScans&&Volatile.Read(ref _activeScanRoot)is null&&
            _workers.ContainsKey(root)&&_requestedScans.TryAdd(root,0);
    }
    /// <summary>
    /// Each worker gets its own token linked to the shared stop token, so RemoveRootAsync can
    /// cancel one root without touching the others.
    /// </summary>
    public void Start(string root,long? estimatedTotal=null){
        if(_readOnly||_workers.ContainsKey(root))return;
        var lifetime=CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var workerToken=lifetime.Token;
        _workerStops[root]=lifetime;
        _workers.Add(root,Task.Run(()=>MonitorAsync(root,estimatedTotal,workerToken)));
    }
    public async Task RemoveRootAsync(string path){
        if(_readOnly)throw new InvalidOperationException(DeskLanguage.Text("当前为只读模式，激活后可清除索引范围。","Read-only mode. Activate to clear indexed locations."));
        // Trimming removes a trailing separator; a two-character drive form then gets one back so
        // it compares equal to a stored volume root such as C:\.
        var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); if(root.Length==2&&root[1]==':')root+=Path.DirectorySeparatorChar;
        // Order matters: the worker is cancelled and awaited before any rows are deleted, so it
        // cannot write entries for a root that is being removed. Its token source is disposed only
        // after the task has finished.
        _requestedScans.TryRemove(root,out _);
        _workerStops.Remove(root,out var workerStop);
        workerStop?.Cancel();
        if(_workers.Remove(root,out var worker))
            try{await worker.ConfigureAwait(false);}catch(OperationCanceledException){}
        workerStop?.Dispose();
        await Task.Run(()=>{
            var token=_stop.Token;
            using var db=Open();
            using(var setting=db.CreateCommand()){
                // Durability is relaxed and the page cache raised to 64 MiB (a negative value
                // means KiB) for the bulk delete. The finally block puts synchronous back to
                // NORMAL on this connection.
                setting.CommandText="PRAGMA synchronous=OFF; PRAGMA cache_size=-65536;";
                setting.ExecuteNonQuery();
            }
            try{
                using(var tx=db.BeginTransaction(false))using(var meta=db.CreateCommand()){
                    meta.Transaction=tx;meta.Parameters.AddWithValue("$root",root);
                    // Roots and all scan and journal state are deleted in one transaction first,
                    // so the root is gone from Roots() even if the entry delete below stops
                    // partway.
                    meta.CommandText=@"DELETE FROM roots WHERE path=$root;
DELETE FROM scan_runs WHERE root=$root;
DELETE FROM last_reconciliations WHERE root=$root;
DELETE FROM journal_positions WHERE root=$root;
DELETE FROM scan_journal_anchors WHERE root=$root;
DELETE FROM journal_coverage WHERE root=$root;
DELETE FROM scan_folders WHERE root=$root;
DELETE FROM scan_queue_runs WHERE root=$root;
DELETE FROM scan_pending WHERE root=$root;";
                    meta.ExecuteNonQuery();tx.Commit();
                }
                // Entries go in batches of 4096, each in its own transaction, to keep transactions
                // short. The loop ends when a batch deletes nothing or the shared stop token is
                // cancelled; in the second case the remaining rows stay in the table.
                while(!token.IsCancellationRequested){
                    using var tx=db.BeginTransaction(false);using var delete=db.CreateCommand();
                    delete.Transaction=tx;delete.Parameters.AddWithValue("$root",root);
                    delete.CommandText="DELETE FROM entries WHERE id IN (SELECT id FROM entries WHERE root=$root LIMIT 4096)";
                    int changed=delete.ExecuteNonQuery();tx.Commit();
                    if(changed==0)break;
                }
                if(_compact&&!token.IsCancellationRequested){
                    using var tx=db.BeginTransaction(false);using var prune=db.CreateCommand();prune.Transaction=tx;
                    // In the compact layout, parent rows that no entry references any more are
                    // dropped after the entries are gone.
                    prune.CommandText="DELETE FROM directories WHERE NOT EXISTS(SELECT 1 FROM entries WHERE parent_id=directories.id);";
                    prune.ExecuteNonQuery();tx.Commit();
                }
            }finally{
                using var restore=db.CreateCommand();restore.CommandText="PRAGMA synchronous=NORMAL;";
                restore.ExecuteNonQuery();
            }
        }).ConfigureAwait(false);
        Updated?.Invoke();
    }
    /// <summary>
    /// True when path equals parent or starts with parent plus a separator, ignoring case. For
    /// example, C:\Data\x is under C:\Data, but C:\DataX is not. A parent such as C:\ already ends
    /// in a separator, so none is added.
    /// </summary>
    static bool Under(string path,string parent)=>path.Equals(parent,StringComparison.OrdinalIgnoreCase)||path.StartsWith(Path.EndsInDirectorySeparator(parent)?parent:parent+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    bool IsStoragePath(string path){if(VaultLocation.IsPrivatePath(path))return true;foreach(var folder in _storageFolders)if(Under(path,folder))return true;return false;}
    /// <summary>
    /// A path is allowed when it lies strictly below the root, is not storage, and none of its
    /// relative segments is an excluded name. For example, with root C:\, the path
    /// C:\Users\a\AppData\x is refused because of its AppData segment.
    /// </summary>
    bool Allowed(string root,string path)=>Under(path,root)&&!path.Equals(root,StringComparison.OrdinalIgnoreCase)&&!IsStoragePath(path)&&!Path.GetRelativePath(root,path).Split(Path.DirectorySeparatorChar).Any(Excluded.Contains);
    /// <summary>
    /// Worker loop for one root. While the folder is missing, it reports offline status and polls
    /// every 5 seconds. Otherwise it runs WatchAsync, which returns the trigger text for the next
    /// pass. IO, access and SQLite errors are reported, turned into a retry trigger carrying the
    /// HResult in hex, and retried after 5 seconds.
    /// </summary>
    async Task MonitorAsync(string root,long? estimatedTotal,CancellationToken token){
        bool afterLaunch=true;string trigger=StartupCheck;
        try{while(!token.IsCancellationRequested){
            if(!Directory.Exists(root)){
                Status?.Invoke(root,DeskLanguage.Text("目录离线或不可访问 · 保留上次索引","Location offline or unavailable · Existing index kept"));trigger=DeskLanguage.Text("索引范围恢复访问","Indexed location available again");
                await Task.Delay(TimeSpan.FromSeconds(5),token);
                continue;
            }
            try{trigger=await WatchAsync(root,estimatedTotal,afterLaunch,trigger,token);}
            catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or SqliteException){
                Status?.Invoke(root,DeskLanguage.Text("索引中断，稍后重试："+ex.Message,"Indexing interrupted; will retry: "+ex.Message));
                trigger=DeskLanguage.Text($"索引中断后重试（0x{ex.HResult:X8}）",$"Retry after indexing was interrupted (0x{ex.HResult:X8})");
                await Task.Delay(TimeSpan.FromSeconds(5),token);
            }
            // The first-pass values (the caller's estimate and the after-launch flag) are used
            // once; later passes run without them.
            estimatedTotal=null;afterLaunch=false;
        }}catch(OperationCanceledException)when(token.IsCancellationRequested){}
    }
    /// <summary>
    /// Decides whether a repair pass can be skipped. It never defers while an unfinished scan
    /// exists, so an interrupted scan always resumes. A scheduled check is deferred, and so is a
    /// startup check when folder access was denied. Otherwise it defers only when the last
    /// reconciliation started within the past 6 hours. For example, at 10:00 a 07:00 start defers
    /// and a 03:00 start does not; a start time in the future does not defer.
    /// </summary>
    bool ShouldDeferRepair(SqliteConnection db,string root,string trigger,bool directoryAccessDenied){
        if(ReadScanGeneration(db,root)is not null)return false;
        using var command=db.CreateCommand();command.Parameters.AddWithValue("$root",root);
        if(trigger==ScheduledCheck||(trigger==StartupCheck&&directoryAccessDenied))return true;
        command.CommandText="SELECT started FROM last_reconciliations WHERE root=$root";
        var now=_clock.GetUtcNow();
        return command.ExecuteScalar()is long started&&started<=now.ToUnixTimeSeconds()&&
            started>(now-FullRepairInterval).ToUnixTimeSeconds();
    }
    /// <summary>
    /// The generation of the unfinished scan for this root, or null when none is open.
    /// </summary>
    static long? ReadScanGeneration(SqliteConnection db,string root){
        using var command=db.CreateCommand();command.Parameters.AddWithValue("$root",root);
        command.CommandText="SELECT generation FROM scan_runs WHERE root=$root";
        return (long?)command.ExecuteScalar();
    }
    static string MonitoringStatus(long skipped)=>skipped>0
        ?DeskLanguage.Text($"索引完成 · 跳过 {skipped:N0} 个无权限目录 · 实时监听中",$"Index complete · {skipped:N0} folders skipped (no access) · Live monitoring")
        :DeskLanguage.Text("索引完成 · 实时监听中","Index complete · Live monitoring");
    /// <summary>
    /// Upserts a folder as finished, with its processed and skipped counts. The optional
    /// transaction lets the caller commit it together with that folder's entry writes.
    /// </summary>
    internal static void SaveFolderCheckpoint
        (SqliteConnection db,string root,string folder,long processed,int skipped,SqliteTransaction? tx=null){
        using var save=db.CreateCommand();save.Transaction=tx;
        save.CommandText="INSERT INTO scan_folders(root,path,processed,skipped) VALUES($root,$path,$processed,$skipped)\r\n"+
            "ON CONFLICT(root,path) DO UPDATE SET processed=excluded.processed,skipped=excluded.skipped";
        save.Parameters.AddWithValue("$root",root);save.Parameters.AddWithValue("$path",folder);
        save.Parameters.AddWithValue("$processed",processed);save.Parameters.AddWithValue("$skipped",skipped);
        save.ExecuteNonQuery();
    }
    /// <summary>
    /// Counts rows stamped with this generation, that is, entries already confirmed during the
    /// current scan.
    /// </summary>
    static long CountCommittedEntries(SqliteConnection db,string root,long generation){
        using var command=db.CreateCommand();
        command.CommandText="SELECT COUNT(*) FROM entries WHERE root=$root AND seen=$generation";
        command.Parameters.AddWithValue("$root",root);command.Parameters.AddWithValue("$generation",generation);
        return (long)command.ExecuteScalar()!;
    }
    /// <summary>
    /// In one transaction, queues newly found folders and moves finished ones from pending into
    /// scan_folders. Pending rows are written first, so a folder found and finished in the same
    /// flush ends up only in scan_folders. Chunks of 200 keep each statement at 201 or 601
    /// parameters. A folder that is already finished is never re-queued, and duplicate pending rows
    /// are ignored.
    /// </summary>
    static void FlushQueueCheckpoint(SqliteConnection db,string root,
        List<(string Path,long Processed,int Skipped)> completed,List<string> addedPending){
        using var tx=db.BeginTransaction();using var command=db.CreateCommand();command.Transaction=tx;
        foreach(var chunk in addedPending.Chunk(200)){
            var values=new StringBuilder();command.Parameters.Clear();command.Parameters.AddWithValue("$root",root);
            for(int index=0;index<chunk.Length;index++){
                if(index>0)values.Append(',');values.Append("($root,$p").Append(index).Append(')');
                command.Parameters.AddWithValue("$p"+index,chunk[index]);
            }
            command.CommandText=$@"WITH v(root,path) AS (VALUES{values})
INSERT INTO scan_pending(root,path)
SELECT v.root,v.path FROM v
WHERE NOT EXISTS(SELECT 1 FROM scan_folders WHERE root=v.root AND path=v.path)
ON CONFLICT(root,path) DO NOTHING";
            command.ExecuteNonQuery();
        }
        foreach(var chunk in completed.Chunk(200)){
            var values=new StringBuilder();var paths=new StringBuilder();command.Parameters.Clear();
            command.Parameters.AddWithValue("$root",root);
            for(int index=0;index<chunk.Length;index++){
                if(index>0){values.Append(',');paths.Append(',');}
                values.Append("($root,$p").Append(index).Append(",$q").Append(index).Append(",$s").Append(index).Append(')');
                paths.Append("$p").Append(index);
                command.Parameters.AddWithValue("$p"+index,chunk[index].Path);
                command.Parameters.AddWithValue("$q"+index,chunk[index].Processed);
                command.Parameters.AddWithValue("$s"+index,chunk[index].Skipped);
            }
            command.CommandText=$@"INSERT INTO scan_folders(root,path,processed,skipped) VALUES{values}
ON CONFLICT(root,path) DO UPDATE SET processed=excluded.processed,skipped=excluded.skipped";
            command.ExecuteNonQuery();
            command.CommandText=$"DELETE FROM scan_pending WHERE root=$root AND path IN ({paths})";
            command.ExecuteNonQuery();
        }
        tx.Commit();
    }
    /// <summary>
    /// Asks SQLite to fold the WAL back into the database and shrink it; a failure is only logged,
    /// so the caller carries on.
    /// </summary>
    static void TryTruncateJournal(SqliteConnection db){
        try{using var command=db.CreateCommand();command.CommandText="PRAGMA wal_checkpoint(TRUNCATE);";command.ExecuteNonQuery();}
        catch(SqliteException ex){DeskLog.Write("索引日志回收",ex);}
    }
    /// <summary>
    /// Returns 0 when the root has no coverage row yet.
    /// </summary>
    static long ReadSkippedCoverage(SqliteConnection db,string root){
        using var command=db.CreateCommand();
        command.CommandText="SELECT skipped FROM journal_coverage WHERE root=$root";
        command.Parameters.AddWithValue("$root",root);
        return (long?)command.ExecuteScalar()??0;
    }
    /// <summary>
    /// Maps each root to the reason and Unix start second of its latest reconciliation.
    /// </summary>
    public Dictionary<string,Reconciliation> ReadReconciliations(){
        if(_readOnly&&!File.Exists(DatabasePath))return new(StringComparer.OrdinalIgnoreCase);
        using var db=Open();using var command=db.CreateCommand();command.CommandText="SELECT root,reason,started FROM last_reconciliations";
        using var reader=command.ExecuteReader();var map=new Dictionary<string,Reconciliation>(StringComparer.OrdinalIgnoreCase);
        while(reader.Read())map.Add(reader.GetString(0),new(reader.GetString(1),reader.GetInt64(2)));
        return map;
    }
    /// <summary>
    /// scan=true reads the anchor saved when the current scan began; otherwise it reads the
    /// committed position. The id is stored as a signed 64-bit value and cast back to ulong here.
    /// </summary>
    static NtfsJournal.Position? ReadJournalPosition(SqliteConnection db,string root,bool scan=false){
        using var command=db.CreateCommand();
        command.CommandText=scan?
            "SELECT journal_id,next_usn FROM scan_journal_anchors WHERE root=$root":
            "SELECT journal_id,next_usn FROM journal_positions WHERE root=$root";command.Parameters.AddWithValue("$root",root);
        using var reader=command.ExecuteReader();return reader.Read()?new NtfsJournal.Position((ulong)reader.GetInt64(0),reader.GetInt64(1)):null;
    }
    /// <summary>
    /// A null position deletes the committed position whatever scan says; anchors are removed only
    /// by CloseScan and RemoveRootAsync. A non-null position is upserted into the table chosen by
    /// scan.
    /// </summary>
    static void WriteJournalPosition(SqliteConnection db,string root,
        NtfsJournal.Position? position,SqliteTransaction? transaction=null,bool scan=false){
        using var command=db.CreateCommand();command.Transaction=transaction;command.Parameters.AddWithValue("$root",root);
        if(position is null){
            command.CommandText="DELETE FROM journal_positions WHERE root=$root";
        }else{
            command.CommandText=scan?@"INSERT INTO scan_journal_anchors(root,journal_id,next_usn) VALUES($root,$id,$next)
ON CONFLICT(root) DO UPDATE SET journal_id=excluded.journal_id,next_usn=excluded.next_usn":
                @"INSERT INTO journal_positions(root,journal_id,next_usn) VALUES($root,$id,$next)
ON CONFLICT(root) DO UPDATE SET journal_id=excluded.journal_id,next_usn=excluded.next_usn";
            // The unchecked cast keeps all 64 bits of the unsigned id, and ReadJournalPosition
            // reverses it.
            command.Parameters.AddWithValue("$id",(long)position.Value.Id);
            command.Parameters.AddWithValue("$next",position.Value.Next);
        }
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// True only for a whole volume, for example D:\ or D:, and false for D:\x.
    /// </summary>
    static bool IsVolumeRoot(string root){
        var volume=Path.GetPathRoot(root);
        return volume is not null&&string.Equals(Path.TrimEndingDirectorySeparator(root),
            Path.TrimEndingDirectorySeparator(volume),StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Candidate cache files: first one beside the data folder in its parent, then one inside it.
    /// Reading takes the first file holding a match, and writing stops at the first file that
    /// saves.
    /// </summary>
    IEnumerable<string> EstimateCachePaths{get{
        var parent=Path.GetDirectoryName(_data);
        if(!string.IsNullOrEmpty(parent)&&!parent.Equals(_data,StringComparison.OrdinalIgnoreCase))yield return Path.Combine(parent,"scan-estimates.json");
        yield return Path.Combine(_data,"scan-estimates.json");
    }}
    /// <summary>
    /// Scales a raw record count by the ratio learned from a past scan, clamped to [0.35, 1], with
    /// a floor of 1. For example, 1,000,000 records with 400,000 actual out of 800,000 learned
    /// gives 500,000. A learned ratio of 0.2 is clamped to 0.35, giving 350,000.
    /// </summary>
    internal static long AdjustEstimate(long records,long actual,long learnedRecords)=>
        Math.Max(1,(long)Math.Round(records*Math.Clamp((double)actual/learnedRecords,MinEstimateRatio,1)));
    sealed record VolumeEstimate(long Serial,long Records,long Actual);
    /// <summary>
    /// A stored estimate is only used when the volume serial matches, so another volume mounted at
    /// the same root is ignored. Read errors are logged and the next cache file is tried.
    /// </summary>
    VolumeEstimate? ReadRememberedEstimate(string root,long serial){
        foreach(var path in EstimateCachePaths){try{
            if(!File.Exists(path))continue;
            var map=JsonSerializer.Deserialize<Dictionary<string,VolumeEstimate>>(File.ReadAllText(path));
            if(map is not null&&map.TryGetValue(root,out var estimate)&&estimate.Serial==serial)return estimate;
        }catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException){DeskLog.Write("估算缓存读取",ex);}}
        return null;
    }
    /// <summary>
    /// Values that are zero or negative, or with more actual entries than four times the records,
    /// are not stored. Otherwise the whole JSON map is read, updated for this root and written
    /// back.
    /// </summary>
    void RememberEstimate(string root,long serial,long records,long actual){
        if(records<=0||actual<=0||actual>records*4)return;
        foreach(var path in EstimateCachePaths){try{
            var map=File.Exists(path)?JsonSerializer.Deserialize<Dictionary<string,VolumeEstimate>>(File.ReadAllText(path))??new Dictionary<string,VolumeEstimate>():new();
            map[root]=new(serial,records,actual);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllText(path,JsonSerializer.Serialize(map));return;
        }catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException){DeskLog.Write("估算缓存写入",ex);}}
    }
    /// <summary>
    /// Returns null instead of throwing when its own token is cancelled or the walk hits an IO or
    /// access error.
    /// </summary>
    long? TryCountEntries(string root,CancellationToken token){
        try{return CountEntries(root,token);}catch(OperationCanceledException)when(token.IsCancellationRequested){return null;}
        catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}
    }
    /// <summary>
    /// Depth-first count of every entry below root, using the same name filters as the scan and
    /// skipping reparse points. Subfolders are pushed from inside the include predicate while their
    /// parent is being enumerated. An unreadable or vanished subfolder is skipped silently, but the
    /// same error on the root propagates.
    /// </summary>
    internal long CountEntries(string root,CancellationToken token){
        var options=new EnumerationOptions{AttributesToSkip=FileAttributes.ReparsePoint,IgnoreInaccessible=false,
            BufferSize=65536};
        var folders=new Stack<string>();folders.Push(root);long count=0;
        while(folders.TryPop(out var folder)){
            token.ThrowIfCancellationRequested();
            try{
                var entries=new FileSystemEnumerable<bool>(folder,static(ref FileSystemEntry _)=>true,options);
                entries.ShouldIncludePredicate=(ref FileSystemEntry entry)=>{
                    token.ThrowIfCancellationRequested();if(!IncludeEntry(ref entry))return false;
                    if(entry.IsDirectory)folders.Push(entry.ToFullPath());return true;
                };
                foreach(var _ in entries)count++;
            }catch(UnauthorizedAccessException)when(folder!=root){}
            catch(DirectoryNotFoundException)when(folder!=root){}
        }
        return count;
    }
    (long Generation,bool Resumed,long SkippedCoverage,NtfsJournal.Position? Anchor,
        Reconciliation? Started) OpenScan(
        SqliteConnection db,string root,NtfsJournal.Position? current,string? reason,bool discardJournalPosition){
        using var command=db.CreateCommand();command.Parameters.AddWithValue("$root",root);
        command.CommandText="SELECT generation FROM scan_runs WHERE root=$root";
        if(command.ExecuteScalar()is long resumed){
            // On resume this delete runs outside any transaction, because only the committed
            // position is touched.
            if(discardJournalPosition)WriteJournalPosition(db,root,null);
            var journalPosition=ReadJournalPosition(db,root,true);
            command.CommandText="SELECT COALESCE(SUM(skipped),0) FROM scan_folders WHERE root=$root";
            var coverage=(long)command.ExecuteScalar()!;
            command.CommandText="SELECT reason,started FROM last_reconciliations WHERE root=$root";
            using var startedReader=command.ExecuteReader();
            return (resumed,true,coverage,journalPosition,startedReader.Read()?
                new(startedReader.GetString(0),startedReader.GetInt64(1)):null);
        }
        // The generation is the current UTC tick count, so a new run gets a value different from
        // every seen stamp of earlier runs.
        var generated=DateTime.UtcNow.Ticks;
        using var tx=db.BeginTransaction();
        command.Transaction=tx;
        command.CommandText="INSERT INTO scan_runs(root,generation) VALUES($root,$generation)";
        command.Parameters.AddWithValue("$generation",generated);command.ExecuteNonQuery();
        if(discardJournalPosition)WriteJournalPosition(db,root,null,tx);
        if(current is not null)WriteJournalPosition(db,root,current,tx,true);
        Reconciliation? started=null;
        if(reason is not null){
            started=new(reason,_clock.GetUtcNow().ToUnixTimeSeconds());
            command.CommandText=@"INSERT INTO last_reconciliations(root,reason,started) VALUES($root,$reason,$started)
ON CONFLICT(root) DO UPDATE SET reason=excluded.reason,started=excluded.started";
            command.Parameters.AddWithValue("$reason",started.Reason);command.Parameters.AddWithValue("$started",started.Started);
            command.ExecuteNonQuery();
        }
        tx.Commit();
        return (generated,false,0,current,started);
    }
    (Stack<(string Path,bool Scoped)> Pending,long? Estimate) ReadScanQueue(
        SqliteConnection db,string root,long generation,CancellationToken token){
        using var command=db.CreateCommand();
        command.Parameters.AddWithValue("$root",root);
        command.Parameters.AddWithValue("$generation",generation);
        command.CommandText="SELECT generation FROM scan_queue_runs WHERE root=$root";
        if(command.ExecuteScalar()is not long storedGeneration||storedGeneration!=generation){
            using var tx=db.BeginTransaction();
            command.Transaction=tx;
            // The compact layout reaches a folder's children through its directories row, and the
            // flat layout matches on the parent text.
            string dirSource=_compact
                ?"JOIN directories AS dir ON dir.path=parent.path\r\n"+
                 "JOIN entries AS child\r\n"+
                 "  ON child.root=parent.root AND child.parent_id=dir.id AND child.seen=$generation AND child.is_dir=1"
                :"JOIN entries AS child\r\n"+
                 "  ON child.root=parent.root AND child.parent=parent.path AND child.seen=$generation AND child.is_dir=1";
            string dirPath=_compact
                ?"dir.path || CASE WHEN substr(dir.path,-1)=char(92) THEN '' ELSE char(92) END || child.name"
                :"child.path";
            command.CommandText=$@"DELETE FROM scan_pending WHERE root=$root;
INSERT INTO scan_pending(root,path)
SELECT $root,$root
  WHERE NOT EXISTS(SELECT 1 FROM scan_folders WHERE root=$root AND path=$root);
INSERT INTO scan_pending(root,path)
SELECT $root,{dirPath}
  FROM scan_folders AS parent
  {dirSource}
  WHERE parent.root=$root
    AND NOT EXISTS(SELECT 1 FROM scan_folders WHERE root=$root AND path={dirPath})
ON CONFLICT(root,path) DO NOTHING;
INSERT INTO scan_queue_runs(root,generation) VALUES($root,$generation)
ON CONFLICT(root) DO UPDATE SET generation=excluded.generation;";
            command.ExecuteNonQuery();
            tx.Commit();
            command.Transaction=null;
        }
        command.CommandText="SELECT path FROM scan_pending WHERE root=$root ORDER BY rowid";
        using var reader=command.ExecuteReader();
        var pending=new Stack<(string Path,bool Scoped)>();
        // Rows are pushed in insertion order, so the most recently queued folder is popped first
        // and the depth-first order continues after a restart.
        while(reader.Read()){token.ThrowIfCancellationRequested();pending.Push((reader.GetString(0),false));}
        reader.Close();
        command.CommandText="SELECT estimated_total FROM scan_queue_runs WHERE root=$root";
        // The estimate may come from an earlier run, because CloseScan stores each finished scan's
        // processed count here.
        return (pending,command.ExecuteScalar()is long estimate?estimate:null);
    }
    /// <summary>
    /// Uses the current row count for the root as an estimate; an empty root gives null rather than
    /// 0.
    /// </summary>
    long? EstimateFromIndex(string root,CancellationToken token){
        token.ThrowIfCancellationRequested();
        using var db=Open();using var command=db.CreateCommand();
        command.CommandText="SELECT COUNT(*) FROM entries WHERE root=$root";
        command.Parameters.AddWithValue("$root",root);
        return command.ExecuteScalar() is long count and not 0?count:null;
    }
    /// <summary>
    /// Only updates an existing queue row; if ReadScanQueue has not created one yet, nothing is
    /// stored.
    /// </summary>
    static void SaveScanEstimate(SqliteConnection db,string root,long total){
        using var command=db.CreateCommand();
        command.CommandText="UPDATE scan_queue_runs SET estimated_total=$total WHERE root=$root";
        command.Parameters.AddWithValue("$root",root);command.Parameters.AddWithValue("$total",total);
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Finishes a scan in one transaction. With removeMissing, rows not stamped with this
    /// generation, meaning not seen during the scan, are deleted, and unused compact parents are
    /// pruned. It then marks the root's baseline, clears progress tables, keeps processed as the
    /// next estimate, records skipped coverage and writes the journal position. If it fails
    /// partway, the run stays resumable.
    /// </summary>
    void CloseScan(SqliteConnection db,
        string root,long generation,bool removeMissing,NtfsJournal.Position? position,long skipped,long processed){
        using var tx=db.BeginTransaction();using var command=db.CreateCommand();command.Transaction=tx;
        command.Parameters.AddWithValue("$root",root);
        if(removeMissing){
            command.CommandText="DELETE FROM entries WHERE root=$root AND seen<>$generation";
            command.Parameters.AddWithValue("$generation",generation);command.ExecuteNonQuery();
            if(_compact){command.CommandText="DELETE FROM directories WHERE NOT EXISTS(SELECT 1 FROM entries WHERE parent_id=directories.id)";command.ExecuteNonQuery();}
        }
        command.CommandText=@"UPDATE roots SET baseline=1 WHERE path=$root;
DELETE FROM scan_folders WHERE root=$root;
DELETE FROM scan_pending WHERE root=$root;
UPDATE scan_queue_runs SET estimated_total=$processed WHERE root=$root;
DELETE FROM scan_runs WHERE root=$root;
DELETE FROM scan_journal_anchors WHERE root=$root;
INSERT INTO journal_coverage(root,skipped) VALUES($root,$skipped)
  ON CONFLICT(root) DO UPDATE SET skipped=excluded.skipped;";
        command.Parameters.AddWithValue("$skipped",skipped);command.Parameters.AddWithValue("$processed",processed);command.ExecuteNonQuery();
        WriteJournalPosition(db,root,position,tx);tx.Commit();
    }
    /// <summary>
    /// Checks that every ancestor between folder and root is still a real directory, caching those
    /// that pass. It climbs until it hits a cached ancestor or the root, then checks from the top
    /// down. For example, with root C:\R, folder C:\R\a\b and an empty cache, it checks C:\R and
    /// then C:\R\a. The folder itself is not checked.
    /// </summary>
    static bool CheckScanAncestors(string root,string folder,HashSet<string> checkedAncestors){
        if(string.Equals(root,folder,StringComparison.OrdinalIgnoreCase))return true;
        var pending=new Stack<string>();
        for(var parent=Path.GetDirectoryName(folder);parent is not null;parent=Path.GetDirectoryName(parent)){
            if(checkedAncestors.Contains(parent))break;
            pending.Push(parent);
            if(string.Equals(root,parent,StringComparison.OrdinalIgnoreCase))break;
        }
        while(pending.TryPop(out var parent)){
            if(!CanTraverse(parent))return false;
            checkedAncestors.Add(parent);
        }
        return true;
    }
    /// <summary>
    /// False for links, non-directories or missing paths; other errors, such as access denied,
    /// reach the caller.
    /// </summary>
    static bool CanTraverse(string folder){
        try{
            var attributes=File.GetAttributes(folder);
            return attributes.HasFlag(FileAttributes.Directory)&&!attributes.HasFlag(FileAttributes.ReparsePoint);
        }catch(FileNotFoundException){return false;}
        catch(DirectoryNotFoundException){return false;}
    }
    /// <summary>
    /// Lazy depth-first walk that yields each entry before descending into it. Folders that Allowed
    /// refuses are skipped, except the starting root. Unreadable folders are reported through
    /// skipped, and the walk goes on.
    /// </summary>
    IEnumerable<IndexedItem> Walk(string root,string directory,CancellationToken token,Action skipped){
        var directories=new Stack<string>();directories.Push(directory);
        while(directories.TryPop(out var folder)){
            token.ThrowIfCancellationRequested();
            if(!Allowed(root,folder)&&!root.Equals(folder,StringComparison.OrdinalIgnoreCase))continue;
            foreach(var entry in EnumerateFolder(folder,token,skipped)){
                yield return entry;
                if(entry.IsDirectory)directories.Push(entry.Path);
            }
        }
    }
    /// <summary>
    /// Drops names from the excluded set (the span lookup avoids allocating a string), a folder
    /// named Vault that is the private vault, and any entry that is itself one of the storage
    /// folders. The cheap name test comes first, so the full path is only built for entries with a
    /// matching name.
    /// </summary>
    bool IncludeEntry(ref FileSystemEntry entry){
        if(Excluded.GetAlternateLookup<ReadOnlySpan<char>>().Contains(entry.FileName))return false;
        if(entry.IsDirectory&&"Vault".AsSpan().Equals(entry.FileName,StringComparison.OrdinalIgnoreCase)&&
            VaultLocation.IsPrivatePath(entry.ToFullPath()))return false;
        foreach(var folder in _storageFolders)
            if(Path.GetFileName(folder).AsSpan().Equals(entry.FileName,StringComparison.OrdinalIgnoreCase)&&
                Under(entry.ToFullPath(),folder))return false;
        return true;
    }
    /// <summary>
    /// Turns each directory entry into an IndexedItem with 0 bytes for folders, the last write time
    /// in Unix seconds and added set to 0. C# forbids yield return inside a try block that has a
    /// catch, so creating the enumerator and each MoveNext are guarded separately. Either failure
    /// reports the folder as skipped and ends it.
    /// </summary>
    IEnumerable<IndexedItem> EnumerateFolder(string folder,CancellationToken token,Action skipped){
        IEnumerator<IndexedItem>? paths;
        try{
            var entries=new FileSystemEnumerable<IndexedItem>(folder,
                static(ref FileSystemEntry entry)=>new IndexedItem(entry.FileName.ToString(),entry.ToFullPath(),entry.IsDirectory,
                    entry.IsDirectory?0:entry.Length,entry.LastWriteTimeUtc.ToUnixTimeSeconds(),0,1),
                new(){AttributesToSkip=FileAttributes.ReparsePoint,IgnoreInaccessible=false,BufferSize=65536}){
                ShouldIncludePredicate=(ref FileSystemEntry entry)=>{token.ThrowIfCancellationRequested();return IncludeEntry(ref entry);}
            };
            paths=entries.GetEnumerator();
        }catch(UnauthorizedAccessException){skipped();yield break;}
        catch(DirectoryNotFoundException){skipped();yield break;}
        using(paths){while(MoveNext(paths,skipped))yield return paths.Current;}
    }
    static bool MoveNext(IEnumerator<IndexedItem> paths,Action skipped){
        try{return paths.MoveNext();}
        catch(UnauthorizedAccessException){skipped();return false;}
        catch(DirectoryNotFoundException){skipped();return false;}
    }
    /// <summary>
    /// Reads one path directly; returns null for a link or a path that no longer exists, and lets
    /// other errors, such as access denied, reach the caller.
    /// </summary>
    static IndexedItem? ReadEntry(string path){
        try{
            var attributes=File.GetAttributes(path);
            if(attributes.HasFlag(FileAttributes.ReparsePoint))return null;
            bool directory=attributes.HasFlag(FileAttributes.Directory);
            FileSystemInfo info=directory?new DirectoryInfo(path):new FileInfo(path);
            return new(info.Name,path,directory,info is FileInfo file?file.Length:0,new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds(),0,1);
        }catch(FileNotFoundException){return null;}
        catch(DirectoryNotFoundException){return null;}
    }
    public List<IndexedItem> Search(string query){using var db=Open();return Search(db,query,_compact);}
    /// <summary>
    /// Lowercases the query and splits it on whitespace, up to 12 words. Words of three or more
    /// characters also go to the trigram index as quoted phrases joined by AND, with embedded
    /// quotes doubled; every word must appear in the folded name. Exact name matches rank first,
    /// then names starting with the first word, then the newest; 200 rows at most.
    /// </summary>
    internal static List<IndexedItem> Search(SqliteConnection db,string query,bool compact=false,bool stableOrder=false){
        string[] words=query.ToLowerInvariant().Split(null as char[],StringSplitOptions.RemoveEmptyEntries).Take(12).ToArray();
        if(words.Length==0)return new();
        using var command=db.CreateCommand();
        // Trigram matching needs three characters, so shorter words, such as ab, are filtered only
        // by instr and never reach MATCH.
        var searchable=words.Where(word=>word.EnumerateRunes().Count()>=3).ToArray();
        string from="entries AS e";var filters=new List<string>();
        if(searchable.Length>0){
            from="names JOIN entries AS e ON e.id=names.rowid";filters.Add("names MATCH $match");
            command.Parameters.AddWithValue("$match",string.Join(" AND ",searchable.Select(word=>"\""+word.Replace("\"","\"\"")+"\"")));
        }
        for(int index=0;index<words.Length;index++){filters.Add($"instr(e.folded,$w{index})>0");command.Parameters.AddWithValue($"$w{index}",words[index]);}
        var pathExpression=compact?
            "(SELECT d.path || CASE WHEN substr(d.path,-1)=char(92) THEN '' ELSE char(92) END || e.name FROM directories d WHERE d.id=e.parent_id)":
            "e.path";
        var stableTieBreaker=stableOrder?",e.id":"";
        command.CommandText=$"SELECT e.name,{pathExpression},e.is_dir,e.bytes,e.modified,e.added FROM {from} "+
            $"WHERE {string.Join(" AND ",filters)} ORDER BY e.folded=$w0 DESC, instr(e.folded,$w0)=1 DESC,e.modified DESC{stableTieBreaker} LIMIT 200";
        return ReadRows(command);
    }
    /// <summary>
    /// Lists rows added since the given Unix millisecond. When grouped with no folder, new files
    /// are grouped by parent: a group of one shows the file, and a larger group shows the parent as
    /// a folder row with summed bytes and an item count. Otherwise it returns a flat list,
    /// optionally limited to one parent. added/1000 fills the modified column in seconds.
    /// </summary>
    public List<IndexedItem> Recent(long since,bool grouped,bool includeFolders=false,string? folder=null){
        using var db=Open();using var command=db.CreateCommand();
        command.CommandText=grouped&&folder is null?$@"WITH changes AS (
  SELECT CASE WHEN COUNT(*)=1 THEN name ELSE parent END AS name,
         CASE WHEN COUNT(*)=1 THEN path ELSE parent END AS path,
         COUNT(*)>1 AS is_dir, SUM(bytes) AS bytes, MAX(added) AS added, COUNT(*) AS items
  FROM {EntryPaths} WHERE added >= $since AND added > 0 AND is_dir=0
  GROUP BY parent COLLATE NOCASE
  UNION ALL
  SELECT name,path,is_dir,bytes,added,1 FROM {EntryPaths}
  WHERE $folders=1 AND added >= $since AND added > 0 AND is_dir=1
)
SELECT name,path,is_dir,bytes,added/1000,added,items FROM changes ORDER BY added DESC,path LIMIT 200":"SELECT name,path,is_dir,bytes,added/1000,added FROM "+EntryPaths+@" WHERE added >= $since AND added > 0
  AND ($folders=1 OR is_dir=0) AND ($parent IS NULL OR parent=$parent COLLATE NOCASE)
ORDER BY added DESC,id DESC LIMIT 200";
        command.Parameters.AddWithValue("$since",since);
        command.Parameters.AddWithValue("$folders",folder is null&&includeFolders);
        // Only the flat query uses $parent, so it is bound just for that form; DBNull disables the
        // parent filter.
        if(!grouped||folder is not null)command.Parameters.AddWithValue("$parent",(object?)folder??DBNull.Value);
        return ReadRows(command);
    }
    /// <summary>
    /// Lists the 50 largest files. With suggestions, only archives and installers of at least 50
    /// MiB (52,428,800 bytes) are kept, whose path contains \downloads\ and which are unmodified
    /// for 30 days. The extension test runs on folded, which is already lowercase.
    /// </summary>
    public List<IndexedItem> Space(bool suggestions){
        using var db=Open();using var command=db.CreateCommand();
        command.CommandText=suggestions?"SELECT name,path,is_dir,bytes,modified,added FROM "+EntryPaths+@" WHERE is_dir=0
AND bytes >= 52428800 AND modified <= $old AND instr(lower(path),'\downloads\')>0
AND (folded GLOB '*.zip' OR folded GLOB '*.7z' OR folded GLOB '*.rar' OR folded GLOB '*.msi' OR folded GLOB '*.iso')
ORDER BY bytes DESC LIMIT 50":"SELECT name,path,is_dir,bytes,modified,added FROM "+EntryPaths+" WHERE is_dir=0 ORDER BY bytes DESC LIMIT 50";
        if(suggestions)command.Parameters.AddWithValue("$old",DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeSeconds());
        return ReadRows(command);
    }
    /// <summary>
    /// Expects columns name, path, is_dir, bytes, modified, added and, for grouped Recent, an item
    /// count. A folder row whose name equals its full path, as grouped Recent produces, gets a
    /// display name from IndexedItem.DirectoryName.
    /// </summary>
    static List<IndexedItem> ReadRows(SqliteCommand cmd){
        using var reader=cmd.ExecuteReader();var rows=new List<IndexedItem>();
        while(reader.Read()){var path=reader.GetString(1);bool directory=reader.GetBoolean(2);var name=reader.GetString(0);if(directory&&name==path)name=IndexedItem.DirectoryName(path);
            rows.Add(new(name,path,directory,reader.GetInt64(3),
                reader.GetInt64(4),reader.GetInt64(5),reader.FieldCount>6?reader.GetInt32(6):1));}
        return rows;
    }
    /// <summary>
    /// Dispose only cancels; StopAsync also waits for every worker, then disposes their token
    /// sources.
    /// </summary>
    public void Dispose()=>_stop.Cancel();
    public async Task StopAsync(){
        Dispose();await Task.WhenAll(_workers.Values);
        foreach(var cancel in _workerStops.Values)cancel.Dispose();
        _workerStops.Clear();
    }
    /// <summary>
    /// File count, folder count and file bytes for one root; a query error is logged and reported
    /// as zeros.
    /// </summary>
    static (long Files, long Folders, long Bytes) QueryRootStats(SqliteConnection db, string root) {
        try {
            using var command = db.CreateCommand();
            command.CommandText = "SELECT\r\n" +
                                  "  COALESCE(SUM(CASE WHEN is_dir = 0 THEN 1 ELSE 0 END), 0),\r\n" +
                                  "  COALESCE(SUM(CASE WHEN is_dir = 1 THEN 1 ELSE 0 END), 0),\r\n" +
                                  "  COALESCE(SUM(CASE WHEN is_dir = 0 THEN bytes ELSE 0 END), 0)\r\n" +
                                  "FROM entries WHERE root = $root";
            command.Parameters.AddWithValue("$root", root);
            using var reader = command.ExecuteReader();
            if (reader.Read())
                return (reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
        } catch (SqliteException ex) {
            DeskLog.Write("索引统计查询", ex);
        }
        return (0, 0, 0);
    }
    /// <summary>
    /// Appends one markdown table row of aggregate counts and rates to a report in the log folder,
    /// writing the header when the file is new or empty. Model text has | replaced by /, so the row
    /// keeps its column count. Sizes are divided by 1,073,741,824 to give GiB.
    /// </summary>
    static void WriteBenchmarkReport(VolumeHardwareProfile profile, long filesCount,
        long dirsCount,long indexedBytes,long skipped,DateTimeOffset startedAt,DateTimeOffset finishedAt,
        double elapsedSeconds,double entryRate,double fileRate,double usedMbPerSec,double indexedMbPerSec,bool resumed) {
        var logDir = DeskLog.Folder;
        if (string.IsNullOrWhiteSpace(logDir)) return;
        try {
            Directory.CreateDirectory(logDir);
            var reportPath = Path.Combine(logDir, "index-benchmark-report.md");
            bool isNewFile = !File.Exists(reportPath) || new FileInfo(reportPath).Length == 0;
            var utf8NoBom = new UTF8Encoding(false);
            var rpmText = !profile.IsSsd && profile.SpindleRpm != null ? $"{profile.SpindleRpm.Value} RPM" : !profile.IsSsd ? "Unknown" : "N/A (SSD)";
            // Runs of a minute or more get clock form plus seconds; for example, 75.3 gives
            // 00:01:15.3 (75.3s).
            var elapsedText = elapsedSeconds >= 60
                ? $"{TimeSpan.FromSeconds(elapsedSeconds):hh\\:mm\\:ss\\.f} ({elapsedSeconds:F1}s)"
                : $"{elapsedSeconds:F2}s";
            var sb = new StringBuilder();
            if (isNewFile) {
                sb.AppendLine("# ZentaRio Desk · Volume Index Benchmark Report");
                sb.AppendLine();
                sb.AppendLine("> Privacy-safe hardware & indexing throughput report (contains volume letters and aggregate counts only, zero file paths).");
                sb.AppendLine();
                sb.AppendLine("| Volume | Media | Bus | Model | RPM | Disk Total | Disk Used | Indexed Files | Directories | Total Entries | Skipped | Start Time | End Time | Elapsed | File Rate | Entry Rate | Used-Data Throughput | Indexed-Bytes Throughput | Mode |");
                sb.AppendLine("| --- | --- | --- | --- | --- | ---: | ---: | ---: | ---: | ---: | ---: | --- | --- | ---: | ---: | ---: | ---: | ---: | --- |");
            }
            sb.AppendLine($"| {profile.DriveLetter} | {profile.MediaKind} | {profile.BusType} | {profile.Model.Replace("|", "/")} | {rpmText} | {profile.TotalBytes / 1_073_741_824.0:F1} GB | {profile.UsedBytes / 1_073_741_824.0:F1} GB ({indexedBytes / 1_073_741_824.0:F2} GB indexed) | {filesCount:N0} | {dirsCount:N0} | {filesCount + dirsCount:N0} | {skipped:N0} | {startedAt:yyyy-MM-dd HH:mm:ss} | {finishedAt:yyyy-MM-dd HH:mm:ss} | {elapsedText} | {fileRate:N0} files/s | {entryRate:N0} entries/s | {usedMbPerSec:F1} MB/s | {indexedMbPerSec:F1} MB/s | {(resumed ? "Resumed" : "Full")} |");
            File.AppendAllText(reportPath, sb.ToString(), utf8NoBom);
            // An optional copy goes to the folder named by an environment variable. That file gets
            // its own header only when it is empty and the main file was not new; when the main
            // file was new, sb already starts with the header.
            var diagDir = Environment.GetEnvironmentVariable("ZENTARIO_BENCHMARK_DIR");
            if (!string.IsNullOrWhiteSpace(diagDir) && Directory.Exists(diagDir)) {
                var diagReportPath = Path.Combine(diagDir, "index-benchmark-report.md");
                if ((!File.Exists(diagReportPath) || new FileInfo(diagReportPath).Length == 0) && !isNewFile) {
                    File.WriteAllText(diagReportPath, "# ZentaRio Desk · Volume Index Benchmark Report\n\n> Privacy-safe hardware & indexing throughput report (contains volume letters and aggregate counts only, zero file paths).\n\n| Volume | Media | Bus | Model | RPM | Disk Total | Disk Used | Indexed Files | Directories | Total Entries | Skipped | Start Time | End Time | Elapsed | File Rate | Entry Rate | Used-Data Throughput | Indexed-Bytes Throughput | Mode |\n| --- | --- | --- | --- | --- | ---: | ---: | ---: | ---: | ---: | ---: | --- | --- | ---: | ---: | ---: | ---: | ---: | --- |\n", utf8NoBom);
                }
                File.AppendAllText(diagReportPath, sb.ToString(), utf8NoBom);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            DeskLog.Write("性能报告写入", ex);
        }
    }
    /// <summary>
    /// Clears the pool for this connection string, so pooled connections release their handles on
    /// the database file.
    /// </summary>
    internal void ReleasePooledConnections(){using var db=new SqliteConnection(_connection);SqliteConnection.ClearPool(db);}
    /// <summary>
    /// Prepared query for the child paths under one folder that are already stamped with the
    /// current generation. Both layouts return full paths in a set that ignores case. Read accepts
    /// the caller's transaction, so it sees rows that are written but not yet committed.
    /// </summary>
    sealed class CommittedPathReader:IDisposable{
        readonly SqliteCommand _rows;readonly SqliteCommand? _parentId;readonly bool _compact;
        public CommittedPathReader(SqliteConnection db,string root,long generation,bool compact){
            _compact=compact;_rows=db.CreateCommand();
            if(compact){
                _parentId=db.CreateCommand();
                _parentId.CommandText="SELECT id FROM directories WHERE path=$parent";
                _parentId.Parameters.Add("$parent",SqliteType.Text);_parentId.Prepare();
                _rows.CommandText="SELECT name FROM entries WHERE parent_id=$parentId AND root=$root AND seen=$generation";
                _rows.Parameters.Add("$parentId",SqliteType.Integer);
            }else{
                _rows.CommandText="SELECT path FROM entries WHERE root=$root AND parent=$parent COLLATE NOCASE AND seen=$generation";
                _rows.Parameters.Add("$parent",SqliteType.Text);
            }
            _rows.Parameters.AddWithValue("$root",root);
            _rows.Parameters.AddWithValue("$generation",generation);
            _rows.Prepare();
        }
        public HashSet<string> Read(string folder,SqliteTransaction? transaction=null){
            _rows.Transaction=transaction;if(_parentId is not null)_parentId.Transaction=transaction;
            var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if(_compact){
                _parentId!.Parameters["$parent"].Value=folder;
                // An unknown parent path has no children in the compact layout, so an empty set is
                // returned.
                if(_parentId.ExecuteScalar()is not long parentId)return result;
                _rows.Parameters["$parentId"].Value=parentId;
                // Rebuilds full paths from names: C:\ becomes the prefix C:\, and C:\x becomes
                // C:\x\.
                string prefix=folder.EndsWith('\\')?folder:folder+"\\";
                using var reader=_rows.ExecuteReader();
                while(reader.Read())result.Add(prefix+reader.GetString(0));
                return result;
            }
            _rows.Parameters["$parent"].Value=folder;
            using var legacyReader=_rows.ExecuteReader();
            while(legacyReader.Read())result.Add(legacyReader.GetString(0));
            return result;
        }
        public void Dispose(){_rows.Dispose();_parentId?.Dispose();}
    }
    // 最近 12 次（约 2 分钟的进度）；不读取文件内容或路径
    sealed class RateMeter{
        const int Capacity=12;
        readonly Queue<(long Ticks,long Processed)> _samples=new(Capacity+1);
        long _lastTicks;
        static readonly TimeSpan SampleInterval=TimeSpan.FromSeconds(10),MinimumSpan=TimeSpan.FromSeconds(6);
        /// <summary>
        /// Takes a sample at most every 10 seconds and keeps the newest 12. The rate is the
        /// processed change since the oldest sample, once that span reaches 6 seconds. For example,
        /// 1000 items at the oldest sample and 7000 sixty seconds later give 100 per second. Before
        /// that, it falls back to scanned/elapsed after 5 seconds, and to 0 earlier.
        /// </summary>
        public double ItemsPerSecond(long ticks,long processed,double elapsedSeconds,long scanned){
            if(_samples.Count==0||Stopwatch.GetElapsedTime(_lastTicks,ticks)>=SampleInterval){
                _samples.Enqueue((ticks,processed));_lastTicks=ticks;
                while(_samples.Count>Capacity)_samples.Dequeue();
            }
            if(_samples.Count>=2){
                var (firstTicks,firstProcessed)=_samples.Peek();
                var span=Stopwatch.GetElapsedTime(firstTicks,ticks);
                if(span>=MinimumSpan)return Math.Max(0,(processed-firstProcessed)/span.TotalSeconds);
            }
            return elapsedSeconds>=5&&scanned>0?scanned/elapsedSeconds:0;
        }
    }
    /// <summary>
    /// Groups entry writes in one transaction that the caller commits or disposes. Commands are
    /// prepared once and reused with new parameter values.
    /// </summary>
    sealed class Batch : IDisposable {
        readonly SqliteTransaction _transaction;
        readonly SqliteCommand? _ensureParent;
        readonly SqliteCommand _put;readonly SqliteCommand _remove;readonly Func<string,bool> _isFileExcluded;
        /// <summary>
        /// Cache of the last resolved compact parent, so entries from the same folder look up their
        /// directory id only once.
        /// </summary>
        string? _lastParent;long _lastParentId;
        internal SqliteTransaction Transaction=>_transaction;
        public Batch(SqliteConnection db,string root,long generation,bool compact,Func<string,bool> isFileExcluded){
            _isFileExcluded=isFileExcluded;
            _transaction=db.BeginTransaction(false);
            if(compact){
                _ensureParent=db.CreateCommand();_ensureParent.Transaction=_transaction;
                // Creates the parent row or updates its stored spelling when only the letter case
                // differs, then selects its id. ExecuteScalar returns the SELECT's value because
                // the INSERT produces no result set.
                _ensureParent.CommandText="INSERT INTO directories(path) VALUES($parent)\r\n"+
                    "ON CONFLICT(path) DO UPDATE SET path=excluded.path WHERE path COLLATE BINARY<>excluded.path;\r\n"+
                    "SELECT id FROM directories WHERE path=$parent;";
                _ensureParent.Parameters.Add("$parent",SqliteType.Text);_ensureParent.Prepare();
            }
            _put=db.CreateCommand();_put.Transaction=_transaction;
            // The upsert rewrites a row only when something differs, seen stamp included, so
            // unchanged entries cost no page write and do not fire the update trigger. added is
            // not in the update list, so a row keeps its first-seen time.
            _put.CommandText=compact?@"INSERT INTO entries(root,parent_id,name,folded,is_dir,bytes,modified,added,seen)
VALUES($root,$parentId,$name,$folded,$dir,$bytes,$modified,$added,$seen)
ON CONFLICT(parent_id,name) DO UPDATE SET name=excluded.name,folded=excluded.folded,
  is_dir=excluded.is_dir,bytes=excluded.bytes,modified=excluded.modified,seen=excluded.seen
WHERE entries.seen<>excluded.seen OR entries.is_dir<>excluded.is_dir
  OR entries.bytes<>excluded.bytes OR entries.modified<>excluded.modified
  OR entries.folded<>excluded.folded
  OR entries.name COLLATE BINARY <> excluded.name COLLATE BINARY":
                @"INSERT INTO entries(root,path,parent,name,folded,is_dir,bytes,modified,added,seen)
VALUES($root,$path,$parent,$name,$folded,$dir,$bytes,$modified,$added,$seen)
ON CONFLICT(path) DO UPDATE SET path=excluded.path,parent=excluded.parent,name=excluded.name,
  folded=excluded.folded,is_dir=excluded.is_dir,bytes=excluded.bytes,modified=excluded.modified,seen=excluded.seen
WHERE entries.seen<>excluded.seen OR entries.is_dir<>excluded.is_dir
  OR entries.bytes<>excluded.bytes OR entries.modified<>excluded.modified
  OR entries.folded<>excluded.folded
  OR entries.path COLLATE BINARY <> excluded.path COLLATE BINARY
  OR entries.name COLLATE BINARY <> excluded.name COLLATE BINARY
  OR entries.parent COLLATE BINARY <> excluded.parent COLLATE BINARY";
            _put.Parameters.AddWithValue("$root",root);_put.Parameters.AddWithValue("$seen",generation);
            foreach(var name in new[]{"$name","$folded"})_put.Parameters.Add(name,SqliteType.Text);
            if(compact)_put.Parameters.Add("$parentId",SqliteType.Integer);
            else{
                _put.Parameters.Add("$path",SqliteType.Text);
                _put.Parameters.Add("$parent",SqliteType.Text);
            }
            foreach(var name in new[]{"$dir","$bytes","$modified","$added"})
                _put.Parameters.Add(name,SqliteType.Integer);
            _put.Prepare();
            _remove=db.CreateCommand();_remove.Transaction=_transaction;
            _remove.CommandText=compact?"""
DELETE FROM entries WHERE root=$root AND parent_id=(SELECT id FROM directories WHERE path=$parent) AND name=$name;
DELETE FROM entries WHERE root=$root AND parent_id IN (
  SELECT id FROM directories WHERE path=$path OR (path >= $lower AND path < $upper)
);
DELETE FROM directories WHERE (path=$parent OR path=$path OR (path >= $lower AND path < $upper))
  AND NOT EXISTS(SELECT 1 FROM entries WHERE parent_id=directories.id);
""":
            @"DELETE FROM entries WHERE root=$root AND (path=$path OR
  (path >= $lower COLLATE NOCASE AND path < $upper COLLATE NOCASE))";
            _remove.Parameters.AddWithValue("$root",root);
            foreach(var name in new[]{"$path","$lower","$upper"})_remove.Parameters.Add(name,SqliteType.Text);
            if(compact)foreach(var name in new[]{"$parent","$name"})_remove.Parameters.Add(name,SqliteType.Text);
        }
        public void Put(IndexedItem entry,bool markNew,string? scannedFolder=null){
            // Excluded paths are checked only for files; folders are always written.
            if(!entry.IsDirectory&&_isFileExcluded(entry.Path))return;
            if(_ensureParent is not null){
                var parent=scannedFolder??Path.GetDirectoryName(entry.Path)??"";
                // Compared ordinally, so a change in letter case alone still runs the parent
                // upsert and stores the new spelling.
                if(!string.Equals(_lastParent,parent,StringComparison.Ordinal)){
                    _ensureParent.Parameters["$parent"].Value=parent;
                    // A missing id means the parent row could not be created or found, and the
                    // batch stops with an IOException instead of writing an entry without a
                    // parent.
                    _lastParentId=_ensureParent.ExecuteScalar()is long id?id:throw new IOException(DeskLanguage.Text("无法获取瘦身索引的父目录编号。","Could not resolve the parent folder ID in the compact index."));
                    _lastParent=parent;
                }
                _put.Parameters["$parentId"].Value=_lastParentId;
            }else{
                _put.Parameters["$path"].Value=entry.Path;
                _put.Parameters["$parent"].Value=Path.GetDirectoryName(entry.Path)??"";
            }
            _put.Parameters["$name"].Value=entry.Name;_put.Parameters["$folded"].Value=entry.Name.ToLowerInvariant();
            _put.Parameters["$dir"].Value=entry.IsDirectory?1:0;_put.Parameters["$bytes"].Value=entry.Bytes;
            // New entries get the current Unix millisecond, which Recent filters on; rescans pass
            // markNew=false, leaving 0 for new rows and the old value for existing ones.
            _put.Parameters["$modified"].Value=entry.Modified;_put.Parameters["$added"].Value=markNew?DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():0;
            _put.ExecuteNonQuery();
        }
        /// <summary>
        /// Deletes the path and all its descendants. The range from path\ up to path] covers every
        /// string starting with path\, because ] is the next character after \. For example,
        /// removing C:\A deletes C:\A\x but keeps C:\AB, since B sorts before \.
        /// </summary>
        public void Remove(string path){
            _remove.Parameters["$path"].Value=path;
            _remove.Parameters["$lower"].Value=path+"\\";
            _remove.Parameters["$upper"].Value=path+"]";
            if(_ensureParent is not null){
                // The delete can remove the cached parent's directories row, so the cache is
                // cleared to force a fresh lookup on the next Put.
                _lastParent=null;
                _remove.Parameters["$parent"].Value=Path.GetDirectoryName(path)??"";
                _remove.Parameters["$name"].Value=Path.GetFileName(path);
            }
            _remove.ExecuteNonQuery();
        }
        public void Commit()=>_transaction.Commit();
        public void Dispose(){_ensureParent?.Dispose();_put.Dispose();_remove.Dispose();_transaction.Dispose();}
    }
}
