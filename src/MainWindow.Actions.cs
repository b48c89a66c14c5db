/*
 * Connects the main window to a FileIndex and runs the file side of the UI. It covers page
 * switching, the name, recent-change and disk-space queries, and the add, clear, rescan, recycle
 * and relocate actions. Index events arrive off the UI thread and are posted to the dispatcher.
 * They fill `_states`, `_scans` and `_reconciliations`, which are all keyed by root, and
 * UpdateStatus and UpdateFileIndexTabs render those maps into the footer and the root lists. Every
 * index read goes through ReadFileIndexAsync, which runs it on the thread pool and tracks it in
 * `_fileReads`, so a relocation can wait for all reads to finish. `_queryVersion` is bumped on
 * each edit or page switch, and a LoadRows result is applied only if its captured version is still
 * current. `_ready` plus a ReferenceEquals check against `_index` make every late callback return
 * early once the window is closing or the index has been replaced.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace Zentario.Desk;

public partial class MainWindow
{
   /// <summary>
   /// Loads the last completed reconciliation per root, shows the database path, then subscribes to
   /// the index's events. Each UI-facing handler is posted with Dispatcher.BeginInvoke and starts
   /// by checking that the window is ready and that `_index` is still this same instance. After
   /// ChangeIndexLocation reopens the index, the handlers left on the old instance therefore do
   /// nothing.
   /// </summary>
   private void AttachIndex(FileIndex index)
   {
      _reconciliations = index.ReadReconciliations();
      DatabaseLocation.Text = index.DatabasePath;
      // A status report replaces the root's progress entry, so the root drops out of `_scans`.
      // Coverage is marked dirty so the next refresh tick rereads the skipped-folder records.
      index.Status += (root, state) => Dispatcher.BeginInvoke(() =>
      {
         if (!_ready || !ReferenceEquals(_index, index)) return;
         _states[root] = state;
         _scans.Remove(root);
         _coverageDirty = true;
         UpdateStatus();
      });
      index.Progress += (root, progress) => Dispatcher.BeginInvoke(() =>
      {
         if (!_ready || !ReferenceEquals(_index, index)) return;
         _scans[root] = progress;
         UpdateStatus();
      });
      index.ReconciliationStarted += (root, reconciliation) => Dispatcher.BeginInvoke(() =>
      {
         if (!_ready || !ReferenceEquals(_index, index)) return;
         _reconciliations[root] = reconciliation;
         UpdateStatus();
      });
      // Updated only sets an integer flag atomically and does not dispatch. The `_refresh` tick
      // swaps it back to 0 and reloads rows at most once, so a burst of updates costs a single
      // query.
      index.Updated += () => Interlocked.Exchange(ref _dirty, 1);
   }

   /// <summary>
   /// Rebuilds the root maps from the index's roots and gives each root a waiting label. In demo
   /// mode the roots are listed but no scan is started.
   /// </summary>
   private void StartLocations(FileIndex index)
   {
      _states.Clear();
      _scans.Clear();
      foreach (string root in index.Roots())
      {
         _states[root] = DeskLanguage.Text("等待索引", "Waiting to index");
         if (_demo is null) index.Start(root);
      }
   }

   /// <summary>
   /// Relocates the index storage to a folder the user picks, then closes the app so the next start
   /// opens the new location. The order of steps matters: stop the index, await every tracked read,
   /// release pooled SQLite connections, and only then move the files on a worker thread, so no
   /// open handle sits on the database during the move. If the move throws one of the listed
   /// errors, the index is reopened at the unchanged location and monitoring resumes. If that
   /// reopen also fails, the window stays usable, with the move button disabled and the error
   /// shown.
   /// </summary>
   private async void ChangeIndexLocation(object sender, RoutedEventArgs e)
   {
      if (!_ready || _movingIndex || _index is not { } index ||
          _indexLocation is not { } location) return;
      var picker = new Microsoft.Win32.OpenFolderDialog
      {
         Title = DeskLanguage.Text("选择索引目录", "Choose an index folder")
      };
      if (picker.ShowDialog(this) != true) return;
      // Picking the current folder does nothing. The comparison trims a trailing separator and
      // ignores case, so "D:\Idx\" matches "d:\idx".
      if (string.Equals(Path.TrimEndingDirectorySeparator(picker.FolderName),
          location.Folder, StringComparison.OrdinalIgnoreCase)) return;
      if (!PromptWindow.ConfirmIndexMove(this, picker.FolderName)) return;
      // These operations use the index, the files or the vault, so a move is refused while any of
      // them is running. The check comes after both dialogs.
      if (_addingRoot || _recycling || BodySearch.IsBusy || CredentialsPage.IsBusy)
      {
         PromptWindow.ShowNotice(this, DeskLanguage.Text("暂不能切换索引目录", "Cannot switch index folders yet"),
            DeskLanguage.Text("请等当前操作完成后再试。", "Wait for the current operation to finish, then try again."));
         return;
      }
      // Clearing `_ready` makes the dispatched index handlers and pending async continuations
      // return early. Bumping `_queryVersion` discards results of any in-flight LoadRows.
      // Disabling the window blocks input until the move ends.
      _movingIndex = true; _ready = false; _queryVersion++; IsEnabled = false;
      _refresh.Stop(); _debounce.Stop(); BodySearch.CancelPendingSearch(); Passwords.LockVault();
      Footer.Text = DeskLanguage.Text("正在迁移索引库…", "Moving indexes…");
      IndexProgress.IsIndeterminate = true; IndexProgress.Visibility = Visibility.Visible;
      List<string> cleanupErrors;
      try
      {
         await index.StopAsync();
         // Waits on a snapshot array of the tracked reads, because finishing reads remove
         // themselves from the set while it is being awaited.
         await Task.WhenAll(_fileReads.ToArray());
         index.ReleasePooledConnections();
         // MoveTo reports leftover-file problems as a returned list instead of throwing. A
         // non-empty list means the move succeeded but something could not be cleaned up, and it
         // is shown as a warning before the app closes.
         cleanupErrors = await Task.Run(() => location.MoveTo(_profile, picker.FolderName));
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            SqliteException or InvalidDataException or ArgumentException)
      {
         try
         {
            // Reopens the index at the old location and reattaches its events. The old instance's
            // handlers stay subscribed but are inert, because `_index` no longer refers to it.
            FileIndex original = _index = OpenFileIndex(location);
            AttachIndex(original); StartLocations(original);
            _ready = true; _refresh.Start(); UpdateStatus();
         }
         catch (Exception restartException) when (restartException is IOException or
               UnauthorizedAccessException or SqliteException or InvalidDataException)
         {
            IndexProgress.Visibility = Visibility.Collapsed;
            ChangeIndexLocationButton.IsEnabled = false;
            Footer.Text = DeskLanguage.Text("原库未切换，但暂无法恢复监听，请重开应用。", "The location did not change, but monitoring could not resume. Reopen the app.");
            DatabaseSize.Text = restartException.Message;
         }
         // Runs whether or not the restart worked. The warning reports the original move error,
         // not the restart error.
         IsEnabled = true; _movingIndex = false;
         PromptWindow.ShowWarning(this, DeskLanguage.Text("未能切换索引目录，原位置不变", "Could not switch index folders; the original location is unchanged"), ex.Message);
         return;
      }
      IsEnabled = true;
      if (cleanupErrors.Count > 0)
         PromptWindow.ShowStorageCleanupWarning(this, cleanupErrors);
      PromptWindow.ShowNotice(this, DeskLanguage.Text("索引库已迁移", "Indexes moved"), DeskLanguage.Text("应用将退出。重新打开即可使用原有索引和断点，无需手工复制。", "The app will close. Reopen it to use the relocated indexes and scan checkpoints."));
      // `_movingIndex` must be false before Close, because the Closing handler cancels any close
      // while a move is flagged.
      _movingIndex = false; Close();
   }

   /// <summary>
   /// Navigation buttons carry their page name in Uid. While the index is still opening at startup,
   /// the click is only remembered in `_startupPage`, and OnFirstRender shows that page once the
   /// index is ready.
   /// </summary>
   private void Navigate(object sender, RoutedEventArgs e)
   {
      string page = ((Button)sender).Uid;
      if (_openingIndex) { _startupPage = page; return; }
      ShowPage(page);
   }

   /// <summary>
   /// Local tool panes are created on first request and cached in their fields. Any page name other
   /// than "Checkup" or "Scrubber" maps to the evidence tool.
   /// </summary>
   private LocalToolPane GetLocalTool(string page)
   {
      if (page == "Checkup")
         return _checkup ??= CreateLocalTool("file-checkup");
      if (page == "Scrubber")
         return _scrubber ??= CreateLocalTool("metadata-scrubber");
      return _evidence ??= CreateLocalTool("evidence-timeline");
   }

   /// <summary>
   /// A new pane is added to the LocalTools panel collapsed. ShowPage decides which cached pane is
   /// visible.
   /// </summary>
   private LocalToolPane CreateLocalTool(string slug)
   {
      var pane = new LocalToolPane(slug, _demo) { Visibility = Visibility.Collapsed };
      LocalTools.Children.Add(pane);
      return pane;
   }

   /// <summary>
   /// The OCR pane is created once and kept as OcrPage.Content. Later calls return the same
   /// instance, and the constructor flag is true in demo mode.
   /// </summary>
   private OcrRecognitionPane EnsureOcrPane()
   {
      if (OcrPage.Content is OcrRecognitionPane ocr) return ocr;
      ocr = new(_demo is not null);
      OcrPage.Content = ocr;
      return ocr;
   }

   private void OpenWebsite(object sender, RoutedEventArgs e) =>
      OpenExternalLink(DeskContact.Site, DeskLanguage.Text("无法打开官网", "Could not open the website"));

   /// <summary>
   /// The event is marked handled so the hyperlink does not also attempt its own navigation.
   /// </summary>
   private void OpenContactEmail(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
   {
      e.Handled = true;
      OpenExternalLink(DeskContact.MailUri, DeskLanguage.Text("无法打开邮件应用", "Could not open the email app"));
   }

   /// <summary>
   /// DeskLog.Folder can be null or not yet created. In that case the user gets a "try later"
   /// notice instead of a shell error.
   /// </summary>
   private void OpenLogFolder(object sender, RoutedEventArgs e)
   {
      string? folder = DeskLog.Folder;
      if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
      {
         PromptWindow.ShowWarning(this,
            DeskLanguage.Text("日志目录尚未生成", "The log folder is not available yet"),
            DeskLanguage.Text("程序运行过程中会自动创建日志目录，稍后再试。",
               "The log folder is created while the app runs. Try again later."));
         return;
      }
      OpenExternalLink(folder, DeskLanguage.Text("无法打开日志目录", "Could not open the log folder"));
   }

   /// <summary>
   /// UseShellExecute hands the value to the Windows shell, so the same call opens a web address, a
   /// mail link or a folder. Only InvalidOperationException and Win32Exception become a warning
   /// under the given title.
   /// </summary>
   private void OpenExternalLink(string uri, string errorTitle)
   {
      try
      {
         Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
      }
      catch (Exception ex) when (ex is InvalidOperationException
         or System.ComponentModel.Win32Exception)
      {
         PromptWindow.ShowWarning(this, errorTitle, ex.Message);
      }
   }

   /// <summary>
   /// Central page switch. A page is refused when the access policy forbids it or before the index
   /// is ready. Leaving Passwords locks the vault, and leaving Credentials or Video tells that page
   /// it lost focus. The method then sets visibility for every host and restyles the navigation
   /// buttons. About, OCR, Passwords, Credentials, the local tools, Body and Video own their
   /// content, so for them it bumps `_queryVersion` to drop any pending file query and returns.
   /// Search, Recent, Disk and Roots share the file results panel and finish by reloading rows.
   /// </summary>
   private void ShowPage(string page)
   {
      if (_access is not null && ((page is "Search" or "Body" or "Video" or "Roots" &&
          !_access.CanSearchIndex) || (page is "Recent" or "Disk" or "Checkup" or
          "Scrubber" or "Evidence" && !_access.CanUseUtilityPages)))
         return;
      // Clicking Passwords again while already on it is ignored, so the vault is not locked and
      // re-entered by a repeated click.
      if (!_ready || (_page == "Passwords" && page == "Passwords")) return;
      if (_page == "Passwords") Passwords.LockVault();
      if (_page == "Credentials" && page != "Credentials") CredentialsPage.LeavePage();
      if (_page == "Video" && page != "Video") VideoSearch.LeavePage();
      _page = page;
      // The drill-down folder of Recent is reset on every switch, so returning to Recent starts
      // from the full list.
      _recentFolder = null;
      _debounce.Stop();
      bool body = page == "Body",
           video = page == "Video",
           ocr = page == "Ocr",
           about = page == "About",
           passwords = page == "Passwords",
           credentials = page == "Credentials",
           local = page is "Checkup" or "Scrubber" or "Evidence";
      LocalToolPane? localTool = local ? GetLocalTool(page) : null;
      // FilePage hosts Search, Recent, Disk and Roots, and is collapsed whenever another page
      // takes the content area.
      FilePage.Visibility = body || video || ocr || about || passwords ||
         credentials || localTool is not null ? Visibility.Collapsed : Visibility.Visible;
      BodySearch.Visibility = body ? Visibility.Visible : Visibility.Collapsed;
      VideoSearch.Visibility = video ? Visibility.Visible : Visibility.Collapsed;
      OcrPage.Visibility = ocr ? Visibility.Visible : Visibility.Collapsed;
      Passwords.Visibility = passwords ? Visibility.Visible : Visibility.Collapsed;
      CredentialsPage.Visibility = credentials ? Visibility.Visible : Visibility.Collapsed;
      AboutPage.Visibility = about ? Visibility.Visible : Visibility.Collapsed;
      if (_checkup is not null) _checkup.Visibility = ReferenceEquals(localTool, _checkup) ? Visibility.Visible : Visibility.Collapsed;
      if (_scrubber is not null) _scrubber.Visibility = ReferenceEquals(localTool, _scrubber) ? Visibility.Visible : Visibility.Collapsed;
      if (_evidence is not null) _evidence.Visibility = ReferenceEquals(localTool, _evidence) ? Visibility.Visible : Visibility.Collapsed;
      foreach (Button button in new[] { SearchNav, RootsNav, BodyNav, VideoNav, OcrNav, RecentNav, DiskNav, CheckupNav, ScrubberNav, CredentialsNav, PasswordsNav, EvidenceNav, AboutNav })
      {
         // The button whose Uid equals the new page gets the filled style; every other button gets
         // the light style.
         button.Background = button.Uid == page ? new SolidColorBrush(Color.FromRgb(37, 99, 235)) : new SolidColorBrush(Color.FromRgb(238, 244, 255));
         button.Foreground = button.Uid == page ? Brushes.White : new SolidColorBrush(Color.FromRgb(29, 78, 216));
      }
      // These pages run no file query. The version bump only invalidates results still in flight
      // from the previous page.
      if (about || ocr || passwords || credentials) { _queryVersion++; if (passwords) Passwords.EnterPage(); if (ocr) EnsureOcrPane().FocusInput(); return; }
      if (localTool is not null)
      {
         _queryVersion++;
         // Loads the pane's web content with the shared webview profile folder. The task is
         // discarded, so the switch returns immediately.
         localTool.EnsureLoadedAsync(_webProfile);
         return;
      }
      if (body) { _queryVersion++; BodySearch.EnterPage(); return; }
      if (video) { _queryVersion++; VideoSearch.EnterPage(); return; }
      SearchTools.Visibility = page == "Search" ? Visibility.Visible : Visibility.Collapsed;
      RecentTools.Visibility = page == "Recent" ? Visibility.Visible : Visibility.Collapsed;
      DiskTools.Visibility = page == "Disk" ? Visibility.Visible : Visibility.Collapsed;
      bool fileSearch = page == "Search";
      // Must run before the host visibilities below, because it decides which pair of hosts
      // currently holds the results panel and the root list.
      ArrangeFileSearchTabs(fileSearch);
      // On Roots, the root list and the storage panel are shown together, outside the search tabs.
      OtherRootsHost.Visibility = IndexStoragePanel.Visibility = page == "Roots" ? Visibility.Visible : Visibility.Collapsed;
      OtherResultsHost.Visibility = page is "Recent" or "Disk" ? Visibility.Visible : Visibility.Collapsed;
      Actions.Visibility = page == "Roots" ? Visibility.Collapsed : Visibility.Visible;
      SearchIndexStatus.Visibility = fileSearch ? Visibility.Visible : Visibility.Collapsed;
      Footer.Visibility = fileSearch ? Visibility.Collapsed : Visibility.Visible;
      (PageTitle.Text, PageSubtitle.Text) = page switch
      {
         "Recent" => (DeskLanguage.Text("最近变化", "Recent Changes"), DeskLanguage.Text("看看自上次标记已查看以来，哪些文件和目录出现了。", "See which files and folders have appeared since you marked your changes as seen.")),
         "Disk" => (DeskLanguage.Text("磁盘空间", "Disk Space"), _demo is null ? DeskLanguage.Text("先看哪个盘快满了，再定位占用空间的目录和文件。", "See which drives are running low and locate large files.") : DeskLanguage.Text("演示只统计示例文件，不读取实际磁盘容量。", "Demo mode shows sample files only, not the capacity of your drives.")),
         "Roots" => (DeskLanguage.Text("索引范围", "Indexed Locations"), _demo is null ? DeskLanguage.Text("零提权自动识别 SSD/HDD 并匹配最优并发，支持 NTFS 日志秒级增量补查，只索引你添加的范围。", "Auto-detects SSD/HDD without elevation for optimal concurrency, catches up via NTFS journal in seconds, and indexes only what you add.") : DeskLanguage.Text("演示只索引内置示例目录。", "Only the built-in sample folder is indexed.")),
         _ => (DeskLanguage.Text("搜索文件", "File Search"), DeskLanguage.Text("SSD 盘首次建库通常几十秒，机械盘看机器和文件数量；建好以后百万级文件名毫秒直达，跨盘、不区分大小写。", "First indexing: seconds on an SSD, longer on a hard drive depending on the machine and file count. After that, millions of filenames in milliseconds — across drives, case-insensitive.")),
      };
      // Clears the previous page's rows so they do not show while the new query runs.
      Results.ItemsSource = null;
      if (fileSearch)
      {
         FileHitsTab.IsSelected = true;
         SearchBox.Focus();
         _ = RefreshFileCoverage();
      }
      // Entering Disk always resets to the largest-files view and refreshes the drive cards.
      if (page == "Disk") { _diskMode = "files"; LoadDrives(); }
      if (page == "Roots") _ = RefreshIndexDetails();
      // The task is discarded; LoadRows catches its own SQLite errors.
      _ = LoadRows();
   }

   /// <summary>
   /// ResultsPanel and RootsList are single elements that can have only one parent. They are
   /// detached from one pair of ContentControl hosts before being attached to the other. Whether
   /// SearchResultsHost has content tells which pair owns them now, so repeating a call with the
   /// same argument changes only the tab visibility.
   /// </summary>
   private void ArrangeFileSearchTabs(bool search)
   {
      if (search && SearchResultsHost.Content is null)
      {
         OtherResultsHost.Content = null;
         OtherRootsHost.Content = null;
         SearchResultsHost.Content = ResultsPanel;
         SearchRootsHost.Content = RootsList;
      }
      else if (!search && SearchResultsHost.Content is not null)
      {
         SearchResultsHost.Content = null;
         SearchRootsHost.Content = null;
         OtherResultsHost.Content = ResultsPanel;
         OtherRootsHost.Content = RootsList;
      }
      FileSearchTabs.Visibility = search ? Visibility.Visible : Visibility.Collapsed;
   }

   /// <summary>
   /// True when the root list is on screen. UpdateFileIndexTabs builds root rows only then.
   /// </summary>
   private bool ShowingIndexLocations => _page == "Roots" ||
      (_page == "Search" && FileDirectoriesTab.IsSelected);

   /// <summary>
   /// Only selection changes raised by the tab control itself count. SelectionChanged also bubbles
   /// up from the lists inside the tabs, and the OriginalSource check filters those out. The action
   /// bar is shown only on the hits tab.
   /// </summary>
   private async void FileSearchTabChanged(object sender, SelectionChangedEventArgs e)
   {
      if (!_ready || _page != "Search" || e.OriginalSource != FileSearchTabs) return;
      Actions.Visibility = FileHitsTab.IsSelected ? Visibility.Visible : Visibility.Collapsed;
      UpdateFileIndexTabs();
      if (FileDirectoriesTab.IsSelected) await RefreshIndexDetails();
      if (FileIssuesTab.IsSelected) await RefreshFileCoverage();
   }

   /// <summary>
   /// Reads the skipped-folder records from the last completed check. `_loadingCoverage` stops the
   /// timer and tab switches from overlapping reads. The timestamp is taken at the start, so the
   /// timer's five-second gap is counted from when the read began. Results are applied only if the
   /// window is still ready and on the same index.
   /// </summary>
   private async Task RefreshFileCoverage()
   {
      if (!_ready || _index is not { } index || _loadingCoverage) return;
      _loadingCoverage = true;
      _coverageDirty = false;
      _lastCoverageRefresh = Stopwatch.GetTimestamp();
      if (FileIssueRows.ItemsSource is null)
         FileIssuesSummary.Text = DeskLanguage.Text("正在读取上次核对记录…", "Reading the last check results…");
      try
      {
         List<CoverageIssue> issues = await ReadFileIndexAsync(index.ReadCoverageIssues);
         if (!_ready || !ReferenceEquals(_index, index)) return;
         // The tab header shows skipped folders summed across all records. For example, records
         // with 3 and 12 skipped folders give "Not indexed (15)".
         long total = issues.Sum(issue => issue.SkippedFolders);
         FileIssueRows.ItemsSource = issues;
         FileIssuesTab.Header = DeskLanguage.Text($"未索引（{total:N0}）", $"Not indexed ({total:N0})");
         FileIssuesSummary.Text = issues.Count == 0
            ? DeskLanguage.Text("没有记录到跳过的目录。这不代表所有范围都已扫完，请同时查看「索引进度」。", "No skipped folders were recorded. This does not mean every location has been scanned; see Index progress.")
            : DeskLanguage.Text("以下为最近一次核对时因 Windows 权限不足（如系统保护目录）安全跳过的目录数，不含待扫或主动排除的目录。只要系统权限未变，手动重扫仍会跳过这些目录，不影响正常个人文件搜索。", "Counts folders safely skipped due to Windows permissions (such as protected system folders) during the last completed check. Pending and excluded folders are not included. Unless permissions change, manual re-scans will still skip them without affecting normal file search.");
      }
      catch (SqliteException ex)
      {
         if (!_ready || !ReferenceEquals(_index, index)) return;
         FileIssueRows.ItemsSource = null;
         FileIssuesTab.Header = DeskLanguage.Text("未索引", "Not indexed");
         FileIssuesSummary.Text = DeskLanguage.Text("无法读取未索引记录：" + ex.Message,
            "Could not read skipped folders: " + ex.Message);
      }
      finally { _loadingCoverage = false; }
   }

   /// <summary>
   /// While any scan runs, the footer shows the first scan in the dictionary's enumeration order, a
   /// count of the others and the scan's reason. The progress bar follows its percentage and is
   /// indeterminate when no percentage is known. With three roots scanning, the footer reads "root
   /// · description · 2 other locations in progress". When nothing scans, it shows the number of
   /// roots and the state of the last entry in enumeration order.
   /// </summary>
   private void UpdateStatus()
   {
      if (_scans.Count > 0)
      {
         var (root, scan) = _scans.First();
         Footer.Text = $"{root} · {DescribeScan(scan)}{(_scans.Count > 1 ? DeskLanguage.Text($" · 另有 {_scans.Count - 1} 处正在处理", $" · {_scans.Count - 1} other locations in progress") : "")}{(scan.Reason is { } reason ? "\n" + DescribeIndexReason(reason) : "")}";
         IndexProgress.Visibility = Visibility.Visible;
         IndexProgress.IsIndeterminate = scan.Percent is null;
         IndexProgress.Value = scan.Percent ?? 0;
      }
      else
      {
         Footer.Text = _states.Count == 0 ? DeskLanguage.Text("尚未添加索引范围", "No indexed locations") : DeskLanguage.Text($"{_states.Count} 个索引范围 · {_states.Values.Last()}", $"Indexed locations: {_states.Count} · {_states.Values.Last()}");
         IndexProgress.Visibility = Visibility.Collapsed;
         IndexProgress.IsIndeterminate = false;
      }
      UpdateFileIndexTabs();
   }

   /// <summary>
   /// Refreshes the root-count header and the root rows, which are sorted by path. A running scan's
   /// live description replaces a root's stored state. A root's scan button is enabled only for a
   /// writable index with no scan running anywhere. Progress rows are rebuilt only when the Search
   /// page's progress tab is selected. While a clear runs, that root reads "Clearing index…" and
   /// every progress row's scan button is disabled.
   /// </summary>
   private void UpdateFileIndexTabs()
   {
      if (_page == "Search") FileDirectoriesTab.Header = DeskLanguage.Text($"索引目录（{_states.Count}）", $"Indexed folders ({_states.Count})");
      bool canWriteIndex = _access is null || _access.CanWriteIndex;
      if (ShowingIndexLocations)
         RootsList.ItemsSource = _states
            .OrderBy(pair => pair.Key)
            .Select(pair => new RootRow(
               pair.Key,
               _scans.TryGetValue(pair.Key, out ScanProgress? scan)
                  ? DescribeScan(scan) : pair.Value,
               DescribeScope(pair.Key),
               DescribeReconciliation(pair.Key, scan),
               canWriteIndex && _scans.Count == 0))
            .ToArray();
      if (_page != "Search" || !FileProgressTab.IsSelected) return;
      FileProgressSummary.Text = _states.Count == 0 ? DeskLanguage.Text("尚未添加索引范围。", "No indexed locations yet.") : DeskLanguage.Text("按范围显示核对、扫描和监听状态。扫描期间，已经入库的文件仍可搜索。", "Check, scan and monitoring status by location. Entries already stored remain searchable while a scan runs.");
      FileProgressRows.ItemsSource = _states.OrderBy(p => p.Key)
         .Select(p => new
         {
            Root = p.Key,
            State = string.Equals(p.Key, _clearingRoot, StringComparison.OrdinalIgnoreCase)
               ? DeskLanguage.Text("正在清除索引…", "Clearing index…")
               : _scans.TryGetValue(p.Key, out ScanProgress? scan)
                  ? DescribeScan(scan) + (scan.Reason is { } reason ? "\n" + DescribeIndexReason(reason) : "") : p.Value,
            CanScan = canWriteIndex && _clearingRoot is null
         }).ToArray();
   }

   /// <summary>
   /// The root comes from the button's Tag. The request is ignored while any scan or clear is
   /// running, which matches the CanScan rules used for the rows. The state text changes only if
   /// the index accepts the request.
   /// </summary>
   private void RequestScopeScan(object sender, RoutedEventArgs e)
   {
      if (sender is not Button { Tag: string root } || _index is not { } index ||
          _scans.Count > 0 || _clearingRoot is not null) return;
      if (index.RequestFullScan(root))
      {
         _states[root] = DeskLanguage.Text("已请求手动核对 · 等待启动", "Manual check requested · Waiting to start");
         UpdateStatus();
      }
   }

   /// <summary>
   /// Only one clear runs at a time. `_clearingRoot` marks it, which shows the clearing label and
   /// disables scan buttons. On success the root is removed from all three maps and the details are
   /// reread. On failure the maps are left untouched and only the marker is cleared.
   /// </summary>
   private async void ClearScopeClicked(object sender, RoutedEventArgs e)
   {
      if (sender is not Button { Tag: string root } || _index is not { } index ||
          _clearingRoot is not null) return;
      if (!PromptWindow.ConfirmClearIndexScope(this, root)) return;
      _clearingRoot = root;
      UpdateStatus();
      try
      {
         await index.RemoveRootAsync(root);
         _states.Remove(root);
         _scans.Remove(root);
         _reconciliations.Remove(root);
         _coverageDirty = true;
         _clearingRoot = null;
         UpdateStatus();
         await RefreshIndexDetails();
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            SqliteException or InvalidDataException)
      {
         _clearingRoot = null;
         UpdateStatus();
         PromptWindow.ShowWarning(this, DeskLanguage.Text("无法清除索引范围", "Could not clear indexed location"), ex.Message);
      }
   }

   /// <summary>
   /// A running scan's reason comes first. Otherwise the last completed reconciliation is shown,
   /// its start converted from Unix seconds to local time. If there is neither, the result is null,
   /// which the nullable RootRow field carries.
   /// </summary>
   private string? DescribeReconciliation(string root, ScanProgress? scan)
   {
      if (scan?.Reason is { } reason) return DescribeIndexReason(reason);
      if (!_reconciliations.TryGetValue(root, out Reconciliation? completed)) return null;
      var time = DateTimeOffset.FromUnixTimeSeconds(completed.Started).ToLocalTime();
      return DeskLanguage.Text($"最近一次完整核对（{time:yyyy-MM-dd HH:mm}）：{completed.Reason}",
         $"Last full check ({time:yyyy-MM-dd HH:mm}): {DeskLanguage.IndexReasonInEnglish(completed.Reason)}");
   }

   private static string DescribeIndexReason(string reason) =>
      DeskLanguage.Text("原因：" + reason, "Reason: " + DeskLanguage.IndexReasonInEnglish(reason));

   /// <summary>
   /// Returns empty text until RefreshIndexDetails has loaded details once. A root missing from
   /// Scopes shows zero files, folders and bytes.
   /// </summary>
   private string DescribeScope(string root)
   {
      if (_indexDetails is null) return "";
      ScopeTotals scope = _indexDetails.Scopes.GetValueOrDefault(root) ?? new(0, 0, 0);
      return DeskLanguage.Text($"已入库：{scope.Files:N0} 个文件 · {scope.Folders:N0} 个子目录 · 文件大小合计 {DiskSize.Format(scope.Bytes)}",
         $"Indexed: {scope.Files:N0} files · {scope.Folders:N0} subfolders · {DiskSize.Format(scope.Bytes)} total");
   }

   /// <summary>
   /// Loads per-root totals and storage size off the UI thread. `_loadingDetails` prevents
   /// overlapping reads, and the timestamp feeds the timer's 5 or 15 second spacing. The
   /// placeholder text appears only before the first successful load. On success UpdateStatus
   /// rebuilds the root rows so DescribeScope shows the new totals.
   /// </summary>
   private async Task RefreshIndexDetails()
   {
      if (!_ready || _index is not { } index || _loadingDetails) return;
      _lastDetailsRefresh = Stopwatch.GetTimestamp();
      _loadingDetails = true;
      if (_indexDetails is null) DatabaseSize.Text = DeskLanguage.Text("正在读取索引统计…", "Reading index statistics…");
      try
      {
         IndexDetails details = await ReadFileIndexAsync(index.ReadDetails);
         if (!_ready || !ReferenceEquals(_index, index)) return;
         _indexDetails = details;
         DatabaseSize.Text = DeskLanguage.Text("索引文件合计：" + DiskSize.Format(details.StorageBytes) + "（含数据库辅助文件）",
            "Total index size: " + DiskSize.Format(details.StorageBytes) + " (including database support files)");
         UpdateStatus();
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            SqliteException)
      {
         if (_ready && ReferenceEquals(_index, index))
            DatabaseSize.Text = DeskLanguage.Text("无法读取索引统计：" + ex.Message, "Could not read index statistics: " + ex.Message);
      }
      finally { _loadingDetails = false; }
   }

   /// <summary>
   /// The English text is compact: phase, searchable count, optional percent, either the remaining
   /// time or a counting note, and elapsed seconds. The Chinese text reads EstimatedTotal whenever
   /// Percent has a value. If processed items exceed that estimate, it drops the percentage. For
   /// example, 12,000 processed against an estimate of 10,000 reports "over the original estimate".
   /// </summary>
   private static string DescribeScan(ScanProgress scan)
   {
      TimeSpan elapsed = Stopwatch.GetElapsedTime(scan.Started);
      if (DeskLanguage.IsEnglish)
      {
         string text = $"{scan.Phase} · {scan.Processed:N0} items searchable now";
         if (scan.Percent is { } percent) text += $" · About {percent:0}%";
         if (scan.Remaining is { } remaining) text += $" · About {remaining.TotalSeconds:0} s remaining";
         else if (scan.Counting) text += " · Counting items";
         return text + $" · {elapsed.TotalSeconds:0} s elapsed";
      }
      int minutes = (int)elapsed.TotalMinutes;
      // For example, 125 seconds elapsed shows as 2 minutes 5 seconds; under one minute only
      // seconds are shown.
      string time = minutes > 0 ? $"{minutes} 分 {elapsed.Seconds} 秒" : $"{elapsed.Seconds} 秒";
      if (scan.Percent is { } known)
      {
         long total = scan.EstimatedTotal!.Value;
         if (scan.Processed > total)
            return $"{scan.Phase} · 已可搜索 {scan.Processed:N0} 项（超过原估算 {total:N0} 项）";
         string eta = scan.Remaining is { } remaining
            ? "预计还需 " + DescribeRemaining(remaining)
            : scan.Processed >= total ? "已达到原估算总量，继续扫描" : "正在估算剩余时间";
         return $"{scan.Phase} · 约 {(int)known}% · 已可搜索 {scan.Processed:N0} 项 / 约 {total:N0} 项 · {eta}";
      }
      // Adds a counting note while totals are counted. It adds a "cannot estimate" note when no
      // estimate exists, except during the finishing phase.
      string estimateNote = scan.Counting ? " · 正在统计总量，随后显示百分比"
         : scan.Phase != "正在完成索引" && scan.EstimatedTotal is null ? " · 暂无法估时" : "";
      return $"{scan.Phase} · 已可搜索 {scan.Processed:N0} 项{estimateNote} · 已用 {time}";
   }

   /// <summary>
   /// Bands the remaining time as follows. Under 10 s gets a fixed phrase. Under a minute rounds up
   /// to 5 s steps, so 23 s shows 25. Under an hour rounds up to whole minutes, so 4.2 min shows 5.
   /// Anything longer shows hours with one decimal.
   /// </summary>
   private static string DescribeRemaining(TimeSpan remaining)
   {
      if (remaining.TotalSeconds < 10) return "不到 10 秒";
      if (remaining.TotalMinutes < 1) return $"约 {Math.Ceiling(remaining.TotalSeconds / 5) * 5:0} 秒";
      if (remaining.TotalHours < 1) return $"约 {Math.Ceiling(remaining.TotalMinutes):0} 分钟";
      return $"约 {remaining.TotalHours:0.0} 小时";
   }

   /// <summary>
   /// Runs the file query for the current page. Pages with their own content return at once. All
   /// inputs are captured on the UI thread before the read starts. Roots and an empty search only
   /// show guidance. Otherwise the query runs through ReadFileIndexAsync, and its rows are applied
   /// only if `_queryVersion` still equals this request, so a newer keystroke or page switch always
   /// wins.
   /// </summary>
   private async Task LoadRows()
   {
      if (!_ready || _page is "Body" or "Checkup" or "Scrubber" or "Credentials" or "Passwords" or "About") return;
      if (_index is not { } index) return;
      int request = ++_queryVersion;
      string mode = _diskMode, page = _page;
      // The delete column is shown only for a writable index, and only on Search or the Disk
      // largest-files view.
      Results.SetDeleteVisible((_access is null || _access.CanWriteIndex) &&
         (page == "Search" || (page == "Disk" && mode == "files")));
      Results.SetTimeHeader(page == "Recent" ? DeskLanguage.Text("发现时间", "Discovered") : DeskLanguage.Text("修改时间", "Modified"));
      string query = SearchBox.Text.Trim();
      long since = _since;
      bool grouped = GroupRecent.IsChecked == true,
           includeFolders = IncludeRecentFolders.IsChecked == true;
      string? folder = _recentFolder;
      BackToRecent.Visibility = folder is null ? Visibility.Collapsed : Visibility.Visible;
      UpdateStatus();
      string hint = page switch
      {
         "Roots" => DeskLanguage.Text("不会自动全扫或续扫。需要时点击对应范围的「手动核对 / 续扫」。文件大小只统计已入库文件。", "Full scans do not restart automatically. Select Check / Resume scan when needed. Sizes include indexed files only."),
         "Recent" => folder is null ? (grouped ? DeskLanguage.Text("双击合并行查看明细。大小是本组新增文件的合计，不是整个目录的占用。", "Double-click a group for details. The size is the total of new files in the group, not the entire folder.") : DeskLanguage.Text("默认只显示新增文件。移动到索引范围内的文件也可能出现在这里。", "Shows new files by default. Files moved into an indexed location may appear here too.")) : DeskLanguage.Text(folder + " · 仅显示这个目录的新增文件，最多 200 条。", folder + " · Up to 200 new files in this folder."),
         "Disk" when mode == "suggestions" => DeskLanguage.Text("仅列出下载目录中超过 50 MB 且 30 天未修改的部分安装包或压缩包；不会删除文件。", "Lists certain installers and archives in Downloads that are at least 50 MB and unchanged for 30 days. Nothing is deleted."),
         "Disk" => DeskLanguage.Text("仅显示已索引范围内最大的 50 个文件，按逻辑大小排序。", "Shows the 50 largest indexed files, sorted by file size."),
         _ => DeskLanguage.Text("只搜已入库的文件名和目录名。用空格拆开片段，例如「合同 2024」；要查内容请用「正文搜索」。", "Searches indexed file and folder names only. Separate terms with spaces, for example: invoice 2024. Use Content Search to find text inside files.")
      };
      // The `is` pattern binds "Search" or "Recent" together, so the background-indexing note
      // needs a running scan and one of those two pages.
      SectionHint.Text = _scans.Count > 0 && page is "Search" or "Recent"
         ? hint + DeskLanguage.Text(" 索引仍在后台继续，已完成的部分现在就能搜索。", " Indexing continues in the background; completed items are already searchable.") : hint;
      if (page == "Roots" || (page == "Search" && query.Length == 0))
      {
         Results.ItemsSource = null;
         EmptyMessage.Text = _states.Count == 0 ? DeskLanguage.Text("先添加一个盘或目录，再开始查找。", "Add a drive or folder before searching.") : page == "Search" ? DeskLanguage.Text("输入你记得的文件名片段", "Enter part of a file name") : "";
         return;
      }
      try
      {
         // The previous selection is captured here and restored by path and group flag after the
         // reload, so periodic refreshes do not drop it.
         var oldItem = Results.SelectedItem as IndexedItem;
         if (page == "Disk") { Results.ItemsSource = null; EmptyMessage.Text = DeskLanguage.Text("正在读取索引…", "Reading the index…"); }
         // Search uses the trimmed text, and Recent uses the seen timestamp, grouping, folder
         // switch and drill-down folder. Any other page reaching this point is Disk, which lists
         // either suggestions or the largest files.
         var rows = await ReadFileIndexAsync(() => page switch
         {
            "Search" => index.Search(query), "Recent" => index.Recent(since, grouped, includeFolders, folder), _ => index.Space(mode == "suggestions")
         });
         if (!_ready || request != _queryVersion) return;
         Results.ItemsSource = rows;
         if (oldItem is not null)
            Results.SelectedItem = rows.Find(row => row.Path == oldItem.Path && row.IsGroup == oldItem.IsGroup);
         EmptyMessage.Text = rows.Count == 0 ? _states.Count == 0 ? DeskLanguage.Text("先添加一个盘或目录。", "Add a drive or folder first.") : page switch
         {
            "Search" => DeskLanguage.Text("已入库项目中暂无匹配。可在「索引进度」查看扫描状态。", "No matches in the index. See Index progress for scan status."), "Recent" => DeskLanguage.Text("暂无检测到的新文件或目录。", "No new files or folders detected."),
            _ => DeskLanguage.Text("当前索引中没有符合条件的项目。", "No indexed items meet the criteria.")
         } : "";
      }
      catch (SqliteException ex)
      {
         if (!_ready || request != _queryVersion) return;
         Results.ItemsSource = null;
         EmptyMessage.Text = DeskLanguage.Text("读取索引失败：" + ex.Message, "Could not read the index: " + ex.Message);
      }
   }

   /// <summary>
   /// Runs an index read on the thread pool and keeps its task in `_fileReads` until it finishes,
   /// so ChangeIndexLocation can await every read before moving the database. Callers run on the UI
   /// thread and the await resumes there, so both Add and Remove happen on that thread.
   /// </summary>
   private async Task<T> ReadFileIndexAsync<T>(Func<T> read)
   {
      var task = Task.Run(read);
      _fileReads.Add(task);
      try { return await task; }
      finally { _fileReads.Remove(task); }
   }

   /// <summary>
   /// Estimates the folder's entry count off the UI thread, shows advice based on it and asks for
   /// confirmation. It then registers the root with that count. `_addingRoot` blocks an index
   /// relocation while this is in progress, and the finally block always restores the button.
   /// </summary>
   private async void AddRoot(object sender, RoutedEventArgs e)
   {
      if (_demo is not null || !_ready || _index is not { } index) return;
      var picker = new Microsoft.Win32.OpenFolderDialog
      {
         Title = DeskLanguage.Text("选择要索引的盘或目录", "Select a drive or folder to index")
      };
      if (picker.ShowDialog(this) != true) return;
      string path = Path.TrimEndingDirectorySeparator(picker.FolderName);
      _addingRoot = true;
      AddRootButton.IsEnabled = false;
      AddRootButton.Content = DeskLanguage.Text("正在估算…", "Estimating…");
      try
      {
         long? count = await Task.Run(() => index.EstimateEntryCount(path));
         if (!_ready) return;
         // For example, 12,345 entries gives the longer advice, 200 gives "a few seconds", 0 gives
         // "nothing found", and a null count gives "could not estimate".
         string advice = count switch
         {
            { } n when n > 500 => DeskLanguage.Text($"约 {n:N0} 项，粗估几秒到几十秒，实际取决于磁盘和当前负载。", $"About {n:N0} items. This can take several seconds or longer, depending on disk speed and load."),
            { } n when n != 0 => DeskLanguage.Text($"约 {n:N0} 项，通常几秒内完成。", $"About {n:N0} items. This usually takes a few seconds."),
            { } _ => DeskLanguage.Text("未发现可索引项目，通常很快完成。", "No indexable items found. The scan should finish quickly."),
            _ => DeskLanguage.Text("未能快速确认总量，暂时无法可靠估时。范围越大、磁盘越慢，等待越久。", "Could not estimate the item count quickly. Larger locations and slower disks take longer.")
         };
         if (!PromptWindow.ConfirmIndex(this, path, advice)) return;
         index.AddRoot(path, count);
         _states[path] = DeskLanguage.Text("等待索引", "Waiting to index");
         // Switches to Roots so the new entry is visible. This page change does not start the
         // root's scan; whether AddRoot does is not determined here.
         ShowPage("Roots");
      }
      catch (OperationCanceledException) when (!_ready) { return; }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
      {
         if (_ready) PromptWindow.ShowWarning(this, DeskLanguage.Text("无法添加索引范围", "Could not add the indexed location"), ex.Message);
      }
      finally
      {
         _addingRoot = false;
         AddRootButton.Content = DeskLanguage.Text("+ 添加盘或目录", "+ Add Drive or Folder");
         AddRootButton.IsEnabled = true;
      }
   }

   /// <summary>
   /// Stores the current UTC time in milliseconds in invariant format, which is the value startup
   /// parses back. `_since` moves only after the write succeeds, so a failed write leaves the old
   /// baseline in place.
   /// </summary>
   private async void MarkSeen(object sender, RoutedEventArgs e)
   {
      try
      {
         long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
         File.WriteAllText(_seenFile, now.ToString(System.Globalization.CultureInfo.InvariantCulture));
         _since = now;
         _recentFolder = null;
         await LoadRows();
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
         PromptWindow.ShowWarning(this, DeskLanguage.Text("无法保存查看状态", "Could not mark changes as seen"), ex.Message);
      }
   }

   /// <summary>
   /// Compact mode shows only the CompactRoot drive; otherwise every fixed or removable drive is
   /// shown. A drive that is not ready, or whose space cannot be read, gets a placeholder card. The
   /// demo shows no cards.
   /// </summary>
   private void LoadDrives()
   {
      if (_demo is not null) return;
      var cards = new List<DriveCard>();
      foreach (DriveInfo drive in (_eCompact ? new[] { new DriveInfo(CompactRoot) } : DriveInfo.GetDrives()).Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable))
      {
         try
         {
            if (!drive.IsReady)
            {
               cards.Add(new(drive.Name, DeskLanguage.Text("总容量 —", "Total —"), DeskLanguage.Text("不可用", "Unavailable"), 0, "#64748B"));
               continue;
            }
            long total = drive.TotalSize, free = drive.AvailableFreeSpace;
            // A drive is low when free space is under 10% or under 5 GiB (5L << 30 = 5,368,709,120
            // bytes). A 1 TB drive with 60 GB free is at 6%, so it is low. A drive with zero total
            // is never low.
            bool low = total > 0 && ((double)free / total < .10 || free < 5L << 30);
            cards.Add(new(
               drive.Name,
               DeskLanguage.Text("总容量 " + DiskSize.Format(total), "Total " + DiskSize.Format(total)),
               (low ? DeskLanguage.Text("空间不足 · ", "Low space · ") : DeskLanguage.Text("剩余 ", "Free ")) + DiskSize.Format(free),
               total > 0 ? Math.Clamp(100.0 * (total - free) / total, 0, 100) : 0,
               low ? "#B45309" : "#2563EB"));
         }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
         {
            cards.Add(new(
               drive.Name,
               DeskLanguage.Text("总容量 —", "Total —"),
               DeskLanguage.Text("无法读取空间", "Could not read disk space"), 0, "#64748B"));
         }
      }
      DriveCards.ItemsSource = cards;
   }

   private async void RefreshClicked(object sender, RoutedEventArgs e)
   {
      _recentFolder = null;
      await LoadRows();
   }

   /// <summary>
   /// The button's Uid is the disk mode; LoadRows treats "suggestions" specially and everything
   /// else as the file list.
   /// </summary>
   private async void ChangeDiskMode(object sender, RoutedEventArgs e)
   {
      _diskMode = ((Button)sender).Uid;
      await LoadRows();
   }

   /// <summary>
   /// Each keystroke invalidates any query in flight and restarts the 170 ms debounce. The search
   /// runs on the debounce tick, only after typing pauses.
   /// </summary>
   private void SearchEdited(object sender, TextChangedEventArgs e)
   {
      if (!_ready) return;
      FileHitsTab.IsSelected = true;
      _queryVersion++;
      _debounce.Stop();
      _debounce.Start();
   }

   /// <summary>
   /// On another tab, the first Enter just switches to the hits tab. On the hits tab, Enter selects
   /// the first row if none is selected and activates it.
   /// </summary>
   private void SearchKey(object sender, KeyEventArgs e)
   {
      if (e.Key != Key.Enter) return;
      if (!FileHitsTab.IsSelected)
      {
         FileHitsTab.IsSelected = true;
         e.Handled = true;
         return;
      }
      if (Results.SelectedItem is null && Results.Items.Count > 0)
         Results.SelectedIndex = 0;
      Results.ActivateSelected();
      e.Handled = true;
   }

   /// <summary>
   /// Returns while any of the three buttons is still null, which can happen if the event fires
   /// while the window's XAML is loading.
   /// </summary>
   private void SelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      if (DetailsButton is null || LocateButton is null || CopyPathButton is null) return;
      bool hasSelection = Results.SelectedItem is IndexedItem;
      LocateButton.IsEnabled = CopyPathButton.IsEnabled = hasSelection;
      // The Details button is shown only for grouped rows, since ShowSelectedDetails acts only on
      // groups.
      DetailsButton.Visibility = Results.SelectedItem is IndexedItem
         { IsGroup: true } ? Visibility.Visible : Visibility.Collapsed;
   }

   private void ShowSelectedDetails(object sender, RoutedEventArgs e)
   {
      if (Results.SelectedItem is IndexedItem { IsGroup: true } item) ActivateResult(item);
   }
   private void LocateSelected(object sender, RoutedEventArgs e) => Results.LocateSelected();

   private void CopySelectedPath(object sender, RoutedEventArgs e) => Results.CopySelectedPath();

   /// <summary>
   /// `_recycling` keeps recycles to one at a time and also blocks window closing and index
   /// relocation. In normal mode the file goes to the Recycle Bin under this window's handle; in
   /// demo mode it is moved into a fresh folder under the demo data. Once the file is gone, its
   /// path is excluded from the index, hidden in content and video search, purged from both, and
   /// the rows are reloaded concurrently. `recycled` records whether the file actually left, so the
   /// error text can say how far it got.
   /// </summary>
   private async void RecycleFile(IndexedItem item)
   {
      if (_recycling || !_ready || _index is not { } index) return;
      _recycling = true;
      bool recycled = false;
      try
      {
         // A non-sample path in demo mode raises an IOException, so the same catch shows the
         // message.
         if (_demo is not null && !_demo.IsSampleFile(item.Path))
            throw new IOException(DeskLanguage.Text("演示模式只能移除示例文件。", "Only sample files can be removed in demo mode."));
         if (!PromptWindow.ConfirmRecycle(this, item.Path, _demo is not null)) return;
         if (_demo is null) RecycleBin.SendFile(item.Path, new System.Windows.Interop.WindowInteropHelper(this).Handle);
         else
         {
            // Each removal gets its own GUID-named folder, so samples with the same file name do
            // not collide.
            var folder = Directory.CreateDirectory(Path.Combine(_demo.Data, "Removed samples", Guid.NewGuid().ToString("N")));
            File.Move(item.Path, Path.Combine(folder.FullName, Path.GetFileName(item.Path)));
         }
         recycled = true;
         await Task.Run(() => index.ExcludeFile(item.Path));
         BodySearch.HideExcludedFile(item.Path);
         VideoSearch.HideExcludedFile(item.Path);
         await Task.WhenAll(Task.Run(() => BodySearch.PurgeFile(item.Path)),
            Task.Run(() => VideoSearch.PurgeFile(item.Path)), LoadRows());
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or COMException)
      {
         // Picks the message by how far the removal got: demo failure; file not recycled; recycled
         // and excluded with content cleanup pending; or recycled but the exclusion not saved.
         string action = _demo is not null ? DeskLanguage.Text("移除示例文件或更新演示索引失败。", "Could not remove the sample file or update the demo index.") :
            !recycled ? DeskLanguage.Text("文件未确认移入回收站，未主动修改索引。", "Windows did not confirm recycling the file. The index was not explicitly updated.") :
            index.IsFileExcluded(item.Path) ? DeskLanguage.Text("文件已移入回收站，原路径已排除；正文记录未能立即清理，可刷新正文索引重试。", "The file was recycled and its original path excluded. Refresh the content index to retry removing its content.") :
            DeskLanguage.Text("文件已移入回收站，但未能保存路径排除规则。请勿恢复到原路径，直到问题解决。", "The file was recycled, but the path exclusion could not be saved. Do not restore it to its original location until this is resolved.");
         PromptWindow.ShowWarning(this, DeskLanguage.Text("删除操作未全部完成", "Removal did not finish"), action + "\n" + ex.Message);
      }
      finally { _recycling = false; }
   }

   /// <summary>
   /// On Recent, a group row drills into its folder by setting `_recentFolder` and reloading. Any
   /// other row opens its location through the results control.
   /// </summary>
   private void ActivateResult(IndexedItem item)
   {
      if (_page == "Recent" && item.IsGroup)
      {
         _recentFolder = item.Path;
         Results.ItemsSource = null;
         _ = LoadRows();
         return;
      }
      Results.LocatePath(item.Path, item.IsDirectory);
   }
}
