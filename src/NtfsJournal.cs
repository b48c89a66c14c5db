using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Zentario.Desk;

/// <summary>
/// What the file index reads of an NTFS volume: its change journal, its MFT size and the disk
/// behind it. Off Windows, on volumes without a journal, or when Windows refuses a request, every
/// member answers "not available" (null or false) and never throws for it or asks for elevation.
/// </summary>
internal static class NtfsJournal
{
    /// <summary>A change journal's id and the next USN to read from it.</summary>
    internal readonly record struct Position(ulong Id, long Next);

    /// <summary>
    /// Paths maps each changed path to true when it was created or renamed into place, so a folder
    /// among them brings its whole subtree. Reset means the journal was recreated or no longer
    /// reaches the position, so the changes since it are unknown.
    /// </summary>
    internal sealed record Changes(bool Reset, IReadOnlyDictionary<string, bool> Paths, Position Next);

    /// <summary>The volume serial and the number of file records its MFT holds.</summary>
    internal readonly record struct VolumeRecords(long Serial, long Records);

    private const uint GenericRead = 0x80000000;
    private const uint FileReadAttributes = 0x80;
    private const uint ShareAll = 0x1 | 0x2 | 0x4;
    private const uint OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000;
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const uint FsctlQueryUsnJournal = 0x000900F4;
    private const uint FsctlReadUsnJournal = 0x000900BB;
    private const uint FsctlReadUnprivilegedUsnJournal = 0x000903AB;
    private const uint FsctlGetNtfsVolumeData = 0x00090064;
    private const int StorageDeviceProperty = 0;
    private const int StorageDeviceSeekPenaltyProperty = 7;
    private const int ErrorJournalDeleteInProgress = 1178;
    private const int ErrorJournalNotActive = 1179;
    private const int ErrorJournalEntryDeleted = 1181;
    private const uint ReasonFileCreate = 0x100;
    private const uint ReasonRenameNewName = 0x2000;
    private const int RecordHeader = 60;

    // STORAGE_BUS_TYPE values in order.
    private static readonly string[] BusTypes =
    [
        "Unknown", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre", "USB", "RAID", "iSCSI", "SAS", "SATA",
        "SD", "MMC", "Virtual", "File-backed virtual", "Storage Spaces", "NVMe", "SCM", "UFS"
    ];

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct FileIdDescriptor
    {
        [FieldOffset(0)] public int Size;
        [FieldOffset(4)] public int Type;
        [FieldOffset(8)] public long FileId;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? input, int inputSize,
        byte[] output, int outputSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern SafeFileHandle OpenFileById(SafeFileHandle volumeHint, ref FileIdDescriptor id,
        uint access, uint share, IntPtr security, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern int GetFinalPathNameByHandleW(SafeFileHandle file, char[] path, int length, uint flags);

    /// <summary>
    /// True only when the disk behind the path reports no seek penalty. Opening the volume with no
    /// access rights is enough for the query, so no elevation is needed; anything unknown is false.
    /// </summary>
    internal static bool IsSolidStateDrive(string path)
    {
        using var volume = OpenVolume(path, 0);
        return volume is not null && SeekPenalty(volume) == false;
    }

    /// <summary>The journal's current position, or null when the volume has no readable journal.</summary>
    internal static Position? ReadPosition(string path)
    {
        using var volume = OpenJournal(path, out _);
        return volume is not null && Query(volume) is { } journal ? new(journal.Id, journal.Next) : null;
    }

    /// <summary>
    /// Reads every change from the position up to the journal's current end. Null when the journal
    /// cannot be read; Reset when it was recreated or has dropped the records after the position.
    /// A change whose folder no longer exists is left out, since the folder's own removal is also
    /// in the journal.
    /// </summary>
    internal static Changes? ReadChanges(string path, Position since, CancellationToken token)
    {
        using var volume = OpenJournal(path, out var readCode);
        if (volume is null || Query(volume) is not { } journal) return null;
        var paths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (journal.Id != since.Id || since.Next < journal.First) return new(true, paths, since);
        var folders = new Dictionary<ulong, string?>();
        var nameBuffer = new char[32768];
        var input = new byte[40];
        var output = new byte[65536];
        var next = since.Next;
        while (next < journal.Next)
        {
            token.ThrowIfCancellationRequested();
            // READ_USN_JOURNAL_DATA_V0: every reason, no waiting, only this journal's records.
            BinaryPrimitives.WriteInt64LittleEndian(input, next);
            BinaryPrimitives.WriteUInt32LittleEndian(input.AsSpan(8), uint.MaxValue);
            BinaryPrimitives.WriteUInt64LittleEndian(input.AsSpan(32), journal.Id);
            if (!DeviceIoControl(volume, readCode, input, input.Length, output, output.Length, out var returned, IntPtr.Zero))
                return Marshal.GetLastWin32Error() is ErrorJournalEntryDeleted or ErrorJournalNotActive or ErrorJournalDeleteInProgress
                    ? new(true, paths, since) : null;
            var after = BinaryPrimitives.ReadInt64LittleEndian(output);
            for (var offset = 8; offset + RecordHeader <= returned;)
            {
                var record = output.AsSpan(offset);
                var length = BinaryPrimitives.ReadInt32LittleEndian(record);
                if (length < RecordHeader || offset + length > returned) break;
                // Only USN_RECORD_V2 is asked for; other versions are skipped.
                if (BinaryPrimitives.ReadUInt16LittleEndian(record[4..]) == 2)
                {
                    var parent = BinaryPrimitives.ReadUInt64LittleEndian(record[16..]);
                    var reason = BinaryPrimitives.ReadUInt32LittleEndian(record[40..]);
                    var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(record[56..]);
                    var nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(record[58..]);
                    if (!folders.TryGetValue(parent, out var folder))
                        folders[parent] = folder = FolderPath(volume, parent, nameBuffer);
                    if (folder is not null && nameOffset + nameLength <= length)
                    {
                        var changed = Path.Join(folder, Encoding.Unicode.GetString(output, offset + nameOffset, nameLength));
                        paths[changed] = paths.GetValueOrDefault(changed) || (reason & (ReasonFileCreate | ReasonRenameNewName)) != 0;
                    }
                }
                offset += length;
            }
            if (after <= next) break;
            next = after;
        }
        return new(false, paths, new(journal.Id, next));
    }

    /// <summary>The volume serial and MFT record count, or null when NTFS does not report them.</summary>
    internal static VolumeRecords? ReadVolumeRecords(string path)
    {
        using var volume = OpenVolume(path, GenericRead) ?? OpenVolume(path, 0);
        var data = new byte[96];
        if (volume is null || !DeviceIoControl(volume, FsctlGetNtfsVolumeData, null, 0, data, data.Length, out var returned, IntPtr.Zero) ||
            returned < 64) return null;
        // NTFS_VOLUME_DATA_BUFFER: serial at 0, bytes per file record at 48, MFT valid length at 56.
        var recordBytes = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(48));
        return recordBytes == 0 ? null
            : new(BinaryPrimitives.ReadInt64LittleEndian(data), BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(56)) / recordBytes);
    }

    /// <summary>
    /// The disk behind the path as far as Windows reports it without elevation; the spindle speed
    /// needs an elevated ATA query and is left unknown.
    /// </summary>
    internal static VolumeHardwareProfile? ReadHardwareProfile(string path)
    {
        if (VolumeName(path) is not { } drive) return null;
        using var volume = OpenVolume(path, 0);
        if (volume is null) return null;
        var penalty = SeekPenalty(volume);
        string bus = "Unknown", model = "";
        if (QueryProperty(volume, StorageDeviceProperty, 1024) is { Length: >= 36 } device)
        {
            // STORAGE_DEVICE_DESCRIPTOR: vendor and product offsets at 12 and 16, bus type at 28.
            var busType = BinaryPrimitives.ReadInt32LittleEndian(device.AsSpan(28));
            bus = busType >= 0 && busType < BusTypes.Length ? BusTypes[busType] : "Unknown";
            model = string.Join(" ", new[] { 12, 16 }.Select(at => AsciiAt(device, BinaryPrimitives.ReadInt32LittleEndian(device.AsSpan(at))))
                .Where(text => text.Length > 0));
        }
        long total = 0, used = 0;
        try
        {
            var info = new DriveInfo(drive);
            total = info.TotalSize;
            used = total - info.TotalFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return new(drive, penalty == false, penalty switch { false => "SSD", true => "HDD", null => "Unknown" },
            bus, model.Length > 0 ? model : "Unknown", null, total, used);
    }

    private static string AsciiAt(byte[] data, int offset)
    {
        if (offset <= 0 || offset >= data.Length) return "";
        var end = Array.IndexOf(data, (byte)0, offset);
        return Encoding.ASCII.GetString(data, offset, (end < 0 ? data.Length : end) - offset).Trim();
    }

    /// <summary>"C:" for a path on a lettered drive; null off Windows or for any other path.</summary>
    private static string? VolumeName(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return root is { Length: >= 2 } && root[1] == ':' && char.IsAsciiLetter(root[0]) ? root[..2].ToUpperInvariant() : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static SafeFileHandle? OpenVolume(string path, uint access)
    {
        if (VolumeName(path) is not { } drive) return null;
        var handle = CreateFileW(@"\\.\" + drive, access, ShareAll, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (!handle.IsInvalid) return handle;
        handle.Dispose();
        return null;
    }

    /// <summary>
    /// An elevated process reads the journal through a readable volume handle; otherwise the
    /// unprivileged read is tried on a handle opened without access rights.
    /// </summary>
    private static SafeFileHandle? OpenJournal(string path, out uint readCode)
    {
        readCode = FsctlReadUsnJournal;
        if (OpenVolume(path, GenericRead) is { } volume) return volume;
        readCode = FsctlReadUnprivilegedUsnJournal;
        return OpenVolume(path, 0);
    }

    private static (ulong Id, long First, long Next)? Query(SafeFileHandle volume)
    {
        var data = new byte[80];
        if (!DeviceIoControl(volume, FsctlQueryUsnJournal, null, 0, data, data.Length, out var returned, IntPtr.Zero) || returned < 32)
            return null;
        // USN_JOURNAL_DATA: id, first USN, next USN, lowest valid USN. Records below the later of
        // the first and lowest valid USN are gone.
        return (BinaryPrimitives.ReadUInt64LittleEndian(data),
            Math.Max(BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(8)), BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(24))),
            BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(16)));
    }

    private static string? FolderPath(SafeFileHandle volume, ulong id, char[] buffer)
    {
        var descriptor = new FileIdDescriptor { Size = 24, Type = 0, FileId = (long)id };
        using var folder = OpenFileById(volume, ref descriptor, FileReadAttributes, ShareAll, IntPtr.Zero, BackupSemantics);
        if (folder.IsInvalid) return null;
        var length = GetFinalPathNameByHandleW(folder, buffer, buffer.Length, 0);
        if (length <= 0 || length >= buffer.Length) return null;
        var path = new string(buffer, 0, length);
        // Only local drive paths ("\\?\C:\...") are indexed.
        return path.StartsWith(@"\\?\", StringComparison.Ordinal) && path.Length > 5 && path[5] == ':' ? path[4..] : null;
    }

    private static bool? SeekPenalty(SafeFileHandle volume) =>
        QueryProperty(volume, StorageDeviceSeekPenaltyProperty, 12) is { Length: >= 9 } data ? data[8] != 0 : null;

    private static byte[]? QueryProperty(SafeFileHandle volume, int property, int size)
    {
        // STORAGE_PROPERTY_QUERY with PropertyStandardQuery.
        var query = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(query, property);
        var output = new byte[size];
        return DeviceIoControl(volume, IoctlStorageQueryProperty, query, query.Length, output, output.Length, out var returned, IntPtr.Zero)
            ? output[..returned] : null;
    }
}
