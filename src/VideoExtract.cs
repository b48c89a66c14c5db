using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Media.Editing;
using Windows.Storage;

namespace Zentario.Desk;

/// <summary>
/// Reads the searchable text of a video or audio file: sidecar subtitles, embedded lyrics and
/// audio tags (TagLibSharp), and on Windows the text shown on sampled frames.
/// </summary>
internal static class VideoExtract
{
    const int BatchSeconds = 300;
    static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".oga", ".opus", ".wma" };
    static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".m4v", ".mkv", ".webm", ".mov", ".avi", ".wmv", ".mpg", ".mpeg", ".ts", ".m2ts", ".3gp", ".flv", ".ogv" };
    static readonly string[] SubtitleExtensions = [".srt", ".vtt", ".ass", ".ssa"];
    // A cue time such as 01:02:03,456 (SRT), 02:03.456 (VTT) or 1:02:03.45 (ASS).
    static readonly Regex CueTime = new(@"^\s*(?:(\d{1,5}):)?(\d{1,2}):(\d{2})[.,]\d+", RegexOptions.CultureInvariant);
    static readonly Regex Markup = new(@"<[^>]*>|\{[^}]*\}", RegexOptions.CultureInvariant);

    internal static string FormatSeconds(int seconds) => $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}";

    internal static bool SupportsFile(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        return AudioExtensions.Contains(extension) || VideoExtensions.Contains(extension);
    }

    internal static bool IsAudio(string path) => AudioExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Segments before resumeFromSeconds were saved by an earlier run's batches and are not
    /// returned again. Frame OCR hands each finished five-minute stretch to saveBatch; the rest is
    /// returned.
    /// </summary>
    internal static async Task<VideoExtractionResult> ReadAsync(string path, CancellationToken token, BodyIndex.OcrPool ocr, Action<double> progress, int resumeFromSeconds, Func<int, IReadOnlyList<VideoSegment>, Task> saveBatch, int precisionLevel)
    {
        token.ThrowIfCancellationRequested();
        var segments = new List<VideoSegment>();
        var duration = ReadTags(path, segments);
        foreach (var extension in SubtitleExtensions)
        {
            var sidecar = Path.ChangeExtension(path, extension);
            if (File.Exists(sidecar)) segments.AddRange(ReadSubtitles(ReadText(sidecar), extension is ".ass" or ".ssa"));
        }
        segments.RemoveAll(segment => segment.Seconds < resumeFromSeconds);
        // Frames come from Windows' media APIs; elsewhere this source is skipped.
        if (OperatingSystem.IsWindows() && !IsAudio(path))
            duration = await ReadFramesAsync(path, token, ocr, progress, resumeFromSeconds, saveBatch, precisionLevel, segments, duration).ConfigureAwait(false);
        progress(1);
        return new VideoExtractionResult(duration, segments.OrderBy(segment => segment.Seconds).ToList());
    }

    static int ReadTags(string path, List<VideoSegment> segments)
    {
        TagLib.File file;
        try { file = TagLib.File.Create(path); }
        // A container TagLibSharp does not know has no tags to read; the other sources still apply.
        catch (TagLib.UnsupportedFormatException) { return 0; }
        // TagLibSharp reports some damaged tags with general exceptions; they mean a damaged file too.
        catch (Exception exc) when (exc is not (IOException or UnauthorizedAccessException)) { throw new InvalidDataException(DeskLanguage.Text("媒体文件已损坏：", "The media file is damaged: ") + exc.Message, exc); }
        using (file)
        {
            var tag = file.Tag;
            if (!string.IsNullOrWhiteSpace(tag.Lyrics)) segments.Add(new VideoSegment(0, DeskLanguage.Text("内嵌歌词", "Embedded lyrics"), tag.Lyrics.Trim()));
            var tags = string.Join('\n', new[] { tag.Title, tag.JoinedPerformers, tag.Album, tag.Comment }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
            if (tags.Length > 0) segments.Add(new VideoSegment(0, DeskLanguage.Text("音频标签", "Audio tags"), tags));
            return (int)(file.Properties?.Duration.TotalSeconds ?? 0);
        }
    }

    /// <summary>Strict UTF-8 (or the encoding of a BOM) first, then GB18030 for legacy files.</summary>
    static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true);
            return reader.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(54936).GetString(bytes);
        }
    }

    /// <summary>
    /// SRT and VTT cues are a timing line followed by text lines up to a blank line; ASS/SSA cues
    /// are Dialogue lines whose tenth field is the text. Each cue is kept at its start second.
    /// </summary>
    static List<VideoSegment> ReadSubtitles(string text, bool ass)
    {
        var label = DeskLanguage.Text("外挂字幕", "Subtitle");
        var cues = new List<VideoSegment>();
        int? start = null;
        var lines = new List<string>();
        void Flush()
        {
            var cue = string.Join('\n', lines).Trim();
            if (start is int seconds && cue.Length > 0) cues.Add(new VideoSegment(seconds, label, cue));
            start = null;
            lines.Clear();
        }
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (ass)
            {
                if (!line.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase)) continue;
                var fields = line["Dialogue:".Length..].Split(',', 10);
                if (fields.Length < 10 || Seconds(fields[1]) is not int seconds) continue;
                start = seconds;
                lines.Add(Markup.Replace(fields[9], "").Replace("\\N", "\n").Replace("\\n", "\n").Replace("\\h", " "));
                Flush();
            }
            else if (line.Contains("-->") && Seconds(line) is int seconds) { Flush(); start = seconds; }
            else if (string.IsNullOrWhiteSpace(line)) Flush();
            else if (start is not null) lines.Add(Markup.Replace(line, ""));
        }
        Flush();
        return cues;
    }

    static int? Seconds(string time)
    {
        var match = CueTime.Match(time);
        if (!match.Success) return null;
        var hours = match.Groups[1].Success ? int.Parse(match.Groups[1].Value) : 0;
        return hours * 3600 + int.Parse(match.Groups[2].Value) * 60 + int.Parse(match.Groups[3].Value);
    }

    static async Task<int> ReadFramesAsync(string path, CancellationToken token, BodyIndex.OcrPool ocr, Action<double> progress, int resumeFromSeconds, Func<int, IReadOnlyList<VideoSegment>, Task> saveBatch, int precisionLevel, List<VideoSegment> segments, int duration)
    {
        MediaClip clip;
        try { clip = await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(path).AsTask(token).ConfigureAwait(false)).AsTask(token).ConfigureAwait(false); }
        // A video Windows cannot decode still keeps its subtitles and tags.
        catch (COMException) when (segments.Count > 0) { return duration; }
        var composition = new MediaComposition();
        composition.Clips.Add(clip);
        var total = (int)clip.OriginalDuration.TotalSeconds;
        // One frame every 30 s at precision 0, down to one every 2 s at 100.
        var step = Math.Max(1, 30 - Math.Clamp(precisionLevel, 0, 100) * 28 / 100);
        var label = DeskLanguage.Text("画面文字", "On-screen OCR");
        var previous = "";
        for (var second = resumeFromSeconds; second < total; second += step)
        {
            token.ThrowIfCancellationRequested();
            string text;
            using (var frame = await composition.GetThumbnailAsync(TimeSpan.FromSeconds(second), 0, 0, VideoFramePrecision.NearestFrame).AsTask(token).ConfigureAwait(false))
            {
                var engine = await ocr.RentAsync(token).ConfigureAwait(false);
                try { text = string.Join('\n', await engine.ReadFrameAsync(frame, token).ConfigureAwait(false)); }
                finally { ocr.Return(engine); }
            }
            // A caption usually stays on screen for several samples; it is kept at its first one.
            if (text.Length > 0 && text != previous) segments.Add(new VideoSegment(second, label, text));
            previous = text;
            var next = second + step;
            progress((double)next / total);
            // Each finished stretch is saved with the second to resume from, so an interrupted
            // read goes on there. A stretch with no text saves nothing.
            if (next < total && next / BatchSeconds > second / BatchSeconds)
            {
                var batch = segments.Where(segment => segment.Seconds < next).OrderBy(segment => segment.Seconds).ToList();
                if (batch.Count == 0) continue;
                await saveBatch(next, batch).ConfigureAwait(false);
                segments.RemoveAll(segment => segment.Seconds < next);
            }
        }
        return duration > 0 ? duration : total;
    }

    /// <summary>
    /// The evidence names the file as it is now: its size, write time and SHA-256 are read when
    /// the text is built. A file that can no longer be read says so in place of the hash.
    /// </summary>
    internal static async Task<string> BuildEvidenceSummaryAsync(VideoHit hit)
    {
        static string Size(long bytes) => DeskLanguage.Text($"{DiskSize.Format(bytes)}（{bytes:N0} 字节）", $"{DiskSize.Format(bytes)} ({bytes:N0} bytes)");
        string size = Size(hit.Bytes), modified = hit.Time, hash;
        try
        {
            await using var stream = new FileStream(hit.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, true);
            size = Size(stream.Length);
            modified = File.GetLastWriteTime(hit.Path).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream).ConfigureAwait(false));
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            hash = DeskLanguage.Text("无法读取文件：", "Could not read the file: ") + exc.Message;
        }
        return DeskLanguage.Text(
            $"文件：{hit.Name}\n绝对路径：{hit.Path}\n命中时间：{hit.Timestamp}（第 {hit.Seconds} 秒）\n来源：{hit.Source}\n内容：{hit.Snippet}\n大小：{size}\n最后修改：{modified}\nSHA-256：{hash}",
            $"File: {hit.Name}\nFull path: {hit.Path}\nHit time: {hit.Timestamp} ({hit.Seconds}s)\nSource: {hit.Source}\nText: {hit.Snippet}\nSize: {size}\nModified: {modified}\nSHA-256: {hash}");
    }
}
