/*
 * Builds a throwaway demo workspace. Create makes a fresh folder, either under the temp directory
 * or under a given parent, and Seed fills it in English or Chinese. It writes project notes, six
 * monthly expense CSVs, two generated PNGs, and a hand-built PDF plus a copy of it under a .jpg
 * name. It also creates a password vault of four fictional entries, opened with SamplePassphrase.
 * Seed expects a new folder: File.Copy does not overwrite, so seeding again throws. IsSampleFile
 * then checks whether a path belongs to the seeded files.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Zentario.Desk;

/// <summary>Seeds a temporary fictional workspace for the acceptance demo. Every sample vault entry uses the same clearly fake passphrase and no network, telemetry, credentials, or personal data are used.</summary>
internal sealed record DemoWorkspace(string Root)
{
    /// <summary>
    /// The passphrase Seed uses to create the sample vault; the path properties below are
    /// recomputed from Root on each access.
    /// </summary>
    public const string SamplePassphrase = "ZentaRio-Sample-2026";
    public string Files => Path.Combine(Root, "Sample files");
    public string Vault => Path.Combine(Root, "Sample vault", "vault.json");
    public string Data => Path.Combine(Root, "Demo data");

    /// <summary>
    /// Accepts only an existing file under Files, and only if neither the file nor any folder from
    /// its parent up to Root is a reparse point. Both tests are case-insensitive. Root's own
    /// reparse check comes before the Root match, so a linked Root rejects everything. The
    /// separator appended to Files keeps a sibling such as "Sample files2" out. Directories fail
    /// File.Exists, and a walk that never meets Root returns false.
    /// </summary>
    public bool IsSampleFile(string path)
    {
        // Relative paths resolve against the current directory, and "..", segments are collapsed
        // before the prefix test.
        var full = Path.GetFullPath(path);
        var parent = Path.GetDirectoryName(full);
        if (parent is null || !full.StartsWith(Files + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return false;
        while (parent is not null)
        {
            if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) return false;
            if (string.Equals(parent, Root, StringComparison.OrdinalIgnoreCase)) return true;
            parent = Path.GetDirectoryName(parent);
        }
        return false;
    }

    /// <summary>
    /// With no parent, the OS temp folder gets a uniquely named subdirectory. Otherwise the new
    /// folder name ends in a GUID in "N" format (32 hex digits, no hyphens), so an existing folder
    /// is not reused.
    /// </summary>
    public static DemoWorkspace Create(bool english, string? workspaceParent = null)
    {
        var directory = workspaceParent is null
            ? Directory.CreateTempSubdirectory("ZentaRioDeskDemo-").FullName
            : Directory.CreateDirectory(Path.Combine(Path.GetFullPath(workspaceParent), $"ZentaRioDeskDemo-{Guid.NewGuid():N}")).FullName;
        var demo = new DemoWorkspace(directory);
        demo.Seed(english);
        return demo;
    }

    private void Seed(bool english)
    {
        // Takes English first and Chinese second, the reverse of the argument order of
        // DeskLanguage.Text.
        string Text(string en, string zh) => english ? en : zh;
        var projects = Path.Combine(Files, Text("Projects", "项目"));
        var finance = Path.Combine(Files, Text("Finance", "财务"));
        var media = Path.Combine(Files, Text("Photos and reports", "照片和报告"));
        Directory.CreateDirectory(projects); Directory.CreateDirectory(finance); Directory.CreateDirectory(media);

        // Each of the four projects gets three files, twelve in all.
        var projectNames = new[] { "Aurora", "Harbor", "Northstar", "Cedar" };
        foreach (var project in projectNames)
        {
            var root = Directory.CreateDirectory(Path.Combine(projects, project)).FullName;
            File.WriteAllText(Path.Combine(root, Text("Project brief.md", "项目简报.md")), Text($"# {project} project brief\n\nThe next milestone is the accessibility review. Prepare offline samples before the handoff.\n", $"# {project} 项目简报\n\n下个里程碑是无障碍审查。交接前准备离线样例。\n"));
            File.WriteAllText(Path.Combine(root, Text("Meeting notes.txt", "会议纪要.txt")), Text($"{project} kickoff\nMorgan will collect review feedback. The accessibility review is scheduled for Thursday.\n", $"{project} 启动会\n林晓负责收集评审意见。无障碍审查安排在周四。\n"));
            File.WriteAllText(Path.Combine(root, Text("Release checklist.md", "发布清单.md")), Text("- [x] Inventory sample files\n- [ ] Verify file names\n- [ ] Back up the sample vault\n", "- [x] 盘点示例文件\n- [ ] 核对文件名\n- [ ] 备份示例密码库\n"));
        }
        for (var month = 1; month <= 6; month++)
        {
            // Invariant formatting keeps the dates and amounts independent of the current culture.
            // For example, month 3 gives Expenses-2026-03.csv with Printing 36.50 and Travel
            // 63.00.
            File.WriteAllText(Path.Combine(finance, FormattableString.Invariant($"{Text("Expenses", "支出")}-2026-{month:00}.csv")), Text("Date,Description,Amount\n", "日期,说明,金额\n") + FormattableString.Invariant($"2026-{month:00}-08,{Text("Printing", "打印")},{month * 12}.50\n2026-{month:00}-14,{Text("Travel", "出行")},{month * 21}.00\n"));
        }

        WriteSampleImage(Path.Combine(media, Text("Harbor sunset.png", "海港日落.png")));
        WriteSampleImage(Path.Combine(media, Text("Field visit.png", "现场照片.png")));
        var report = Path.Combine(media, Text("Quarterly report.pdf", "季度报告.pdf"));
        WriteSampleReport(report);
        // A PDF saved under an image extension, so content is detected by its bytes rather than its name.
        File.Copy(report, Path.Combine(media, Text("Extension mismatch.jpg", "扩展名不匹配.jpg")));

        // Creates the "Sample vault" folder so the vault file's directory exists when the vault is
        // opened.
        Directory.CreateDirectory(Path.GetDirectoryName(Vault)!);
        // Disposal at the end of Seed closes the vault after all four entries are saved.
        using var vault = PasswordVault.Open(Vault, SamplePassphrase, create: true);
        foreach (var item in new[] { (Text("Project portal", "项目门户"), "morgan@example.test", "Sample-Portal-47"), (Text("Travel booking", "出行预订"), "sam@example.test", "Sample-Travel-63"), (Text("Design workshop", "设计工作台"), "alex@example.test", "Sample-Design-85"), (Text("Shared archive", "共享归档"), "lee@example.test", "Sample-Archive-25") })
            vault.Save(null, item.Item1, item.Item2, item.Item3, Text("Fictional entry for this demo.", "仅用于演示的虚构记录。"));
    }

    /// <summary>A genuine, minimal single-page PDF.</summary>
    private static void WriteSampleReport(string path)
    {
        // Object numbers come from array position, so index 0 is object 1. The "2 0 R", "5 0 R"
        // and trailer references depend on this order. The stream's /Length is computed from the
        // same literal it wraps.
        string[] objects = {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            FormattableString.Invariant($"<< /Length {"BT /F1 24 Tf 54 730 Td (ZentaRio Desk - Quarterly Sample Report) Tj ET\n".Length} >>\nstream\n{"BT /F1 24 Tf 54 730 Td (ZentaRio Desk - Quarterly Sample Report) Tj ET\n"}endstream"),
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Title (Quarterly Sample Report) /Author (ZentaRio Demo) >>"
        };
        var builder = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each offset is taken before the object's text is appended. Because all content is ASCII
        // and written with Encoding.ASCII, the character count equals the byte offset.
        foreach (var body in objects) { offsets.Add(builder.Length); builder.Append(CultureInfo.InvariantCulture, $"{offsets.Count} 0 obj\n{body}\nendobj\n"); }
        var xref = builder.Length;
        // Lists objects.Length + 1 entries. Entry 0 is the free-list head with generation 65535.
        // Each entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
        // space, "n" or "f", a space and a newline.
        builder.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) builder.Append(CultureInfo.InvariantCulture, $"{offset:0000000000} 00000 n \n");
        // /Size is 7, /Root points to object 1 and /Info to object 6. startxref gives the byte
        // offset of the xref section.
        builder.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R /Info 6 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, builder.ToString(), Encoding.ASCII);
    }

    /// <summary>A small genuine 320x180 RGB PNG with a zlib-compressed IDAT stream and no EXIF metadata.</summary>
    private static void WriteSampleImage(string path)
    {
        using var file = File.Create(path);
        // The fixed 8-byte PNG signature.
        file.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // The IHDR data sets width 320 and height 180 (big-endian), bit depth 8 and color type 2
        // (RGB). The compression, filter and interlace bytes stay 0.
        var header = new byte[13]; BinaryPrimitives.WriteInt32BigEndian(header, 320); BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), 180); header[8] = 8; header[9] = 2;
        WritePngChunk(file, "IHDR"u8, header);
        // A tEXt chunk holds a keyword and a value separated by a NUL byte.
        WritePngChunk(file, "tEXt"u8, "Author\0ZentaRio Demo"u8);
        using var pixels = new MemoryStream();
        // leaveOpen keeps pixels usable after the ZLibStream is disposed. Disposing it in this
        // inner block flushes the final block before ToArray runs.
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Each row is 961 bytes: a filter byte that stays 0 (None), followed by 320 × 3 RGB
            // bytes.
            var row = new byte[1 + 320 * 3];
            for (var y = 0; y < 180; y++)
            {
                // Red runs from 36 to 215 down the image and blue from 224 to 135, while green
                // runs from 88 to 194 across it. Every value fits in a byte.
                for (var x = 0; x < 320; x++) { row[1 + x * 3] = (byte)(36 + y); row[2 + x * 3] = (byte)(88 + x / 3); row[3 + x * 3] = (byte)(224 - y / 2); }
                zlib.Write(row);
            }
        }
        WritePngChunk(file, "IDAT"u8, pixels.ToArray()); WritePngChunk(file, "IEND"u8, ReadOnlySpan<byte>.Empty);
    }

    /// <summary>
    /// The length field counts only the data. The CRC covers type plus data, and the 4-byte length
    /// buffer is reused to write it. For IEND the CRC covers only "IEND".
    /// </summary>
    private static void WritePngChunk(Stream output, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(length, data.Length); output.Write(length);
        output.Write(type); output.Write(data);
        var crc = AdvanceCrc(AdvanceCrc(0xFFFFFFFF, type), data); BinaryPrimitives.WriteUInt32BigEndian(length, ~crc); output.Write(length);
    }

    /// <summary>
    /// A bitwise reflected CRC-32 with polynomial 0xEDB88320. The caller starts from 0xFFFFFFFF and
    /// inverts the result, and feeding type and then data gives the CRC of the two joined.
    /// </summary>
    private static uint AdvanceCrc(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) == 1 ? 0xEDB88320U : 0);
        }
        return crc;
    }
}
