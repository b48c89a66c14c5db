/*
 * Sets the log folder and appends capped, sanitized lines to it, with Write returning unwritten
 * while Folder is null.
 */
namespace Zentario.Desk;

internal static partial class DeskLog
{
    internal static void Configure(string folder)
    {
        // The folder is created before it is published, so a failing create leaves the earlier
        // folder in use.
        Directory.CreateDirectory(folder);
        lock (ConfigureGate) _folder = folder;
    }

    /// <summary>Keeps at most MaxPerArea lines per area and never throws: logging must not break the caller.</summary>
    internal static void Write(string area, string message, string? stackTrace)
    {
        try
        {
            lock (Gate)
            {
                if (Folder is null) return;
                Written.TryGetValue(area, out var count);
                if (count >= MaxPerArea) return;
                // The count rises before the append, so a line that fails to write still uses one
                // of the area's MaxPerArea slots.
                Written[area] = count + 1;
                var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{area}] {message}";
                if (!string.IsNullOrEmpty(stackTrace)) line += Environment.NewLine + stackTrace;
                AppendLine(Sanitize(line));
            }
        }
        catch (Exception)
        {
        }
    }
}
