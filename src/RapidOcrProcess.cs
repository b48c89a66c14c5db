/*
 * Runs a bundled OCR executable as a long-lived child process and exchanges one JSON line per
 * request and one per reply over the redirected stdin and stdout. The three recognize methods
 * differ only in how they produce the image bytes. The shared private RecognizeAsync waits once
 * for the engine's startup line, sends a base64 request, reads the reply, and turns its status
 * code and data array into text lines. Replies are matched to requests by order alone, so
 * _unanswered counts replies still owed to abandoned calls, and later calls discard those first.
 * Nothing here serializes calls, so calls on one instance must not overlap.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Zentario.Desk;

sealed class RapidOcrProcess : IDisposable
{
    static readonly JsonSerializerOptions PipeJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    readonly Process _process;
    /// <summary>
    /// Started in the constructor to drain stderr continuously, so the child never blocks on a full
    /// error pipe; ExitedAsync awaits it for the exit message.
    /// </summary>
    readonly Task<string> _errors;
    /// <summary>
    /// Becomes true once the startup banner has been read and stays true for the life of the
    /// process.
    /// </summary>
    bool _ready;
    // Replies still owed for requests whose caller stopped waiting.
    int _unanswered;

    internal RapidOcrProcess()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "rapidocr");
        var executable = Path.Combine(root, "RapidOCR-json.exe");
        if (!File.Exists(executable))
            throw new FileNotFoundException(DeskLanguage.Text("找不到本地 OCR 引擎，请保留程序旁的配套文件夹。", "The local OCR engine is missing. Keep the bundled folder next to the app."), executable);

        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        start.ArgumentList.Add("--ensureAscii=1");
        start.ArgumentList.Add("--maxSideLen=1920");
        _process = Process.Start(start) ?? throw new IOException(DeskLanguage.Text("无法启动本地 OCR 引擎。", "Could not start the local OCR engine."));
        // Must begin right after Start so the error pipe is read from the first byte.
        _errors = _process.StandardError.ReadToEndAsync();
    }

    internal Task<string[]> RecognizeAsync(SoftwareBitmap bitmap, CancellationToken token)
        => RecognizeAsync(deadline => EncodeAsync(bitmap, deadline), token);

    /// <summary>
    /// The file read shares the per-page deadline, so a slow read counts toward the 60 seconds.
    /// </summary>
    internal Task<string[]> RecognizeImageFileAsync(string path, CancellationToken token)
        => RecognizeAsync(deadline => File.ReadAllBytesAsync(path, deadline), token);

    internal Task<string[]> RecognizeImageBytesAsync(byte[] bytes, CancellationToken token)
        => RecognizeAsync(_ => Task.FromResult(bytes), token);

    /// <summary>
    /// Startup wait, image reading, discarding stale replies, writing and reading the reply all
    /// share one 60-second deadline linked to the caller's token.
    /// </summary>
    async Task<string[]> RecognizeAsync(Func<CancellationToken, Task<byte[]>> readImage, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        var deadline = timeout.Token;
        try
        {
            if (!_ready)
            {
                // Reads at most 32 lines while looking for the exact completion message. A closed
                // stdout means the engine died; running out of lines without the message is
                // reported as a failed initialization.
                for (var line = 0; line < 32 && !_ready; line++)
                {
                    var startupLine = await _process.StandardOutput.ReadLineAsync(deadline).ConfigureAwait(false);
                    if (startupLine is null)
                        throw await ExitedAsync(deadline).ConfigureAwait(false);
                    _ready = startupLine.Trim().Equals("OCR init completed.", StringComparison.Ordinal);
                }
                if (!_ready)
                    throw new InvalidDataException(DeskLanguage.Text("本地 OCR 引擎未完成初始化。", "The local OCR engine did not initialize."));
            }

            var request = JsonSerializer.Serialize(new { image_base64 = Convert.ToBase64String(await readImage(deadline).ConfigureAwait(false)) }, PipeJson);
            // A page that timed out or was cancelled after its request went out still gets a
            // reply; those replies are read and dropped first, so this page gets its own.
            for (; _unanswered > 0; _unanswered--)
                if (await _process.StandardOutput.ReadLineAsync(deadline).ConfigureAwait(false) is null)
                    throw await ExitedAsync(deadline).ConfigureAwait(false);
            // _unanswered is raised right after the write and before the flush and read. If either
            // of those is cancelled, the pending reply stays counted and the next call skips it.
            await _process.StandardInput.WriteLineAsync(request.AsMemory(), deadline).ConfigureAwait(false);
            _unanswered++;
            await _process.StandardInput.FlushAsync(deadline).ConfigureAwait(false);
            var response = await _process.StandardOutput.ReadLineAsync(deadline).ConfigureAwait(false);
            if (response is null)
                throw await ExitedAsync(deadline).ConfigureAwait(false);
            // Decremented only after a reply line has arrived, so any failure before this point
            // leaves the count for the next call.
            _unanswered--;

            using var json = JsonDocument.Parse(response);
            if (json.RootElement.ValueKind != JsonValueKind.Object
                || !json.RootElement.TryGetProperty("code", out var codeValue)
                || codeValue.ValueKind != JsonValueKind.Number
                || !codeValue.TryGetInt32(out var code))
            {
                throw new InvalidDataException(DeskLanguage.Text("OCR 引擎返回了无效状态。", "The OCR engine returned an invalid status."));
            }
            // Status 101 returns an empty result and 100 is parsed as success; any other code
            // fails with the number shown in the message.
            if (code == 101)
                return [];
            if (code != 100)
            {
                throw new InvalidDataException(DeskLanguage.Text(
                    $"OCR 引擎无法识别此页（状态 {code}）。",
                    $"The OCR engine could not recognize this page (status {code})."));
            }
            if (!json.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException(DeskLanguage.Text("OCR 引擎返回了无效的识别结果。", "The OCR engine returned invalid recognition data."));

            var lines = new List<string>();
            // Every entry must be an object with a string "text" property. A single malformed
            // entry fails the whole page instead of being skipped.
            foreach (var item in data.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("text", out var textValue)
                    || textValue.ValueKind != JsonValueKind.String
                    || textValue.GetString() is not { } text)
                {
                    throw new InvalidDataException(DeskLanguage.Text("OCR 引擎返回了无效的文字。", "The OCR engine returned invalid text."));
                }
                lines.Add(text);
            }
            return lines.ToArray();
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached when the linked source fired but the caller's token did not, which means the
            // 60-second timeout expired. Cancellation by the caller propagates unchanged.
            throw new InvalidDataException(DeskLanguage.Text("OCR 处理单页超过 60 秒。", "OCR exceeded 60 seconds for one page."));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(DeskLanguage.Text("OCR 引擎的响应不是有效的 JSON。", "The OCR engine responded with invalid JSON."), ex);
        }
    }

    /// <summary>
    /// Writes the bitmap into an in-memory PNG stream and reads exactly Size bytes back. The
    /// checked cast throws for streams larger than int.MaxValue, and a short load throws
    /// IOException.
    /// </summary>
    static async Task<byte[]> EncodeAsync(SoftwareBitmap bitmap, CancellationToken token)
    {
        using var raster = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, raster).AsTask(token).ConfigureAwait(false);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync().AsTask(token).ConfigureAwait(false);
        using var input = raster.GetInputStreamAt(0);
        using var reader = new DataReader(input);
        var bytes = new byte[checked((int)raster.Size)];
        if (await reader.LoadAsync((uint)bytes.Length).AsTask(token).ConfigureAwait(false) != bytes.Length)
            throw new IOException(DeskLanguage.Text("无法读取完整的 OCR 位图。", "Could not read the entire OCR bitmap."));
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Waits for the exit, then takes the stderr text, replaces the engine's name and keeps at most
    /// 300 characters; for example, a 450-character error keeps its first 300. The exception is
    /// returned rather than thrown so that callers can write throw await.
    /// </summary>
    async Task<IOException> ExitedAsync(CancellationToken token)
    {
        await _process.WaitForExitAsync(token).ConfigureAwait(false);
        var message = (await _errors.WaitAsync(token).ConfigureAwait(false)).Trim().Replace("RapidOCR", "OCR", StringComparison.OrdinalIgnoreCase);
        if (message.Length > 300)
            message = message[..300];
        return new IOException(DeskLanguage.Text(
            $"OCR 引擎提前退出（退出码 {_process.ExitCode}）。{message}",
            $"The OCR engine exited unexpectedly (exit code {_process.ExitCode}). {message}"));
    }

    /// <summary>
    /// Kill can race with the process exiting by itself, and that InvalidOperationException is
    /// swallowed only when HasExited confirms the exit. Waits up to 2 seconds, then releases the
    /// process handle in finally.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
            {
                try { _process.Kill(); }
                catch (InvalidOperationException) when (_process.HasExited) { }
                _process.WaitForExit(2000);
            }
        }
        finally
        {
            _process.Dispose();
        }
    }
}
