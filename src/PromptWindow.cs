/*
 * Builds every modal dialog from one window: each static helper creates a PromptWindow, sets the
 * panel it needs to Visible, fills in texts and button labels, and calls ShowDialog. Confirm
 * helpers return true only when ConfirmClick sets DialogResult to true, because Cancel, Escape and
 * the demo button all set it to false. For license activation, the validator is stored in
 * _activate so ConfirmClick can check the code and keep the dialog open on an error.
 * _demoRequested lets ActivateDesk tell the demo choice apart from a plain cancel after ShowDialog
 * returns.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SystemClipboard = System.Windows.Clipboard;

namespace Zentario.Desk;

public partial class PromptWindow : Window
{
    /// <summary>
    /// License validator, set only by ActivateDesk. It returns null when the code is accepted, or a
    /// message to show. While it is null, ConfirmClick closes the dialog at once with a true
    /// result.
    /// </summary>
    Func<string, string?>? _activate;
    /// <summary>
    /// Set by DemoClick just before it closes the dialog with false. ActivateDesk reads it
    /// afterwards so that it returns Demo rather than Exit.
    /// </summary>
    bool _demoRequested;

    /// <summary>
    /// Private, so dialogs are only created through the static helpers. With no owner, the window
    /// is centered on the screen instead of being tied to a parent window.
    /// </summary>
    PromptWindow(Window? owner, string title, string subtitle)
    {
        InitializeComponent();
        if (owner is { })
            Owner = owner;
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = title;
        Subtitle.Text = subtitle;
    }

    /// <summary>
    /// Unlike the other confirm helpers, this one does not change IsDefault on either button, so
    /// Enter behaves as the markup defines.
    /// </summary>
    internal static bool ConfirmIndex(Window owner, string path, string estimate)
    {
        var prompt = new PromptWindow(owner, DeskLanguage.Text("建立文件索引", "Create a file index"), DeskLanguage.Text("仅记录文件信息，不读取正文或上传", "Records file information only. No file contents are read or uploaded."));
        prompt.IndexDetails.Visibility = Visibility.Visible;
        prompt.ScopePath.Text = path;
        prompt.TimeEstimate.Text = estimate;
        prompt.CancelButton.Visibility = Visibility.Visible;
        prompt.PrimaryButton.Content = DeskLanguage.Text("开始索引", "Start indexing");
        return prompt.ShowDialog() == true;
    }

    internal static void ShowNotice(Window? owner, string title, string message) => ShowMessage(owner, title, message, false);

    internal static bool ConfirmClearContentFolder(Window? owner, string path)
    {
        var title = DeskLanguage.Text("清除正文索引", "Clear content index");
        var prompt = new PromptWindow(owner, title, DeskLanguage.Text("不会删除原文件", "Original files are not deleted"));
        prompt.MessageCard.Visibility = Visibility.Visible;
        prompt.MessageText.Text = path + "\n\n" + DeskLanguage.Text("此目录会从正文索引范围移除。重新添加后会重新识别，其他目录和文件名索引不变。", "This folder will be removed from content indexing. Add it again to re-index it. Other folders and the file-name index stay unchanged.");
        prompt.CancelButton.Visibility = Visibility.Visible;
        // Cancel becomes the default button, so pressing Enter on this destructive prompt declines
        // instead of clearing the folder.
        prompt.CancelButton.IsDefault = true;
        prompt.PrimaryButton.IsDefault = false;
        prompt.PrimaryButton.Content = title;
        return prompt.ShowDialog() == true;
    }

    internal static bool ConfirmClearIndexScope(Window? owner, string path)
    {
        var title = DeskLanguage.Text("清除索引范围", "Clear indexed location");
        var prompt = new PromptWindow(owner, title, DeskLanguage.Text("不会删除原文件", "Original files are not deleted"));
        prompt.MessageCard.Visibility = Visibility.Visible;
        prompt.MessageText.Text = path + "\n\n" + DeskLanguage.Text("此范围会从文件名索引中移除，并清除对应的文件名和磁盘空间索引数据。重新添加后会重新扫描，其他范围不变。", "This location will be removed from file-name indexing and its stored index entries will be cleared. Add it again to re-scan. Other locations stay unchanged.");
        prompt.CancelButton.Visibility = Visibility.Visible;
        prompt.CancelButton.IsDefault = true;
        prompt.PrimaryButton.IsDefault = false;
        prompt.PrimaryButton.Content = title;
        return prompt.ShowDialog() == true;
    }

    internal static bool ConfirmIndexMove(Window? owner, string path)
    {
        var title = DeskLanguage.Text("更改索引目录", "Change index folder");
        var prompt = new PromptWindow(owner, title, DeskLanguage.Text("将索引迁到所选目录", "Move the indexes to the selected folder"));
        prompt.MessageCard.Visibility = Visibility.Visible;
        // The speed tip is added only when NtfsJournal.IsSolidStateDrive reports that the target
        // is not an SSD; otherwise speedTip is empty and the message ends after the migration
        // notes.
        var speedTip = !NtfsJournal.IsSolidStateDrive(path)
            ? "\n\n" + DeskLanguage.Text(
                "极速建议：所选目录不在固态硬盘（SSD）上，机械盘随机寻道会明显拖慢扫描与检索吞吐。为了发挥极客级秒搜和高速建库性能，若系统盘（C 盘）空间充足，强烈建议将索引目录保留在 C 盘或其它 SSD 上。",
                "Speed tip: The selected folder is not on an SSD; mechanical seek latency will noticeably slow down indexing and search. For peak indexing throughput and instant search, keeping the index on your system drive (C:) or another SSD is strongly recommended.")
            : "";
        prompt.MessageText.Text = path + "\n\n" + DeskLanguage.Text(
            "文件名索引、正文索引和扫描断点会一起迁移。启用新位置后自动删除旧索引文件及已空的目录。目标已有同名索引时不会覆盖。迁移后应用将退出。",
            "The file index, content index and scan checkpoints will move together. Old index files and empty folders are removed after the switch. Existing destination indexes will not be overwritten. The app will close afterward.")
            + speedTip;
        prompt.CancelButton.Visibility = Visibility.Visible;
        prompt.CancelButton.IsDefault = true;
        prompt.PrimaryButton.IsDefault = false;
        prompt.PrimaryButton.Content = DeskLanguage.Text("迁移索引库", "Move indexes");
        return prompt.ShowDialog() == true;
    }

    internal static bool ConfirmVaultFolder(Window? owner, string path)
    {
        var prompt = new PromptWindow(owner, DeskLanguage.Text("更改密码库位置", "Change vault location"), DeskLanguage.Text("将密码库迁到所选位置", "Move the vault to the selected location"));
        prompt.MessageCard.Visibility = Visibility.Visible;
        prompt.MessageText.Text = path + "\n\n" + DeskLanguage.Text("启用新位置后自动删除旧库文件及已空的旧目录。目标已有密码库时不会覆盖。已有密码库仍使用原主口令。", "The old vault file and its folder, if empty, are removed after the switch. An existing destination vault will not be overwritten. Keep using your original master passphrase.");
        prompt.CancelButton.Visibility = Visibility.Visible;
        prompt.CancelButton.IsDefault = true;
        prompt.PrimaryButton.IsDefault = false;
        prompt.PrimaryButton.Content = DeskLanguage.Text("迁移密码库", "Move vault");
        return prompt.ShowDialog() == true;
    }

    /// <summary>
    /// Puts each failure on its own line and shows them all as one warning whose title says the
    /// switch itself succeeded.
    /// </summary>
    internal static void ShowStorageCleanupWarning(Window? owner, List<string> failures)
        => ShowWarning(
            owner,
            DeskLanguage.Text("新位置已启用，但部分旧文件或目录未能删除", "The new location is active, but some old files or folders could not be removed"),
            string.Join("\n", failures));

    /// <summary>
    /// When demo is true, the window title, subtitle and primary button describe removing a sample
    /// file; the generic delete title is used only when demo is false. The index notice in the body
    /// is the same in both cases.
    /// </summary>
    internal static bool ConfirmRecycle(Window? owner, string path, bool demo = false)
    {
        var title = demo ? DeskLanguage.Text("移除示例文件", "Remove sample file") : DeskLanguage.Text("移入回收站", "Move to Recycle Bin");
        var prompt = new PromptWindow(owner, demo ? title : DeskLanguage.Text("删除文件", "Delete file"), demo ? DeskLanguage.Text("仅移动演示文件，不操作系统回收站", "Moves only the sample file. The Recycle Bin is not used.") : DeskLanguage.Text("只移入回收站，不永久删除", "Moves the file to the Recycle Bin without permanently deleting it."));
        prompt.MessageCard.Visibility = Visibility.Visible;
        prompt.MessageText.Text = path + "\n\n" + DeskLanguage.Text(
            "文件名和正文索引都会移除此文件。以后同一路径即使恢复文件，也不再自动索引。",
            "The file will be removed from both indexes. Restoring it to the same path will not add it back automatically.");
        prompt.CancelButton.Visibility = Visibility.Visible;
        prompt.CancelButton.IsDefault = true;
        prompt.PrimaryButton.IsDefault = false;
        prompt.PrimaryButton.Content = title;
        return prompt.ShowDialog() == true;
    }

    internal static void ShowWarning(Window? owner, string title, string message)
        => ShowMessage(owner, title, message, true);

    /// <summary>
    /// Returns Demo when the demo button was pressed, Authorized when ConfirmClick accepted a code,
    /// and Exit for Cancel, Escape or closing the window. allowCloseWithoutExit only relabels the
    /// cancel button, and the result is still Exit.
    /// </summary>
    internal static DeskStartupMode ActivateDesk(
        string device,
        bool invalid,
        Func<string, string?> activate,
        Window? owner = null,
        bool allowCloseWithoutExit = false,
        bool showDemo = true)
    {
        // ShowInTaskbar is true only when there is no owner window.
        var prompt = new PromptWindow(owner, DeskLanguage.Text("激活 ZentaRio Desk", "Activate ZentaRio Desk"), DeskLanguage.Text("离线设备授权 · 复制设备码发邮件至 keys@vendor.example 获取永久授权码", "Offline device license · Send your device code to keys.global@vendor.example to get a permanent license key.")) { _activate = activate, ShowInTaskbar = owner is null };
        prompt.LicensePanel.Visibility = Visibility.Visible;
        prompt.DeviceCode.Text = device;
        if (invalid)
            prompt.LicenseError.Text = DeskLanguage.Text("已保存的授权码无效，请重新输入。", "The saved license code is invalid. Enter a new code.");
        prompt.CancelButton.Visibility = Visibility.Visible;
        prompt.CancelButton.Content = allowCloseWithoutExit
            ? DeskLanguage.Text("取消", "Cancel")
            : DeskLanguage.Text("退出", "Exit");
        prompt.PrimaryButton.Content = DeskLanguage.Text("激活", "Activate");
        if (showDemo)
        {
            prompt.DemoButton.Visibility = Visibility.Visible;
            prompt.DemoButton.ToolTip = DeskLanguage.Text("仅使用内置示例，不读取正式索引或密码库。", "Uses built-in samples only, not your personal indexes or vault.");
        }
        // Focus is set in Loaded because the text box cannot take keyboard focus before the window
        // has been shown.
        prompt.Loaded += (_, _) => prompt.LicenseCode.Focus();
        var confirmed = prompt.ShowDialog() == true;
        // Checked before confirmed because DemoClick sets DialogResult to false, which would
        // otherwise map to Exit.
        if (prompt._demoRequested) return DeskStartupMode.Demo;
        return confirmed ? DeskStartupMode.Authorized : DeskStartupMode.Exit;
    }

    void CopyDeviceCode(object sender, RoutedEventArgs e)
    {
        // Setting the clipboard can throw ExternalException, for example when another process
        // holds the clipboard open. The failure is shown in the license error line instead of
        // being thrown.
        try { SystemClipboard.SetText(DeviceCode.Text); }
        catch (ExternalException)
        {
            LicenseError.Text = DeskLanguage.Text("复制失败，可以选中设备码手动复制。", "Copy failed. Select the device code and copy it manually.");
        }
    }

    /// <summary>
    /// Shared by ShowNotice and ShowWarning. The ShowDialog result is ignored because there is no
    /// choice to report. For warnings, the subtitle color comes from the "Warning" resource through
    /// a dynamic resource reference.
    /// </summary>
    static void ShowMessage(Window? owner, string title, string message, bool warning)
    {
        var prompt = new PromptWindow(owner, title, warning ? DeskLanguage.Text("操作未完成", "Action not completed") : DeskLanguage.Text("提示", "Notice"));
        if (warning)
            prompt.Subtitle.SetResourceReference(Control.ForegroundProperty, "Warning");
        prompt.MessageCard.Visibility = Visibility.Visible;
        prompt.MessageText.Text = message;
        prompt.ShowDialog();
    }

    /// <summary>
    /// Escape closes any of these dialogs with a false result, which confirm helpers treat as a
    /// refusal and ActivateDesk treats as Exit. Setting Handled stops the key from going any
    /// further.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key != Key.Escape)
            return;
        e.Handled = true;
        DialogResult = false;
    }

    /// <summary>
    /// Without a validator, the dialog is accepted at once. With one, the trimmed code is passed
    /// in; a returned message keeps the dialog open, shows the message and refocuses the input. IO,
    /// access and cryptographic failures are shown the same way, while any other exception
    /// propagates out of the click handler.
    /// </summary>
    void ConfirmClick(object sender, RoutedEventArgs e)
    {
        if (_activate is not null)
        {
            try
            {
                var error = _activate(LicenseCode.Text.Trim());
                if (error is not null)
                {
                    LicenseError.Text = error;
                    LicenseCode.Focus();
                    return;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                // ex.Message is appended inside both language variants, so the same detail follows
                // whichever prefix is chosen.
                LicenseError.Text = DeskLanguage.Text("无法激活：" + ex.Message, "Activation failed: " + ex.Message);
                return;
            }
        }
        DialogResult = true;
    }

    void CancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// The flag is the only thing that separates this button from Cancel, since both close the
    /// dialog with false.
    /// </summary>
    void DemoClick(object sender, RoutedEventArgs e)
    {
        _demoRequested = true;
        DialogResult = false;
    }
}
