/*
 * Represents one indexed file or folder, or a group of newly added files, and turns its stored
 * fields into display text. Derived properties compute extension, stem, size label, local time and
 * kind from the recorded name, path, bytes and Unix modification time. A GroupSize above one marks
 * a group. DescribeProperties reads live attributes from disk and uses indexed values for groups
 * and folder sizes.
 */
using System.IO;

namespace Zentario.Desk;

internal record IndexedItem(string Name, string Path, bool IsDirectory, long Bytes,
                             long Modified, long Added, int GroupSize = 1)
{
    public bool IsGroup => GroupSize > 1;
    /// <summary>
    /// A group's Path already names its folder; otherwise the parent is taken, or Path itself when
    /// there is none, as for a root.
    /// </summary>
    public string DirectoryPath => IsGroup ? Path : System.IO.Path.GetDirectoryName(Path) ?? Path;

    /// <summary>
    /// A leading dot doesn't count, so ".gitignore" has no extension while "a.tar.gz" yields ".gz";
    /// folders never have one.
    /// </summary>
    public string Extension =>
        !IsDirectory && Name.LastIndexOf('.') > 0 ? System.IO.Path.GetExtension(Name) : "";

    /// <summary>
    /// Removes the extension's length from the end, so "a.tar.gz" becomes "a.tar".
    /// </summary>
    public string DisplayStem => Name[..^Extension.Length];

    /// <summary>
    /// Only a non-group folder with zero indexed bytes shows a dash.
    /// </summary>
    public string Size => IsDirectory && !IsGroup && Bytes == 0 ? "—" : DiskSize.Format(Bytes);

    public string Time
    {
        get
        {
            // Modified holds Unix seconds, shown in local time with a culture-independent pattern.
            var date = DateTimeOffset.FromUnixTimeSeconds(Modified).ToLocalTime();
            return date.ToString("yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public string Kind => IsGroup ? DeskLanguage.Text($"新增 {GroupSize:N0} 个文件", $"New files: {GroupSize:N0}") : IsDirectory ? DeskLanguage.Text("文件夹", "Folder") : DeskLanguage.Text("文件", "File");

    public static string DirectoryName(string path)
    {
        // Trimming the trailing separator lets "C:\Data\" yield "Data"; "C:\" has no name, so the
        // path itself is returned.
        var name = System.IO.Path.GetFileName(
            System.IO.Path.TrimEndingDirectorySeparator(path));
        return name.Length > 0 ? name : path;
    }

    /// <summary>Reads the item's current attributes.</summary>
    public string DescribeProperties()
    {
        var detailHeader = DeskLanguage.Text($"{Name}\n绝对路径：{Path}", $"{Name}\nFull path: {Path}");
        // Groups are built only from indexed values, so the disk isn't touched.
        if (IsGroup)
            return DeskLanguage.Text($"{detailHeader}\n类型：新增文件分组\n文件数：{GroupSize:N0}\n新增文件大小合计：{DiskSize.Format(Bytes)}（{Bytes:N0} 字节）", $"{detailHeader}\nType: New file group\nFiles: {GroupSize:N0}\nTotal size of new files: {DiskSize.Format(Bytes)} ({Bytes:N0} bytes)");
        FileSystemInfo entry = IsDirectory ? new DirectoryInfo(Path) : new FileInfo(Path);
        try
        {
            var attributes = entry.Attributes;
            // An all-ones attribute value counts as a missing item and reaches the IOException
            // handler, since FileNotFoundException derives from IOException.
            if (attributes == (FileAttributes)(-1)) throw new FileNotFoundException();
            // If a folder now sits where a file was indexed, or the reverse, no details are read.
            if (attributes.HasFlag(FileAttributes.Directory) != IsDirectory)
                return DeskLanguage.Text($"{detailHeader}\n该路径上的项目类型已变化，等待索引更新。", $"{detailHeader}\nThe item type changed. Waiting for the index to update.");
            var specialAttributes = new List<string>();
            if (attributes.HasFlag(FileAttributes.ReadOnly)) specialAttributes.Add(DeskLanguage.Text("只读", "Read-only"));
            if (attributes.HasFlag(FileAttributes.Hidden)) specialAttributes.Add(DeskLanguage.Text("隐藏", "Hidden"));
            if (attributes.HasFlag(FileAttributes.System)) specialAttributes.Add(DeskLanguage.Text("系统", "System"));
            if (attributes.HasFlag(FileAttributes.Archive)) specialAttributes.Add(DeskLanguage.Text("存档", "Archive"));
            if (attributes.HasFlag(FileAttributes.Compressed)) specialAttributes.Add(DeskLanguage.Text("压缩", "Compressed"));
            if (attributes.HasFlag(FileAttributes.Encrypted)) specialAttributes.Add(DeskLanguage.Text("加密", "Encrypted"));
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) specialAttributes.Add(DeskLanguage.Text("重解析点", "Reparse point"));
            if (DeskLanguage.IsEnglish)
            {
                var typeText = IsDirectory ? "Folder" : Extension.Length == 0
                    ? "File (no extension)" : Extension + " file";
                // Files report their live length; folders fall back to the indexed total, omitted
                // when zero.
                var fileSize = entry is FileInfo file
                    ? $"\nSize: {DiskSize.Format(file.Length)} ({file.Length:N0} bytes)"
                    : Bytes > 0 ? $"\nIndexed file size: {DiskSize.Format(Bytes)}" : "";
                return $"{detailHeader}\nType: {typeText}{fileSize}\nCreated: {entry.CreationTime:yyyy-MM-dd HH:mm:ss}\nModified: {entry.LastWriteTime:yyyy-MM-dd HH:mm:ss}\nAccessed: {entry.LastAccessTime:yyyy-MM-dd HH:mm:ss}\nAttributes: {(specialAttributes.Count == 0 ? "None" : string.Join(", ", specialAttributes))}";
            }
            var type = IsDirectory ? "文件夹" : Extension.Length == 0 ? "文件（无扩展名）" : Extension + " 文件";
            var size = entry is FileInfo info ? $"\n大小：{DiskSize.Format(info.Length)}（{info.Length:N0} 字节）" : Bytes > 0 ? $"\n已索引文件合计：{DiskSize.Format(Bytes)}" : "";
            return $"{detailHeader}\n类型：{type}{size}\n创建时间：{entry.CreationTime:yyyy-MM-dd HH:mm:ss}\n最后修改：{entry.LastWriteTime:yyyy-MM-dd HH:mm:ss}\n最后访问：{entry.LastAccessTime:yyyy-MM-dd HH:mm:ss}\n属性：{(specialAttributes.Count == 0 ? "无特殊属性" : string.Join("、", specialAttributes))}";
        }
        catch (UnauthorizedAccessException) { return DeskLanguage.Text(detailHeader + "\n无法读取属性：没有访问权限。", detailHeader + "\nCould not read properties: Access denied."); }
        catch (IOException) { return DeskLanguage.Text(detailHeader + "\n无法读取属性：项目可能已移动、删除或所在磁盘不可用。", detailHeader + "\nCould not read properties: The item may have moved or been deleted, or its drive may be unavailable."); }
    }
}

internal static class DiskSize
{
    /// <summary>
    /// Uses binary units with one decimal: 1536 gives "1.5 KB", 1023 stays "1023 B", and anything
    /// from 1 GiB up stays in GB.
    /// </summary>
    public static string Format(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB"
        : bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):0.0} MB"
        : bytes >= 1L << 10 ? $"{bytes / (double)(1L << 10):0.0} KB"
        : $"{bytes} B";
}
