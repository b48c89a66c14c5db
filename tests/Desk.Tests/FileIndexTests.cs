/*
 * Tests FileIndex, a name index over folder trees kept in SQLite, covering its first scan, live
 * changes, manual full scans, resumption of an interrupted scan, root removal and the compact
 * import. Each test writes a tree under a temporary folder, starts an index over it and waits
 * either by polling with Until or by counting Status messages that begin with Index complete.
 * Opening a second FileIndex on the same data folder shows what state survives between instances.
 * StopAsync runs in finally so the index stops before Dispose deletes the folder. The last two
 * tests seed a database with SQL and compare search results across layouts.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace Zentario.Desk.Tests;

public sealed class FileIndexTests : IDisposable
{
    private readonly DirectoryInfo _temp = Directory.CreateTempSubdirectory("desk-files-");
    private string Data => Path.Combine(_temp.FullName, "index");
    private string Tree => Path.Combine(_temp.FullName, "tree");

    public void Dispose()
    {
        // Pooled SQLite connections keep the database files open; clearing the pools lets the
        // temporary folder be deleted.
        SqliteConnection.ClearAllPools();
        _temp.Delete(true);
    }

    private static void Write(string path, int bytes = 1)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Files are filled with zero bytes, so only their size varies, which the Space ordering
        // check relies on.
        File.WriteAllBytes(path, new byte[bytes]);
    }

    private static async Task Until(Func<bool> done, string what)
    {
        // Polls every 50 ms for up to 20 seconds and fails with the given description once the
        // deadline passes.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    private static Func<int> CountCompletions(FileIndex index)
    {
        int count = 0;
        // Status can be raised off the test thread, so the count is updated with Interlocked and
        // read with Volatile.
        index.Status += (_, state) => { if (state.StartsWith("Index complete")) Interlocked.Increment(ref count); };
        return () => Volatile.Read(ref count);
    }

    [Fact]
    public async Task AddedFolderIsIndexedAndFollowsLiveChanges()
    {
        // The tree holds a 10-byte file in docs, a 5000-byte file and a file under node_modules;
        // node_modules is left out, giving 2 files and 1 folder.
        Write(Path.Combine(Tree, "docs", "Quarterly Report.txt"), 10);
        Write(Path.Combine(Tree, "big.bin"), 5000);
        Write(Path.Combine(Tree, "node_modules", "left-pad.js"));
        var index = new FileIndex(Data);
        var completed = CountCompletions(index);
        try
        {
            index.AddRoot(Tree);
            await Until(() => completed() > 0, "the first scan");
            // Search matches part of a name regardless of case, so erly rep finds Quarterly
            // Report.txt.
            Assert.Equal("Quarterly Report.txt", Assert.Single(index.Search("erly rep")).Name);
            var totals = index.ReadDetails().Scopes[Tree];
            Assert.Equal((2L, 1L), (totals.Files, totals.Folders));
            // Space(false) lists the 5000-byte file before the 10-byte report.
            Assert.Equal(["big.bin", "Quarterly Report.txt"], index.Space(false).Select(item => item.Name));

            // Taken before the new files are written, in Unix milliseconds, so Recent can return
            // what changed after this moment.
            long since = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Write(Path.Combine(Tree, "node_modules", "later.js"));
            Write(Path.Combine(Tree, "docs", "minutes.md"));
            await Until(() => index.Search("minutes").Count == 1, "the created file");
            Assert.Contains(index.Recent(since, false), item => item.Name == "minutes.md");
            File.Delete(Path.Combine(Tree, "docs", "Quarterly Report.txt"));
            await Until(() => index.Search("quarterly").Count == 0, "the deleted file");
            // Files created later under node_modules stay excluded, like the one present at the
            // first scan.
            Assert.Empty(index.Search("later"));
            Assert.Empty(index.Search("left-pad"));
        }
        finally { await index.StopAsync(); }
    }

    [Fact]
    public async Task ManualFullScansKeepStaleEntriesUntilRequested()
    {
        Write(Path.Combine(Tree, "keep.txt"));
        Write(Path.Combine(Tree, "gone.txt"));
        var first = new FileIndex(Data, manualFullScans: true);
        var firstCompleted = CountCompletions(first);
        first.AddRoot(Tree);
        await Until(() => firstCompleted() > 0, "the first scan");
        // Stopped before the deletion, so no watcher can see gone.txt disappear.
        await first.StopAsync();
        File.Delete(Path.Combine(Tree, "gone.txt"));

        var index = new FileIndex(Data, manualFullScans: true);
        var completed = CountCompletions(index);
        var reasons = new ConcurrentQueue<string>();
        index.ReconciliationStarted += (_, reconciliation) => reasons.Enqueue(reconciliation.Reason);
        try
        {
            // With manualFullScans, reopening does not rescan the tree, so the entry deleted while
            // stopped is still found until RequestFullScan runs.
            index.Start(Tree);
            await Until(() => completed() > 0, "monitoring after reopening");
            Assert.Single(index.Search("gone"));
            Assert.True(index.RequestFullScan(Tree));
            await Until(() => completed() > 1, "the requested check");
            Assert.Empty(index.Search("gone"));
            Assert.Single(index.Search("keep"));
            // Exactly one reconciliation started, the requested one, and its Reason is the fixed
            // text asserted here.
            Assert.Equal("手动核对：用户请求完整核对", Assert.Single(reasons));
        }
        finally { await index.StopAsync(); }
    }

    [Fact]
    public async Task CancelledScanResumesAndRemovedRootIsCleared()
    {
        // 3000 files in 30 folders make the scan long enough to be interrupted partway.
        for (int folder = 0; folder < 30; folder++)
            for (int file = 0; file < 100; file++)
                Write(Path.Combine(Tree, $"f{folder:D2}", $"item{file:D3}.txt"));
        var first = new FileIndex(Data);
        var stopped = new TaskCompletionSource();
        // On the first progress report with work done, the index is disposed mid-scan, so only
        // part of the tree is stored.
        first.Progress += (_, progress) =>
        {
            if (progress.Processed == 0) return;
            first.Dispose();
            stopped.TrySetResult();
        };
        first.AddRoot(Tree);
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await first.StopAsync();
        // A count between 1 and 2999 shows the scan stopped partway yet kept what it had already
        // written.
        Assert.InRange(first.ReadDetails().Scopes[Tree].Files, 1, 2999);

        var index = new FileIndex(Data);
        var completed = CountCompletions(index);
        long resumedFrom = -1;
        // CompareExchange records only the first Processed value; a value above 0 shows the
        // reopened index continued from the stored progress instead of starting from zero.
        index.Progress += (_, progress) => Interlocked.CompareExchange(ref resumedFrom, progress.Processed, -1);
        try
        {
            index.Start(Tree);
            await Until(() => completed() > 0, "the resumed scan");
            Assert.InRange(Interlocked.Read(ref resumedFrom), 1, 2999);
            var totals = index.ReadDetails().Scopes[Tree];
            Assert.Equal((3000L, 30L), (totals.Files, totals.Folders));

            // Removing the root also drops its totals and all its entries.
            await index.RemoveRootAsync(Tree);
            Assert.Empty(index.Roots());
            Assert.Empty(index.ReadDetails().Scopes);
            Assert.Empty(index.Search("item"));
        }
        finally { await index.StopAsync(); }
    }

    /// <summary>
    /// No E: drive exists here, so the rows an original-layout scan of E:\ holds are written
    /// directly into a real original index.
    /// </summary>
    private FileIndex OriginalWithERows()
    {
        // A default FileIndex is created to get a database with its tables, and the rows are then
        // inserted with SQL.
        var original = new FileIndex(Path.Combine(_temp.FullName, "original"));
        using var db = new SqliteConnection("Data Source=" + original.DatabasePath);
        db.Open();
        using var command = db.CreateCommand();
        // Each entry row gives its root, full path, parent path, name, lower-case folded name,
        // directory flag, size and times; the folder and both files sit under E:\.
        command.CommandText = """
            INSERT INTO roots(path, baseline) VALUES('E:\', 1);
            INSERT INTO entries(root, path, parent, name, folded, is_dir, bytes, modified, added, seen) VALUES
              ('E:\', 'E:\Projects', 'E:\', 'Projects', 'projects', 1, 0, 1700000000, 0, 1),
              ('E:\', 'E:\Projects\Budget 2024.xlsx', 'E:\Projects', 'Budget 2024.xlsx', 'budget 2024.xlsx', 0, 2048, 1700000100, 0, 1),
              ('E:\', 'E:\budget notes.txt', 'E:\', 'budget notes.txt', 'budget notes.txt', 0, 12, 1700000200, 0, 1);
            """;
        command.ExecuteNonQuery();
        return original;
    }

    [Fact]
    public void CompactEditionImportsAScannedRootAndFindsTheSameNames()
    {
        var original = OriginalWithERows();
        // compact: true picks the other storage layout, and ImportCompactScope copies the E:\ rows
        // from the seeded database into it.
        var compact = new FileIndex(Path.Combine(_temp.FullName, "compact"), compact: true);
        compact.ImportCompactScope(original.DatabasePath, @"E:\", CancellationToken.None);
        Assert.Equal([@"E:\"], compact.Roots());
        var expected = original.Search("budget");
        Assert.Equal(2, expected.Count);
        // Both layouts must return equal lists for budget: the spreadsheet and the notes file.
        Assert.Equal(expected, compact.Search("budget"));
        // Importing a scope that is already present throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => compact.ImportCompactScope(original.DatabasePath, @"E:\", CancellationToken.None));
    }

    [Fact]
    public void ESearchComparisonReturnsTheSameNamesOnBothSides()
    {
        using var benchmark = new ESearchBenchmark();
        benchmark.Build(OriginalWithERows().DatabasePath, CancellationToken.None);
        // The count of 3 matches the three inserted entries, the folder included.
        Assert.Equal(3, benchmark.EntryCount);
        var comparison = benchmark.Compare("budget", CancellationToken.None);
        // Order() makes the check independent of result order; SameResults tells whether both
        // sides returned the same names.
        Assert.Equal(["Budget 2024.xlsx", "budget notes.txt"], comparison.Original.Select(item => item.Name).Order());
        Assert.True(comparison.SameResults);
    }
}
