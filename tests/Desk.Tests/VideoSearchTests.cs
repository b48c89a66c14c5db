/*
 * Builds a video index over a temporary media folder and checks which text it finds in media
 * files: sidecar SRT, VTT and ASS subtitles, embedded lyrics and title tags, and the issues
 * reported for damaged files and files without text. Test media are minimal WAV files written by
 * hand, so no sample media are needed. The constructor makes the media folder the index root for
 * each test, and searches return results only after RefreshAsync has scanned that folder.
 */
using System.Security.Cryptography;

namespace Zentario.Desk.Tests;

public sealed class VideoSearchTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("desk-video-").FullName;
    readonly string _media;
    readonly VideoIndex _index;

    public VideoSearchTests()
    {
        _media = Directory.CreateDirectory(Path.Combine(_root, "media")).FullName;
        _index = new VideoIndex(Path.Combine(_root, "data"));
        _index.AddRoots([_media]);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A silent 8 kHz mono PCM WAV: the smallest media file TagLibSharp reads and tags.</summary>
    string Wav(string name, int seconds = 2)
    {
        var path = Path.Combine(_media, name);
        const int rate = 8000;
        // At 8-bit mono each second takes rate bytes, so two seconds make 16000 data bytes.
        var data = rate * seconds;
        using var writer = new BinaryWriter(File.Create(path));
        // The RIFF size counts everything after itself: 4 bytes for WAVE, 24 for the fmt chunk and
        // 8 for the data chunk header, hence 36 plus the data.
        writer.Write("RIFF"u8); writer.Write(36 + data); writer.Write("WAVE"u8);
        // The 16-byte fmt chunk holds PCM format 1, one channel, the sample rate, a byte rate
        // equal to the rate and a block align of 1 because each sample is one byte, then 8 bits
        // per sample.
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate); writer.Write((short)1); writer.Write((short)8);
        writer.Write("data"u8); writer.Write(data); writer.Write(new byte[data]);
        return path;
    }

    [Fact]
    public async Task SidecarSubtitleCueIsFoundAtItsSecond()
    {
        Wav("talk.wav");
        File.WriteAllText(Path.Combine(_media, "talk.srt"), "1\r\n00:00:01,000 --> 00:00:02,000\r\nGood morning\r\n\r\n2\r\n00:01:03,500 --> 00:01:05,000\r\nThe <i>harbour</i> bell rings\r\n");
        Assert.Equal(1, (await _index.RefreshAsync(CancellationToken.None)).Indexed);
        var hit = Assert.Single(_index.Search("harbour bell").Hits);
        // The cue starts at 1:03.500 and only the whole seconds, 63, are kept; the italic tags are
        // stripped, so the query words match across them.
        Assert.Equal((63, "00:01:03", "Subtitle"), (hit.Seconds, hit.Timestamp, hit.Source));
    }

    [Fact]
    public async Task VttAndAssCuesAreParsedAndThoseBeforeTheResumePointSkipped()
    {
        var path = Wav("clip.wav");
        File.WriteAllText(Path.Combine(_media, "clip.vtt"), "WEBVTT\n\nintro\n00:02.000 --> 00:04.000 align:start\nfirst line\n\n01:00:05.250 --> 01:00:06.000\nlate line\n");
        File.WriteAllText(Path.Combine(_media, "clip.ass"), "[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\nDialogue: 0,0:00:07.50,0:00:09.00,Default,,0,0,0,,{\\i1}Hi, you\\Nthere\n");
        using var ocr = new BodyIndex.OcrPool(null, 1);
        // The 5 passed here acts as the resume point: the VTT cue at 2 seconds is dropped, the ASS
        // line at 7.50 becomes 7, and the VTT stamp 01:00:05.250 becomes 3605.
        var read = await VideoExtract.ReadAsync(path, CancellationToken.None, ocr, _ => { }, 5, (_, _) => Task.CompletedTask, 50);
        Assert.Equal(2, read.DurationSeconds);
        // The ASS override block is removed and its \N break becomes a newline.
        Assert.Equal([(7, "Hi, you\nthere"), (3605, "late line")], read.Segments.Select(segment => (segment.Seconds, segment.Text)));
    }

    [Fact]
    public async Task EmbeddedLyricsAndTitleAreFound()
    {
        var song = Wav("song.wav");
        using (var file = TagLib.File.Create(song))
        {
            file.Tag.Title = "Moonlit Ferry";
            file.Tag.Lyrics = "row across the silver water";
            file.Save();
        }
        await _index.RefreshAsync(CancellationToken.None);
        Assert.Equal("Embedded lyrics", Assert.Single(_index.Search("silver water").Hits).Source);
        Assert.Equal("Audio tags", Assert.Single(_index.Search("Moonlit").Hits).Source);
    }

    [Fact]
    public async Task FilesWithoutTextOrDamagedAreNotIndexedAndRemovedFileStaysOut()
    {
        var silent = Wav("silent.wav");
        var broken = Path.Combine(_media, "broken.mp4");
        File.WriteAllBytes(broken, [.. Enumerable.Range(0, 64).Select(i => (byte)i)]);
        var talk = Wav("talk.wav");
        File.WriteAllText(Path.ChangeExtension(talk, ".srt"), "1\n00:00:01,000 --> 00:00:02,000\nharbour bell\n");
        var build = await _index.RefreshAsync(CancellationToken.None);
        // A WAV with no sidecar file gets the no-text reason, while 64 bytes of counting values
        // under an .mp4 name are reported as damaged.
        Assert.Equal("No sidecar subtitles/lyrics or recognizable on-screen text found.", Assert.Single(build.Issues, issue => issue.Path == silent).Reason);
        Assert.StartsWith("The media file is damaged", Assert.Single(build.Issues, issue => issue.Path == broken).Reason);

        // Removing with exclusion keeps the file out of later refreshes even though it and its
        // subtitle still sit on disk.
        _index.RemoveFile(talk, excludeFromFutureRefresh: true);
        Assert.Equal(0, (await _index.RefreshAsync(CancellationToken.None)).Indexed);
        Assert.Empty(_index.Search("harbour").Hits);
    }

    [Fact]
    public async Task EvidenceNamesFileHitTimeAndHash()
    {
        var path = Wav("talk.wav");
        var hit = new VideoHit(path, 16044, 0, 63, "Subtitle", "harbour bell", 2);
        var summary = await VideoExtract.BuildEvidenceSummaryAsync(hit);
        Assert.Contains(path, summary);
        Assert.Contains("00:01:03", summary);
        // The hash in the summary is the lowercase hex SHA-256 of the file's current bytes.
        Assert.Contains("SHA-256: " + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))), summary);

        File.Delete(path);
        // With the file gone the summary is still built, and a read failure message takes the
        // place of the hash.
        Assert.Contains("SHA-256: Could not read the file", await VideoExtract.BuildEvidenceSummaryAsync(hit));
    }
}
