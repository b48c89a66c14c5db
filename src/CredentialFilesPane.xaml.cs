/*
 * Collects a batch of file paths by drag-and-drop or a file dialog, then encrypts or decrypts each
 * listed file with one passphrase through CredentialFiles.Transform. Each row's Result text is
 * replaced as the batch runs. _operation serves as both the busy flag and the cancellation handle,
 * shared by RunAsync, Cancel and the input handlers. In demo mode, paths are checked against the
 * sample workspace when they are added and again before each transform. Decrypt-only mode keeps
 * Encrypt disabled and makes its handler return early.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Zentario.Desk;

public partial class CredentialFilesPane : System.Windows.Controls.UserControl
{
	/// <summary>
	/// Rows are immutable records, so UpdateRow replaces a row with a `with` copy. Assigning by
	/// index raises a replace notification, and that refreshes the list.
	/// </summary>
	private sealed record FileRow(string Path, string Result);
	private readonly ObservableCollection<FileRow> _files = new();
	private CancellationTokenSource? _operation;
	private DemoWorkspace? _demo;
	private bool _decryptOnly;

	public CredentialFilesPane()
	{
		InitializeComponent();
		FileList.ItemsSource = _files;
		UpdateActionHighlight(false);
	}

	/// <summary>
	/// True from the moment RunAsync stores its token source until its finally block clears it.
	/// </summary>
	internal bool IsBusy => _operation is not null;
	internal void LeavePage() => Passphrase.Clear();
	internal void SetDecryptOnly(bool decryptOnly)
	{
		_decryptOnly = decryptOnly;
		// Encrypt stays disabled while a batch runs even when decrypt-only is switched off.
		// SetBusy(false) recomputes it afterwards.
		EncryptButton.IsEnabled = !decryptOnly && _operation is null;
		if (decryptOnly && _files.Count == 0) Status.Text = DeskLanguage.Text("当前为只读模式 · 仅支持解密已加密文件，激活永久版后可加密新文件。", "Read-only mode · Only decrypting existing files is allowed; activate a permanent license to encrypt.");
	}

	internal void ConfigureDemo(DemoWorkspace? demo)
	{
		_demo = demo;
		if (demo is not null)
		{
			PickButton.Content = DeskLanguage.Text("选择示例文件", "Select Sample Files");
			Status.Text = DeskLanguage.Text("演示只处理示例文件。可使用示例口令 ZentaRio-Sample-2026。", "Demo mode processes sample files only. Try the passphrase ZentaRio-Sample-2026.");
		}
	}

	private void DragFiles(object sender, DragEventArgs e)
	{
		// Only copy drags that carry a file list are highlighted and accepted. Marking the event
		// handled stops default drag handling.
		bool allowsFiles = !IsBusy
			&& e.AllowedEffects.HasFlag(DragDropEffects.Copy)
			&& e.Data.GetDataPresent(DataFormats.FileDrop);
		DropZone.Tag = allowsFiles ? "Active" : null;
		e.Effects = allowsFiles ? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private void LeaveDropZone(object sender, DragEventArgs e)
		=> DropZone.Tag = null;

	private void DropFiles(object sender, DragEventArgs e)
	{
		DropZone.Tag = null;
		e.Handled = true;
		// A payload that is not a string array of paths is refused.
		if (IsBusy || !e.AllowedEffects.HasFlag(DragDropEffects.Copy) || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
		{
			e.Effects = DragDropEffects.None;
			return;
		}

		e.Effects = DragDropEffects.Copy;
		AddFiles(paths);
	}

	private void PickFiles(object sender, RoutedEventArgs e)
	{
		OpenFileDialog dialog = new OpenFileDialog
		{
			Multiselect = true,
			CheckFileExists = true,
			Filter = DeskLanguage.Text("所有文件 (*.*)|*.*", "All files (*.*)|*.*")
		};
		if (_demo is not null) dialog.InitialDirectory = _demo.Files;
		if (dialog.ShowDialog(Window.GetWindow(this)) == true)
			AddFiles(dialog.FileNames);
	}

	private void AddFiles(string[] paths)
	{
		if (_demo is not null)
		{
			// If any path is not a sample file, the whole selection is rejected and nothing is
			// added. Errors raised by the check are shown in the status line instead.
			try { if (!paths.All(_demo.IsSampleFile)) { Status.Text = DeskLanguage.Text("演示只处理示例目录中的文件，未添加所选项目。", "Only files in the sample folder can be added in demo mode."); return; } }
			catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { Status.Text = DeskLanguage.Text("无法核对示例文件：" + error.Message, "Could not verify sample files: " + error.Message); return; }
		}
		// Duplicates are compared case-insensitively, both against existing rows and within this
		// call, because existing.Add records each new path. Adding "A.txt" and "a.TXT" therefore
		// yields one row.
		HashSet<string> existing = _files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		FileRow? lastAdded = null;
		foreach (string path in paths)
		{
			if (!existing.Add(path)) continue;
			FileRow row = new(path, DeskLanguage.Text("待处理", "Pending"));
			lastAdded = row;
			_files.Add(row);
		}
		// Selecting the newest row fires SelectedFileChanged, which highlights Decrypt when that
		// file ends in .enc.
		if (lastAdded is not null) FileList.SelectedItem = lastAdded;

		Status.Text = DeskLanguage.Text($"已选 {_files.Count} 个项目。输入同一批文件的口令后，点击「加密」或「解密」。", $"Selected: {_files.Count}. Enter a passphrase for this batch, then select Encrypt or Decrypt.");
		Passphrase.Focus();
	}

	private void Clear(object sender, RoutedEventArgs e)
	{
		_files.Clear();
		UpdateActionHighlight(false);
		Passphrase.Clear();
		Status.Text = DeskLanguage.Text("已清空列表和口令，磁盘文件未更改。", "List and passphrase cleared. No files were changed.");
	}

	private void ClearFile(object sender, RoutedEventArgs e)
	{
		if (IsBusy || sender is not System.Windows.Controls.Button button || button.DataContext is not FileRow file) return;
		_files.Remove(file);
		// A replacement row is selected only when the removal left nothing selected.
		FileList.SelectedItem ??= _files.LastOrDefault();
		if (_files.Count == 0) UpdateActionHighlight(false);
		Status.Text = DeskLanguage.Text($"已从列表移除 · 剩余 {_files.Count} 个，磁盘文件未更改。", $"Removed from the list · {_files.Count} remaining. No files were changed.");
	}

	private void SelectedFileChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		// While a batch runs, the highlight set by RunAsync is kept even if row replacements
		// change the selection.
		if (IsBusy || FileList.SelectedItem is not FileRow file) return;
		string extension = Path.GetExtension(file.Path);
		UpdateActionHighlight(extension.Equals(".enc", StringComparison.OrdinalIgnoreCase));
	}

	private void UpdateActionHighlight(bool decrypt)
	{
		(System.Windows.Controls.Button active, System.Windows.Controls.Button inactive) = decrypt
			? (DecryptButton, EncryptButton) : (EncryptButton, DecryptButton);
		active.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Blue");
		active.Foreground = System.Windows.Media.Brushes.White;
		inactive.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
		inactive.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
	}

	private async void Encrypt(object sender, RoutedEventArgs e)
	{
		if (_decryptOnly) return;
		await RunAsync(false);
	}

	private async void Decrypt(object sender, RoutedEventArgs e) => await RunAsync(true);

	private void Cancel(object sender, RoutedEventArgs e)
	{
		// This only signals the token. The loop stops at its next check, and the running Transform
		// receives the same token.
		_operation?.Cancel();
		CancelButton.IsEnabled = false;
		Status.Text = DeskLanguage.Text("正在取消剩余文件…", "Canceling remaining files…");
	}

	private async Task RunAsync(bool decrypt)
	{
		// Prevents a second batch from starting while one is active.
		if (IsBusy) return;
		UpdateActionHighlight(decrypt);
		if (_files.Count == 0) { Status.Text = DeskLanguage.Text("请先拖入或选择文件。", "Drag in files or select them first."); return; }

		string passphrase = Passphrase.Password;
		try { CredentialFiles.ValidatePassphrase(passphrase); }
		catch (ArgumentException error) { Status.Text = error.Message; Passphrase.Focus(); return; }

		// The box is cleared before work starts, so the passphrase lives on only in this local,
		// which the background lambda captures.
		Passphrase.Clear();
		using CancellationTokenSource operation = new();
		_operation = operation;
		SetBusy(true);
		CancellationToken token = operation.Token;
		// Captured once, so every file in the batch is given the same date.
		DateOnly batchDate = DateOnly.FromDateTime(DateTime.Today);

		int successful = 0, failed = 0;
		try
		{
			// Every row is reset first, so results from an earlier run don't linger; rows the loop
			// never reaches stay Pending.
			for (int i = 0; i < _files.Count; i++)
				UpdateRow(i, DeskLanguage.Text("待处理", "Pending"));

			for (int i = 0; i < _files.Count; i++)
			{
				if (token.IsCancellationRequested) break;
				string file = _files[i].Path;
				UpdateRow(i, DeskLanguage.Text("正在处理…", "Processing…"));
				Status.Text = $"{(decrypt ? DeskLanguage.Text("正在解密", "Decrypting") : DeskLanguage.Text("正在加密", "Encrypting"))} {i + 1} / {_files.Count}";

				try
				{
					// Paths are re-checked per file in demo mode, because the list may predate the
					// demo workspace.
					if (_demo is not null && !_demo.IsSampleFile(file)) throw new IOException(DeskLanguage.Text("演示仅处理示例目录中的文件。", "Demo mode processes files in the sample folder only."));
					// Folders are rejected before any background work starts.
					if (Directory.Exists(file)) throw new InvalidDataException(DeskLanguage.Text("这里只处理文件，不能处理文件夹。", "Select files, not folders."));
					// Transform runs on the thread pool, and the await resumes on the UI thread,
					// so UpdateRow can touch the collection. Passing the token to Task.Run also
					// cancels a task that hasn't started.
					string result = await Task.Run(() => CredentialFiles.Transform(file, passphrase, decrypt, batchDate, token), token);
					UpdateRow(i, DeskLanguage.Text("已保存：" + result, "Saved: " + result));
					successful++;
				}
				catch (OperationCanceledException) when (token.IsCancellationRequested)
				{
					// Reached only when this batch's token was cancelled. The row is counted as
					// neither success nor failure, and the loop ends.
					UpdateRow(i, DeskLanguage.Text("已取消", "Canceled"));
					break;
				}
				catch (System.Security.Cryptography.CryptographicException)
				{
					// A decryption failure can't tell a wrong passphrase from a damaged file, so
					// both get one message.
					UpdateRow(i, DeskLanguage.Text("处理失败：口令不正确，或文件已损坏、被修改。", "Failed: Incorrect passphrase, or the file is damaged or was modified."));
					failed++;
				}
				catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
				{
					UpdateRow(i, DeskLanguage.Text("处理失败：" + error.Message, "Failed: " + error.Message));
					failed++;
				}
			}

			string message = token.IsCancellationRequested
				? DeskLanguage.Text("已取消剩余任务", "Remaining files canceled") : DeskLanguage.Text("处理结束", "Processing finished");
			// For example, 5 files cancelled after 2 succeeded and 1 failed report 2 and 1, and
			// the other two rows show Canceled or Pending.
			Status.Text = DeskLanguage.Text($"{message} · 成功 {successful} 个，失败 {failed} 个。原文件未更改。", $"{message} · Succeeded: {successful}, failed: {failed}. Original files were not changed.");
		}
		finally
		{
			// The finally block runs before the using declaration disposes the source, so a later
			// Cancel sees null and does nothing.
			_operation = null;
			SetBusy(false);
		}
	}

	private void UpdateRow(int index, string result) => _files[index] = _files[index] with { Result = result };

	private void SetBusy(bool busy)
	{
		bool idle = !busy;
		// Delete buttons on rows are not disabled here; ClearFile's IsBusy check covers them.
		PickButton.IsEnabled = Passphrase.IsEnabled = DecryptButton.IsEnabled = ClearButton.IsEnabled = idle;
		EncryptButton.IsEnabled = idle && !_decryptOnly;
		CancelButton.IsEnabled = busy;
		FileList.IsEnabled = idle;
	}
}
