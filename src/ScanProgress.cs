/*
 * Immutable snapshot of scan progress. While a total is known, Percent stays between MinPercent
 * and 99, so 50 of 200 gives 25. Remaining divides the items left by ItemsPerSecond and is capped
 * at one year.
 */
namespace Zentario.Desk;

internal sealed record ScanProgress(string Phase, long Processed, long? EstimatedTotal, long Started,
    bool Counting = false, double ItemsPerSecond = 0, string? Reason = null, double MinPercent = 0)
{
    public double? Percent => EstimatedTotal is > 0
        ? Math.Clamp(100.0 * Processed / EstimatedTotal.Value, MinPercent, 99)
        : null;
    public TimeSpan? Remaining => EstimatedTotal is { } total && total > Processed && ItemsPerSecond > 0
        ? TimeSpan.FromSeconds(Math.Min(TimeSpan.FromDays(365).TotalSeconds, (total - Processed) / ItemsPerSecond))
        : null;
}
