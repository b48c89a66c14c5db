/*
 * Declares immutable records for per-scope index totals, storage use, skipped-folder issues and
 * reconciliation reasons.
 */
namespace Zentario.Desk;

internal sealed record ScopeTotals(long Files, long Folders, long Bytes);

internal sealed record IndexDetails(Dictionary<string, ScopeTotals> Scopes, long StorageBytes);

internal sealed record CoverageIssue(string Root, long SkippedFolders);

internal sealed record Reconciliation(string Reason, long Started);
