using System.IO;

namespace Zentario.Desk;

/// <summary>Language selection for Desk.</summary>
internal static class DeskLanguage
{
    /// <summary>True for the English edition.</summary>
    public static bool IsEnglish { get; } = true;
    /// <summary>
    /// Argument order is Chinese first, then English.
    /// </summary>
    public static string Text(string chinese, string english) => IsEnglish ? english : chinese;
    public static string Format(string format, params object?[] args) => string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args);

    /// <summary>Localizes an index-decision cause stored by the 简体中文 edition when viewed in the English edition.
    /// The marker is the text before the first `:` separator.</summary>
    internal static string IndexReasonInEnglish(string reason)
    {
        // This whole stored reason is matched before the marker scan.
        if (reason == "手动核对：用户请求完整核对")
            return "Manual check: The user requested a full check";
        // Text before the first ASCII ':' is the marker. With none, the whole reason is scanned.
        var separatorIndex = reason.IndexOf(':');
        var marker = separatorIndex < 0 ? reason.AsSpan() : reason.AsSpan(0, separatorIndex);
        foreach (var character in marker)
            if (
                character is
                    >= '\u3400'
                        and <= '\u9FFF'
            )
                return "The reason was recorded by a Chinese edition and is not available in English.";
        return reason;
    }

    /// <summary>Maps a fixed indexing locator family to the same English wording in both editions; unknown forms
    /// remain unchanged.</summary>
    internal static string ContentLocationInEnglish(string location, string path)
    {
        var extension = Path.GetExtension(path);
        if (location is "图片 OCR" && extension.ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp")
            return "Image OCR";
        // The "OCR · " prefix is six characters, hence AsSpan(6).
        var isOcr = location.StartsWith("OCR · ", StringComparison.Ordinal);
        var rest = isOcr ? location.AsSpan(6) : location.AsSpan();
        // "第 12 页" has length 6, and [2..^2] leaves "12". Length over 4 guarantees at least one
        // digit between prefix and suffix.
        if (rest.Length <= 4 || !rest.StartsWith("第 ", StringComparison.Ordinal) || !int.TryParse(rest[2..^2], out var number))
            return location;
        if (rest.EndsWith(" 页", StringComparison.Ordinal) && extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return isOcr ? $"OCR · Page {number}" : $"Page {number}";
        // Slides map only without OCR; OCR slide forms return unchanged.
        if (!isOcr && rest.EndsWith(" 张", StringComparison.Ordinal) &&
            (extension.Equals(".pptx", StringComparison.OrdinalIgnoreCase) || extension.Equals(".pptm", StringComparison.OrdinalIgnoreCase)))
            return $"Slide {number}";
        return location;
    }
}
