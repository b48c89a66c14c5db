/*
 * Holds the results of a timed video text search: each hit records a file, a second offset with
 * its formatted timestamp, a source label in the current language and a snippet, and a result set
 * pairs the hits with the search's elapsed time.
 */
namespace Zentario.Desk;

internal sealed record VideoHit : IndexedItem {
    public VideoHit(string path, long bytes, long modified, int seconds, string source, string snippet, int durationSeconds)
        : base(System.IO.Path.GetFileName(path), path, false, bytes, modified, 0) {
        Seconds = seconds;
        Timestamp = VideoExtract.FormatSeconds(seconds);
        Source = LocalizeSource(source);
        Snippet = snippet;
        DurationSeconds = durationSeconds;
    }

    public int Seconds { get; }
    public string Timestamp { get; }
    /// <summary>
    /// Appends the raw second count, e.g. "(75s)", after the formatted timestamp.
    /// </summary>
    public string TimeLabel => $"{Timestamp} ({Seconds}s)";
    public string Source { get; }
    public string Snippet { get; }
    public int DurationSeconds { get; }

    /// <summary>
    /// Takes either language's label and returns it in the current desk language; unknown labels
    /// pass through unchanged.
    /// </summary>
    private static string LocalizeSource(string source) => source switch {
        "外挂字幕" or "Subtitle" => DeskLanguage.Text("外挂字幕", "Subtitle"),
        "内嵌歌词" or "Embedded lyrics" => DeskLanguage.Text("内嵌歌词", "Embedded lyrics"),
        "音频标签" or "Audio tags" => DeskLanguage.Text("音频标签", "Audio tags"),
        "画面文字" or "On-screen OCR" => DeskLanguage.Text("画面文字", "On-screen OCR"),
        _ => source,
    };
}

internal sealed record VideoResults(IReadOnlyList<VideoHit> Hits, TimeSpan Elapsed);
