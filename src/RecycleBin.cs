using System.Runtime.InteropServices;

namespace Zentario.Desk;

/// <summary>Moves files to the Windows Recycle Bin through the shell, so they can be restored.</summary>
internal static class RecycleBin
{
    private const uint FoDelete = 3;
    private const ushort FofNoConfirmation = 0x10;
    private const ushort FofAllowUndo = 0x40;
    private const ushort FofWantNukeWarning = 0x4000;

    // SHFILEOPSTRUCTW in its 64-bit layout.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileOperation
    {
        public IntPtr Owner;
        public uint Function;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHFileOperationW(ref FileOperation operation);

    /// <summary>
    /// The user already confirmed the removal, so the shell asks again only when the file would be
    /// deleted for good instead of recycled. Throws IOException when the shell fails, the user
    /// cancels, or the file is still at its path afterwards, since the caller then keeps it indexed.
    /// </summary>
    internal static void SendFile(string path, IntPtr owner)
    {
        path = Path.GetFullPath(path);
        // The source list ends with two NULs: the one added here and the marshaller's terminator.
        var operation = new FileOperation
        {
            Owner = owner,
            Function = FoDelete,
            From = path + "\0",
            Flags = FofAllowUndo | FofNoConfirmation | FofWantNukeWarning
        };
        int result = SHFileOperationW(ref operation);
        if (result != 0)
            throw new IOException(DeskLanguage.Text($"无法移入回收站（错误 0x{result:X}）。", $"Could not move the file to the Recycle Bin (error 0x{result:X})."), result);
        if (operation.AnyOperationsAborted)
            throw new IOException(DeskLanguage.Text("已取消移入回收站。", "Moving the file to the Recycle Bin was cancelled."));
        if (File.Exists(path))
            throw new IOException(DeskLanguage.Text("文件仍在原位置，未移入回收站。", "The file is still in place and was not moved to the Recycle Bin."));
    }
}
