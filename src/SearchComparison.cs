/*
 * Pairs two search runs' results and timings, comparing result order.
 */
namespace Zentario.Desk;

internal sealed record SearchComparison(List<IndexedItem> Original, List<IndexedItem> Compact, double OriginalMs, double CompactMs)
{
    public bool SameResults => Original.SequenceEqual(Compact);
}
