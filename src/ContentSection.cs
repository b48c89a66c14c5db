namespace Zentario.Desk;
/// <summary>One location within a compacted content bag.</summary>
/// <param name="Location">Where the text comes from.</param>
/// <param name="Text">The text found at that location.</param>
internal sealed record ContentSection(string Location, string Text);
