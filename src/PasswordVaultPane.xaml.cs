/*
 * A WPF user control that keeps a password vault behind a master passphrase. EnterPage locks the
 * pane, resolves the vault file (from the profile, or a fixed demo path) and decides whether the
 * next unlock creates a new vault. Unlock opens the vault with PasswordVault.Open and binds its
 * entries to the grid. The editor, reveal and copy handlers then work on that open vault and its
 * entries. Shared fields carry the state between handlers: _vault is the open vault, _editing is
 * the entry being edited, and _create, _demo and _readOnly decide which buttons, hints and writes
 * are allowed.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace Zentario.Desk;

public partial class PasswordVaultPane : UserControl
{
    /// <summary>
    /// Loaded location of the vault file. It stays null in demo mode and is reset to null when
    /// loading fails, in which case ChangeVaultLocation loads it again.
    /// </summary>
    private VaultLocation? _location;
    /// <summary>
    /// File handed to PasswordVault.Open: the demo path from Configure, or _location.FilePath set
    /// in EnterPage.
    /// </summary>
    private string _path = "";
    private string _profile = "";
    private PasswordVault? _vault;
    /// <summary>
    /// Null while adding a new entry, so Save passes a null id and insists on a password.
    /// </summary>
    private PasswordVault.Entry? _editing;
    /// <summary>
    /// Set in EnterPage when no file exists at _path. Unlock then checks the confirmation box and
    /// asks Open to create the vault.
    /// </summary>
    private bool _create;
    private bool _demo;
    private bool _readOnly;

    public PasswordVaultPane()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Disables every write control but leaves unlocking, viewing and copying available. When no
    /// vault exists yet, read-only mode also disables unlocking, because that would create a file.
    /// </summary>
    internal void SetReadOnly(bool readOnly)
    {
        _readOnly = readOnly;
        AddEntryButton.IsEnabled = !readOnly;
        SaveEntryButton.IsEnabled = !readOnly;
        Purpose.IsReadOnly = Account.IsReadOnly = Notes.IsReadOnly = readOnly;
        Password.IsEnabled = !readOnly;
        EditEntryButton.Content = readOnly
            ? DeskLanguage.Text("查看选中项", "View selected entry")
            : DeskLanguage.Text("编辑选中项", "Edit selected entry");
        ChangeVaultLocationButton.IsEnabled = !readOnly;
        if (_create && readOnly)
        {
            UnlockButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// A non-null demo path switches to demo mode with a fixed file and hides the location button.
    /// With null, _path is left for EnterPage to fill from the profile.
    /// </summary>
    internal void Configure(string profile, string? demoVault)
    {
        _profile = profile;
        _demo = demoVault is not null;
        if (demoVault is not null)
        {
            _path = demoVault;
        }
        ChangeVaultLocationButton.Visibility = _demo ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ChangeVaultLocation(object sender, RoutedEventArgs e)
    {
        // Guard repeated here so the handler refuses even if the button's state is out of step.
        if (_demo || _readOnly) return;
        var owner = Window.GetWindow(this);
        if (Editor.Visibility == Visibility.Visible)
        {
            PromptWindow.ShowNotice(owner, DeskLanguage.Text("暂不能更改密码库位置", "Cannot change the vault location yet"), DeskLanguage.Text("请先保存或取消当前编辑。", "Save or cancel the current edit first."));
            return;
        }
        var dialog = new OpenFolderDialog { Title = DeskLanguage.Text("选择密码库目录，或选择上级目录以创建密码库目录", "Select a vault folder or a parent folder in which to create one") };
        if (dialog.ShowDialog(owner) != true) return;
        try
        {
            // Falls back to a fresh load when the last EnterPage failed and left _location null.
            var location = _location ?? Zentario.Desk.VaultLocation.Load(_profile);
            var selectedFile = Zentario.Desk.VaultLocation.SelectedVaultPath(dialog.FolderName);
            // Choosing the folder that already holds the vault does nothing, so the open vault is
            // not locked for no reason. Case is ignored when comparing.
            if (selectedFile.Equals(location.FilePath, StringComparison.OrdinalIgnoreCase)) return;
            if (!PromptWindow.ConfirmVaultFolder(owner, selectedFile)) return;
            // Locks first, discarding open state and unsaved edits. EnterPage then reloads the
            // location and recomputes _create for the new path.
            LockVault();
            // MoveTo returns the failures it hit. A non-empty result only raises a cleanup
            // warning; the move is not undone here.
            var failures = location.MoveTo(_profile, selectedFile);
            EnterPage();
            if (failures.Count > 0) PromptWindow.ShowStorageCleanupWarning(owner, failures);
            // Shown only when a location was already loaded and the new path holds an existing
            // vault.
            if (_location is not null && !_create) Status.Text = DeskLanguage.Text("密码库已迁移，请用原主口令解锁。", "Vault moved. Unlock with the original master passphrase.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            PromptWindow.ShowWarning(owner, DeskLanguage.Text("无法更改密码库位置", "Could not change the vault location"), ex.Message);
        }
    }

    private void ShowRecovery(object sender, RoutedEventArgs e) => PromptWindow.ShowNotice(
        Window.GetWindow(this),
        DeskLanguage.Text("备份与恢复密码库", "Back Up and Restore the Vault"),
        DeskLanguage.Text("离线备份：退出 ZentaRio Desk 后，把页面显示的 vault.json 复制到离线介质（如 U 盘）。主口令另外保管。\n\n恢复：在目标电脑打开同版或兼容版本的 ZentaRio Desk，从「密码管理」查看目标路径，然后退出。先备份目标位置已有的库，再把备份文件复制到显示的位置，命名为 vault.json。重新打开 ZentaRio Desk，用原主口令解锁；要看某条密码，双击记录后点「显示原密码」。\n\n不需要原电脑或 Windows 账户。恢复备份必须使用原主口令。需要恢复指导可邮件联系 help@vault-restore.example；请勿发送密码库或主口令，也不要上传到在线解密网站。",
            "Offline backup: Exit ZentaRio Desk. Copy the vault.json shown on this page to offline storage, such as a USB drive. Keep the master passphrase separately.\n\nRestore: On the destination computer, open the same or a compatible version of ZentaRio Desk. Find the destination path under Passwords, then exit. Back up any existing vault before copying your backup to that location as vault.json. Reopen ZentaRio Desk and unlock with the original master passphrase. Double-click an entry and select Show Current Password to see its password.\n\nYou do not need the original computer or Windows account. Restoring a backup requires the original master passphrase. For restore guidance, email support@vault-restore.example. Do not send your vault or master passphrase, or upload either to an online decryption service."));

    /// <summary>
    /// Always starts from the locked state, then refreshes the location, the hint and the unlock
    /// button for the current mode.
    /// </summary>
    internal void EnterPage()
    {
        LockVault();
        if (!_demo)
        {
            try
            {
                _location = Zentario.Desk.VaultLocation.Load(_profile);
                _path = _location.FilePath;
                _create = !StorageMove.Exists(_path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                // On failure, unlocking is blocked and the location button is enabled so another
                // folder can be picked. ChangeVaultLocation still refuses in read-only mode.
                _location = null;
                VaultLocation.Text = DeskLanguage.Text("密码库位置不可用", "Vault location unavailable");
                UnlockHint.Text = ex.Message;
                UnlockPanel.IsEnabled = false;
                ChangeVaultLocationButton.IsEnabled = true;
                return;
            }
        }
        VaultLocation.Text = _path;
        UnlockPanel.IsEnabled = true;
        ChangeVaultLocationButton.IsEnabled = !_readOnly;
        // False only when both flags are set. For example, _create = true and _readOnly = true
        // gives !true || !true = false.
        UnlockButton.IsEnabled = !_create || !_readOnly;
        // Hints are chosen in priority order: demo, read-only with no vault, no vault, read-only,
        // normal.
        UnlockHint.Text = _demo
            ? DeskLanguage.Text("这是虚构密码库。示例主口令：ZentaRio-Sample-2026", "This is a sample vault. Master passphrase: ZentaRio-Sample-2026")
            : _create && _readOnly
                ? DeskLanguage.Text("试用期已结束，当前为只读模式，不能新建密码库；激活永久版后可新建或写入。", "Trial ended. Read-only mode does not allow creating a new vault; activate a permanent license to write.")
            : _create
            ? DeskLanguage.Text($"此位置没有密码库。可恢复已有备份，或设置至少 {PasswordVault.MinPassphraseLength} 个字符的主口令来创建新库。", $"There is no vault at this location. Restore a backup or choose a master passphrase of at least {PasswordVault.MinPassphraseLength} characters to create one.")
            : _readOnly
                ? DeskLanguage.Text("当前为只读模式 · 可输入主口令解锁并查看、复制已有密码。", "Read-only mode · Unlock with your master passphrase to view and copy saved passwords.")
            : DeskLanguage.Text("输入主口令解锁。离开此页或退出应用会锁定。", "Enter your master passphrase. The vault locks when you leave this page or exit.");
        ConfirmationPanel.Visibility = _create ? Visibility.Visible : Visibility.Collapsed;
        UnlockButton.Content = _create ? DeskLanguage.Text("创建密码库", "Create Vault") : DeskLanguage.Text("解锁", "Unlock");
        Passphrase.Focus();
    }

    /// <summary>
    /// Disposes and drops the vault, unbinds the grid, and empties the editor and both passphrase
    /// boxes. It is safe to call when already locked.
    /// </summary>
    internal void LockVault()
    {
        _vault?.Dispose();
        _vault = null;
        Rows.ItemsSource = null;
        ClearEditor();
        Passphrase.Clear();
        Confirmation.Clear();
        Status.Text = "";
        VaultPanel.Visibility = Visibility.Collapsed;
        UnlockPanel.Visibility = Visibility.Visible;
    }

    private void UnlockKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // While creating a vault, Enter in the first box moves to the confirmation box instead of
        // submitting half-filled input.
        if (_create && sender == Passphrase) Confirmation.Focus();
        else Unlock(sender, e);
    }

    private void Unlock(object sender, RoutedEventArgs e)
    {
        // The Enter key reaches this handler without the button, so the disabled states are
        // checked again here.
        if (!UnlockPanel.IsEnabled || (_create && _readOnly)) return;
        try
        {
            if (_create && Passphrase.Password != Confirmation.Password)
            {
                Status.Text = DeskLanguage.Text("两次输入的主口令不一致。", "The master passphrases do not match.");
                return;
            }
            // Only for a custom folder that should already hold a vault. RequireVault checks the
            // path before opening, and its exceptions land in the handlers below.
            if (_location is { IsCustom: true } && !_create) Zentario.Desk.VaultLocation.RequireVault(_path);
            // The create flag is forced off in demo mode, so a demo path is never created as a new
            // vault.
            _vault = PasswordVault.Open(_path, Passphrase.Password, _create && !_demo);
            RefreshRows();
            UnlockPanel.Visibility = Visibility.Collapsed;
            VaultPanel.Visibility = Visibility.Visible;
            Status.Text = DeskLanguage.Text("已解锁 · 离开本页会锁定，未保存的修改不会保留。", "Unlocked. Leaving this page locks the vault and discards unsaved changes.");
        }
        catch (CryptographicException)
        {
            // A wrong passphrase and damaged data both surface as CryptographicException, so one
            // message covers both.
            Status.Text = DeskLanguage.Text("主口令不正确，或密码库已损坏。", "Incorrect master passphrase, or the vault is damaged.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException or ArgumentException)
        {
            Status.Text = DeskLanguage.Text("无法打开密码库：" + ex.Message, "Could not open the vault: " + ex.Message);
        }
        finally
        {
            // Runs on success and on every failure, so the passphrase never stays in the boxes.
            Passphrase.Clear();
            Confirmation.Clear();
        }
    }

    /// <summary>
    /// Rebinds the grid so saved changes show. A null vault clears it.
    /// </summary>
    private void RefreshRows() => Rows.ItemsSource = _vault?.Entries;

    private void Add(object sender, RoutedEventArgs e)
    {
        if (_readOnly) return;
        // A blank editor opens only when no edit is in progress.
        if (Editor.Visibility != Visibility.Visible) ShowEditor(null);
        else Status.Text = DeskLanguage.Text("请先保存或取消当前编辑。", "Save or cancel the current edit first.");
    }

    private void Edit(object sender, RoutedEventArgs e) => EditEntry(Rows.SelectedItem as PasswordVault.Entry);

    private void EditDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Returns null for double-clicks that do not land on a row; the event is then left
        // unhandled.
        var item = FileResultsGrid.DoubleClickedItem<PasswordVault.Entry>(Rows, e);
        if (item is null) return;
        e.Handled = true;
        EditEntry(item);
    }
    /// <summary>
    /// An open editor takes precedence over a missing selection, so an edit in progress is never
    /// replaced.
    /// </summary>
    private void EditEntry(PasswordVault.Entry? entry)
    {
        if (Editor.Visibility == Visibility.Visible)
        {
            Status.Text = DeskLanguage.Text("请先保存或取消当前编辑。", "Save or cancel the current edit first.");
            return;
        }
        if (entry is not null)
        {
            ShowEditor(entry);
            return;
        }
        Status.Text = DeskLanguage.Text("请先选中一条记录。", "Select an entry first.");
    }

    /// <summary>
    /// A null entry means a new one: the reveal button is hidden and the password label asks for a
    /// password instead of an optional replacement.
    /// </summary>
    private void ShowEditor(PasswordVault.Entry? entry)
    {
        _editing = entry;
        Purpose.Text = entry?.Purpose ?? "";
        Account.Text = entry?.Account ?? "";
        Notes.Text = entry?.Notes ?? "";
        PasswordLabel.Text = entry is null ? DeskLanguage.Text("密码", "Password") : DeskLanguage.Text("新密码（留空不变）", "New password (leave blank to keep current)");
        RevealButton.Visibility = entry is null ? Visibility.Collapsed : Visibility.Visible;
        Editor.Visibility = Visibility.Visible;
        Status.Text = "";
        Purpose.Focus();
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        if (_readOnly) return;
        // A purpose is always required. A password is required only for new entries.
        if (string.IsNullOrWhiteSpace(Purpose.Text) || (_editing is null && Password.Password.Length == 0))
        {
            Status.Text = DeskLanguage.Text("请填写用途和密码。", "Enter a purpose and a password.");
            return;
        }
        try
        {
            var vault = _vault;
            if (vault is null) return;
            var password = Password.Password;
            // A blank password while editing means "keep current": the stored password is
            // decrypted and written back, so vault.Save always receives a password.
            if (password.Length == 0 && _editing is { } entry) password = vault.Reveal(entry);
            // A null id adds a new entry; otherwise the entry with that id is updated.
            vault.Save(_editing?.Id, Purpose.Text, Account.Text, password, Notes.Text);
            RefreshRows();
            ClearEditor();
            Status.Text = DeskLanguage.Text("已保存 · 账号和密码已加密。", "Saved. The account and password are encrypted.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException)
        {
            Status.Text = DeskLanguage.Text("保存失败：" + ex.Message, "Could not save: " + ex.Message);
        }
    }

    private void Reveal(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a vault is open and an existing entry is in the editor.
        if (_vault is not { } vault || _editing is not { } entry) return;
        try
        {
            // Works as a toggle. Empty text decrypts and shows the password; any shown text is
            // cleared instead.
            Revealed.Text = Revealed.Text.Length == 0 ? vault.Reveal(entry) : "";
            RevealButton.Content = Revealed.Text.Length == 0
                ? DeskLanguage.Text("显示原密码", "Show Current Password")
                : DeskLanguage.Text("隐藏原密码", "Hide Current Password");
        }
        catch (CryptographicException)
        {
            Status.Text = DeskLanguage.Text("无法验证这条记录，内容可能已损坏或被修改。", "Could not verify this entry. It may be damaged or modified.");
        }
    }

    /// <summary>
    /// Copies the entry selected in the grid, regardless of what the editor holds.
    /// </summary>
    private void CopySelected(object sender, RoutedEventArgs e)
    {
        if (_vault is not { } vault || Rows.SelectedItem is not PasswordVault.Entry entry)
        {
            Status.Text = DeskLanguage.Text("请先选中一条记录。", "Select an entry first.");
            return;
        }
        try
        {
            var data = new DataObject(DataFormats.UnicodeText, vault.Reveal(entry));
            // Don't persist the password in Windows clipboard history.
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
            // Passing true keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(data, true);
            Status.Text = DeskLanguage.Text("已复制密码。剪贴板可被其他本机程序读取，使用后请清除。", "Password copied. Other local apps can read the clipboard. Clear it after use.");
        }
        catch (CryptographicException)
        {
            Status.Text = DeskLanguage.Text("无法验证这条记录，内容可能已损坏或被修改。", "Could not verify this entry. It may be damaged or modified.");
        }
        catch (ExternalException)
        {
            // Raised when the clipboard cannot be opened, for example while another process holds
            // it.
            Status.Text = DeskLanguage.Text("无法写入剪贴板，请稍后重试。", "Could not write to the clipboard. Try again shortly.");
        }
    }

    /// <summary>
    /// Leaves the editor hidden and empty, including the revealed password, and resets the reveal
    /// toggle label.
    /// </summary>
    private void ClearEditor()
    {
        _editing = null;
        Purpose.Clear();
        Account.Clear();
        Password.Clear();
        Notes.Clear();
        Revealed.Text = "";
        RevealButton.Content = DeskLanguage.Text("显示原密码", "Show Current Password");
        Editor.Visibility = Visibility.Collapsed;
    }
    private void Cancel(object sender, RoutedEventArgs e) { ClearEditor(); Status.Text = DeskLanguage.Text("已取消编辑。", "Edit canceled."); }
    /// <summary>
    /// Goes through EnterPage rather than LockVault alone, so the location, _create and the hint
    /// are refreshed as well.
    /// </summary>
    private void Lock(object sender, RoutedEventArgs e) => EnterPage();
}
