/*
 * Turns a file on disk into text sections for searching, and picks the reader by extension. Images
 * and PDFs go through the OCR object. Plain-text types are decoded directly. OOXML packages are
 * parsed as XML inside a ZIP. Legacy formats go to a Windows COM text filter. The readers shown
 * here cap their output and throw InvalidDataException with a bilingual message when input is
 * malformed or too large. SearchableText is a separate cleanup step. Office reading is a lazy
 * iterator, so its archive is opened, and its errors surface, only when the caller enumerates the
 * sections.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace Zentario.Desk;

internal static class ContentExtract
{
    /// <summary>
    /// Budget for the total declared uncompressed size of every XML part one OOXML package loads;
    /// it is shared across all entries in ReadOffice.
    /// </summary>
    internal const long MaxFileBytes = 32L * 1024 * 1024;
    /// <summary>
    /// ReadBounded compares this with the number of characters read, not bytes, and only for .log
    /// files.
    /// </summary>
    internal const int MaxLogBytes = 50 * 1024 * 1024;
    /// <summary>
    /// Character ceiling applied to plain text, pdftotext output, each joined Office string and
    /// Windows filter output.
    /// </summary>
    internal const int MaxCharacters = 1_000_000;
    internal static string TextLimitMessage => DeskLanguage.Text("文档文字超过 100 万字符。", "The document exceeds the 1 million character limit.");
    /// <summary>
    /// Matches either a block of at least four lines, each 64 to 76 characters from the
    /// base64/base64url alphabet, with an optional short padded or grouped tail line, or any single
    /// run of 256 or more such characters. Each match is replaced by a newline.
    /// </summary>
    private static readonly Regex OpaqueRuns = new(
        @"(?m)^[ \t]*(?:[A-Za-z0-9+/_-]{64,76}[ \t]*\r?\n[ \t]*){3,}[A-Za-z0-9+/_-]{64,76}={0,2}[ \t]*(?=\r?$)" +
        @"(?:\r?\n[ \t]*(?:[A-Za-z0-9+/_-]{2,76}={1,2}[ \t]*(?=\r?$)|" +
        @"(?:[A-Za-z0-9+/_-]{4}){4,18}[ \t]*(?=\r?\n?\z)))?|" +
        @"(?<![A-Za-z0-9+/_-])[A-Za-z0-9+/_-]{256,}={0,2}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The set ignores case, so ".TXT" and ".Txt" both match.
    /// </summary>
    private static readonly HashSet<string> PlainExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".txt",".md",".csv",".sql",
          ".c",".c++",".cc",".cpp",".cxx",".h",".hh",".hpp",".hxx",".java",".py",
          ".env",".json",".xml",".conf",".config",".cs",
          ".go",".rs",".kt",".groovy",".js",".ts",".sh",".swift",".php",".rb",".pl",
          ".lua",".r",".html",".css",".htm",".bat",".cmd",".psl",".ps1",".bash",".log",
          ".yaml",".yml",".toml",".ini",".properties",".gradle",".cmake",".st",".scl",
          ".awl",".l5x",".v",".sv",".vhd",".vhdl",".xdc",".sdc",
          ".nc",".gcode",".tap",".dxf",".step",".stp" };

    /// <summary>
    /// Makefile and Dockerfile usually have no extension, so they are recognised by the exact file
    /// name instead, ignoring case.
    /// </summary>
    private static bool IsPlainFile(string name, string extension) =>
        PlainExtensions.Contains(extension) ||
        name.Equals("Makefile", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Dockerfile", StringComparison.OrdinalIgnoreCase);

    internal static bool SupportsFile(string name)
    {
        string extension = Path.GetExtension(name);
        // The legacy and OOXML names are compared after lowercasing, so ".DOCX" is accepted too.
        return OfflineOcr.IsImage(extension) || IsPlainFile(name, extension) || extension.ToLowerInvariant() is ".doc" or ".xls" or ".ppt" or ".rtf" or ".pdf" or ".docx" or ".xlsx" or ".pptx";
    }

    internal static bool IsLog(string path) => Path.GetExtension(path).Equals(".log", StringComparison.OrdinalIgnoreCase);

    internal static string SearchableText(string text)
    {
        ReadOnlySpan<char> chars = text.AsSpan();
        // A single NUL is enough to treat the whole content as binary.
        if (chars.Contains('\0')) throw new InvalidDataException(DeskLanguage.Text("内容不像文本。", "The contents do not appear to be text."));
        int controls = 0;
        foreach (char value in chars)
            if (value is >= (char)1 and <= (char)8 or (char)11 or >= (char)14 and <= (char)31) controls++;
        string cleaned = text;
        if (controls > 0)
        {
            // Rejects only when there are more than 8 controls and they exceed 2% of the text. For
            // example, 1,000 chars with 21 controls gives 1,050 > 1,000 and throws, while 20
            // controls gives 1,000 and passes.
            if (controls > 8 && controls * 50 > chars.Length)
                throw new InvalidDataException(DeskLanguage.Text("内容不像文本。", "The contents do not appear to be text."));
            var builder = new StringBuilder(chars.Length);
            for (int index = 0; index < chars.Length; index++)
            {
                char value = chars[index];
                // Vertical tab becomes a line break and other controls become spaces, so the
                // length stays unchanged.
                if (value == (char)11) builder.Append('\n');
                else if (value is >= (char)1 and <= (char)8 or >= (char)14 and <= (char)31) builder.Append(' ');
                else builder.Append(value);
            }
            cleaned = builder.ToString();
        }
        // Long encoded blobs are dropped so they do not flood the searchable text.
        string searchable = OpaqueRuns.Replace(cleaned, "\n");
        // If no letter or digit remains, such as text made only of punctuation and whitespace, an
        // empty string is returned.
        foreach (Rune rune in searchable.EnumerateRunes())
            if (Rune.IsLetterOrDigit(rune)) return searchable;
        return "";
    }

    public static IEnumerable<ContentSection> Read(string path, CancellationToken token, OfflineOcr ocr)
    {
        string extension = Path.GetExtension(path);
        // The PDF path passes the natively extracted pages into the OCR object together with the
        // file.
        if (OfflineOcr.IsImage(extension)) return ocr.Read(path, token);
        if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return ocr.ReadPdfWithImages(path, ReadPdfNative(path, token), token);
        // Plain files become one unlabelled section; logs get the larger size limit.
        if (IsPlainFile(Path.GetFileName(path), extension)) return [new ContentSection("", ReadPlain(path, IsLog(path)))];
        return extension.ToLowerInvariant() switch
        {
            ".docx" or ".xlsx" or ".pptx" => ReadOffice(path, token),
            ".pdf" => ReadPdf(path, token),
            ".doc" => ReadDoc(path, token),
            ".xls" or ".ppt" or ".rtf" => WindowsTextFilter.Read(path, token),
            _ => throw new InvalidDataException(DeskLanguage.Text($"不支持正文提取的格式：{extension}。", $"Content extraction does not support {extension}.")),
        };
    }

    // A .doc file may really be OOXML, MHT/HTML, XML or RTF saved under the old extension.
    private static IEnumerable<ContentSection> ReadDoc(string path, CancellationToken token)
    {
        Span<byte> signature = stackalloc byte[64];
        int count;
        // A file shorter than 64 bytes yields a smaller count, and only that prefix is inspected.
        using (var stream = Open(path)) count = stream.Read(signature);
        ReadOnlySpan<byte> head = signature[..count];
        // Starts with the ZIP local-file header, so it is read as an OOXML package.
        if (head.Length >= 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4) return ReadOffice(path, token);
        // Decoding a fixed 64-byte prefix may cut a multibyte character at the end. That is
        // harmless because only the leading markers are compared.
        string text = Encoding.UTF8.GetString(head).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (text.StartsWith("MIME-Version:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            return [new ContentSection("", ReadPlain(path, false))];
        // The filter is tried first. If it rejects a file whose prefix is RTF, the raw RTF text is
        // read as plain text instead.
        try { return WindowsTextFilter.Read(path, token); }
        catch (InvalidDataException) when (text.StartsWith(@"{\rtf", StringComparison.OrdinalIgnoreCase))
        { return [new ContentSection("", ReadPlain(path, false))]; }
    }

    /// <summary>
    /// Uses the filter in optional mode, so a missing filter gives no pages. Pages with no letter
    /// or digit are discarded.
    /// </summary>
    internal static ContentSection[] ReadPdfNative(string path, CancellationToken token)
        => [.. ReadPdf(path, token, true).Where(page => page.Text.EnumerateRunes().Any(Rune.IsLetterOrDigit))];

    // Writers are shared with, so a log another program still holds open can be read.
    private static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    private static string ReadPlain(string path, bool isLog)
    {
        using var stream = Open(path);
        // The strict UTF-8 decoder throws on invalid bytes, and byte-order marks are still
        // honoured. The stream is left open so it can be rewound for the retry below.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true, leaveOpen: true);
        try
        {
            return ReadBounded(reader, isLog);
        }
        catch (DecoderFallbackException)
        {
            // Legacy text files are often in an ANSI code page; retry strictly as GB18030.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Rewinding discards what the failed UTF-8 pass read, so the retry decodes from the
            // first byte.
            stream.Position = 0;
            using var strict = new StreamReader(
                stream,
                Encoding.GetEncoding(54936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback));
            return ReadBounded(strict, isLog);
        }
    }

    // A huge file must not be concatenated into one unbounded .NET string.
    private static string ReadBounded(TextReader reader, bool isLog)
    {
        // The rented array may be longer than 4096 and its full length is used. It is cleared on
        // return, so no document text stays in the pool.
        char[] buffer = ArrayPool<char>.Shared.Rent(4096);
        try
        {
            var text = new StringBuilder();
            int count;
            while ((count = reader.Read(buffer, 0, buffer.Length)) != 0)
            {
                // The check runs before appending, so the limit is never exceeded. For example,
                // 998,000 chars plus a 4,096-char read gives 1,002,096, which is over 1,000,000
                // and throws.
                if (text.Length + count > (isLog ? MaxLogBytes : MaxCharacters))
                    throw new InvalidDataException(isLog
                        ? DeskLanguage.Text("日志读取期间超过 50 MiB，不收集此文件。", "The log grew beyond 50 MiB while being read.")
                        : TextLimitMessage);
                text.Append(buffer, 0, count);
            }
            return text.ToString();
        }
        finally { ArrayPool<char>.Shared.Return(buffer, true); }
    }

    // Prefers pdftotext.exe from an absolute PATH entry and otherwise uses the Windows text filter.
    private static IEnumerable<ContentSection> ReadPdf(string path, CancellationToken token, bool allowMissingFilter = false)
    {
        // PATH entries are stripped of whitespace and quotes. Relative entries are ignored, and
        // the first directory that contains pdftotext.exe wins.
        string? pdftotext = Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator)
            .Select(part => part.Trim().Trim('"')).Where(Path.IsPathFullyQualified)
            .Select(part => Path.Combine(part, "pdftotext.exe")).FirstOrDefault(File.Exists);
        // The async extraction is blocked on synchronously, because this method returns the
        // finished sections.
        return pdftotext is null
            ? WindowsTextFilter.Read(path, token, allowMissingFilter)
            : ExtractPdfAsync(pdftotext, path, token).GetAwaiter().GetResult();
    }

    private static async Task<ContentSection[]> ExtractPdfAsync(string executable, string path, CancellationToken token)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = new UTF8Encoding(false, true),
            WorkingDirectory = Path.GetDirectoryName(executable),
        };
        // The trailing "-" makes the tool write its text to standard output. ArgumentList quotes
        // each argument, so paths with spaces survive.
        foreach (string argument in new[] { "-q", "-enc", "UTF-8", path, "-" }) startInfo.ArgumentList.Add(argument);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source fires either on the caller's cancellation or after 30 seconds,
        // whichever comes first.
        linked.CancelAfter(TimeSpan.FromSeconds(30));
        using Process process = Process.Start(startInfo)
            ?? throw new IOException(DeskLanguage.Text("无法启动本机 PDF 文本提取器。", "Could not start the local PDF text extractor."));
        try
        {
            // One slot more than the limit: a full buffer proves the output went past
            // MaxCharacters without reading it all.
            char[] buffer = new char[MaxCharacters + 1];
            // Output is read before waiting for exit, so the child cannot stall on a full pipe
            // while this side waits.
            Task<int> read = process.StandardOutput.ReadBlockAsync(buffer.AsMemory(), linked.Token).AsTask();
            try
            {
                int length = await read;
                if (length > MaxCharacters) throw new InvalidDataException(TextLimitMessage);
                await process.WaitForExitAsync(linked.Token);
                if (process.ExitCode != 0) throw new InvalidDataException(DeskLanguage.Text($"PDF 文本提取失败（退出码 {process.ExitCode}）。", $"PDF text extraction failed (exit code {process.ExitCode})."));
                // Pages are split on form feeds and labelled in order, "第 1 页", "第 2 页" and so on.
                return [.. new string(buffer, 0, length).Split('\f').Select((page, i) => new ContentSection($"第 {i + 1} 页", page))];
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            { throw new InvalidDataException(DeskLanguage.Text("PDF 文本提取超过 30 秒。", "PDF text extraction exceeded 30 seconds.")); }
        }
        finally
        {
            // Runs on success, timeout or error. A child still running, for example after the size
            // limit was hit, is killed and awaited so no process outlives the call.
            if (!process.HasExited)
            {
                // The process may exit between the HasExited check and Kill. That race is ignored.
                try { process.Kill(); } catch (InvalidOperationException) when (process.HasExited) { }
                await process.WaitForExitAsync();
            }
        }
    }

    // Bounded enumeration and bounded decompression. Office OOXML is a ZIP container (ECMA-376);
    // PowerPoint and worksheet references are relationship parts, and the data-only reader has
    // no DTD/external-entity processing.
    private static IEnumerable<ContentSection> ReadOffice(string path, CancellationToken token)
    {
        using var file = Open(path);
        using var zip = new ZipArchive(file, ZipArchiveMode.Read);
        // Decremented by each loaded part's declared uncompressed size, so many small parts
        // together still cannot pass 32 MiB.
        long remaining = MaxFileBytes;
        XDocument Xml(ZipArchiveEntry entry)
        {
            // Checks cancellation once per part. Independently of the shared budget, the reader
            // prohibits DTDs and caps each part at 8M characters.
            token.ThrowIfCancellationRequested();
            if (entry.Length > remaining) throw new InvalidDataException(DeskLanguage.Text("解压后的 Office XML 超过 32 MiB。", "The decompressed Office XML exceeds 32 MiB."));
            remaining -= entry.Length;
            using Stream stream = entry.Open();
            using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 8L * 1024 * 1024 });
            return XDocument.Load(reader);
        }
        XDocument Part(string entry)
        {
            return Xml(zip.GetEntry(entry) ?? throw new InvalidDataException(DeskLanguage.Text($"缺少 {entry}。", $"Missing {entry}.")));
        }
        // Matches by local name only, so elements match whatever namespace prefix the package
        // uses.
        static IEnumerable<XElement> Local(XContainer node, string local) => node.Descendants().Where(x => x.Name.LocalName == local);
        // A paragraph, shared string or inline cell is the concatenation of all its descendant "t"
        // elements.
        static string Text(XContainer node) => string.Concat(Local(node, "t").Select(x => x.Value));
        static string Join(char separator, IEnumerable<string> values)
        {
            var builder = new StringBuilder();
            bool first = true;
            foreach (string value in values)
            {
                if (!first) builder.Append(separator);
                // Checked before each append; separators are not counted toward the limit.
                if (builder.Length + value.Length > MaxCharacters) throw new InvalidDataException(TextLimitMessage);
                builder.Append(value);
                first = false;
            }
            return builder.ToString();
        }
        (string Label, string Part)[] Targets(string main, string relationships, string element)
        {
            // Maps relationship Id to Target for internal relationships only. A missing attribute
            // or a duplicate Id makes the package invalid.
            var targets = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XElement relation in Local(Part(relationships), "Relationship")
                .Where(x => x.Attribute("TargetMode")?.Value != "External"))
            {
                var id = relation.Attribute("Id");
                var target = relation.Attribute("Target");
                if (id is null || target is null || !targets.TryAdd(id.Value, target.Value))
                    throw new InvalidDataException(DeskLanguage.Text("Office 文档有无效的部件关系。", "The Office document has an invalid part relationship."));
            }
            // The fake base URI lets relative targets resolve like package paths. Anything that
            // resolves to another host or scheme is rejected.
            var baseUri = new Uri($"https://local.invalid/{main}");
            return [.. Local(Part(main), element).Select(x =>
            {
                // Takes the first namespaced attribute whose local name is "id", such as r:id.
                string? rid = x.Attributes().FirstOrDefault(t => t.Name.LocalName == "id" && t.Name.Namespace != XNamespace.None)?.Value;
                if (rid is null || !targets.TryGetValue(rid, out string? relative)
                    || !Uri.TryCreate(baseUri, relative, out Uri? uri) || uri.Host != baseUri.Host || uri.Scheme != baseUri.Scheme)
                    throw new InvalidDataException(DeskLanguage.Text("Office 文档有无法解析的内部部件。", "An internal Office document part could not be resolved."));
                // For example, main "xl/workbook.xml" with target "worksheets/sheet1.xml" resolves
                // to "/xl/worksheets/sheet1.xml". Dropping the leading slash gives the entry name
                // "xl/worksheets/sheet1.xml". A target of "../x.xml" would give "x.xml".
                return (Label: x.Attribute("name")?.Value ?? "", Part: Uri.UnescapeDataString(uri.AbsolutePath)[1..]);
            })];
        }
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".docx":
                // Body, headers and footers are each yielded as an unlabelled section in archive
                // order, with paragraphs on separate lines.
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.FullName == "word/document.xml" || e.FullName.StartsWith("word/header", StringComparison.Ordinal) || e.FullName.StartsWith("word/footer", StringComparison.Ordinal)))
                    yield return new ContentSection("", Join('\n', Local(Xml(entry), "p").Select(Text)));
                // The body check runs only after the loop, so header and footer sections may
                // already have been yielded.
                if (zip.GetEntry("word/document.xml") is null) throw new InvalidDataException(DeskLanguage.Text("缺少 Word 正文。", "The Word document body is missing."));
                break;
            case ".pptx":
            {
                (string Label, string Part)[] slides = Targets("ppt/presentation.xml", "ppt/_rels/presentation.xml.rels", "sldId");
                // Slides follow their order in presentation.xml and are labelled "第 1 张", "第 2 张"
                // and so on.
                for (int index = 0; index < slides.Length; index++)
                    yield return new ContentSection($"第 {index + 1} 张", Join('\n', Local(Part(slides[index].Part), "p").Select(Text)));
                break;
            }
            case ".xlsx":
            {
                // The shared string table is loaded once, before any sheet; a workbook without one
                // gets an empty table.
                string[] shared = zip.GetEntry("xl/sharedStrings.xml") is { } strings
                    ? [.. Local(Xml(strings), "si").Select(Text)] : [];
                foreach ((string label, string part) in Targets("xl/workbook.xml", "xl/_rels/workbook.xml.rels", "sheet"))
                {
                    // Relationship targets outside the worksheets folder are skipped.
                    if (!part.StartsWith("xl/worksheets/", StringComparison.Ordinal)) continue;
                    string Cell(XElement cell)
                    {
                        // NumberStyles.None accepts digits only. The unsigned comparison rejects
                        // negatives and out-of-range indexes in a single test.
                        string? raw = Local(cell, "v").FirstOrDefault()?.Value;
                        return cell.Attribute("t")?.Value switch
                        {
                            "s" when int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int index)
                                && (uint)index < (uint)shared.Length => shared[index],
                            "s" => throw new InvalidDataException(DeskLanguage.Text("工作簿包含无效的共享字符串编号。", "The workbook contains an invalid shared string index.")),
                            "inlineStr" => Text(cell),
                            _ => raw ?? "",
                        };
                    }
                    // Rows become lines and present cells are tab-separated. Cells absent from the
                    // XML are not padded, so columns can shift.
                    yield return new ContentSection(label, Join('\n', Local(Part(part), "row").Select(row =>
                        Join('\t', Local(row, "c").Select(Cell)))));
                }
                break;
            }
        }
    }

    /// <summary>
    /// Field order and types mirror the native chunk record that GetChunk fills, so they must not
    /// be reordered.
    /// </summary>
    private struct Chunk
    {
        public uint Id, BreakType, Flags, Locale;
        public Guid PropertySet;
        public uint PropertyKind;
        public nint Property;
        public uint SourceId, Start, Length;
    }

    /// <summary>
    /// COM calls methods by slot position, so these three must stay first and in this order.
    /// PreserveSig returns HRESULTs instead of throwing.
    /// </summary>
    [ComImport, Guid("89BCB740-6119-101A-BCB7-00DD010655AF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFilter
    {
        [PreserveSig] int Init(uint flags, uint count, nint properties, out uint options);
        [PreserveSig] int GetChunk(out Chunk chunk);
        [PreserveSig] int GetText(ref uint count, [Out][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2)] char[] buffer);
    }

    private static class WindowsTextFilter
    {
        /// <summary>
        /// HRESULTs checked below. LastText is non-negative, a success code that marks the final
        /// text of a chunk.
        /// </summary>
        private const int EndChunks = unchecked((int)0x80041700), NoMoreText = unchecked((int)0x80041701), NoText = unchecked((int)0x80041705), LastText = 0x00041709,
            EmbeddingUnavailable = unchecked((int)0x80041707), LinkUnavailable = unchecked((int)0x80041708);
        [DllImport("query.dll", EntryPoint = "LoadIFilter", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int LoadIFilter(string path, nint outer, out nint filter);
        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern int CoInitializeEx(nint reserved, uint flags);
        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern void CoUninitialize();

        public static IEnumerable<ContentSection> Read(string path, CancellationToken token, bool allowMissingFilter = false)
        {
            if (!OperatingSystem.IsWindows())
                throw new InvalidDataException(DeskLanguage.Text("此格式需要 Windows 本机文本过滤器。", "This format requires a Windows text filter."));

            // A thread already in another COM apartment is accepted; only a successful
            // initialization is balanced with CoUninitialize.
            int initialized = CoInitializeEx(nint.Zero, 0);
            // One specific failure code is tolerated, as the comment above describes. Any other
            // negative result throws through Ensure.
            if (initialized < 0 && initialized != unchecked((int)0x80010106)) Ensure(initialized);
            try { return ReadInitialized(path, token, allowMissingFilter); }
            finally { if (initialized >= 0) CoUninitialize(); }
        }

        [SupportedOSPlatform("windows")]
        private static IEnumerable<ContentSection> ReadInitialized(string path, CancellationToken token, bool allowMissingFilter)
        {
            int result = LoadIFilter(path, nint.Zero, out nint pointer);
            // An optional native pass may find no filter installed. A malformed known text
            // container is still a real failure and must not look like an empty success.
            if (allowMissingFilter && (result < 0 || pointer == nint.Zero)) return [];
            if (result < 0 || pointer == nint.Zero)
                throw new InvalidDataException(DeskLanguage.Text($"无法加载本机文本过滤器（0x{result:X8}）。", $"Could not load the local text filter (0x{result:X8})."));
            object raw;
            // The runtime wrapper holds its own reference, so the reference from LoadIFilter is
            // released at once. The wrapper itself is released in the outer finally.
            try { raw = Marshal.GetObjectForIUnknown(pointer); }
            finally { Marshal.Release(pointer); }
            try
            {
                if (raw is not IFilter filter)
                    throw new InvalidDataException(DeskLanguage.Text("本机组件未提供文本过滤器接口。", "The local component does not provide a text filter interface."));
                // Ensure turns a negative Init result into InvalidDataException.
                Ensure(filter.Init(0x1D, 0, nint.Zero, out _));
                var text = new StringBuilder();
                char[] buffer = new char[4096];
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    result = filter.GetChunk(out Chunk chunk);
                    if (result == EndChunks) break;
                    // An embedded or linked object with no filter of its own is passed over.
                    if (result is EmbeddingUnavailable or LinkUnavailable) continue;
                    Ensure(result);
                    // Chunks without the low flag bit set carry no text here and are skipped.
                    if ((chunk.Flags & 1) == 0) continue;
                    // A break type of 1 adds a space and any other non-zero type adds a newline.
                    // No separator is added before the first text.
                    if (text.Length != 0 && chunk.BreakType != 0) text.Append(chunk.BreakType == 1 ? ' ' : '\n');
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        // count goes in as the buffer capacity and comes back as the number of
                        // characters written.
                        uint count = (uint)buffer.Length;
                        result = filter.GetText(ref count, buffer);
                        if (result is NoMoreText or NoText) break;
                        Ensure(result);
                        // A count over capacity is rejected. Zero is allowed only together with
                        // LastText.
                        if (count > buffer.Length || (count == 0 && result != LastText))
                            throw new InvalidDataException(DeskLanguage.Text("文本过滤器返回了无效字符数。", "The text filter returned an invalid character count."));
                        text.Append(buffer, 0, (int)count);
                        // Checked after appending, so the text may pass the limit by up to one
                        // buffer before this throws.
                        if (text.Length > MaxCharacters) throw new InvalidDataException(TextLimitMessage);
                        if (result == LastText) break;
                    }
                }
                return [new ContentSection("", text.ToString())];
            }
            finally { Marshal.ReleaseComObject(raw); }
        }

        /// <summary>
        /// Converts any negative HRESULT into InvalidDataException with the code in hex; success
        /// codes, including positive ones, pass.
        /// </summary>
        private static void Ensure(int result)
        {
            if (result < 0) throw new InvalidDataException(DeskLanguage.Text($"本机文本过滤器无法读取文档（0x{result:X8}）。", $"The local text filter could not read the document (0x{result:X8})."));
        }
    }
}
