using System.Collections.Generic;
using System.Text.Json;

namespace Zentario.Desk;

/// <summary>Extraction result: duration + extracted segments.</summary>
internal sealed record VideoExtractionResult(int DurationSeconds, IReadOnlyList<VideoSegment> Segments);
