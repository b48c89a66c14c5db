/*
 * Runs a page that searches an index of text taken from video and audio files and manages which
 * folders that index covers. The index is opened on first entry to the page. Added folders are
 * refreshed on a worker thread, while a UI timer drains a queue of per-file states into a progress
 * grid. Queries start after a 170 ms pause in typing. A version counter drops results for text
 * that has since changed, and a flag reruns the search once the current one ends. The flags
 * `_busy`, `_refreshing`, `_searching`, `_closing` and `_ready` decide, through `CanSearch`,
 * `IsBusy` and `UpdateControls`, which controls are enabled. A close cancels running work through
 * `_stop` and waits until the last task raises `ShutdownReady`.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using ProgressRow = Zentario.Desk.BodySearchPane.ProgressRow;

namespace Zentario.Desk;

public partial class VideoSearchPane : UserControl
{
    /// <summary>
    /// Index location given by `Configure`; `EnsureIndex` throws while it is still null.
    /// </summary>
    private string? _data;
    private string? _webProfile;
    private Func<string, bool>? _isFileExcluded;
    private Func<string, bool>? _isStoragePath;
    /// <summary>
    /// Stays null until `EnsureIndex` succeeds. `PrecisionChanged` and the button handlers treat
    /// null as "nothing to do".
    /// </summary>
    private VideoIndex? _index;
    /// <summary>
    /// One token shared by clears and refreshes, so a single `Cancel` in `TryClose` stops whichever
    /// is running. It is disposed only when nothing is busy.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(170) };
    private bool _busy, _refreshing, _searching, _closing, _ready;
    private bool _readOnly;
    private bool _searchPending;
    private bool _requireExisting;
    /// <summary>
    /// `_queryVersion` grows with every edit; `_activeQueryVersion` records the version a running
    /// search started from. When they differ, that search's results are stale.
    /// </summary>
    private int _queryVersion, _activeQueryVersion;

    public VideoSearchPane()
    {
        InitializeComponent();
        // As in the content pane, only a pause in typing starts a query.
        _debounce.Tick += async (_, _) => await SearchAsync();
        // Keeps typed queries within the length the index accepts.
        Query.MaxLength = VideoIndex.MaxQueryLength;
    }

    internal event Action? ShutdownReady;
    private bool IsBusy => _busy || _searching;
    /// <summary>
    /// Searching needs a loaded index. It is blocked during clears, but a refresh still allows it.
    /// </summary>
    private bool CanSearch => !_closing && _ready && (!_busy || _refreshing);

    /// <summary>
    /// Only stores settings and refreshes the controls. The index itself is opened later, by
    /// `EnterPage`, so with `_index` still null Refresh stays disabled and the query box stays off
    /// until `_ready` is set.
    /// </summary>
    internal void Configure(string data, Func<string, bool> isFileExcluded, bool requireExisting,
        Func<string, bool> isStoragePath, bool readOnly, string webProfile)
    {
        _data = data;
        _isFileExcluded = isFileExcluded;
        _requireExisting = requireExisting;
        _isStoragePath = isStoragePath;
        _readOnly = readOnly;
        _webProfile = webProfile;
        ScopeHint.Text = readOnly
            ? DeskLanguage.Text("当前为只读模式 · 可搜索已有视频索引，但已暂停新增与刷新。",
                "Read-only mode · The existing media index remains searchable; adding and refreshing are paused.")
            : DeskLanguage.Text("查找外挂字幕、内嵌歌词、音频标签和画面文字（OCR）中的词句；精度越高，画面取帧越密、耗时越长。双击命中即从该秒播放。",
                "Finds words in sidecar subtitles, embedded lyrics, audio tags and on-screen text (OCR). Higher precision samples more frames and takes longer. Double-click a match to play it from that second.");
        UpdateControls();
    }

    /// <summary>
    /// Runs on the thread pool. The path is also excluded, because MainWindow gives this pane only
    /// the vault prefix as its exclusion rule. Without a loaded index, a writable index is opened
    /// just for this.
    /// </summary>
    internal void PurgeFile(string path)
    {
        (_index ?? new VideoIndex(_data ?? throw new InvalidOperationException(
            DeskLanguage.Text("尚未配置视频库位置。", "No media index location is configured.")),
            _isFileExcluded, _requireExisting, _isStoragePath, false)).RemoveFile(path, excludeFromFutureRefresh: true);
    }

    /// <summary>
    /// Drops every shown hit and issue of one file, comparing paths without regard to case. A list
    /// is replaced only when its count shrank, so a file that was not shown changes neither the
    /// status text nor the tab header.
    /// </summary>
    internal void HideExcludedFile(string path)
    {
        if (Hits.ItemsSource is IEnumerable<VideoHit> hits)
        {
            var kept = hits.Where(hit => !string.Equals(hit.Path, path, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (kept.Length != Hits.Items.Count)
            {
                Hits.ItemsSource = kept;
                SearchStatus.Text = DeskLanguage.Text(
                    $"已移除此文件 · 剩余 {kept.Length:N0} 个已显示的命中",
                    $"File removed · {kept.Length:N0} matches still shown");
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
        EnsureIndex();
        FocusSearch();
    }

    /// <summary>
    /// A query typed just before leaving does not run while the page is hidden.
    /// </summary>
    internal void LeavePage() => _debounce.Stop();

    /// <summary>
    /// Returns true when an index is open, either from an earlier call or newly created here.
    /// Returns false, with the reason in the status line, when opening fails on I/O, access or
    /// SQLite errors. `_ready` comes from whether the index already holds files, and it decides
    /// whether the query box is enabled.
    /// </summary>
    private bool EnsureIndex()
    {
        if (_index is not null) return true;
        if (_data is null)
            throw new InvalidOperationException(DeskLanguage.Text("尚未配置视频库位置。", "No media index location is configured."));
        try
        {
            var index = new VideoIndex(_data, _isFileExcluded, _requireExisting, _isStoragePath, _readOnly);
            _ready = index.HasIndexedFiles();
            // Set before `_index`, so `PrecisionChanged` does not write the stored value back.
            Precision.Value = index.GetScanPrecisionLevel();
            _index = index;
            ShowDirectories(index);
            IndexStatus.Text = _readOnly
                ? (_ready
                    ? DeskLanguage.Text("当前为只读模式 · 可搜索已有视频索引，激活永久版后可刷新。",
                        "Read-only mode · Search the existing media index. Activate a permanent license to refresh.")
                    : DeskLanguage.Text("当前为只读模式 · 尚无可用视频索引，激活永久版后可添加目录。",
                        "Read-only mode · No media index available yet. Activate a permanent license to add folders."))
                : (_ready
                    ? DeskLanguage.Text("已载入本地视频索引，可直接搜索。", "The local media index is ready to search.")
                    : (index.Roots.Count > 0
                        ? DeskLanguage.Text("已恢复视频目录，请刷新索引。", "Media folders restored. Refresh the index to continue.")
                        : ""));
            // Also runs `UpdateControls`, so the query box and buttons match the new `_ready` and
            // roots.
            SetBusy(false);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SqliteException)
        {
            IndexStatus.Text = DeskLanguage.Text("无法载入视频索引：" + error.Message,
                "Could not load the media index: " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// The tooltip lists every root on its own line; with no roots it is removed.
    /// </summary>
    private void ShowDirectories(VideoIndex index)
    {
        Directories.ItemsSource = index.Roots.ToArray();
        DirectoriesTab.Header = DeskLanguage.Text($"视频目录（{index.Roots.Count:N0}）",
            $"Media Folders ({index.Roots.Count:N0})");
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

    private async void ChooseClicked(object sender, RoutedEventArgs e)
    {
        // Clicks during read-only mode or while work or a search runs are ignored.
        if (_readOnly || IsBusy) return;
        if (!EnsureIndex() || _index is not { } index) return;
        var dialog = new OpenFolderDialog
        {
            Title = DeskLanguage.Text("选择要加入视频索引的目录", "Select folders for video & audio indexing"),
            Multiselect = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // False means every chosen folder was already covered, so no refresh starts.
            if (!index.AddRoots(dialog.FolderNames))
            {
                SearchStatus.Text = DeskLanguage.Text("选中的目录已包含在视频索引范围内。如有文件变动，请点「刷新索引」。",
                    "These folders are already included. If files have changed, select Refresh Index.");
                return;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or SqliteException or InvalidDataException)
        {
            IndexStatus.Text = DeskLanguage.Text("无法准备视频索引：" + error.Message,
                "Could not prepare the media index: " + error.Message);
            return;
        }
        ShowDirectories(index);
        Tabs.SelectedItem = DirectoriesTab;
        // Switches to the folder list first, then the refresh moves to its own progress tab.
        await RefreshAsync();
    }

    private async void RefreshClicked(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void PrecisionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignored in read-only mode and before `_index` is set. This is also what stops
        // `EnsureIndex` from writing back the value it just loaded.
        if (_readOnly || _index is not { } index) return;
        try { index.SetScanPrecisionLevel((int)e.NewValue); }
        catch (SqliteException error)
        {
            IndexStatus.Text = DeskLanguage.Text("无法保存精度：" + error.Message, "Could not save the precision: " + error.Message);
        }
    }

    private async void ClearDirectoryClicked(object sender, RoutedEventArgs e)
    {
        // The folder comes from the clicked row's button, whose `DataContext` is the root path
        // string.
        if (_readOnly || IsBusy || _index is not { } index || sender is not Button { DataContext: string folder }) return;
        if (!PromptWindow.ConfirmClearContentFolder(Window.GetWindow(this), folder)) return;
        // A query waiting in the debounce timer is dropped; while busy without refreshing,
        // `CanSearch` would refuse it anyway.
        _debounce.Stop();
        SetBusy(true);
        try
        {
            await Task.Run(() => index.ClearRoot(folder, _stop.Token));
            if (_closing) return;
            ShowDirectories(index);
            _ready = index.HasIndexedFiles();
            // Shown hits, issues and progress rows may refer to files of the cleared folder, so
            // all of them are emptied.
            Hits.ItemsSource = Issues.ItemsSource = ProgressFiles.ItemsSource = null;
            ProgressTab.Visibility = Visibility.Collapsed;
            IssuesTab.Header = DeskLanguage.Text("未索引", "Not Indexed");
            SearchStatus.Text = "";
            IndexStatus.Text = DeskLanguage.Text("已清除该目录的视频索引；重新添加后会重新识别。",
                "Media index cleared for this folder. Add it again to re-index it.");
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or SqliteException or InvalidDataException)
        {
            IndexStatus.Text = DeskLanguage.Text("无法清除视频索引：" + error.Message,
                "Could not clear the media index: " + error.Message);
        }
        finally { FinishWork(false); }
    }

    /// <summary>
    /// Requires a writable index with at least one root, and nothing else running.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_readOnly || IsBusy || _index is not { Roots.Count: > 0 } index) return;
        _debounce.Stop();
        // As in the content pane, `_refreshing` keeps the query box usable, and searches during a
        // refresh see only the batches committed so far.
        _ready = true;
        // `_ready` is forced true so that `CanSearch` allows queries even when the index held no
        // files before this refresh.
        _refreshing = true;
        SetBusy(true);
        IndexStatus.Text = DeskLanguage.Text("正在更新全部已选目录的视频索引…", "Updating the media index for all selected folders…");
        Hits.ItemsSource = Issues.ItemsSource = null;
        SearchStatus.Text = "";
        IssuesTab.Header = DeskLanguage.Text("未索引", "Not Indexed");
        // Worker threads only enqueue file states and store the percentage; the timer below shows
        // both on the UI thread.
        var updates = new ConcurrentQueue<IReadOnlyList<BodyFileProgress>>();
        // Built from the first dequeued batch; until then the timer only leaves the "counting"
        // text in place.
        Dictionary<string, ProgressRow>? rows = null;
        // `completed` and `percent` belong to this refresh. `percent` is written by the worker's
        // callback and read on each tick.
        int completed = 0;
        double percent = 0;
        ProgressFiles.ItemsSource = null;
        ProgressSummary.Text = DeskLanguage.Text("正在统计候选文件…", "Counting candidate files…");
        ProgressTab.Visibility = Visibility.Visible;
        Tabs.SelectedItem = ProgressTab;

        void ShowProgress()
        {
            if (_closing) return;
            while (updates.TryDequeue(out var batch))
            {
                // The first batch is the full candidate list; later batches change row states.
                if (rows is null)
                {
                    // Example: a first batch of 40 paths gives 40 rows. If later batches mark 10
                    // of them Indexed, Skipped or Reused, the summary reads 10 / 40 with 30
                    // remaining.
                    rows = batch.ToDictionary(file => file.Path,
                        file => new ProgressRow(file.Path), StringComparer.OrdinalIgnoreCase);
                    ProgressFiles.ItemsSource = rows.Values.ToArray();
                    continue;
                }
                foreach (var file in batch)
                {
                    // States for paths outside the first candidate list are ignored.
                    if (!rows.TryGetValue(file.Path, out var row)) continue;
                    row.SetState(file.State);
                    if (file.State is BodyFileState.Indexed or BodyFileState.Skipped or
                        BodyFileState.Reused) completed++;
                }
            }
            if (rows is null) return;
            ProgressSummary.Text = DeskLanguage.Text(
                $"已处理 {completed:N0} / {rows.Count:N0} · 剩余 {rows.Count - completed:N0} 个 · {percent:F0}%",
                $"Processed {completed:N0} / {rows.Count:N0} · {rows.Count - completed:N0} remaining · {percent:F0}%");
        }

        var progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        progressTimer.Tick += (_, _) => ShowProgress();
        progressTimer.Start();

        try
        {
            // Both `Progress` objects are created on the UI thread, so their callbacks run there.
            // Because those callbacks are posted, a report can arrive after the refresh ended; the
            // `_refreshing` check drops it.
            IProgress<int> update = new Progress<int>(count =>
            {
                if (_refreshing && !_closing)
                    IndexStatus.Text = DeskLanguage.Text($"正在处理视频索引 · 已完成 {count:N0} 个文件…",
                        $"Indexing media · {count:N0} files done…");
            });
            IProgress<string> ocrUpdate = new Progress<string>(message =>
            {
                if (_refreshing && !_closing) IndexStatus.Text = message;
            });
            // The precision is read once, at the start; changing the slider during a refresh does
            // not affect it.
            var build = await Task.Run(() => index.RefreshAsync(_stop.Token, update.Report, ocrUpdate.Report,
                updates.Enqueue, value => percent = value, index.GetScanPrecisionLevel()));
            // On close the results are not shown, but `finally` still runs and raises
            // `ShutdownReady` through `FinishWork`.
            if (_closing) return;
            Issues.ItemsSource = build.Issues;
            IssuesTab.Header = DeskLanguage.Text($"未索引（{build.Skipped:N0}）", $"Not Indexed ({build.Skipped:N0})");
            IndexStatus.Text = (DeskLanguage.Text(
                    $"已更新 {build.Indexed:N0} · 未变 {build.Unchanged:N0} · 移除 {build.Removed:N0} · 未索引 {build.Skipped:N0} · {build.Elapsed.TotalSeconds:F2} 秒",
                    $"Updated: {build.Indexed:N0} · Unchanged: {build.Unchanged:N0} · Removed: {build.Removed:N0} · Not indexed: {build.Skipped:N0} · {build.Elapsed.TotalSeconds:F2} s"))
                + (build.Skipped > build.Issues.Count ? DeskLanguage.Text(" · 仅列前 200 条问题", " · First 200 issues shown") : "");
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or SqliteException or InvalidDataException)
        {
            IndexStatus.Text = DeskLanguage.Text("视频索引未完成：" + error.Message,
                "Media indexing did not finish: " + error.Message);
        }
        finally
        {
            // Batches that arrived after the last tick still reach the grid and the summary.
            progressTimer.Stop();
            ShowProgress();
            // Cleared before `FinishWork`, so `CanSearch` from here on requires the whole index to
            // be free again.
            _refreshing = false;
            FinishWork();
        }
        // Reruns the visible query against the finished index. Raising `_queryVersion` also makes
        // the result of any search started during the refresh count as stale.
        if (CanSearch && IsVisible && Tabs.SelectedItem == HitsTab && Query.Text.Trim().Length != 0)
        { _queryVersion++; _debounce.Start(); }
    }

    private void QueryEdited(object sender, TextChangedEventArgs e)
    {
        // Edits made while searching is blocked do not bump the version or start a query.
        if (!CanSearch) return;
        // A rerun flagged earlier is dropped; the restarted timer will start or flag a search for
        // the new text.
        _queryVersion++; _searchPending = false;
        _debounce.Stop();
        // An emptied box clears the hits at once instead of querying.
        if (Query.Text.Trim().Length != 0) _debounce.Start();
        else { Hits.ItemsSource = null; SearchStatus.Text = ""; }
    }

    private async void QueryKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter searches right away, without waiting for the debounce.
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        _debounce.Stop();
        // Stopping the timer first means a tick already queued cannot start a second search for
        // the same text.
        if (!CanSearch || _index is not { } index || Query.Text.Trim().Length == 0) return;
        // A running search only flags a rerun, and only when the query changed after it started.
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
                SearchStatus.Text = DeskLanguage.Text("正在查找视频与音频…", "Searching video & audio…");
                try
                {
                    // Taken before the query runs, so the "partial" note reflects the index state
                    // when the search began.
                    var partial = _refreshing;
                    var found = await Task.Run(() => index.Search(term));
                    // `continue` goes straight to the loop condition, so a stale result is dropped
                    // and a pending rerun, if flagged, starts.
                    if (_closing || _activeQueryVersion != _queryVersion) continue;
                    // Files excluded after they were indexed are filtered out here, at display
                    // time.
                    var shown = found.Hits.Where(hit => !index.IsFileExcluded(hit.Path)).ToArray();
                    Hits.ItemsSource = shown;
                    if (shown.Length > 0) Hits.SelectedIndex = 0;
                    SearchStatus.Text = DeskLanguage.Text(
                            $"{shown.Length:N0} 个命中（最多 200 条） · 查询 {found.Elapsed.TotalMilliseconds:F2} 毫秒",
                            $"Matches: {shown.Length:N0} (max. 200) · Search: {found.Elapsed.TotalMilliseconds:F2} ms")
                        + (partial ? DeskLanguage.Text(" · 索引进行中，仅搜索已完成内容", " · Indexing; searched completed content only") : "");
                }
                catch (Exception error) when (error is SqliteException or IOException)
                {
                    // Errors are shown only for the query still in the box.
                    if (!_closing && _activeQueryVersion == _queryVersion)
                        SearchStatus.Text = DeskLanguage.Text("查询失败：" + error.Message, "Search failed: " + error.Message);
                }
            } while (_searchPending && !_closing);
        }
        finally
        {
            _searching = false;
            UpdateControls();
            // A close waits for both a refresh and a search; whichever finishes last finds
            // `IsBusy` false and raises the event.
            if (_closing && !IsBusy) ShutdownReady?.Invoke();
        }
    }

    private void HitDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FileResultsGrid.DoubleClickedItem<VideoHit>(Hits, e) is not { } hit) return;
        OpenPlayer(hit);
        e.Handled = true;
    }

    private void HitKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Hits.SelectedItem is not VideoHit hit) return;
        OpenPlayer(hit);
        e.Handled = true;
    }

    /// <summary>
    /// The player gets the shown hits of the same file as its markers.
    /// </summary>
    private void OpenPlayer(VideoHit hit)
    {
        // Only hits still listed in the grid are passed on, so excluded or hidden hits get no
        // marker.
        var sameFile = Hits.Items.OfType<VideoHit>()
            .Where(other => string.Equals(other.Path, hit.Path, StringComparison.OrdinalIgnoreCase)).ToArray();
        new VideoPlayerWindow(hit, sameFile, _webProfile) { Owner = Window.GetWindow(this) }.Show();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateControls();
    }

    private void UpdateControls()
    {
        // Folder actions need an idle, open, writable pane; Refresh also needs at least one root.
        ChooseButton.IsEnabled = !IsBusy && !_closing && !_readOnly;
        RefreshButton.IsEnabled = ChooseButton.IsEnabled && _index is { Roots.Count: > 0 };
        Directories.IsEnabled = Precision.IsEnabled = ChooseButton.IsEnabled;
        // The query box follows `CanSearch` alone, so it stays on during a refresh.
        Query.IsEnabled = CanSearch;
    }

    /// <summary>
    /// Clears `_busy` and, if a close is waiting and no search runs, signals it. Otherwise it
    /// returns focus to the query box when asked and the page is shown.
    /// </summary>
    private void FinishWork(bool focusSearch = true)
    {
        SetBusy(false);
        // When a close is waiting and nothing else runs, shutdown may go ahead now.
        if (_closing && !IsBusy)
        {
            ShutdownReady?.Invoke();
            return;
        }
        if (focusSearch && _ready && IsVisible) FocusSearch();
    }

    /// <summary>
    /// Returns true when the pane can close now. Returns false when the caller must wait for
    /// `ShutdownReady`, which comes after the cancelled work ends.
    /// </summary>
    internal bool TryClose()
    {
        _debounce.Stop();
        // Running work delays the close: it is cancelled, and raises `ShutdownReady` when it ends.
        if (IsBusy)
        {
            _closing = true;
            _stop.Cancel();
            IndexStatus.Text = DeskLanguage.Text("正在结束视频操作，已提交的索引会保留…", "Finishing media operations. Saved index entries will be kept…");
            return false;
        }
        // Disposed only here, when nothing is running that still holds the token.
        _stop.Dispose();
        return true;
    }
}
