/*
 * Appends failure lines to zentario.log in a configured folder and drops them while no folder is
 * set. Messages are passed through Sanitize, which masks the user profile, UNC paths and drive
 * paths. Before each append, a log larger than 512 KiB is rotated, keeping at most three files.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Zentario.Desk;

/// <summary>Small rotating, sanitized failure log. No telemetry/imports/content.</summary>
internal static partial class DeskLog
{
    private const long MaxBytes = 512 * 1024;
    private const int KeepFiles = 3;
    private const int MaxPerArea = 20;
    private const string BaseName = "zentario";
    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> Written = new(StringComparer.Ordinal);
    private static readonly Regex UncPath = new(@"(?<![A-Za-z0-9])\\\\[^\s""'<>|;,\r\n]+", RegexOptions.Compiled);
    private static readonly Regex DrivePath = new(@"(?<![A-Za-z0-9])[A-Za-z]:\\[^\s""'<>|;,\r\n]*", RegexOptions.Compiled);
    private static readonly UTF8Encoding Utf8 = new(false);
    private static string? _folder;
    private static readonly object ConfigureGate = new();

    /// <summary>
    /// Reads under ConfigureGate so that it sees a consistent value.
    /// </summary>
    internal static string? Folder { get { lock (ConfigureGate) return _folder; } }

    internal static void Write(string area, Exception ex)
        => Write(area, $"{ex.GetType().FullName} (0x{ex.HResult:X8}): {ex.Message}", ex.StackTrace);

    /// <summary>
    /// The profile is replaced first, so "C:\Users\x\a.txt" becomes "%USERPROFILE%\a.txt" and no
    /// longer matches DrivePath. Any other path, such as "D:\data\b.csv", becomes "&lt;path&gt;".
    /// The look-behinds keep a backslash pair or drive letter in the middle of a word from
    /// matching.
    /// </summary>
    internal static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var value = text;
        // The profile path may be unavailable; the path patterns below still apply.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(profile)) value = value.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        value = UncPath.Replace(value, "<unc>");
        return DrivePath.Replace(value, "<path>");
    }

    private static void AppendLine(string line)
    {
        // Copies the folder under the lock, then does the file work outside it.
        string? folder; lock (ConfigureGate) folder = _folder;
        if (folder is null) return;
        var path = Path.Combine(folder, BaseName + ".log");
        var info = new FileInfo(path);
        // Size is checked before appending, so the live log can exceed MaxBytes by one line.
        if (info.Exists && info.Length > MaxBytes) Rotate(folder);
        File.AppendAllText(path, line + Environment.NewLine, Utf8);
    }

    /// <summary>
    /// With KeepFiles at 3, the rotation deletes zentario.2.log, moves .1 to .2, then moves the
    /// live log to .1. The next append starts a new zentario.log.
    /// </summary>
    private static void Rotate(string folder)
    {
        var oldest = Path.Combine(folder, $"{BaseName}.{KeepFiles - 1}.log");
        if (File.Exists(oldest)) File.Delete(oldest);
        for (var index = KeepFiles - 2; index >= 1; index--)
        {
            var from = Path.Combine(folder, $"{BaseName}.{index}.log");
            if (File.Exists(from)) File.Move(from, Path.Combine(folder, $"{BaseName}.{index + 1}.log"), true);
        }
        var current = Path.Combine(folder, $"{BaseName}.log");
        if (File.Exists(current)) File.Move(current, Path.Combine(folder, BaseName + ".1.log"), true);
    }
}
