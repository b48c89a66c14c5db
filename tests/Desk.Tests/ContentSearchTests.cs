/*
 * Tests BodyIndex, which indexes what files contain for phrase search, and OfflineOcr, using files
 * written into a fresh temporary folder. Each test writes its documents, adds the folder as a
 * root, runs Refresh and then checks Search hits by path, location and snippet. The first test
 * also checks that a concurrent AddRoots waits for a running refresh, that SyncPaths picks up an
 * edited file and that ClearRoot empties the index. The second covers image recognition, the issue
 * kept for an image without text, a cancelled read and the error for an unsupported file.
 */
using System.IO.Compression;

namespace Zentario.Desk.Tests;

public sealed class ContentSearchTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary tree holding both the documents and the index
    /// folder, and Dispose deletes it recursively.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("desk-content-").FullName;
    private readonly string _docs;
    private readonly BodyIndex _index;

    public ContentSearchTests()
    {
        _docs = Directory.CreateDirectory(Path.Combine(_temp, "docs")).FullName;
        _index = new BodyIndex(Path.Combine(_temp, "index"));
    }

    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>
    /// A sample image copied next to the test binaries; the recognition test expects the phrases
    /// Harbour crane inspection and Work order 2741 in it.
    /// </summary>
    private static string PrintedWords => Path.Combine(AppContext.BaseDirectory, "data", "printed-words.png");

    [Fact]
    public async Task IndexesTextMarkdownAndWordFilesThenSyncsAChangeAndClearsTheFolder()
    {
        var notes = Path.Combine(_docs, "notes.txt");
        File.WriteAllText(notes, "The pump room key hangs by the north door.");
        File.WriteAllText(Path.Combine(_docs, "guide.md"), "# Guide\nValve seven stays closed during winter.");
        var report = Path.Combine(_docs, "report.docx");
        // A .docx is a zip archive, and only the word/document.xml entry is written; the using
        // blocks close the archive before indexing starts.
        using (var zip = ZipFile.Open(report, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>Quarterly boiler audit passed.</w:t></w:r></w:p></w:body></w:document>""");
        // A web page saved as .doc, with a byte-order mark ahead of its tag.
        var saved = Path.Combine(_docs, "saved.doc");
        File.WriteAllText(saved, "<html><body>Fire drill on Friday.</body></html>", new System.Text.UTF8Encoding(true));

        // Returns true for a folder not yet added, while the repeated call below returns false.
        Assert.True(_index.AddRoots([_docs]));
        // The same roots added while the refresh runs wait for it to finish.
        Task<bool>? adding = null;
        // The callback starts AddRoots on another thread only on its first call and checks that
        // the add is still unfinished after 300 ms; later calls return at once, so only one add is
        // started.
        var build = _index.Refresh(CancellationToken.None, fileProgress: _ =>
        {
            if (adding is not null) return;
            adding = Task.Run(() => _index.AddRoots([_docs]));
            Assert.False(adding.Wait(300));
        });
        // The add finishes once Refresh has returned, and reports false because the folder is
        // already a root.
        Assert.False(await adding!);
        // All four files, the .txt, .md, .docx and the page saved as .doc, are indexed with no
        // issues.
        Assert.Equal(4, build.Indexed);
        Assert.Empty(build.Issues);
        foreach (var (phrase, path) in new[] { ("north door", notes), ("valve seven", Path.Combine(_docs, "guide.md")), ("boiler audit", report), ("fire drill", saved) })
        {
            var hit = Assert.Single(_index.Search(phrase).Hits);
            Assert.Equal(path, hit.Path);
            // Document hits carry an empty Location, while image hits report Image OCR.
            Assert.Equal("", hit.Location);
            Assert.Contains(phrase, hit.Snippet, StringComparison.OrdinalIgnoreCase);
        }

        File.WriteAllText(notes, "The spare fuses are in the grey cabinet.");
        // The write time is moved a minute ahead so the edit counts as newer than the indexed time
        // even if both writes fall in the same clock tick.
        File.SetLastWriteTimeUtc(notes, DateTime.UtcNow.AddMinutes(1));
        // After the sync, the old sentence no longer matches and the new one does.
        Assert.Equal((1, 0, 0), _index.SyncPaths([notes], CancellationToken.None));
        Assert.Empty(_index.Search("north door").Hits);
        Assert.Equal(notes, Assert.Single(_index.Search("grey cabinet").Hits).Path);

        _index.ClearRoot(_docs, CancellationToken.None);
        Assert.Empty(_index.Roots);
        Assert.Empty(_index.Search("boiler audit").Hits);
        Assert.False(_index.HasIndexedFiles());
    }

    [Fact]
    public void RecognizesPrintedWordsInAnImageForSearchAndTheRecognitionPage()
    {
        var image = Path.Combine(_docs, "scan.png");
        File.Copy(PrintedWords, image);
        // A blank page: the engine answers "no text" and the file is kept as an issue.
        var blank = Path.Combine(_docs, "blank.png");
        File.WriteAllBytes(blank, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAACgAAAAUAQAAAADXPUIWAAAAEklEQVR42mP8z8DAwMDEQG8SAIBhAScrgM5sAAAAAElFTkSuQmCC"));
        _index.AddRoots([_docs]);
        var build = _index.Refresh(CancellationToken.None);
        // Only scan.png counts as indexed; blank.png shows up solely as the single issue with the
        // fixed message below.
        Assert.Equal(1, build.Indexed);
        Assert.Equal(new BodyIssue(blank, "No text could be extracted."), Assert.Single(build.Issues));
        var hit = Assert.Single(_index.Search("crane inspection").Hits);
        Assert.Equal((image, "Image OCR"), (hit.Path, hit.Location));

        // The engine is used directly here, with null passed to its constructor, and disposed at
        // the end of the test.
        using var ocr = new OfflineOcr(null);
        // ReadSingleFile returns sections whose Text values are joined with newlines before
        // looking for the two printed lines.
        var text = string.Join("\n", ocr.ReadSingleFile(PrintedWords, CancellationToken.None).Select(section => section.Text));
        Assert.Contains("Harbour crane inspection", text);
        Assert.Contains("Work order 2741", text);
        // A page cancelled while the engine reads it leaves no reply behind for the next page.
        using (var cancel = new CancellationTokenSource(50))
            try { ocr.ReadSingleFile(PrintedWords, cancel.Token); } catch (OperationCanceledException) { }
        Assert.Equal("", Assert.Single(ocr.ReadSingleFile(blank, CancellationToken.None)).Text);

        var other = Path.Combine(_docs, "notes.txt");
        File.WriteAllText(other, "not an image");
        // A text file is refused with InvalidDataException, and the message lists the accepted
        // kinds.
        Assert.Equal("Choose a PNG, JPEG, BMP image or PDF.", Assert.Throws<InvalidDataException>(() => ocr.ReadSingleFile(other, CancellationToken.None)).Message);
    }
}
