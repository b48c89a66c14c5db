/*
 * Implements a WPF pane that indexes the text content of user-chosen folders through `BodyIndex`,
 * searches that index as the user types, and keeps it up to date from file-system events.
 * `Configure` must run first, because `EnsureIndex` builds the index from the fields it sets.
 * Choosing folders adds them as roots and starts `RefreshAsync`, which runs the indexer on the
 * thread pool while a UI timer drains per-file progress batches from a shared queue. Query edits
 * bump a version counter and restart a 170 ms debounce, and `SearchAsync` discards any result
 * whose version has gone stale. Watcher events collect paths that a 1.5 s debounce flushes as an
 * incremental or full sync. The `_busy`, `_searching` and `_syncingWatch` flags gate each other,
 * and `TryClose` cancels running work so that `ShutdownReady` is raised when the last operation
 * ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Zentario.Desk;

public partial class BodySearchPane : UserControl
{
    /// <summary>
    /// Folder that holds the index database. It is passed to every `BodyIndex` this pane creates,
    /// and `StartWatching` looks for `body.db` inside it.
    /// </summary>
    private string? _data;
    /// <summary>
    /// When set, the choose button uses this single folder instead of a folder dialog, and
    /// `StartWatching` does nothing.
    /// </summary>
    private string? _demoFiles;
    private Func<string, bool>? _isFileExcluded;
    private BodyIndex? _index;
    /// <summary>
    /// One token shared by every background index operation. `TryClose` cancels it only when work
    /// is running, and disposes it only when nothing is running.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(170) };
    /// <summary>
    /// Each watcher event restarts this timer, so a sync runs only after 1.5 s with no further
    /// changes.
    /// </summary>
    private readonly DispatcherTimer _watchDebounce = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    /// <summary>
    /// Keyed by root folder, case-insensitively, like the other path comparisons here.
    /// `SyncWatchers` keeps the keys in line with `index.Roots`.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a concurrent set, since watcher events arrive on thread-pool threads; the byte value
    /// carries nothing. Adding the same path again has no effect, so repeated events for one file
    /// queue it once.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pendingWatchPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// `_busy` covers refresh and folder clearing, `_refreshing` only refresh, `_ready` means the
    /// index has searchable files, and `_closing` is set by `TryClose` while work is still running.
    /// </summary>
    private bool _busy, _refreshing, _searching, _closing, _ready, _syncingWatch, _pendingFullWatchSync;
    private bool _readOnly;
    /// <summary>
    /// Set when a search is requested while another search for an older query version is running.
    /// The loop in `SearchAsync` then runs again with the current text.
    /// </summary>
    private bool _searchPending;
    private bool _requireExisting;
    private Func<string, bool>? _isStoragePath;
    /// <summary>
    /// `_queryVersion` grows with each edit or forced re-search, and `_activeQueryVersion` records
    /// the version the running search started for. When the two differ, the running result is stale
    /// and is not shown.
    /// </summary>
    private int _queryVersion, _activeQueryVersion;

    public BodySearchPane()
    {
        InitializeComponent();
        // Both timers call async methods, so their handlers are async lambdas that the dispatcher
        // does not await.
        _debounce.Tick += async (_, _) => await SearchAsync();
        _watchDebounce.Tick += async (_, _) => await FlushWatchSyncAsync();
        // Keeps typed queries within the length the index accepts.
        Query.MaxLength = BodyIndex.MaxQueryLength;
        Hits.SetDeleteVisible(true);
        Hits.FileDeletionRequested += item => FileDeletionRequested?.Invoke(item);
    }

    internal event Action? ShutdownReady;
    internal event Action<IndexedItem>? FileDeletionRequested;
    /// <summary>
    /// Searching counts as busy, so the choose and refresh buttons stay disabled while a query
    /// runs.
    /// </summary>
    internal bool IsBusy => _busy || _searching;
    /// <summary>
    /// A refresh sets `_busy` but still allows searching over completed content, while clearing a
    /// folder blocks it. For example, `_busy=true` with `_refreshing=true` gives true, but
    /// `_busy=true` alone gives false.
    /// </summary>
    private bool CanSearch => !_closing && _ready && (!_busy || _refreshing);

    internal void CancelPendingSearch() => _debounce.Stop();

    /// <summary>
    /// Only stores options and updates the UI; an index that already exists is not rebuilt with the
    /// new settings. Read-only mode also disposes any running watchers and hides the delete action
    /// on hits.
    /// </summary>
    internal void Configure(string data, Func<string, bool> isFileExcluded, string? demoFiles = null,
        bool requireExisting = false, Func<string, bool>? isStoragePath = null, bool readOnly = false)
    {
        _data = data;
        _isFileExcluded = isFileExcluded;
        _demoFiles = demoFiles;
        _requireExisting = requireExisting;
        _isStoragePath = isStoragePath;
        _readOnly = readOnly;
        Hits.SetDeleteVisible(!readOnly);
        if (readOnly)
        {
            foreach (var watcher in _watchers.Values)
                watcher.Dispose();
            _watchers.Clear();
        }
        ContentScopeHint.Text = readOnly
            ? DeskLanguage.Text("当前为只读模式 · 可搜索已有正文与 OCR 索引，但已暂停目录监控、新增与刷新。",
                "Read-only mode · Existing content and OCR indexes remain searchable; folder watching, adding, and refreshing are paused.")
            : DeskLanguage.Text("多核并发提取与 3 路离线 OCR 引擎加速，覆盖 PNG/JPG/BMP 截图及 40 页内 PDF 内嵌图；已选目录变更会自动后台静默增量同步。",
                "Multi-core extraction & 3-slot offline OCR pool for PNG/JPG/BMP screenshots and PDFs up to 40 pages. Changes in selected folders sync automatically in the background.");
        if (demoFiles is not null) ChooseButton.Content = DeskLanguage.Text("载入演示正文", "Load Sample Content");
        UpdateControls();
    }

    /// <summary>
    /// Uses the loaded index if there is one; otherwise it builds a temporary writable index over
    /// `_data` just for this removal, without keeping it. Throws if no data folder was configured.
    /// </summary>
    internal void PurgeFile(string path)
    {
        (_index ?? new BodyIndex(_data ?? throw new InvalidOperationException(
            DeskLanguage.Text("尚未配置正文库位置。", "No content index location is configured.")),
            _isFileExcluded, _requireExisting, _isStoragePath, false)).RemoveFile(path);
    }

    /// <summary>
    /// Removes one file's rows from the displayed hits and issues without running a new search. A
    /// list is replaced only when something was actually removed, and the issue tab is marked as
    /// needing a refresh because its count is now out of date.
    /// </summary>
    internal void HideExcludedFile(string path)
    {
        if (Hits.ItemsSource is IEnumerable<BodyHit> hits)
        {
            var kept = hits.Where(hit => !string.Equals(hit.Path, path, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Comparing with the displayed count tells whether the path matched any row.
            if (kept.Length != Hits.Items.Count)
            {
                Hits.ItemsSource = kept;
                SearchStatus.Text = DeskLanguage.Text(
                    $"已移除此文件 · 剩余 {kept.Length:N0} 个已显示的命中片段",
                    $"File removed · {kept.Length:N0} matching excerpts still shown");
            }
        }
        if (Issues.ItemsSource is IEnumerable<BodyIssue> issues)
        {
            var kept = issues.Where(issue => !string.Equals(issue.Path, path, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (kept.Length != Issues.Items.Count)
            {
                Issues.ItemsSource = kept;
                IssuesTab.Header = DeskLanguage.Text("未索引（待刷新）", "Not Indexed (refresh required)");
            }
        }
    }

    internal void EnterPage()
    {
        // Loads the index on first entry so the folder list and search box are ready before focus
        // is set.
        EnsureIndex();
        FocusSearch();
    }

    /// <summary>
    /// Starts background watching without user action. When an existing database is required and
    /// `body.db` is missing, it returns before creating an index, so no database is created just by
    /// watching.
    /// </summary>
    internal void StartWatching()
    {
        if (_readOnly || _demoFiles is not null || _closing) return;
        if (_requireExisting && _data is not null &&
            !File.Exists(Path.Combine(_data, "body.db"))) return;
        EnsureIndex();
    }

    /// <summary>
    /// Idempotent: once `_index` is set it returns true at once. On an IO, access or SQLite error
    /// it shows the message and returns false with `_index` still null, so the next call tries
    /// again.
    /// </summary>
    private bool EnsureIndex()
    {
        if (_index is not null) return true;
        if (_data is null)
            throw new InvalidOperationException(DeskLanguage.Text("尚未配置正文库位置。", "No content index location is configured."));
        try
        {
            var index = new BodyIndex(_data, _isFileExcluded, _requireExisting, _isStoragePath, _readOnly);
            // `_ready` is computed before `_index` is assigned, so `CanSearch` never sees a loaded
            // index with a stale readiness flag.
            _ready = index.HasIndexedFiles();
            _index = index;
            ShowDirectories(index);
            // Read-only mode never creates watchers.
            if (!_readOnly) SyncWatchers(index);
            IndexStatus.Text = _readOnly
                ? (_ready
                    ? DeskLanguage.Text("当前为只读模式 · 可搜索已有正文索引，激活永久版后可刷新或自动同步。",
                        "Read-only mode · Search existing content indexes. Activate a permanent license to refresh or auto-sync.")
                    : DeskLanguage.Text("当前为只读模式 · 尚无可用正文索引，激活永久版后可添加目录。",
                        "Read-only mode · No content index available yet. Activate a permanent license to add folders."))
                : (_ready
                    ? DeskLanguage.Text("已载入本地正文索引，可直接搜索；已选目录变更会自动后台增量同步。",
                        "The local content index is ready to search. Changes in selected folders sync automatically in the background.")
                    : (index.Roots.Count > 0
                        ? DeskLanguage.Text("已恢复正文目录，请刷新索引。", "Content folders restored. Refresh the index to continue.")
                        : ""));
            // Also refreshes the controls, since `_index` and `_ready` just changed.
            SetBusy(false);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SqliteException)
        {
            IndexStatus.Text = DeskLanguage.Text("无法载入正文索引：" + error.Message,
                "Could not load the content index: " + error.Message);
            return false;
        }
    }

    private void ShowDirectories(BodyIndex index)
    {
        // A snapshot array, so the list does not track later changes to the roots until
        // `ShowDirectories` runs again.
        Directories.ItemsSource = index.Roots.ToArray();
        DirectoriesTab.Header = DeskLanguage.Text($"正文目录（{index.Roots.Count:N0}）",
            $"Content Folders ({index.Roots.Count:N0})");
        Scope.Text = index.Roots.Count == 0
            ? DeskLanguage.Text("尚未选择目录", "No folders selected")
            : DeskLanguage.Text($"已选 {index.Roots.Count:N0} 个目录，可在下方查看",
                $"Selected folders: {index.Roots.Count:N0}. See the list below.");
        Scope.ToolTip = index.Roots.Count == 0
            ? null : string.Join(Environment.NewLine, index.Roots);
    }

    internal void FocusSearch()
    {
        if (Query.IsEnabled) Query.Focus();
        else if (ChooseButton.IsEnabled) ChooseButton.Focus();
    }

    /// <summary>
    /// Adds the chosen folders as roots, shows them, starts watching them and then runs a full
    /// refresh. Nothing happens if loading the index fails, the dialog is cancelled, or every
    /// folder is already covered.
    /// </summary>
    private async void ChooseClicked(object sender, RoutedEventArgs e)
    {
        if (_readOnly || IsBusy) return;
        if (!EnsureIndex() || _index is not { } index) return;
        var directories = _demoFiles is { } demo ? [demo] : PickDirectories();
        if (directories is null) return;
        try
        {
            // A false result means none of the folders added anything new, so no refresh is
            // started.
            if (!index.AddRoots(directories))
            {
                SearchStatus.Text = DeskLanguage.Text("选中的目录已包含在正文索引范围内。如有文件变动，请点「刷新索引」。",
                    "These folders are already included. If files have changed, select Refresh Index.");
                return;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or SqliteException or InvalidDataException)
        {
            IndexStatus.Text = DeskLanguage.Text("无法准备正文索引：" + error.Message,
                "Could not prepare the content index: " + error.Message);
            return;
        }
        ShowDirectories(index);
        SyncWatchers(index);
        Tabs.SelectedItem = DirectoriesTab;
        await RefreshAsync();
    }

    private string[]? PickDirectories()
    {
        var dialog = new OpenFolderDialog
        {
            Title = DeskLanguage.Text("选择要加入正文索引的目录", "Select folders for content indexing"),
            Multiselect = true
        };
        // Returns null when the dialog is cancelled, which makes the caller stop.
        return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FolderNames : null;
    }

    private async void RefreshClicked(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// The clicked button's `DataContext` is the folder string from the directory list. Clearing
    /// runs on the thread pool under `_busy`, which also blocks searching.
    /// </summary>
    private async void ClearDirectoryClicked(object sender, RoutedEventArgs e)
    {
        if (_readOnly || IsBusy || _index is not { } index || sender is not Button { DataContext: string folder }) return;
        if (!PromptWindow.ConfirmClearContentFolder(Window.GetWindow(this), folder)) return;
        // Drops a search that is already debounced, since its results could still include the
        // folder being cleared.
        _debounce.Stop();
        SetBusy(true);
        try
        {
            await Task.Run(() => index.ClearRoot(folder, _stop.Token));
            // When closing, this returns early, but the `finally` block still calls `FinishWork`,
            // which raises `ShutdownReady`.
            if (_closing) return;
            ShowDirectories(index);
            SyncWatchers(index);
            _ready = index.HasIndexedFiles();
            // Clears all hits, issues and progress rows, since any of them may refer to files
            // under the cleared folder.
            Hits.ItemsSource = Issues.ItemsSource = ProgressFiles.ItemsSource = null;
            HitPreview.Visibility = ProgressTab.Visibility = Visibility.Collapsed;
            IssuesTab.Header = DeskLanguage.Text("未索引", "Not Indexed");
            SearchStatus.Text = "";
            IndexStatus.Text = DeskLanguage.Text("已清除该目录的正文索引；重新添加后会重新识别。",
                "Content index cleared for this folder. Add it again to re-index it.");
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or SqliteException or InvalidDataException)
        {
            IndexStatus.Text = DeskLanguage.Text("无法清除正文索引：" + error.Message,
                "Could not clear the content index: " + error.Message);
        }
        finally { FinishWork(false); }
    }

    /// <summary>
    /// Re-indexes all roots on a background thread while showing per-file progress. `_ready` is set
    /// before work starts, so searches can run against completed content during the refresh (see
    /// `CanSearch`).
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_readOnly || IsBusy || _index is not { Roots.Count: > 0 } index) return;
        _debounce.Stop();
        _ready = true;
        _refreshing = true;
        SetBusy(true);
        IndexStatus.Text = DeskLanguage.Text("正在更新全部已选目录的正文索引…", "Updating the content index for all selected folders…");
        Hits.ItemsSource = Issues.ItemsSource = null;
        SearchStatus.Text = "";
        IssuesTab.Header = DeskLanguage.Text("未索引", "Not Indexed");
        // The indexer enqueues batches from its thread. The first batch is taken as the full
        // candidate list and becomes the progress rows, and later batches report state changes for
        // those paths.
        var updates = new ConcurrentQueue<IReadOnlyList<BodyFileProgress>>();
        Dictionary<string, ProgressRow>? rows = null;
        int completed = 0;
        int processed = 0;
        var clock = new Stopwatch();
        ProgressFiles.ItemsSource = null;
        ProgressSummary.Text = DeskLanguage.Text("正在统计候选文件…", "Counting candidate files…");
        ProgressTab.Visibility = Visibility.Visible;
        Tabs.SelectedItem = ProgressTab;

        // Drains the queue on the UI thread every 150 ms, so that progress rows and counters are
        // only touched by the dispatcher.
        var progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        progressTimer.Tick += (_, _) =>
        {
            if (_closing || updates.IsEmpty) return;
            while (updates.TryDequeue(out var batch))
            {
                if (rows is null)
                {
                    // The first batch must not hold two paths that differ only by case, since the
                    // dictionary ignores case.
                    rows = batch.ToDictionary(file => file.Path,
                        file => new ProgressRow(file.Path), StringComparer.OrdinalIgnoreCase);
                    ProgressFiles.ItemsSource = rows.Values.ToArray();
                    // The clock starts only once the candidate list arrives, so the time spent
                    // counting files is left out of the estimate.
                    clock.Start();
                    continue;
                }
                foreach (var file in batch)
                {
                    // Updates for paths that were not in the first batch are ignored.
                    if (!rows.TryGetValue(file.Path, out var row)) continue;
                    row.SetState(file.State);
                    // `completed` also counts unchanged (reused) files, while `processed` counts
                    // only indexed or skipped ones, so the time estimate is based on files that
                    // were actually extracted.
                    if (file.State is BodyFileState.Indexed or BodyFileState.Skipped or
                        BodyFileState.Reused) completed++;
                    if (file.State is BodyFileState.Indexed or BodyFileState.Skipped) processed++;
                }
            }
            if (rows is null) return;
            var remaining = rows.Count - completed;
            var message = DeskLanguage.Text($"已处理 {completed:N0} / {rows.Count:N0} · 剩余 {remaining:N0} 个",
                $"Processed {completed:N0} / {rows.Count:N0} · {remaining:N0} remaining");
            // The estimate is elapsed time divided by processed files, multiplied by the files
            // remaining. For example, 12 s for 4 files with 10 remaining gives 30 s. At 90 s it
            // shows ceil(1.5) = 2 minutes instead, and no estimate appears until 3 files are
            // processed.
            if (remaining > 0 && processed >= 3)
            {
                var seconds = Math.Max(1, Math.Ceiling(clock.Elapsed.TotalSeconds / processed * remaining));
                var minutes = Math.Ceiling(seconds / 60);
                message += seconds < 60
                    ? DeskLanguage.Text($" · 剩余约 {seconds:N0} 秒（估算）", $" · About {seconds:N0} s left (estimate)")
                    : DeskLanguage.Text($" · 剩余约 {minutes:N0} 分钟（估算）", $" · About {minutes:N0} min left (estimate)");
            }
            ProgressSummary.Text = message;
        };
        progressTimer.Start();

        try
        {
            // `Progress<T>` objects created here post their callbacks to the UI thread. The
            // `_refreshing` check drops callbacks that arrive after the refresh has ended.
            IProgress<int> update = new Progress<int>(count =>
            {
                if (_refreshing && !_closing)
                    IndexStatus.Text = DeskLanguage.Text($"正在处理正文索引 · 已检查 {count:N0} 个候选文件…",
                        $"Indexing content · {count:N0} candidate files checked…");
            });
            IProgress<string> ocrUpdate = new Progress<string>(message =>
            {
                if (_refreshing && !_closing) IndexStatus.Text = message;
            });
            // `updates.Enqueue` receives the file batches that the progress timer consumes.
            var build = await Task.Run(() => index.Refresh(_stop.Token, update.Report, ocrUpdate.Report, updates.Enqueue));
            if (_closing) return;
            Issues.ItemsSource = build.Issues;
            IssuesTab.Header = DeskLanguage.Text($"未索引（{build.Skipped:N0}）", $"Not Indexed ({build.Skipped:N0})");
            IndexStatus.Text = (DeskLanguage.Text(
                    $"已更新 {build.Indexed:N0} · 未变 {build.Unchanged:N0} · 移除 {build.Removed:N0} · 未索引 {build.Skipped:N0} · 正文库 {DiskSize.Format(build.Bytes)} · {build.Elapsed.TotalSeconds:F2} 秒",
                    $"Updated: {build.Indexed:N0} · Unchanged: {build.Unchanged:N0} · Removed: {build.Removed:N0} · Not indexed: {build.Skipped:N0} · Index size: {DiskSize.Format(build.Bytes)} · {build.Elapsed.TotalSeconds:F2} s"))
                + (build.Skipped > build.Issues.Count ? DeskLanguage.Text(" · 仅列前 200 条问题", " · First 200 issues shown") : "");
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or SqliteException or InvalidDataException)
        {
            IndexStatus.Text = DeskLanguage.Text("正文索引未完成：" + error.Message,
                "Content indexing did not finish: " + error.Message);
        }
        finally
        {
            // After stopping the timer, the same drain runs once more so that batches queued after
            // the last tick still reach the rows and the summary.
            progressTimer.Stop();
            ((Action)delegate
            {
                if (_closing || updates.IsEmpty) return;
                while (updates.TryDequeue(out var batch))
                {
                    if (rows is null)
                    {
                        rows = batch.ToDictionary(file => file.Path,
                            file => new ProgressRow(file.Path), StringComparer.OrdinalIgnoreCase);
                        ProgressFiles.ItemsSource = rows.Values.ToArray();
                        clock.Start();
                        continue;
                    }
                    foreach (var file in batch)
                    {
                        if (!rows.TryGetValue(file.Path, out var row)) continue;
                        row.SetState(file.State);
                        if (file.State is BodyFileState.Indexed or BodyFileState.Skipped or
                            BodyFileState.Reused) completed++;
                        if (file.State is BodyFileState.Indexed or BodyFileState.Skipped) processed++;
                    }
                }
                if (rows is null) return;
                var remaining = rows.Count - completed;
                var message = DeskLanguage.Text($"已处理 {completed:N0} / {rows.Count:N0} · 剩余 {remaining:N0} 个",
                    $"Processed {completed:N0} / {rows.Count:N0} · {remaining:N0} remaining");
                if (remaining > 0 && processed >= 3)
                {
                    var seconds = Math.Max(1, Math.Ceiling(clock.Elapsed.TotalSeconds / processed * remaining));
                    var minutes = Math.Ceiling(seconds / 60);
                    message += seconds < 60
                        ? DeskLanguage.Text($" · 剩余约 {seconds:N0} 秒（估算）", $" · About {seconds:N0} s left (estimate)")
                        : DeskLanguage.Text($" · 剩余约 {minutes:N0} 分钟（估算）", $" · About {minutes:N0} min left (estimate)");
                }
                ProgressSummary.Text = message;
            })();
            // Cleared before `FinishWork`, so that `CanSearch` and the enabled states of the
            // controls reflect the end of the refresh.
            _refreshing = false;
            FinishWork();
        }
        // Re-runs a non-empty query over the finished index. The version bump makes any search
        // still in flight treat its partial result as stale.
        if (CanSearch && IsVisible && Tabs.SelectedItem == HitsTab && Query.Text.Trim().Length != 0)
        { _queryVersion++; _debounce.Start(); }
    }

    /// <summary>
    /// Each edit starts a new version and cancels the pending flag, so only a fresh debounce can
    /// trigger the next search. Clearing the box removes the hits without searching.
    /// </summary>
    private void QueryEdited(object sender, TextChangedEventArgs e)
    {
        if (!CanSearch) return;
        _queryVersion++; _searchPending = false;
        _debounce.Stop();
        if (Query.Text.Trim().Length != 0) _debounce.Start();
        else { Hits.ItemsSource = null; SearchStatus.Text = ""; }
    }

    /// <summary>
    /// Enter searches at once instead of waiting for the debounce.
    /// </summary>
    private async void QueryKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await SearchAsync();
    }

    /// <summary>
    /// Only one search runs at a time. Requests that arrive meanwhile set `_searchPending`, and the
    /// do-while loop repeats with the latest text.
    /// </summary>
    private async Task SearchAsync()
    {
        _debounce.Stop();
        if (!CanSearch || _index is not { } index || Query.Text.Trim().Length == 0) return;
        // Example: a search for version 3 is running and an edit makes it 4. When the debounce
        // fires, this sets `_searchPending`, the version-3 result is dropped below, and the loop
        // runs again for version 4.
        if (_searching) { _searchPending = _activeQueryVersion != _queryVersion; return; }
        _searching = true; UpdateControls();
        try
        {
            do
            {
                _searchPending = false;
                var term = Query.Text.Trim();
                _activeQueryVersion = _queryVersion;
                Tabs.SelectedItem = HitsTab; Hits.ItemsSource = null;
                SearchStatus.Text = DeskLanguage.Text("正在查找正文…", "Searching file content…");
                try
                {
                    // Captured before the search starts, so the status can say that only completed
                    // content was searched.
                    var partial = _refreshing;
                    var found = await Task.Run(() => index.Search(term));
                    // In a do-while loop, `continue` jumps to the condition. A stale result
                    // therefore ends the loop unless a newer request is already pending; otherwise
                    // the debounce starts the next search.
                    if (_closing || _activeQueryVersion != _queryVersion) continue;
                    // Exclusions are applied when results are shown, so files excluded after
                    // indexing are hidden without reindexing.
                    var shown = found.Hits.Where(hit => !index.IsFileExcluded(hit.Path)).ToArray();
                    Hits.ItemsSource = shown;
                    // Selecting the first hit triggers `HitSelected`, which fills the preview.
                    if (shown.Length > 0) Hits.SelectedIndex = 0;
                    SearchStatus.Text = (DeskLanguage.Text(
                            $"{shown.Length:N0} 个命中片段（最多 200 条） · 查询 {found.Elapsed.TotalMilliseconds:F2} 毫秒",
                            $"Matching excerpts: {shown.Length:N0} (max. 200) · Search: {found.Elapsed.TotalMilliseconds:F2} ms"))
                        + (partial ? DeskLanguage.Text(" · 索引进行中，仅搜索已完成内容", " · Indexing; searched completed content only")
                            : (shown.Length == 0 ? DeskLanguage.Text(" · 仅检查已索引内容", " · Only indexed content was searched") : ""));
                }
                catch (Exception error) when (error is SqliteException or IOException)
                {
                    if (!_closing && _activeQueryVersion == _queryVersion)
                        SearchStatus.Text = DeskLanguage.Text("查询失败：" + error.Message, "Search failed: " + error.Message);
                }
            } while (_searchPending && !_closing);
        }
        finally
        {
            _searching = false;
            UpdateControls();
            // If a shutdown was requested while searching and nothing else is running, the caller
            // is told it may finish.
            if (_closing && !IsBusy && !_syncingWatch) ShutdownReady?.Invoke();
        }
    }

    /// <summary>
    /// Shows the selected hit's location and excerpt in the preview, or hides the preview when
    /// nothing is selected. In English mode the location text is passed through
    /// `ContentLocationInEnglish` together with the path.
    /// </summary>
    private void HitSelected(object sender, SelectionChangedEventArgs e)
    {
        if (Hits.SelectedItem is BodyHit hit)
        {
            var location = DeskLanguage.IsEnglish
                ? DeskLanguage.ContentLocationInEnglish(hit.Location, hit.Path)
                : hit.Location;
            // An empty location shows the excerpt alone, without a leading separator.
            Snippet.Text = location.Length == 0 ? hit.Snippet : location + " · " + hit.Snippet;
            Snippet.ToolTip = Snippet.Text;
            HitPreview.Visibility = Visibility.Visible;
        }
        else HitPreview.Visibility = Visibility.Collapsed;
    }

    private void CopyHitPath(object sender, RoutedEventArgs e) => Hits.CopySelectedPath();
    private void LocateHit(object sender, RoutedEventArgs e) => Hits.LocateSelected();

    private void IssueDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on an actual issue row is handled; other double-clicks pass through.
        if (FileResultsGrid.DoubleClickedItem<BodyIssue>(Issues, e) is not { } issue) return;
        FileResultsGrid.LocatePath(Window.GetWindow(this), issue.Path, issue.IsDirectory);
        e.Handled = true;
    }

    private void IssueKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Issues.SelectedItem is not BodyIssue issue) return;
        FileResultsGrid.LocatePath(Window.GetWindow(this), issue.Path, issue.IsDirectory);
        e.Handled = true;
    }

    private void OpenIssueFile(object sender, RoutedEventArgs e)
    {
        // Only issues for files get an open action; directory issues are ignored.
        if (sender is not Button { DataContext: BodyIssue { IsDirectory: false } issue }) return;
        e.Handled = true;
        FileResultsGrid.OpenFile(Window.GetWindow(this), issue.Path);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateControls();
    }

    /// <summary>
    /// `RefreshButton` also requires at least one root. The query box follows `CanSearch`, so it
    /// stays usable during a refresh but not while a folder is being cleared.
    /// </summary>
    private void UpdateControls()
    {
        ChooseButton.IsEnabled = !IsBusy && !_closing && !_readOnly;
        RefreshButton.IsEnabled = ChooseButton.IsEnabled && _index is { Roots.Count: > 0 };
        Directories.IsEnabled = !IsBusy && !_closing && !_readOnly;
        Query.IsEnabled = CanSearch;
    }

    /// <summary>
    /// Common end of refresh and clear. It releases `_busy`, then either reports shutdown readiness
    /// or reschedules watcher changes that `FlushWatchSyncAsync` skipped while busy, and only then
    /// moves focus to the search box.
    /// </summary>
    private void FinishWork(bool focusSearch = true)
    {
        SetBusy(false);
        if (_closing && !IsBusy && !_syncingWatch)
        {
            ShutdownReady?.Invoke();
            return;
        }
        if (!_closing && (_pendingFullWatchSync || !_pendingWatchPaths.IsEmpty))
            ScheduleWatchSync();
        if (focusSearch && _ready && IsVisible) FocusSearch();
    }

    private void SyncWatchers(BodyIndex index)
    {
        // Matches the watchers to the current roots: watchers for removed roots are disposed, and
        // new roots that exist on disk get one. A root missing on disk gets no watcher until the
        // next call.
        var active = new HashSet<string>(index.Roots, StringComparer.OrdinalIgnoreCase);
        foreach (var root in _watchers.Keys.Where(root => !active.Contains(root)).ToArray())
        {
            if (_watchers.Remove(root, out var watcher)) watcher.Dispose();
        }
        foreach (var root in index.Roots)
        {
            if (_watchers.ContainsKey(root) || !Directory.Exists(root)) continue;
            try
            {
                var watcher = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                watcher.Created += (_, e) => QueueWatchChange(e.FullPath, false);
                watcher.Changed += (_, e) => QueueWatchChange(e.FullPath, false);
                watcher.Deleted += (_, e) => QueueWatchChange(e.FullPath, true);
                // A rename is treated as deleting the old path and creating the new one.
                watcher.Renamed += (_, e) => { QueueWatchChange(e.OldFullPath, true); QueueWatchChange(e.FullPath, false); };
                watcher.Error += (_, _) => QueueFullWatchSync();
                watcher.EnableRaisingEvents = true;
                _watchers.Add(root, watcher);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                DeskLog.Write("正文目录监控", error);
            }
        }
    }

    /// <summary>
    /// Runs on watcher threads. It decides whether one event can be synced as a single path or
    /// needs a full refresh of all roots. Excluded paths are ignored.
    /// </summary>
    private void QueueWatchChange(string path, bool isDelete)
    {
        if (_closing || _index is not { } index || index.IsFileExcluded(path)) return;
        // A deleted path without an extension may have been a folder, and the files it held cannot
        // be listed any more, so a full sync is requested.
        if (isDelete && Path.GetExtension(path).Length == 0)
        {
            QueueFullWatchSync();
            return;
        }
        if (!ContentExtract.SupportsFile(Path.GetFileName(path)))
        {
            // A new or renamed folder (for example `docs\new`) may hold supported files that
            // produced no events of their own, so it also triggers a full sync. Other unsupported
            // files are ignored.
            if (!isDelete && Directory.Exists(path)) QueueFullWatchSync();
            return;
        }
        _pendingWatchPaths.TryAdd(path, 0);
        ScheduleWatchSync();
    }

    private void QueueFullWatchSync()
    {
        if (_closing) return;
        _pendingFullWatchSync = true;
        ScheduleWatchSync();
    }

    /// <summary>
    /// Watcher events come from other threads, but a `DispatcherTimer` must be used on its own
    /// thread. This posts the restart to the dispatcher, where stop-then-start resets the 1.5 s
    /// window.
    /// </summary>
    private void ScheduleWatchSync()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_closing) return;
            _watchDebounce.Stop();
            _watchDebounce.Start();
        });
    }

    /// <summary>
    /// Returns at once while a refresh, clear or earlier sync is running. Pending paths stay
    /// queued, and `FinishWork` or this method's `finally` block reschedules them.
    /// </summary>
    private async Task FlushWatchSyncAsync()
    {
        _watchDebounce.Stop();
        if (_closing || _syncingWatch || _busy || _index is not { Roots.Count: > 0 } index) return;
        var fullSync = _pendingFullWatchSync;
        _pendingFullWatchSync = false;
        // Takes a snapshot of the queued paths and removes each one, so events that arrive during
        // the sync stay queued for the next round.
        var batch = _pendingWatchPaths.Keys.ToArray();
        foreach (var path in batch) _pendingWatchPaths.TryRemove(path, out _);
        if (!fullSync && batch.Length == 0) return;
        _syncingWatch = true;
        try
        {
            // When a full sync is pending, the collected paths are not synced separately; a full
            // `Refresh` runs in their place.
            if (fullSync)
            {
                var build = await Task.Run(() => index.Refresh(_stop.Token));
                if (_closing) return;
                _ready = index.HasIndexedFiles();
                UpdateControls();
                // Reports only actual changes, and never overwrites the status of a refresh or
                // search that is in progress.
                if ((build.Indexed > 0 || build.Removed > 0) && !_busy && !_searching)
                    IndexStatus.Text = DeskLanguage.Text(
                        $"已自动后台同步 {build.Indexed:N0} 个更新 · 移除 {build.Removed:N0} 个",
                        $"Background sync: {build.Indexed:N0} updated · {build.Removed:N0} removed");
                return;
            }
            var result = await Task.Run(() => index.SyncPaths(batch, _stop.Token));
            if (_closing) return;
            _ready = index.HasIndexedFiles();
            UpdateControls();
            if (result.Indexed > 0 || result.Removed > 0)
            {
                if (!_busy && !_searching) IndexStatus.Text = DeskLanguage.Text(
                    $"已自动后台增量索引 {result.Indexed:N0} 个 · 移除 {result.Removed:N0} 个",
                    $"Background sync: {result.Indexed:N0} indexed · {result.Removed:N0} removed");
            }
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException)
        {
            DeskLog.Write("正文后台同步", error);
        }
        finally
        {
            _syncingWatch = false;
            // Either completes a pending shutdown, or starts another debounce round for changes
            // that arrived while this sync ran.
            if (_closing && !IsBusy) ShutdownReady?.Invoke();
            else if (!_closing && (_pendingFullWatchSync || !_pendingWatchPaths.IsEmpty)) ScheduleWatchSync();
        }
    }

    /// <summary>
    /// Stops the timers and disposes all watchers. If work is still running, it sets `_closing`,
    /// cancels the shared token and returns false, and the caller then waits for `ShutdownReady`.
    /// Only when idle does it dispose the token and return true.
    /// </summary>
    internal bool TryClose()
    {
        _debounce.Stop();
        _watchDebounce.Stop();
        foreach (var watcher in _watchers.Values) watcher.Dispose();
        _watchers.Clear();
        if (IsBusy || _syncingWatch)
        {
            _closing = true;
            _stop.Cancel();
            IndexStatus.Text = DeskLanguage.Text("正在结束正文操作，已提交的索引会保留…", "Finishing content operations. Saved index entries will be kept…");
            return false;
        }
        _stop.Dispose();
        return true;
    }

    /// <summary>
    /// Progress row bound to the list. `Status` and `Color` are computed from the current state, so
    /// `SetState` must raise change notifications for both. States other than the four listed show
    /// "Waiting" in gray.
    /// </summary>
    internal sealed class ProgressRow(string path) : System.ComponentModel.INotifyPropertyChanged
    {
        private BodyFileState _state;
        public string Path { get; } = path;
        public string Status => _state switch
        {
            BodyFileState.Indexed => DeskLanguage.Text("已索引", "Indexed"),
            BodyFileState.Reused => DeskLanguage.Text("已索引 · 未变", "Indexed · Unchanged"),
            BodyFileState.Skipped => DeskLanguage.Text("未索引", "Not indexed"),
            BodyFileState.Processing => DeskLanguage.Text("正在处理", "Processing"),
            _ => DeskLanguage.Text("等待处理", "Waiting")
        };
        public Brush Color => _state switch
        {
            BodyFileState.Indexed => Brushes.ForestGreen,
            BodyFileState.Reused => Brushes.ForestGreen,
            BodyFileState.Skipped => Brushes.DarkOrange,
            BodyFileState.Processing => Brushes.RoyalBlue,
            _ => Brushes.DimGray
        };

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public void SetState(BodyFileState state)
        {
            _state = state;
            PropertyChanged?.Invoke(this, new(nameof(Status)));
            PropertyChanged?.Invoke(this, new(nameof(Color)));
        }
    }
}
