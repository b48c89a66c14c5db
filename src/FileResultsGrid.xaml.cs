/*
 * A DataGrid of IndexedItem results that turns a double-click or Enter into an activation. The
 * activation goes to the ItemActivated subscriber when there is one, and otherwise selects the
 * item in Explorer. Row buttons open or delete files. Each row's tooltip fills in its property
 * text from a worker thread. The open, locate and double-click helpers are static, so they take
 * any grid or owner window as a parameter.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zentario.Desk;

public partial class FileResultsGrid : DataGrid
{
    public FileResultsGrid()
    {
        InitializeComponent();
    }

    internal event Action<IndexedItem>? ItemActivated;
    internal event Action<IndexedItem>? FileDeletionRequested;
    internal void SetTimeHeader(string header) => ResultTimeColumn.Header = header;
    internal void SetDeleteVisible(bool visible) => DeleteColumn.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private void DeleteFileClicked(object sender, RoutedEventArgs e)
    {
        // Only plain files qualify: directories and group rows are ignored and the click stays
        // unhandled.
        if (sender is not Button { DataContext: IndexedItem { IsDirectory: false, IsGroup: false } item })
        {
            return;
        }

        // Marking the event handled stops this Click from bubbling further up the tree.
        e.Handled = true;
        FileDeletionRequested?.Invoke(item);
    }

    internal void ActivateSelected()
    {
        if (SelectedItem is IndexedItem item)
        {
            Activate(item);
        }
    }

    private void Activate(IndexedItem item)
    {
        // Copying the delegate to a local means a subscriber removed between the check and the
        // call cannot cause a null invocation.
        var handler = ItemActivated;
        if (handler is not null)
        {
            handler(item);
            return;
        }

        // With no subscriber, the default action reveals the item in Explorer rather than opening
        // it.
        LocatePath(item.Path, item.IsDirectory);
    }

    private void ResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DoubleClickedItem<IndexedItem>(this, e) is not { } item)
        {
            return;
        }

        Activate(item);
        e.Handled = true;
    }

    internal static T? DoubleClickedItem<T>(DataGrid grid, MouseButtonEventArgs e) where T : class
    {
        // Only a left double-click on a data row counts. Headers and empty space find no row, and
        // clicks inside a row button are excluded so the button's own action does not also
        // activate the row.
        if (e.ChangedButton == MouseButton.Left &&
            e.OriginalSource is DependencyObject source &&
            ContainerFromElement(grid, source) is DataGridRow { Item: T item } &&
            !IsInsideRowButton(source))
        {
            return item;
        }

        return null;
    }

    private void ResultKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        ActivateSelected();
        e.Handled = true;
    }

    private void PrepareResultRow(object? sender, DataGridRowEventArgs e)
    {
        var row = e.Row;
        var tip = new ToolTip();
        // Keeps the tooltip up for 20000 ms, 20 seconds, so long property text can be read.
        ToolTipService.SetShowDuration(row, 20000);
        row.ToolTip = tip;
        tip.Opened += async (_, _) =>
        {
            if (row.Item is not IndexedItem item)
            {
                return;
            }

            var waiting = new TextBlock
            {
                Text = DeskLanguage.Text(
                    $"{item.Name}\n绝对路径：{item.Path}\n正在读取属性…",
                    $"{item.Name}\nFull path: {item.Path}\nReading properties…"),
                TextWrapping = TextWrapping.Wrap
            };
            tip.Content = waiting;
            // DescribeProperties runs off the UI thread. The await resumes on the UI thread before
            // the tooltip is touched.
            var properties = await Task.Run(item.DescribeProperties);
            // The result is dropped if the tooltip has closed, the row now shows another item, or
            // a newer opening replaced the waiting block, so text for one item is not shown on
            // another.
            if (tip.IsOpen && ReferenceEquals(row.Item, item) && ReferenceEquals(tip.Content, waiting))
            {
                waiting.Text = properties;
            }
        };
        // Clearing the content on close makes the next opening start from a new waiting block, and
        // makes any lookup still running fail its reference check.
        tip.Closed += (_, _) => tip.Content = null;
    }

    private static bool IsInsideRowButton(DependencyObject element)
    {
        // Climbs from the clicked element toward the row. It uses the visual parent for visuals
        // and the logical parent otherwise, since text content elements have no visual parent.
        for (var current = element;
            current is not null and not DataGridRow;
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is Button)
            {
                return true;
            }
        }

        return false;
    }

    private void OpenFileClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: IndexedItem { IsDirectory: false } item })
        {
            return;
        }

        e.Handled = true;
        OpenFile(Window.GetWindow(this), item.Path);
    }

    internal static void OpenFile(Window? owner, string path)
    {
        try
        {
            // Checking existence first sends a missing file through the same warning as a shell
            // failure.
            if (!File.Exists(path))
            {
                throw new IOException(DeskLanguage.Text("文件已移动、删除或所在磁盘不可用。", "The file was moved or deleted, or its drive is unavailable."));
            }

            // Shell execution opens the file with the program associated with its type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            PromptWindow.ShowWarning(owner, DeskLanguage.Text("无法打开文件", "Could not open the file"), exception.Message);
        }
    }

    internal void LocateSelected()
    {
        if (SelectedItem is IndexedItem item)
        {
            LocatePath(item.Path, item.IsDirectory);
        }
    }

    internal void CopySelectedPath()
    {
        if (SelectedItem is not IndexedItem item)
        {
            return;
        }

        try
        {
            Clipboard.SetText(item.Path);
        }
        catch (ExternalException exception)
        {
            // ExternalException covers the clipboard being unavailable, for example while another
            // process holds it open.
            PromptWindow.ShowWarning(Window.GetWindow(this), DeskLanguage.Text("无法复制路径", "Could not copy the path"), exception.Message);
        }
    }

    internal void LocatePath(string path, bool isDirectory)
    {
        LocatePath(Window.GetWindow(this), path, isDirectory);
    }

    internal static void LocatePath(Window? owner, string path, bool isDirectory)
    {
        try
        {
            // The test matches the item's kind, so a path flagged as a directory that is really a
            // file is reported as missing.
            if (isDirectory ? !Directory.Exists(path) : !File.Exists(path))
            {
                throw new IOException(DeskLanguage.Text("项目已移动、删除或所在磁盘不可用。", "The item was moved or deleted, or its drive is unavailable."));
            }

            // Explorer is started by its full path in the Windows folder with shell execution off.
            // The /select argument highlights the item in its parent folder, and the quotes keep
            // paths with spaces intact.
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            Process.Start(new ProcessStartInfo(explorer, $"/select,\"{path}\"") { UseShellExecute = false });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            PromptWindow.ShowWarning(owner, DeskLanguage.Text("无法定位项目", "Could not locate the item"), exception.Message);
        }
    }
}
