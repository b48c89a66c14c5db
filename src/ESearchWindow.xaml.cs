/*
 * Hosts the comparison. On load it builds the benchmark on a worker thread, and each click runs
 * one comparison off the UI thread and shows the chosen result list. _busy and _closing let a
 * close request made during work cancel the shared token and wait. FinishWork then repeats the
 * close once the work has unwound.
 */
using System.ComponentModel;
using System.Windows;

namespace Zentario.Desk;

public partial class ESearchWindow : Window
{
    private readonly CancellationTokenSource _stop = new();
    private ESearchBenchmark? _benchmark;
    private SearchComparison? _last;
    private bool _busy, _closing;

    public ESearchWindow(string source)
    {
        InitializeComponent();
        // The build starts only once the window has loaded, using the source path given to the
        // constructor.
        Loaded += async (_, _) => await PrepareAsync(source);
    }

    private async Task PrepareAsync(string source)
    {
        _busy = true;
        CompareButton.IsEnabled = false;
        SnapshotStatus.Text = "正在复制当前正式 E 盘记录并生成候选查询索引…";
        var benchmark = new ESearchBenchmark();
        try
        {
            await Task.Run(() => benchmark.Build(source, _stop.Token));
            // The benchmark is kept only after a complete build. On cancellation or failure it is
            // disposed in the catch blocks instead, because OnClosing disposes only _benchmark.
            _benchmark = benchmark;
            CompareButton.IsEnabled = true;
            SnapshotStatus.Text = $"已隔离载入 {benchmark.EntryCount:N0} 条 E:\\ 索引。正式数据库未做任何写入。";
        }
        catch (OperationCanceledException) { benchmark.Dispose(); }
        catch (Exception error)
        {
            PromptWindow.ShowNotice(this, "未能准备 E 盘测速快照", error.Message);
            CompareButton.IsEnabled = false;
            benchmark.Dispose();
            // Close runs while _busy is still true, so OnClosing defers it, and FinishWork in the
            // finally block then closes the window for real.
            Close();
        }
        finally { FinishWork(); }
    }

    private async void CompareClicked(object sender, RoutedEventArgs e)
    {
        if (_benchmark is not { } benchmark || string.IsNullOrWhiteSpace(QueryBox.Text)) return;
        _busy = true;
        CompareButton.IsEnabled = false;
        Results.ItemsSource = null;
        Timing.Text = "两边各运行 8 次并取中位数；正在排序 100 行结果…";
        try
        {
            // The query text is read on the UI thread before the work moves to the pool.
            var query = QueryBox.Text;
            _last = await Task.Run(() => benchmark.Compare(query, _stop.Token));
            // Row counts are capped at 100 for display.
            Timing.Text = $"正式版 {_last.OriginalMs:F1} ms ｜ 紧凑整数版 {_last.CompactMs:F1} ms ｜ 返回前 {Math.Min(100, _last.Original.Count)} / {Math.Min(100, _last.Compact.Count)} 行";
            RenderResults();
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            Timing.Text = "这次搜索失败：" + error.Message;
        }
        finally
        {
            CompareButton.IsEnabled = true;
            FinishWork();
        }
    }

    private void PreviewChanged(object sender, RoutedEventArgs e) => RenderResults();

    private void RenderResults()
    {
        if (_last is null) return;
        Results.ItemsSource = ShowCompact.IsChecked == true ? _last.Compact : _last.Original;
    }

    private void FinishWork()
    {
        _busy = false;
        if (_closing) Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A close made mid-work is held back, and the token stops the build or comparison at its
        // next check.
        if (_busy)
        {
            _closing = true;
            _stop.Cancel();
            e.Cancel = true;
            Title = "ZentaRio Desk r27 · 正在结束测速";
        }
        else
        {
            // Only IO and access errors during cleanup are reported, and the window still closes.
            try { _benchmark?.Dispose(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                PromptWindow.ShowNotice(this, "未能清理测速快照", error.Message);
            }
            _stop.Dispose();
        }
        base.OnClosing(e);
    }
}
