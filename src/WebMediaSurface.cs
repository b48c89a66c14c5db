using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Zentario.Desk;

/// <summary>
/// Plays one local media file in an HTML5 page inside WebView2. The page is an embedded resource,
/// and the file reaches it only through <see cref="ServeResource"/> on a local host name, so
/// nothing is fetched from the network. The composition control is used so the player window's
/// WPF overlays can draw over the picture.
/// </summary>
internal sealed class WebMediaSurface : Grid, IDisposable
{
    private const string Host = "media.zentario.invalid";
    private const string PagePath = "/media/player.html";
    private const string SourcePath = "/media/source";
    /// <summary>
    /// Each range request is answered with at most this many bytes; the page's media loader asks
    /// for the rest, so seeking never reads the whole file.
    /// </summary>
    private const int MaxRangeBytes = 4 << 20;
    private static readonly Regex RangeHeader = new(@"^bytes=(\d{1,18})-(\d{0,18})$", RegexOptions.CultureInvariant);

    private readonly string? _webProfile;
    private readonly WebView2CompositionControl _view = new();
    private Task<CoreWebView2Environment>? _ready;
    private string? _path;
    private double _volume = 1, _speed = 1;
    private bool _disposed;

    public WebMediaSurface(string? webProfile)
    {
        _webProfile = webProfile;
        Children.Add(_view);
    }

    public event Action? MediaOpened, MediaSeeked, MediaEnded, SurfaceClicked;
    public event Action<string>? MediaFailed;
    public event Action<double, double>? PositionUpdated;
    public event Action<bool>? PlayStateChanged;
    public event Action<string>? ShortcutPressed;

    public double DurationSeconds { get; private set; }
    public double PositionSeconds { get; private set; }
    public int NaturalVideoWidth { get; private set; }
    public int NaturalVideoHeight { get; private set; }

    public async Task LoadAsync(string path, double startSeconds, bool autoplay, double volume, double speed)
    {
        _path = path;
        _volume = volume;
        _speed = speed;
        PositionSeconds = startSeconds;
        try
        {
            _ready ??= InitializeAsync();
            await _ready;
            if (_disposed) return;
            // A fresh id per load keeps the browser's media cache from mixing two files served
            // under the same source path.
            _view.CoreWebView2.Navigate(FormattableString.Invariant(
                $"https://{Host}{PagePath}?start={startSeconds}&autoplay={(autoplay ? 1 : 0)}&volume={_volume}&speed={_speed}&id={Guid.NewGuid():N}"));
        }
        catch (Exception exception) when (exception is WebView2RuntimeNotFoundException or COMException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            if (!_disposed) MediaFailed?.Invoke(exception.Message);
        }
    }

    private async Task<CoreWebView2Environment> InitializeAsync()
    {
        var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: _webProfile);
        await _view.EnsureCoreWebView2Async(environment);
        var core = _view.CoreWebView2;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.FrameNavigationStarting += (_, e) => e.Cancel = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        // Only the player page itself may be shown.
        core.NavigationStarting += (_, e) =>
        {
            if (!LocalToolPane.TryLocalUri(e.Uri, Host, out var uri) || uri.AbsolutePath != PagePath) e.Cancel = true;
        };
        core.NavigationCompleted += (_, e) =>
        {
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && !_disposed)
                MediaFailed?.Invoke(e.WebErrorStatus.ToString());
        };
        // Every request goes through ServeResource, so nothing is fetched from the network.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) => ServeResource(environment, e);
        core.WebMessageReceived += (_, e) => Receive(e);
        return environment;
    }

    /// <summary>
    /// Messages come from the page on the UI thread, so every event is raised there.
    /// </summary>
    private void Receive(CoreWebView2WebMessageReceivedEventArgs message)
    {
        if (_disposed || !LocalToolPane.TryLocalUri(message.Source, Host, out _)) return;
        using var json = JsonDocument.Parse(message.WebMessageAsJson);
        var data = json.RootElement;
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("type", out var type)) return;
        double Number(string name) =>
            data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;
        switch (type.GetString())
        {
            case "opened":
                DurationSeconds = Number("duration");
                PositionSeconds = Number("position");
                NaturalVideoWidth = (int)Number("width");
                NaturalVideoHeight = (int)Number("height");
                MediaOpened?.Invoke();
                break;
            case "seeked":
                PositionSeconds = Number("position");
                MediaSeeked?.Invoke();
                break;
            case "time":
                PositionSeconds = Number("position");
                if (Number("duration") > 0) DurationSeconds = Number("duration");
                PositionUpdated?.Invoke(PositionSeconds, DurationSeconds);
                break;
            case "state":
                PlayStateChanged?.Invoke(data.TryGetProperty("playing", out var playing) && playing.ValueKind == JsonValueKind.True);
                break;
            case "ended":
                MediaEnded?.Invoke();
                break;
            case "click":
                SurfaceClicked?.Invoke();
                break;
            case "key":
                if (data.TryGetProperty("code", out var code) && code.GetString() is { } key) ShortcutPressed?.Invoke(key);
                break;
            case "error":
                MediaFailed?.Invoke(data.TryGetProperty("message", out var text) ? text.GetString() ?? "" : "");
                break;
        }
    }

    private async void ServeResource(CoreWebView2Environment environment, CoreWebView2WebResourceRequestedEventArgs request)
    {
        if (!LocalToolPane.TryLocalUri(request.Request.Uri, Host, out var uri) || request.Request.Method != "GET")
        {
            request.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", string.Empty);
            return;
        }
        if (uri.AbsolutePath == PagePath && typeof(WebMediaSurface).Assembly.GetManifestResourceStream("desk-web" + PagePath) is { } page)
        {
            request.Response = environment.CreateWebResourceResponse(page, 200, "OK",
                "Content-Type: text/html; charset=utf-8\r\nX-Content-Type-Options: nosniff\r\n" +
                "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; media-src 'self'; frame-ancestors 'none'");
            return;
        }
        if (uri.AbsolutePath != SourcePath || _path is not { } path)
        {
            request.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
            return;
        }
        var range = request.Request.Headers.Contains("Range") ? request.Request.Headers.GetHeader("Range") : "";
        // The file is read off the UI thread while WebView2 waits on the deferral.
        var deferral = request.GetDeferral();
        (int Status, string Reason, string Headers, Stream? Content) answer;
        try { answer = await Task.Run(() => ReadRange(path, range)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            answer = (404, "Not Found", string.Empty, null);
        }
        // A disposed view no longer waits for its answer.
        if (_disposed) return;
        request.Response = environment.CreateWebResourceResponse(answer.Content, answer.Status, answer.Reason, answer.Headers);
        deferral.Complete();
    }

    /// <summary>
    /// Answers "bytes=start-[end]" (or no range, read as "bytes=0-") with 206 and at most
    /// MaxRangeBytes. Example: a 10 MiB file asked for "bytes=0-" gets bytes 0-4194303.
    /// </summary>
    private static (int, string, string, Stream?) ReadRange(string path, string range)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var length = file.Length;
        long start = 0, end = length - 1;
        if (RangeHeader.Match(range) is { Success: true } match)
        {
            start = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            if (match.Groups[2].Length > 0) end = Math.Min(end, long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
        }
        if (start >= length || start > end)
            return (416, "Range Not Satisfiable", $"Content-Range: bytes */{length}", null);
        end = Math.Min(end, start + MaxRangeBytes - 1);
        var buffer = new byte[end - start + 1];
        file.Position = start;
        file.ReadExactly(buffer);
        return (206, "Partial Content",
            $"Content-Type: application/octet-stream\r\nAccept-Ranges: bytes\r\nContent-Range: bytes {start}-{end}/{length}\r\nContent-Length: {buffer.Length}\r\nCache-Control: no-store",
            new MemoryStream(buffer));
    }

    public void Seek(double seconds)
    {
        // Kept at once, so repeated steps from the window add up before the page reports back.
        PositionSeconds = seconds;
        Post(new { type = "seek", value = seconds });
    }

    public void Play() => Post(new { type = "play" });
    public void Pause() => Post(new { type = "pause" });

    public void SetSpeed(double speed)
    {
        _speed = speed;
        Post(new { type = "speed", value = speed });
    }

    public void SetVolume(double volume)
    {
        _volume = volume;
        Post(new { type = "volume", value = volume });
    }

    /// <summary>
    /// Commands sent before the page has loaded are dropped; volume and speed still reach the page
    /// through the address LoadAsync navigates to.
    /// </summary>
    private void Post(object command)
    {
        if (!_disposed && _ready is { IsCompletedSuccessfully: true })
            _view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(command));
    }

    public void Dispose()
    {
        // The flag is set first so that pending async steps see it when they resume.
        _disposed = true;
        _view.Dispose();
    }
}
