/*
 * Takes a screenshot or PDF from a drop, a file dialog, the clipboard or a generated sample, runs
 * offline OCR on a worker thread and shows the joined text with a status line. Every input path
 * ends in the three-argument RecognizeAsync. It disables the inputs and records its token source
 * in _recognition as the running job. Inside Task.Run it hands a read delegate an OfflineOcr that
 * it creates and then disposes. OfflineOcr blocks on its async readers and starts its
 * RapidOcrProcess engine lazily. It renders PDF pages to bitmaps, can invert dark frames and drops
 * OCR lines already present in native PDF text. Its progress messages flow back to the status
 * text.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;

namespace Zentario.Desk;

public partial class OcrRecognitionPane : UserControl {
    /// <summary>
    /// Holds the token source of the running job and is null when idle; DragFile and PasteAsync
    /// refuse new input while it is set, and CancelRecognition cancels through it.
    /// </summary>
    private CancellationTokenSource? _recognition;
    /// <summary>
    /// Fixed at construction; when true, drops, the file dialog and the clipboard are ignored and
    /// only the rendered sample can be recognized.
    /// </summary>
    private readonly bool _sampleOnly;

    public OcrRecognitionPane() : this(false) { }

    /// <summary>
    /// Sample-only mode disables and hides the drop target and shows a generated screenshot, which
    /// gives RecognizeSample an image to read.
    /// </summary>
    internal OcrRecognitionPane(bool sampleOnly) {
        InitializeComponent();
        _sampleOnly = sampleOnly;
        if (sampleOnly) {
            DropZone.AllowDrop = false;
            DropZone.Visibility = Visibility.Collapsed;
            SamplePanel.Visibility = Visibility.Visible;
            SamplePreview.Source = CreateSampleScreenshot();
        }
    }

    internal void CancelRecognition() => _recognition?.Cancel();
    internal void FocusInput() => (_sampleOnly ? SampleButton : PasteButton).Focus();
    /// <summary>
    /// Starts by refusing the drag and clearing the highlight tag. Only a single-path file drag
    /// that offers Copy, while idle and not in sample mode, sets Tag to "Active" and accepts Copy.
    /// A drag of several files keeps the None effect and explains why in the status line.
    /// </summary>
    private void DragFile(object sender, DragEventArgs e) {
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        DropZone.Tag = null;
        if (!_sampleOnly && _recognition == null && e.AllowedEffects.HasFlag(DragDropEffects.Copy)
            && e.Data.GetData(DataFormats.FileDrop) is string[] paths) {
            if (paths.Length == 1) { DropZone.Tag = "Active"; e.Effects = DragDropEffects.Copy; }
            else Status.Text = DeskLanguage.Text("一次只能拖入一个文件。", "Drop only one file at a time.");
        }
    }

    private void LeaveDropZone(object sender, DragEventArgs e) => DropZone.Tag = null;
    /// <summary>
    /// Checks the drop again on its own rather than relying on DragFile, so a drop that fails any
    /// check is ignored after the tag is cleared.
    /// </summary>
    private async void DropFile(object sender, DragEventArgs e) {
        DropZone.Tag = null;
        e.Handled = true;
        if (_sampleOnly || !e.AllowedEffects.HasFlag(DragDropEffects.Copy)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length != 1) return;
        await RecognizeAsync(paths[0]);
    }

    private async void PickFile(object sender, RoutedEventArgs e) {
        if (_sampleOnly) return;
        OpenFileDialog dialog = new() {
            Filter = DeskLanguage.Text("截图和 PDF", "Screenshots and PDFs") + "|*.png;*.jpg;*.jpeg;*.bmp;*.pdf"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            await RecognizeAsync(dialog.FileName);
    }

    private async void PasteClicked(object sender, RoutedEventArgs e) => await PasteAsync();
    internal async Task PasteAsync() {
        if (_sampleOnly || _recognition != null) return;
        BitmapSource? image;
        // GetCurrentValueAsFrozen gives a frozen bitmap, which the PNG encoding inside Task.Run
        // can read from the worker thread. A clipboard failure surfaces as ExternalException and
        // ends the paste with a message.
        try { image = Clipboard.GetImage() is { } clip ? clip.GetCurrentValueAsFrozen() as BitmapSource : null; }
        catch (ExternalException error) { Status.Text = DeskLanguage.Text("无法读取剪贴板：" + error.Message, "Could not read the clipboard: " + error.Message); return; }
        if (image == null) { Status.Text = DeskLanguage.Text("剪贴板中没有图片，请先截图。", "No image on the clipboard. Take a screenshot first."); return; }
        await RecognizeBitmapAsync(image, DeskLanguage.Text("剪贴板截图", "Clipboard screenshot"));
    }

    private async void RecognizeSample(object sender, RoutedEventArgs e) {
        if (_sampleOnly && SamplePreview.Source is BitmapSource image)
            await RecognizeBitmapAsync(image, DeskLanguage.Text("示例截图", "Sample screenshot"));
    }

    /// <summary>
    /// Encodes to PNG in memory inside the worker delegate, so the image must be frozen, and both
    /// callers pass frozen bitmaps. The pdf flag is false, so the text is shown without location
    /// headers.
    /// </summary>
    private Task RecognizeBitmapAsync(BitmapSource image, string name) => RecognizeAsync(name, false, (ocr, token) => {
        PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(image));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return ocr.ReadImageBytes(stream.ToArray(), name, token);
    });

    /// <summary>
    /// Draws an 800 by 220 pixel image at 96 DPI: white, with a 75-pixel pale blue header holding a
    /// size-36 title and two size-33 body lines from y 90, in the UI language's font and culture.
    /// Freezing the bitmap lets the worker thread encode it.
    /// </summary>
    private static BitmapSource CreateSampleScreenshot() {
        DrawingVisual visual = new(); CultureInfo culture = CultureInfo.GetCultureInfo(DeskLanguage.Text("zh-CN", "en-US"));
        Typeface face = new(DeskLanguage.Text("Microsoft YaHei UI", "Segoe UI"));
        using (var context = visual.RenderOpen()) {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, 800, 220));
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(238, 244, 255)), null, new Rect(0, 0, 800, 75));
            context.DrawText(new FormattedText(DeskLanguage.Text("北岸项目 · 现场交接", "North Shore Project - Site Handover"), culture,
                FlowDirection.LeftToRight, face, 36, Brushes.Black, 1.0), new Point(32, 13));
            context.DrawText(new FormattedText(DeskLanguage.Text("工单编号：NS-2741\n状态：等待巡检", "Work order: NS-2741\nStatus: Ready for inspection"), culture,
                FlowDirection.LeftToRight, face, 33, Brushes.Black, 1.0), new Point(32, 90));
        }
        RenderTargetBitmap bitmap = new(800, 220, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual); bitmap.Freeze(); return bitmap;
    }

    /// <summary>
    /// PDF mode comes from a case-insensitive extension check, so "Plan.PDF" is read as a PDF.
    /// </summary>
    private Task RecognizeAsync(string path) => RecognizeAsync(Path.GetFileName(path),
        Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase),
        (ocr, token) => ocr.ReadSingleFile(path, token));
    private async Task RecognizeAsync(string name, bool pdf,
        Func<OfflineOcr, CancellationToken, IReadOnlyList<ContentSection>> read) {
        // The stored source replaces any earlier one, and later checks compare against request, so
        // a superseded job can neither update the status nor clear a newer job's marker.
        CancellationTokenSource request = new(); _recognition = request;
        DropZone.IsEnabled = false; PickButton.IsEnabled = PasteButton.IsEnabled = SampleButton.IsEnabled = false;
        Result.Text = DeskLanguage.Text("正在使用本机 OCR（首次扫描 PDF 可能较慢）…", "Using on-device OCR (the first PDF scan can take a while)…");
        Status.Text = DeskLanguage.Text("正在打开文件并调用 Windows 离线 OCR…", "Opening the file and running Windows offline OCR…");
        // Progress<T> created here on the UI thread posts its callbacks back to that thread;
        // messages are dropped once this job is cancelled or superseded.
        IProgress<string> progress = new Progress<string>(message => {
            if (_recognition == request && !request.IsCancellationRequested) Status.Text = message;
        });
        try {
            // The engine lives for this one job: it is created, used by read and disposed, all on
            // the worker thread.
            IReadOnlyList<ContentSection> sections = await Task.Run(() => {
                using OfflineOcr ocr = new(progress.Report);
                return read(ocr, request.Token);
            }, request.Token);
            // Blank sections are skipped and the rest are separated by an empty line. For PDFs
            // each block starts with its Location line, such as the OCR label of page 2 followed
            // by that page's text.
            string text = string.Join(Environment.NewLine + Environment.NewLine,
                sections.Where(section => !string.IsNullOrWhiteSpace(section.Text)).Select(section => pdf ? section.Location + Environment.NewLine + section.Text : section.Text));
            Result.Text = text;
            Status.Text = text.Length == 0 ? DeskLanguage.Text("没有识别到文本。", "No text was recognized.") :
                DeskLanguage.Format("已识别 {0} 个文本块 · {1}", sections.Count, name);
        } catch (OperationCanceledException) when (request.IsCancellationRequested) {
            Result.Text = ""; Status.Text = DeskLanguage.Text("识别已取消。", "Recognition canceled.");
        } catch (ExternalException error) {
            Result.Text = ""; Status.Text = DeskLanguage.Text("Windows OCR 引擎不可用：" + error.Message, "Windows OCR engine unavailable: " + error.Message);
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException) {
            // Argument and data errors carry user-facing text, such as OfflineOcr's type and size
            // checks, and are shown as they are; IO and access errors get a generic message.
            Result.Text = ""; Status.Text = error is ArgumentException or InvalidDataException ? error.Message : DeskLanguage.Text("无法打开该文件。", "Could not open this file.");
        } catch (InvalidOperationException error) {
            Result.Text = ""; Status.Text = error.Message;
        } catch (OutOfMemoryException) {
            Result.Text = ""; Status.Text = DeskLanguage.Text("PDF 太大，无法完成 OCR 识别。", "This PDF is too large to recognize.");
        } finally {
            // Clears the marker only if no newer job has taken it over, then disposes this job's
            // source and re-enables all inputs whatever the outcome.
            if (ReferenceEquals(_recognition, request)) _recognition = null;
            request.Dispose();
            DropZone.IsEnabled = true; PickButton.IsEnabled = PasteButton.IsEnabled = SampleButton.IsEnabled = true;
        }
    }
}

/// <summary>
/// Turns files, PNG bytes, PDF pages and video frames into recognized lines using one lazily
/// created RapidOcrProcess, which is replaced after an IO or data failure.
/// </summary>
internal sealed class OfflineOcr : IDisposable {
    /// <summary>
    /// Removes spaces and tabs only between two CJK ideographs: "北 岸" becomes "北岸", while spaces
    /// between Latin words or between an ideograph and a digit stay.
    /// </summary>
    private static readonly Regex HanSpacing = new(@"(?<=[\p{IsCJKUnifiedIdeographs}])[ \t]+(?=[\p{IsCJKUnifiedIdeographs}])", RegexOptions.CultureInvariant);
    /// <summary>
    /// A PDF with more than 40 pages is refused, unless native sections were supplied and can be
    /// returned instead.
    /// </summary>
    private const uint MaxPages = 40;
    /// <summary>
    /// Set by the first GetEngine call and reset to null by Dispose, so after an engine failure the
    /// next call starts a new process object.
    /// </summary>
    private RapidOcrProcess? _engine;
	private Action<string>? _progress;
	public OfflineOcr(Action<string>? progress) { _progress = progress; }
    /// <summary>
    /// Compares case-insensitively with the leading dot included: ".JPG" passes, while "jpg"
    /// without the dot does not.
    /// </summary>
    internal static bool IsImage(string extension) {
        string lower = extension.ToLowerInvariant();
        return lower is ".png" or ".jpg" or ".jpeg" or ".bmp";
    }

    internal IReadOnlyList<ContentSection> Read(string path, CancellationToken token) {
        return ReadImageAsync(path, token).GetAwaiter().GetResult();
    }
    internal IReadOnlyList<ContentSection> ReadPdfWithImages(string path, ContentSection[] native, CancellationToken token) {
        return ReadPdfAsync(path, native, token).GetAwaiter().GetResult();
    }
    /// <summary>
    /// The extension is checked before the size, and PDFs get an empty native array, so their pages
    /// are read by OCR alone.
    /// </summary>
    internal IReadOnlyList<ContentSection> ReadSingleFile(string path, CancellationToken token) {
        string extension = Path.GetExtension(path);
        bool pdf = extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        if (!pdf && !IsImage(extension)) throw new InvalidDataException(DeskLanguage.Text("请选择 PNG、JPEG、BMP 图片或 PDF。", "Choose a PNG, JPEG, BMP image or PDF."));
        // The size check happens before anything is opened.
        if (new FileInfo(path).Length > ContentExtract.MaxFileBytes) throw new InvalidDataException(DeskLanguage.Text("文件超过 32 MiB。", "This file exceeds 32 MiB."));
        return pdf ? ReadPdfWithImages(path, [], token) : Read(path, token);
    }

    internal IReadOnlyList<ContentSection> ReadImageBytes(byte[] png, string name, CancellationToken token) {
        // The cap of 33,554,432 bytes applies to the encoded PNG, and the whole image becomes a
        // single section with its lines joined by newlines.
        if (png.Length > 32L * 1024L * 1024L) throw new InvalidDataException(DeskLanguage.Text(name + "超过 32 MiB。", name + " exceeds 32 MiB."));
        _progress?.Invoke(DeskLanguage.Text("正在识别 · " + name + "…", "Recognizing · " + name + "…"));
        string[] lines = GetEngine().RecognizeImageBytesAsync(png, token).GetAwaiter().GetResult();
        return [new ContentSection(DeskLanguage.Text("图片 OCR", "Image OCR"), string.Join('\n', lines))];
    }
    private RapidOcrProcess GetEngine() => _engine ??= new RapidOcrProcess();
    /// <summary>
    /// Opens the file read-only through the WinRT storage API, because PdfDocument loads from an
    /// IRandomAccessStream.
    /// </summary>
    private static async Task<IRandomAccessStream> OpenAsync(string path, CancellationToken token) =>
        await (await StorageFile.GetFileFromPathAsync(path).AsTask(token).ConfigureAwait(false)).OpenAsync(FileAccessMode.Read).AsTask(token).ConfigureAwait(false);
    private async Task<IReadOnlyList<ContentSection>> ReadImageAsync(string path, CancellationToken token) {
        _progress?.Invoke(DeskLanguage.Text("正在识别图片 · " + Path.GetFileName(path), "Recognizing image · " + Path.GetFileName(path)));
        string[] lines;
        try {
            lines = await GetEngine().RecognizeImageFileAsync(path, token).ConfigureAwait(false);
        } catch (Exception error) when (error is IOException or InvalidDataException) { Dispose(); throw; }
        return [new ContentSection(DeskLanguage.Text("图片 OCR", "Image OCR"), string.Join('\n', lines))];
    }

    /// <summary>
    /// A side within the limit gives one tile at 0. Otherwise a second tile is aligned to the far
    /// edge: a side of 15000 with a limit of 10000 gives offsets 0 and 5000, and the two tiles
    /// overlap by 5000 pixels.
    /// </summary>
    private static uint[] TileOffsets(uint side, uint limit) => side <= limit
        ? [0]
        : [0, side - limit];
    /// <summary>
    /// A video frame larger than OcrEngine.MaxImageDimension is read in overlapping tiles, and dark
    /// frames are inverted first so light captions on them read as dark text. A line found in two
    /// tiles is kept once.
    /// </summary>
    internal async Task<string[]> ReadFrameAsync(IRandomAccessStream frame, CancellationToken token) {
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(frame).AsTask(token).ConfigureAwait(false);
        uint limit = OcrEngine.MaxImageDimension, width = decoder.OrientedPixelWidth, height = decoder.OrientedPixelHeight;
        List<string> lines = [];
        // Tiles are visited row by row. Bounds clips each to at most limit per side, and
        // normalizeDark lets each tile be inverted on its own.
        foreach (uint y in TileOffsets(height, limit))
            foreach (uint x in TileOffsets(width, limit))
                lines.AddRange(await RecognizeAsync(decoder, GetEngine(), new BitmapTransform { Bounds = new BitmapBounds { X = x, Y = y, Width = Math.Min(width, limit), Height = Math.Min(height, limit) } }, token, normalizeDark: true).ConfigureAwait(false));
        // Distinct removes exact duplicates only and keeps the order in which lines were first
        // seen.
        return lines.Distinct().ToArray();
    }
    private async Task<IReadOnlyList<ContentSection>> ReadPdfAsync(string path, ContentSection[] native, CancellationToken token) {
        using IRandomAccessStream input = await OpenAsync(path, token).ConfigureAwait(false);
        PdfDocument pdf;
        pdf = await PdfDocument.LoadFromStreamAsync(input).AsTask(token).ConfigureAwait(false);
        // The page count is checked before any rendering, so an oversized PDF costs only the load.
        if (pdf.PageCount > MaxPages) {
            if (native.Length > 0) return native;
            throw new InvalidDataException(DeskLanguage.Text($"PDF 超过预览版的 {MaxPages} 页 OCR 上限。", $"This PDF exceeds the {MaxPages}-page OCR preview limit."));
        }
        RapidOcrProcess engine = GetEngine();
		uint maxSide = OcrEngine.MaxImageDimension;
		List<ContentSection> sections = new(native);
		// Native sections are indexed by Location with their whitespace removed; duplicate
		// locations make ToDictionary throw ArgumentException, which the pane shows as a message.
		// The entry under the empty key is whole-document text, used for pages that have no entry
		// of their own.
		var nativeLines = native.ToDictionary(section => section.Location, section => Normalize(section.Text));
		string documentText = nativeLines.GetValueOrDefault("") ?? "";
		for (uint i = 0; i < pdf.PageCount; i++) {
			token.ThrowIfCancellationRequested();
			_progress?.Invoke(DeskLanguage.Text($"正在识别 PDF · {Path.GetFileName(path)} · 第 {i + 1}/{pdf.PageCount} 页", $"Recognizing PDF · {Path.GetFileName(path)} · Page {i + 1}/{pdf.PageCount}"));
            using PdfPage page = pdf.GetPage(i);
            using InMemoryRandomAccessStream raster = new();
            // Keeps the longer rendered side within the engine limit and never above 5 times the
            // page size. For a 612 by 792 page, when limit/792 exceeds 5 the page renders at 3060
            // by 3960.
            double scale = Math.Min(5, maxSide / Math.Max(page.Size.Width, page.Size.Height));
            await page.RenderToStreamAsync(raster, new PdfPageRenderOptions {
                DestinationWidth = (uint)Math.Max(1, Math.Floor(page.Size.Width * scale)),
                DestinationHeight = (uint)Math.Max(1, Math.Floor(page.Size.Height * scale))
            }).AsTask(token).ConfigureAwait(false);
            // Rendering leaves the stream position at its end, and the decoder reads from the
            // current position, so it is rewound first.
            raster.Seek(0);
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(raster).AsTask(token).ConfigureAwait(false);
            string[] pageLines = await RecognizeAsync(decoder, engine, new BitmapTransform(), token).ConfigureAwait(false);
            // The key is built with invariant formatting to match the page locations of native
            // sections; a page with no entry falls back to the document text.
            string nativePage = nativeLines.GetValueOrDefault(FormattableString.Invariant($"第 {i + 1} 页")) ?? documentText;
            // An OCR line is dropped when its whitespace-free form appears in the native text,
            // ignoring case: "Work order: NS-2741" becomes "Workorder:NS-2741" and is dropped if
            // the native page contains that.
            string ocr = string.Join('\n', pageLines.Where(line => !nativePage.Contains(Normalize(line), StringComparison.OrdinalIgnoreCase)));
            // A page whose lines all matched native text adds no section.
            if (ocr.Length > 0) sections.Add(new ContentSection(DeskLanguage.Text($"OCR · 第 {i + 1} 页", $"OCR · Page {i + 1}"), ocr));
        }
        return sections;
    }
    private static string Normalize(string value) => new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
    private async Task<string[]> RecognizeAsync(BitmapDecoder decoder, RapidOcrProcess engine, BitmapTransform transform, CancellationToken token, bool normalizeDark = false) {
            // Decodes to 8-bit BGRA with alpha ignored and EXIF rotation applied, so any tile
            // Bounds refer to the rotated image.
            SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage).AsTask(token).ConfigureAwait(false);
        try {
		if (normalizeDark) {
                // The checked multiply throws OverflowException rather than allocating a wrapped
                // size.
                byte[] pixels = new byte[checked(bitmap.PixelWidth * bitmap.PixelHeight * 4)];
                Windows.Storage.Streams.Buffer target = new((uint)pixels.Length) { Length = (uint)pixels.Length };
                bitmap.CopyToBuffer(target);
                using (DataReader reader = DataReader.FromBuffer(target))
                {
                    reader.ReadBytes(pixels);
                    int dark = 0, samples = 0;
                    // Samples every 37th pixel (a stride of 148 bytes) and counts it as dark when
                    // blue, green and red sum below 300, an average under 100.
                    for (int i = 0; i + 3 < pixels.Length; i += 37 * 4, samples++)
                        if (pixels[i] + pixels[i + 1] + pixels[i + 2] < 300) dark++;
                    // Inverts when at least 65 percent of the samples are dark: 650 dark out of
                    // 1000 gives 65000 >= 65000 and inverts, while 649 does not.
                    if (dark * 100 >= samples * 65)
                    {
                        // Only the three color bytes are inverted; the alpha byte is left as it
                        // is.
                        for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = (byte)(255 - pixels[i]); pixels[i + 1] = (byte)(255 - pixels[i + 1]); pixels[i + 2] = (byte)(255 - pixels[i + 2]); }
                        using DataWriter writer = new();
                        writer.WriteBytes(pixels);
                        // DetachBuffer takes the written bytes from the writer so they can be
                        // copied back into the bitmap.
                        bitmap.CopyFromBuffer(writer.DetachBuffer());
                    }
                }
            }
            string[] lines;
			// The engine is disposed on IO and data failures, as in ReadImageAsync, and the
			// exception is rethrown.
			try { lines = await engine.RecognizeAsync(bitmap, token).ConfigureAwait(false); }
			catch (Exception error) when (error is IOException or InvalidDataException)
			{ Dispose(); throw; }
			// Removes the spaces between ideographs first, then trims and drops lines left empty.
			return lines.Select(line => HanSpacing.Replace(line, "").Trim()).Where(line => line.Length > 0).ToArray();
        }
        finally { bitmap?.Dispose(); }
    }
	/// <summary>
	/// Clears the field before disposing, so a Dispose after a failed read followed by the caller's
	/// using disposes the engine only once.
	/// </summary>
	public void Dispose() { RapidOcrProcess? engine = _engine; _engine = null; engine?.Dispose(); }
}
