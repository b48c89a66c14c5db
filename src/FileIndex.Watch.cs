using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
namespace Zentario.Desk;

sealed partial class FileIndex{
    const string ManualCheck="手动核对：用户请求完整核对";
    /// <summary>
    /// One pass over a root: catch up from the change journal, run or resume a full check when one
    /// is due, then apply live changes until the next scheduled check. The watcher starts first, so
    /// changes made during the catch-up or the scan wait in its queue and are applied afterwards.
    /// Returns the trigger of the next pass.
    /// </summary>
    async Task<string> WatchAsync(string root,long? estimatedTotal,bool afterLaunch,string trigger,CancellationToken token){
        var changes=Channel.CreateUnbounded<(string Path,bool Arrived)>(new(){SingleReader=true});bool lost=false;
        using var watcher=new FileSystemWatcher(root){IncludeSubdirectories=true,InternalBufferSize=65536,
            NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.Size|NotifyFilters.LastWrite};
        watcher.Created+=(_,e)=>changes.Writer.TryWrite((e.FullPath,true));
        watcher.Changed+=(_,e)=>changes.Writer.TryWrite((e.FullPath,false));
        watcher.Deleted+=(_,e)=>changes.Writer.TryWrite((e.FullPath,false));
        watcher.Renamed+=(_,e)=>{changes.Writer.TryWrite((e.OldFullPath,false));changes.Writer.TryWrite((e.FullPath,true));};
        // A watcher whose buffer overflowed has lost changes, so watching ends and the next pass
        // catches up.
        watcher.Error+=(_,_)=>Volatile.Write(ref lost,true);
        watcher.EnableRaisingEvents=true;
        bool failed=await CheckAsync(root,estimatedTotal,afterLaunch,trigger,token);
        var due=_clock.GetUtcNow()+RepairRetryInterval;
        while(true){
            using(var tick=CancellationTokenSource.CreateLinkedTokenSource(token)){
                var wait=due-_clock.GetUtcNow();tick.CancelAfter(wait<TimeSpan.Zero?TimeSpan.Zero:wait<TimeSpan.FromSeconds(1)?wait:TimeSpan.FromSeconds(1));
                // A short pause lets a burst of events for one file fold into one write.
                try{if(await changes.Reader.WaitToReadAsync(tick.Token))await Task.Delay(250,token);}catch(OperationCanceledException)when(!token.IsCancellationRequested){}
            }
            // Queued changes are written before any return, so none is lost between passes.
            var paths=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
            while(changes.Reader.TryRead(out var change))paths[change.Path]=paths.GetValueOrDefault(change.Path)||change.Arrived;
            if(paths.Count>0){using var db=Open();if(Apply(db,root,paths,null,token)>0)Updated?.Invoke();}
            // A manual request is looked for every second, since RequestFullScan only queues it.
            if(_manualFullScans&&_requestedScans.ContainsKey(root))return ManualCheck;
            if(Volatile.Read(ref lost))return DeskLanguage.Text("实时监听丢失变更后补查","Check after live monitoring lost changes");
            if(_clock.GetUtcNow()>=due)return failed?ScheduledRetry:ScheduledCheck;
        }
    }
    /// <summary>
    /// Catches up from the journal and runs or resumes the full check when it is due. Returns true
    /// when the check had to skip folders, so the next pass is a retry.
    /// </summary>
    async Task<bool> CheckAsync(string root,long? estimatedTotal,bool afterLaunch,string trigger,CancellationToken token){
        using var db=Open();bool baseline;
        using(var command=db.CreateCommand()){
            command.CommandText="SELECT baseline FROM roots WHERE path=$root";command.Parameters.AddWithValue("$root",root);
            baseline=command.ExecuteScalar()is long and not 0;
        }
        var current=_useVolumeJournal?NtfsJournal.ReadPosition(root):null;bool caughtUp=false,discard=false;
        // The journal is replayed from the committed position, and the new position is committed
        // with the changes. A journal that was reset or passed discards the position and forces a
        // full check.
        if(current is not null&&ReadJournalPosition(db,root)is{}committed){
            var read=NtfsJournal.ReadChanges(root,committed,token);
            if(read is{Reset:true})discard=true;
            else if(read is not null){if(Apply(db,root,read.Paths,read.Next,token)>0)Updated?.Invoke();caughtUp=true;}
        }
        bool requested=_manualFullScans&&_requestedScans.TryRemove(root,out _);
        // Without a journal that caught up, changes are unknown after a launch, a reset journal, a
        // lost watcher or an interruption; a scheduled pass had the watcher running all along.
        bool repair=_manualFullScans?requested:!baseline||discard||!caughtUp&&(afterLaunch||trigger is not (ScheduledCheck or ScheduledRetry))||
            !ShouldDeferRepair(db,root,trigger,ReadSkippedCoverage(db,root)>0);
        if(!repair){
            if(discard)WriteJournalPosition(db,root,null);
            Status?.Invoke(root,baseline&&ReadScanGeneration(db,root)is null?MonitoringStatus(ReadSkippedCoverage(db,root)):
                DeskLanguage.Text("扫描未完成 · 实时监听中，可手动核对 / 续扫","Scan not finished · Live monitoring; select Check / Resume scan to finish"));
            return false;
        }
        await _fullScanLock.WaitAsync(token);
        try{
            Volatile.Write(ref _activeScanRoot,root);
            return await ScanAsync(db,root,baseline,current,discard,requested?ManualCheck:Reason(trigger),estimatedTotal,token);
        }finally{Volatile.Write(ref _activeScanRoot,null);_fullScanLock.Release();}
    }
    /// <summary>The fixed triggers are stored as reasons in the edition's language.</summary>
    static string Reason(string trigger)=>trigger switch{
        StartupCheck=>DeskLanguage.Text(StartupCheck,"Startup check"),
        ScheduledCheck=>DeskLanguage.Text(ScheduledCheck,"Scheduled check during monitoring"),
        ScheduledRetry=>DeskLanguage.Text(ScheduledRetry,"Scheduled check retry"),
        _=>trigger};
    async Task<bool> ScanAsync(SqliteConnection db,string root,bool baseline,NtfsJournal.Position? current,bool discard,
        string reason,long? estimatedTotal,CancellationToken token){
        var(generation,resumed,skipped,anchor,started)=OpenScan(db,root,current,reason,discard);
        if(started is not null)ReconciliationStarted?.Invoke(root,started);
        var(pending,estimate)=ReadScanQueue(db,root,generation,token);
        long processed=resumed?CountCommittedEntries(db,root,generation):0,first=processed,written=processed;
        // The estimate is the queue's stored total, else the caller's count, else the volume's MFT
        // records scaled by the last full scan, else the index; without any the entries are
        // counted alongside the scan.
        var volume=IsVolumeRoot(root)?NtfsJournal.ReadVolumeRecords(root):null;
        if(estimate is null){
            estimate=estimatedTotal??(volume is{}records?(ReadRememberedEstimate(root,records.Serial)is{}learned?
                AdjustEstimate(records.Records,learned.Actual,learned.Records):records.Records):baseline?EstimateFromIndex(root,token):null);
            if(estimate is{}total)SaveScanEstimate(db,root,total);
        }
        using var countStop=CancellationTokenSource.CreateLinkedTokenSource(token);
        var counting=estimate is null?Task.Run(()=>TryCountEntries(root,countStop.Token)):null;
        // Folders are listed side by side on a solid-state drive and one at a time on a disk that
        // seeks; a single writer stores them in order.
        int width=NtfsJournal.IsSolidStateDrive(root)?Math.Clamp(Environment.ProcessorCount,2,8):1;
        string phase=resumed?DeskLanguage.Text("正在续扫","Resuming scan"):DeskLanguage.Text("正在扫描","Scanning");
        long startedTicks=Stopwatch.GetTimestamp(),flushedTicks=startedTicks;var startedAt=_clock.GetLocalNow();var meter=new RateMeter();
        var ancestors=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var added=new List<string>();
        var completed=new List<(string Path,long Processed,int Skipped)>();
        void Report(string text){
            var now=Stopwatch.GetTimestamp();
            Progress?.Invoke(root,new(text,processed,estimate,startedTicks,counting is not null,
                meter.ItemsPerSecond(now,processed,Stopwatch.GetElapsedTime(startedTicks,now).TotalSeconds,processed-first),started?.Reason));
        }
        using var committed=resumed?new CommittedPathReader(db,root,generation,_compact):null;
        var batch=new Batch(db,root,generation,_compact,IsFileExcluded);
        void Flush(){
            // Folder checkpoints follow the committed rows, so a stop in between only lists those
            // folders again.
            batch.Commit();batch.Dispose();FlushQueueCheckpoint(db,root,completed,added);completed.Clear();added.Clear();
            if(counting is{IsCompleted:true}){estimate=counting.Result;counting=null;if(estimate is{}total)SaveScanEstimate(db,root,total);}
            batch=new Batch(db,root,generation,_compact,IsFileExcluded);written=processed;flushedTicks=Stopwatch.GetTimestamp();
            Report(phase);Updated?.Invoke();
        }
        try{
            Report(phase);
            while(pending.Count>0){
                var group=new List<string>();
                while(group.Count<width&&pending.TryPop(out var next)){
                    // A folder queued by an earlier run may have gone or become a link since; it ends
                    // without entries and does not count as skipped.
                    if(!next.Scoped&&(!CheckScanAncestors(root,next.Path,ancestors)||!CanTraverse(next.Path))){completed.Add((next.Path,0,0));continue;}
                    group.Add(next.Path);
                }
                var listings=await Task.WhenAll(group.Select(folder=>Task.Run(()=>{
                    int folderSkipped=0;var entries=EnumerateFolder(folder,token,()=>folderSkipped++).ToList();return (entries,folderSkipped);},token)));
                for(int index=0;index<group.Count;index++){
                    var(entries,folderSkipped)=listings[index];
                    // Rows an interrupted run already committed are neither written nor counted again.
                    var done=committed?.Read(group[index],batch.Transaction);
                    foreach(var entry in entries){
                        if(entry.IsDirectory){pending.Push((entry.Path,true));added.Add(entry.Path);}
                        if(done?.Contains(entry.Path)==true)continue;
                        batch.Put(entry,baseline,group[index]);processed++;
                    }
                    completed.Add((group[index],entries.Count,folderSkipped));skipped+=folderSkipped;
                }
                if(processed-written>=2048||Stopwatch.GetElapsedTime(flushedTicks)>=TimeSpan.FromSeconds(1))Flush();
            }
            Flush();
        }finally{batch.Dispose();countStop.Cancel();}
        counting=null;Report(DeskLanguage.Text("正在完成索引","Finishing index"));
        // Unseen entries are deleted only when no folder was skipped, since a skipped folder's
        // entries could not be seen.
        CloseScan(db,root,generation,skipped==0,anchor,skipped,processed);
        if(volume is{}counted)RememberEstimate(root,counted.Serial,counted.Records,processed);
        TryTruncateJournal(db);
        if(IsVolumeRoot(root)&&NtfsJournal.ReadHardwareProfile(root)is{}profile){
            var(files,folders,bytes)=QueryRootStats(db,root);var seconds=Math.Max(0.001,Stopwatch.GetElapsedTime(startedTicks).TotalSeconds);
            WriteBenchmarkReport(profile,files,folders,bytes,skipped,startedAt,_clock.GetLocalNow(),seconds,(files+folders)/seconds,
                files/seconds,profile.UsedBytes/1048576.0/seconds,bytes/1048576.0/seconds,resumed);
        }
        Status?.Invoke(root,MonitoringStatus(skipped));Updated?.Invoke();
        return skipped>0;
    }
    /// <summary>
    /// Writes changed paths in one transaction, with the journal position when one is given. A path
    /// that is gone leaves with its subtree, and a folder that arrived is walked, since its contents
    /// bring no changes of their own. Live rows take the unfinished scan's generation, so a resumed
    /// scan counts them as committed; outside a scan the next scan rewrites it.
    /// </summary>
    int Apply(SqliteConnection db,string root,IReadOnlyDictionary<string,bool> paths,NtfsJournal.Position? position,CancellationToken token){
        int applied=0;
        using var batch=new Batch(db,root,ReadScanGeneration(db,root)??0,_compact,IsFileExcluded);
        foreach(var(path,arrived)in paths){
            token.ThrowIfCancellationRequested();
            if(!Allowed(root,path))continue;
            IndexedItem? entry;try{entry=ReadEntry(path);}catch(UnauthorizedAccessException){continue;}
            applied++;
            if(entry is null){batch.Remove(path);continue;}
            batch.Put(entry,true);
            if(entry.IsDirectory&&arrived)foreach(var child in Walk(root,path,token,()=>{}))batch.Put(child,true);
        }
        if(position is not null)WriteJournalPosition(db,root,position,batch.Transaction);
        batch.Commit();return applied;
    }
}
