/*
 * Builds the main window. The constructor chooses a per-mode data folder, configures the pages,
 * timers and keyboard shortcuts, and defers opening the file index until the first render. While
 * OnFirstRender opens the index off the UI thread, `_openingIndex` is set: navigation clicks are
 * deferred and a close cancels startup rather than closing mid-open. Afterwards the 850 ms
 * `_refresh` timer polls scan status, index details, coverage and the index's `_dirty` flag, and
 * the 170 ms `_debounce` timer delays queries after typing. DeskAccessState decides which pages
 * and write actions are enabled, and can open the index read-only so no scanning starts.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;

namespace Zentario.Desk;

public partial class MainWindow : Window
{
   private readonly string _seenFile, _webProfile;
   /// <summary>
   /// Display status per root, keyed case-insensitively so "C:\Data" and "c:\data" are the same
   /// root.
   /// </summary>
   private readonly Dictionary<string, string> _states = new(StringComparer.OrdinalIgnoreCase);
   /// <summary>
   /// Roots with a scan in progress. While this is non-empty, manual scans are refused and progress
   /// text replaces the stored state.
   /// </summary>
   private readonly Dictionary<string, ScanProgress> _scans = new(StringComparer.OrdinalIgnoreCase);
   /// <summary>
   /// Index reads in flight, awaited before the database is moved.
   /// </summary>
   private readonly HashSet<Task> _fileReads = [];
   /// <summary>
   /// Replaced by AttachIndex with the reconciliations stored in the current index.
   /// </summary>
   private Dictionary<string, Reconciliation> _reconciliations = new(StringComparer.OrdinalIgnoreCase);
   private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMilliseconds(850) },
                                    _debounce = new() { Interval = TimeSpan.FromMilliseconds(170) };
   private LocalToolPane? _checkup, _scrubber, _evidence;
   private string _page = "Search", _diskMode = "files";
   private readonly DemoWorkspace? _demo;
   private readonly bool _eCompact;
   private readonly string _profile;
   private readonly IndexMode _mode; private DeskAccessState? _access;
   private const string CompactRoot = "E:\\";
   private FileIndex? _index; private IndexDetails? _indexDetails;
   private long _lastDetailsRefresh;
   private bool _loadingDetails;
   private long _lastCoverageRefresh; private bool _loadingCoverage, _coverageDirty;
   private long _since;
   /// <summary>
   /// `_dirty` is an int so Interlocked can set and swap it across threads. `_queryVersion` tags
   /// each LoadRows call so stale results are dropped.
   /// </summary>
   private int _dirty, _queryVersion;
   private string? _startupPage, _recentFolder;
   private bool _ready, _openingIndex, _recycling;
   private string? _clearingRoot;
   private bool _movingIndex, _addingRoot;
   /// <summary>
   /// Assigned in OnFirstRender before `_ready` becomes true.
   /// </summary>
   private IndexLocation _indexLocation = null!;

   public MainWindow(IndexMode mode = IndexMode.Original) : this(mode, null) { }

   /// <summary>
   /// Only configures the window; the index itself opens after the first render. With demo set,
   /// data lives in the demo workspace and writes are limited to its samples. A null access means
   /// every feature is allowed.
   /// </summary>
   internal MainWindow(IndexMode mode, DemoWorkspace? demo, DeskAccessState? access = null)
   {
      InitializeComponent();
      ContactEmailLink.Inlines.Clear();
      ContactEmailLink.Inlines.Add(new Run(DeskContact.Email));
      ContactEmailLink.NavigateUri = new Uri(DeskContact.MailUri);
      _demo = demo;
      _access = access;
      _mode = mode;
      _eCompact = mode == IndexMode.ECompact;
      // The demo uses its own data folder. Otherwise data goes under LocalApplicationData in a
      // folder named after the mode, so each edition keeps separate settings and indexes.
      string local = Path.Combine(
         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zentario"),
         folderName = mode switch
      {
         IndexMode.ECompact   => "Desk-E-Compact",
         IndexMode.Compact    => "Desk-Compact",
         _                    => "Desk"
      },
      data = demo?.Data ?? Path.Combine(local, folderName);
      // On Compact's first run, three small settings files are copied from a sibling folder if
      // that folder exists. This happens only when the data folder does not yet exist, and with
      // overwrite off.
      if (demo is null && mode == IndexMode.Compact && !Directory.Exists(data))
      {
         string source = Path.Combine(local, "Desk-RapidOcrPreview");
         if (Directory.Exists(source))
         {
            Directory.CreateDirectory(data);
            foreach (string file in new[] { "index-location.json", "vault-location.txt", "seen.txt" })
            {
               string original = Path.Combine(source, file);
               if (File.Exists(original))
                  File.Copy(original, Path.Combine(data, file), overwrite: false);
            }
         }
      }
      _profile = data;
      AboutLogPath.Text = DeskLog.Folder is { } logFolder
         ? DeskLanguage.Text($"日志目录：{logFolder}", $"Log folder: {logFolder}")
         : "";
      ChangeIndexLocationButton.Visibility = (demo is null && !_eCompact)
         ? Visibility.Visible : Visibility.Collapsed;
      ChangeIndexLocationButton.IsEnabled = false;
      // The prefix is the passwords folder plus exactly one separator. Files inside it, such as
      // data\passwords\vault.db, match, while a sibling such as data\passwords-old does not.
      string passwords = Path.Combine(data, "passwords"),
             privatePrefix = Path.TrimEndingDirectorySeparator(passwords) + Path.DirectorySeparatorChar;
      Passwords.Configure(data, demo?.Vault);
      CredentialsPage.ConfigureDemo(demo);
      _webProfile = Path.Combine(data, "webview");
      Results.ItemActivated += ActivateResult;
      Results.FileDeletionRequested += RecycleFile;
      BodySearch.FileDeletionRequested += RecycleFile;
      PageTitle.Text = DeskLanguage.Text("搜索文件", "File Search");
      EmptyMessage.Text = DeskLanguage.Text("正在打开本地索引…", "Opening the local index…");
      // Search and add stay disabled until OnFirstRender has opened the index.
      SearchBox.IsEnabled = AddRootButton.IsEnabled = false;
      if (demo is not null)
      {
         Title = DeskLanguage.Text("ZentaRio Desk r66 · Try Demo · 仅限示例数据", "ZentaRio Desk r66 · Try Demo · Sample data only");
         AddRootButton.Visibility = Visibility.Collapsed;
      }
      else if (_eCompact)
      {
         Title = DeskLanguage.Text("ZentaRio Desk r28 · E 盘瘦身版", "ZentaRio Desk r28 · E Drive Compact Edition");
         AddRootButton.Visibility = Visibility.Collapsed;
      }
      else if (mode == IndexMode.Compact)
      {
         Title = DeskLanguage.Text("ZentaRio Desk r66 · 本地文件管家", "ZentaRio Desk r66 · Local File Manager");
      }
      OcrNav.Visibility = Visibility.Visible;
      if (demo is null)
      {
         // Outside demo mode the title becomes a plain name, replacing any edition title set
         // above. Ctrl+V on the OCR page pastes into the OCR pane, and key repeats are swallowed
         // without pasting again.
         Title = "ZentaRio Desk";
         PreviewKeyDown += async (_, e) =>
         {
             if (_page != "Ocr" || OcrPage.Content is not OcrRecognitionPane ocr ||
                 e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control) return;
             e.Handled = true;
             if (!e.IsRepeat) await ocr.PasteAsync();
         };
      }
      // Cancelled when the window closes during startup. It stops the index open, the compact
      // import and the tool warm-up.
      var startupStop = new CancellationTokenSource();
      // Runs at idle priority 3 s after startup begins. It creates the OCR pane and loads the
      // three local tools one after another, checking for cancellation between loads.
      var toolWarmup = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromSeconds(3) };
      toolWarmup.Tick += async (_, _) =>
      {
         toolWarmup.Stop();
         if (startupStop.IsCancellationRequested) return;
         EnsureOcrPane(); // keep weight/load cost off the first OCR click
         await GetLocalTool("Checkup").EnsureLoadedAsync(_webProfile);
         if (startupStop.IsCancellationRequested) return;
         await GetLocalTool("Scrubber").EnsureLoadedAsync(_webProfile);
         if (startupStop.IsCancellationRequested) return;
         await GetLocalTool("Evidence").EnsureLoadedAsync(_webProfile);
      };
      _seenFile = Path.Combine(data, "seen.txt");
      // Each tick refreshes the status while scanning. It rereads details when the root list is
      // visible, every 15 s during scans and every 5 s otherwise. It rereads coverage on Search
      // every 5 s when the data is dirty or the issues tab is open. It reloads rows after index
      // updates on Search or Recent. The exchange clears the flag even when no reload follows.
      _refresh.Tick += async (_, _) =>
      {
         if (_scans.Count > 0) UpdateStatus();
         TimeSpan detailsDelay = _scans.Count > 0 ? TimeSpan.FromSeconds(15) : TimeSpan.FromSeconds(5);
         if (ShowingIndexLocations &&
             Stopwatch.GetElapsedTime(_lastDetailsRefresh) >= detailsDelay)
            await RefreshIndexDetails();
         if (_page == "Search" &&
             (_coverageDirty || FileIssuesTab.IsSelected) &&
             Stopwatch.GetElapsedTime(_lastCoverageRefresh) >= TimeSpan.FromSeconds(5))
            await RefreshFileCoverage();
         if (Interlocked.Exchange(ref _dirty, 0) != 0 &&
             !_debounce.IsEnabled && _page is "Search" or "Recent")
            await LoadRows();
      };
      // One-shot: the timer stops itself so each typing pause produces a single query.
      _debounce.Tick += async (_, _) => { _debounce.Stop(); await LoadRows(); };
      // Ctrl+F focuses the search box of the content or video page; anywhere else it switches to
      // file search and selects the existing text.
      PreviewKeyDown += (_, e) =>
      {
          if (e.Key != Key.F || Keyboard.Modifiers != ModifierKeys.Control) return;
          if (_page == "Body") BodySearch.FocusSearch();
          else if (_page == "Video") VideoSearch.FocusSearch();
          else
          {
              ShowPage("Search");
              SearchBox.SelectAll();
          }
          e.Handled = true;
      };

      // Runs once, since it unsubscribes itself. If access forbids searching, no index is opened
      // and Passwords is shown instead. Otherwise it loads the location and the seen timestamp on
      // a worker thread and opens the index there. It then configures content and video search,
      // attaches events, starts or freezes scanning, and shows the deferred page. Startup errors
      // are shown in place of results.
      async void OnFirstRender(object? sender, EventArgs args)
      {
         ContentRendered -= OnFirstRender;
         _openingIndex = true;
         toolWarmup.Start();
         try
         {
            if (_access is { CanSearchIndex: false })
            {
               _ready = true;
               _refresh.Start();
               ApplyAccessPolicy();
               ShowPage("Passwords");
               return;
            }
            bool readOnlyIndex = _access is { CanWriteIndex: false };
            (IndexLocation location, FileIndex index, long since) = await Task.Run(() =>
            {
               IndexLocation startupLocation = demo is null && !_eCompact
                  ? IndexLocation.Load(data)
                  : new IndexLocation(data, []);
               long startupSince = File.Exists(_seenFile) &&
                  long.TryParse(File.ReadAllText(_seenFile), out long parsed)
                  ? parsed : 0;
               // A SqliteException with error code 5 is retried after 500 ms pauses for attempts 0
               // through 4. The sixth failure propagates, so there are at most six opens and about
               // 2.5 s of waiting.
               for (int attempt = 0; ; attempt++)
               {
                  startupStop.Token.ThrowIfCancellationRequested();
                  try { return (startupLocation, OpenFileIndex(startupLocation, readOnlyIndex), startupSince); }
                  catch (SqliteException ex) when (ex.SqliteErrorCode == 5 && attempt < 5)
                  { Thread.Sleep(500); }
               }
            });
            // `_index` is assigned before the cancellation check so the Closed handler can still
            // dispose it.
            _index = index;
            if (startupStop.IsCancellationRequested) return;
            _indexLocation = location;
            _since = since;
            // Content search skips files inside the passwords folder and paths the index has
            // excluded, such as recycled files.
            BodySearch.Configure(
               Path.Combine(location.Folder, "body"),
               path => path.StartsWith(privatePrefix, StringComparison.OrdinalIgnoreCase) || (_index?.IsFileExcluded(path) ?? false),
               demo?.Files, false,
               location.Contains,
               readOnlyIndex);
            VideoSearch.Configure(
               Path.Combine(location.Folder, "video"),
               path => path.StartsWith(privatePrefix, StringComparison.OrdinalIgnoreCase),
               false,
               location.Contains,
               readOnlyIndex,
               _webProfile);
            // The content watcher starts 800 ms later on the UI thread, and only if startup
            // completed and was not cancelled. It is skipped in demo and read-only modes.
            if (demo is null && !readOnlyIndex)
            _ = Task.Delay(800, startupStop.Token).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
            {
               if (_ready && !startupStop.IsCancellationRequested) BodySearch.StartWatching();
            }), TaskScheduler.Default);
            // On a compact index with no roots, the compact root's entries are imported read-only
            // from the main edition's index database instead of scanning.
            if (_eCompact && !readOnlyIndex && index.Roots().Length == 0)
            {
               Footer.Text = DeskLanguage.Text("正在从正式库只读导入 E 盘索引，不扫描文件…", "Importing the E drive index read-only, without scanning files…");
               await Task.Run(() => index.ImportCompactScope(
                  Path.Combine(IndexLocation.Load(Path.Combine(local, "Desk")).Folder, "index.db"),
                  CompactRoot, startupStop.Token));
               if (startupStop.IsCancellationRequested) return;
            }
            ProgramLocation.Text = demo is null
               ? Environment.ProcessPath ?? DeskLanguage.Text("无法取得程序路径", "Program path unavailable")
               : DeskLanguage.Text("演示模式不显示程序路径", "The program path is hidden in demo mode.");
            AttachIndex(index);
            if (demo is not null && index.Roots().Length == 0)
               index.AddRoot(demo.Files);
            // A read-only index never starts scans. Its roots just show a paused status.
            if (!readOnlyIndex) StartLocations(index);
            else ShowReadOnlyStatuses(index);
            _ready = true;
            SearchBox.IsEnabled = true;
            AddRootButton.IsEnabled = !readOnlyIndex;
            ChangeIndexLocationButton.IsEnabled = !readOnlyIndex;
            _refresh.Start();
            ApplyAccessPolicy();
            // Shows any page clicked during startup, or Search by default.
            string page = _startupPage ?? "Search";
            _startupPage = null;
            ShowPage(page);
         }
         catch (OperationCanceledException) when (startupStop.IsCancellationRequested) { }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException)
         {
            PageTitle.Text = DeskLanguage.Text("无法启动本地索引", "Could not start the local index");
            EmptyMessage.Text = ex.Message;
            Footer.Text = DeskLanguage.Text("未启动索引", "Index not started");
         }
         finally
         {
            // A close attempted during startup was cancelled by the Closing handler, so it is
            // reissued here once `_openingIndex` is clear.
            _openingIndex = false;
            if (startupStop.IsCancellationRequested) Close();
         }
      }
      ContentRendered += OnFirstRender;
      ApplyAccessPolicy();
      // Closing is deferred in several cases. During startup it cancels the startup work, and the
      // close is reissued later. It refuses during an index move, and during file encryption,
      // where it shows the Credentials page. It also refuses while a recycle runs or while content
      // or video search cannot close yet. Those two raise ShutdownReady, which calls Close again.
      Closing += (_, e) =>
      {
         if (_openingIndex)
         {
            e.Cancel = true; startupStop.Cancel(); return;
         }
         if (_movingIndex)
         {
            e.Cancel = true; return;
         }
         if (CredentialsPage.IsBusy)
         {
            e.Cancel = true; ShowPage("Credentials");
            PromptWindow.ShowNotice(this, DeskLanguage.Text("正在处理文件加密", "File encryption is busy"),
               DeskLanguage.Text("请等待处理结束，或点击「取消」后再退出。", "Wait for processing to finish, or select Cancel before exiting."));
            return;
         }
         e.Cancel = _recycling || !BodySearch.TryClose() || !VideoSearch.TryClose();
      };
      BodySearch.ShutdownReady += Close;
      VideoSearch.ShutdownReady += Close;
      // Final cleanup: stops the timers and warm-up, cancels startup, disposes the tool panes,
      // cancels OCR, locks the vault and disposes the index.
      Closed += (_, _) =>
      {
         _ready = false;
         ContentRendered -= OnFirstRender;
         toolWarmup.Stop();
         startupStop.Cancel();
         startupStop.Dispose();
         _refresh.Stop(); _debounce.Stop();
         _checkup?.Dispose(); _scrubber?.Dispose(); _evidence?.Dispose();
         (OcrPage.Content as OcrRecognitionPane)?.CancelRecognition();
         Passwords.LockVault(); _index?.Dispose();
      };
   }

   /// <summary>
   /// Only the Original edition waits for "Check / Resume scan"; the others scan in full on their own.
   /// </summary>
   private FileIndex OpenFileIndex(IndexLocation location, bool readOnly = false) => new(
      location.Folder, compact: _mode == IndexMode.ECompact, manualFullScans: _mode == IndexMode.Original,
      otherStorageFolders: location.Retained, readOnly: readOnly);

   /// <summary>
   /// Used instead of StartLocations when the index is read-only: roots are listed with a paused
   /// status and no scan starts.
   /// </summary>
   private void ShowReadOnlyStatuses(FileIndex index)
   {
      _states.Clear(); _scans.Clear();
      foreach (string root in index.Roots())
            _states[root] = DeskLanguage.Text("只读模式 · 暂停扫描与实时监听", "Read-only · Scanning and watching paused");
   }

   /// <summary>
   /// A null access enables everything. Add and relocate also require the index to be open. The
   /// licence card is hidden when there is no access state, or when it is authorized or demo;
   /// otherwise its banner text follows the startup mode and its failure flags.
   /// </summary>
   private void ApplyAccessPolicy()
   {
      bool canWrite = _access is null || _access.CanWriteIndex;
      bool canSearch = _access is null || _access.CanSearchIndex;
      bool canUtility = _access is null || _access.CanUseUtilityPages;
      bool canVaultWrite = _access is null || _access.CanWriteVault;
      bool canEncrypt = _access is null || _access.CanEncryptFiles;
      SearchNav.IsEnabled = canSearch;
      BodyNav.IsEnabled = canSearch;
      VideoNav.IsEnabled = canSearch;
      RootsNav.IsEnabled = canSearch;
      RecentNav.IsEnabled = canUtility;
      DiskNav.IsEnabled = canUtility;
      CheckupNav.IsEnabled = canUtility;
      ScrubberNav.IsEnabled = canUtility;
      EvidenceNav.IsEnabled = canUtility;
      CredentialsNav.IsEnabled = _access is null || _access.CanDecryptFiles;
      PasswordsNav.IsEnabled = _access is null || _access.CanReadVault;
      AboutNav.IsEnabled = true;
      AddRootButton.IsEnabled = _ready && canWrite;
      ChangeIndexLocationButton.IsEnabled = _ready && canWrite;
      Passwords.SetReadOnly(!canVaultWrite);
      CredentialsPage.SetDecryptOnly(!canEncrypt);
      bool showNotice = _access is null or { Mode: DeskStartupMode.Authorized or DeskStartupMode.Demo };
      LicenseCard.Visibility = showNotice ? Visibility.Collapsed : Visibility.Visible;
      if (!showNotice)
         LicenseBannerText.Text = _access!.Mode switch
      {
         DeskStartupMode.TrialFull => DeskLanguage.Text($"全功能试用 · 剩余 {_access!.DaysLeft} 天", $"Full trial · {_access!.DaysLeft} day(s) left"),
         DeskStartupMode.ReadOnlyGrace => DeskLanguage.Text("7 天试用已结束 · 仅保留只读查询与解密", "7-day trial ended · Read-only search, vault & decrypt"),
         _ => _access.ClockTampered ? DeskLanguage.Text("检测到系统时间异常 · 仅保留密码查看与文件解密", "System clock anomaly · Passwords and file decryption remain readable") :
              _access.TrialCorrupted ? DeskLanguage.Text("试用记录校验异常 · 仅保留密码查看与文件解密", "Trial verification error · Passwords and file decryption remain readable") :
              DeskLanguage.Text("授权状态异常 · 仅保留密码查看与文件解密", "License state error · Passwords and file decryption remain readable")
      };
   }

   /// <summary>
   /// After a successful activation, access is re-evaluated from disk and the policy reapplied. The
   /// index's read-only mode is set at open, so full indexing returns only after a restart, as the
   /// notice says.
   /// </summary>
   private void ActivateLicenseClicked(object sender, RoutedEventArgs e)
   {
      if (_access is null) return;
      if (PromptWindow.ActivateDesk(_access.DeviceCode, _access.InvalidLicense, _access.TryActivate, this, true, false) == DeskStartupMode.Authorized)
      {
         _access = LicenseActivation.EvaluateAccess(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
         ApplyAccessPolicy();
         PromptWindow.ShowNotice(this, DeskLanguage.Text("激活成功", "Activated"),
            DeskLanguage.Text("已验证永久设备授权。若刚处于只读或锁定模式，重启 ZentaRio Desk 即可恢复完整索引与监听功能。", "Permanent device license verified. Restart ZentaRio Desk to re-enable full indexing and live watching."));
      }
   }

   /// <summary>
   /// One root-list row. CanScan enables its manual scan button.
   /// </summary>
   private sealed record RootRow(string Path, string State, string Totals, string? Reconciliation, bool CanScan);

   /// <summary>
   /// One drive card. Used is the percentage 0–100 and Tone is the colour string for the bar.
   /// </summary>
   private sealed record DriveCard(string Title, string Capacity, string Detail, double Used, string Tone);
}
