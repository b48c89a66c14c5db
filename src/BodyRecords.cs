/*
 * Immutable records shared by the body indexing: per-file progress states, issues found, a build
 * summary of counts, bytes and time, and search hits that add a location and a snippet to an
 * indexed item.
 */
namespace Zentario.Desk;

/// <summary>Failed is another name of Skipped: the progress rows count and label only Skipped.</summary>
internal enum BodyFileState { Waiting, Processing, Reused, Indexed, Skipped, Failed = Skipped }

internal sealed record BodyFileProgress(string Path, BodyFileState State);

internal sealed record BodyIssue(string Path, string Reason, bool IsDirectory = false);

internal sealed record BodyBuild(int Indexed, int Unchanged, int Removed, int Skipped, long Bytes, TimeSpan Elapsed, IReadOnlyList<BodyIssue> Issues);

internal sealed record BodyHit : IndexedItem
{
    public BodyHit(string path, long bytes, long modified, string location, string snippet)
        : base(System.IO.Path.GetFileName(path), path, false, bytes, modified, 0)
    {
        Location = location;
        Snippet = snippet;
    }

    public string Location { get; }
    public string Snippet { get; }
}

internal sealed record BodyResults(IReadOnlyList<BodyHit> Hits, TimeSpan Elapsed);

internal sealed record VideoSegment(int Seconds, string Source, string Text);
