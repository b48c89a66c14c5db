/*
 * Hosts one bundled web tool inside a WPF grid, showing a status text until a WebView2 control has
 * loaded it. EnsureLoadedAsync builds the view on its first call, locks down its settings, adds
 * document-created scripts and routes every request to ServeResource, which answers from embedded
 * assembly resources under a fixed virtual https host and rewrites the entry HTML. TryLocalUri and
 * IsEntry gate both navigation and serving, so only the tool's own entry paths can become the top
 * document. For the metadata tool outside demo mode, a web message starts
 * ChooseMetadataFolderAsync, which pushes files from a local folder into the page's file input.
 * Dispose sets the flag that each await in these flows checks before it goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace Zentario.Desk;

/// <summary>
/// Derives from Grid so the status text and the later web view share one cell; the view is added
/// after the text, so it draws above it once visible.
/// </summary>
internal sealed class LocalToolPane : Grid, IDisposable
{
    /// <summary>
    /// Requests to this host are answered by ServeResource, and TryLocalUri compares the host
    /// against it exactly.
    /// </summary>
    private const string Host = "tools.zentario.invalid";
    private readonly string _entry;
    private readonly string _navigationEntry;
    private readonly DemoWorkspace? _demo;
    private readonly string _slug;
    private readonly TextBlock _status = new() { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
    private WebView2? _view;
    /// <summary>
    /// Set by Dispose; the async flows check it after each await because the pane can be disposed
    /// while they are suspended.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Blocks a second folder dialog while one is open; cleared in the finally block of
    /// ChooseMetadataFolderAsync.
    /// </summary>
    private bool _choosingMetadataFolder;

    /// <summary>
    /// The same check enables web messages, wires the message handler and injects the picker
    /// script, so the metadata folder flow exists only for that slug and never in demo mode.
    /// </summary>
    private bool CanChooseMetadataFolder => _slug == "metadata-scrubber" && _demo is null;

    public LocalToolPane(string slug, DemoWorkspace? demo = null)
    {
        _slug = slug;
        _demo = demo;
        // Example: slug "file-checkup" gives "/security/file-checkup/", while "evidence-timeline"
        // gives "/tools/evidence-timeline/"; the trailing slash matters because ServeResource
        // appends "index.html" to the entry.
        _entry = slug == "evidence-timeline" ? $"/tools/{slug}/" : $"/security/{slug}/";
        // In English the path gains an "/en" prefix, such as "/en/security/file-checkup/", and
        // IsEntry then accepts only that exact form.
        _navigationEntry = DeskLanguage.IsEnglish ? $"/en{_entry}" : _entry;
        // The status text is the only child until EnsureLoadedAsync adds the view.
        Children.Add(_status);
    }

    /// <summary>
    /// Returns at once if a view already exists or the pane is disposed, so repeated calls load
    /// once; profile is the WebView2 user data folder. The view stays hidden until
    /// NavigationCompleted reports success. On one of the caught exception types the view is
    /// removed and _view reset to null, so a later call can try again.
    /// </summary>
    public async Task EnsureLoadedAsync(string profile)
    {
        if (_view is not null || _disposed) return;
        _status.Text = DeskLanguage.Text("正在载入本地工具…", "Loading offline tool…");
        var view = new WebView2 { Visibility = Visibility.Hidden };
        // _view is set before the first await, so a call that arrives during loading sees it and
        // returns.
        _view = view;
        Children.Add(view);
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: profile);
            // Environment creation and core initialisation can outlast the pane, so disposal is
            // checked after each step.
            if (_disposed) return;
            await view.EnsureCoreWebView2Async(environment);
            if (_disposed) return;
            var core = view.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            // Web messages stay off unless the folder picker is allowed, so the page cannot reach
            // the host in any other mode.
            core.Settings.IsWebMessageEnabled = CanChooseMetadataFolder;
            if (CanChooseMetadataFolder)
            {
                core.WebMessageReceived += async (_, message) =>
                    await ChooseMetadataFolderAsync(core, message);
            }
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // New windows are swallowed, every frame navigation is cancelled so no iframe loads,
            // and every permission request is denied.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.FrameNavigationStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.NavigationStarting += (_, e) =>
            {
                // Top-level navigation may only reach an entry path on the virtual host over
                // https; links to any other page, including pages of the same tool, are cancelled.
                if (!TryLocalUri(e.Uri, Host, out var uri) || !IsEntry(uri.AbsolutePath)) e.Cancel = true;
            };
            // The "*" filter over all contexts and source kinds sends every request, other hosts
            // included, through ServeResource, which answers 403 for anything off the virtual
            // host.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += (_, e) => ServeResource(environment, e);
            // Remove imported / leftover brand rail and external related links.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                """
                const stripExternalLinks = () => {
                    document.querySelectorAll('header.topbar, [data-seo-copy="related"], nav[data-document-seo], [data-seo-sibling], [data-seo-language], a[href^="http"]').forEach(el => el.remove());
                };
                window.addEventListener("DOMContentLoaded", stripExternalLinks);
                window.addEventListener("load", stripExternalLinks);
                """);
            if (_disposed) return;
            // Keep the document language and suppress the tools' browser-local
            // language switch. Desk owns the single, restartable UI language.
            var language = DeskLanguage.IsEnglish ? "en" : "zh-CN";
            // The storage listener runs in the capture phase and stops other listeners from seeing
            // a change to the language key or a full clear (key null), so the page keeps the
            // language written here.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                $$"""
                try { localStorage.setItem("zentario.language.v1", "{{language}}"); } catch {}
                window.addEventListener("storage", event => {
                    if (event.key === "zentario.language.v1" || event.key === null)
                        event.stopImmediatePropagation();
                }, true);
                window.addEventListener("load", () => {
                    document.getElementById("interface-language")?.remove();
                    document.querySelectorAll("[data-seo-language]").forEach(link => link.remove());
                });
                """);
            if (_disposed) return;
            if (_slug == "evidence-timeline")
            {
                // Only window.open with an empty url and a "_blank" target is replaced: the
                // returned object buffers document.write output, and its print() parses that
                // buffer into a hidden div plus a print-only stylesheet carrying the buffer's
                // style tags. It prints after 120 ms and removes both on afterprint or 1.5 s after
                // print returns. All other calls go to the original window.open.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    """
                    (() => {
                        const nativeOpen = window.open;
                        window.open = function(url, target) {
                            if (url === "" && target === "_blank") {
                                let buffer = "";
                                let printHost = null;
                                let printStyle = null;
                                const cleanup = () => {
                                    if (printHost) { try { printHost.remove(); } catch {} printHost = null; }
                                    if (printStyle) { try { printStyle.remove(); } catch {} printStyle = null; }
                                };
                                const fakeDoc = {
                                    open() { buffer = ""; },
                                    write(chunk) { buffer += String(chunk ?? ""); },
                                    writeln(chunk) { buffer += String(chunk ?? "") + "\n"; },
                                    close() {}
                                };
                                return {
                                    document: fakeDoc,
                                    closed: false,
                                    focus() {},
                                    close: cleanup,
                                    print() {
                                        cleanup();
                                        const parsed = new DOMParser().parseFromString(buffer, "text/html");
                                        const innerStyles = Array.from(parsed.querySelectorAll("style")).map(s => s.textContent).join("\n");
                                        const cssText = `
                                            #desk-print-root { display: none; }
                                            @media print {
                                                html, body { background: #fff !important; color: #111 !important; margin: 0 !important; padding: 0 !important; }
                                                body > *:not(#desk-print-root) { display: none !important; }
                                                #desk-print-root { display: block !important; }
                                                ${innerStyles}
                                            }
                                        `;
                                        const styleUrl = URL.createObjectURL(new Blob([cssText], { type: "text/css" }));
                                        printStyle = document.createElement("link");
                                        printStyle.rel = "stylesheet";
                                        printStyle.href = styleUrl;
                                        const revokeAndClean = () => {
                                            cleanup();
                                            try { URL.revokeObjectURL(styleUrl); } catch {}
                                        };
                                        printHost = document.createElement("div");
                                        printHost.id = "desk-print-root";
                                        printHost.innerHTML = parsed.body ? parsed.body.innerHTML : buffer;
                                        document.head.appendChild(printStyle);
                                        document.body.appendChild(printHost);
                                        const onAfterPrint = () => {
                                            window.removeEventListener("afterprint", onAfterPrint);
                                            revokeAndClean();
                                        };
                                        window.addEventListener("afterprint", onAfterPrint);
                                        setTimeout(() => {
                                            try { window.print(); }
                                            finally { setTimeout(revokeAndClean, 1500); }
                                        }, 120);
                                    }
                                };
                            }
                            return nativeOpen.apply(this, arguments);
                        };
                    })();
                    """);
                if (_disposed) return;
            }
            if (_demo is { } demo)
            {
                // Browser accelerator keys are turned off only in demo mode.
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                await core.AddScriptToExecuteOnDocumentCreatedAsync(BuildDemoScript(demo));
                if (_disposed) return;
                // CreateDirectory also returns an existing directory, so every demo export lands
                // in the same "Tool exports" folder under demo.Data.
                var outputs = Directory.CreateDirectory(Path.Combine(demo.Data, "Tool exports")).FullName;
                // Keep every demo result isolated in the session directory and
                // bypass the Windows Save As dialog entirely.
                core.DownloadStarting += (_, e) =>
                {
                    // Only the file name part of the suggested path is kept, so any directory in
                    // it is dropped.
                    var fileName = Path.GetFileName(e.ResultFilePath);
                    // Handled suppresses the default download UI for every demo download,
                    // including cancelled ones.
                    e.Handled = true;
                    if (string.IsNullOrWhiteSpace(fileName) || fileName is "." or "..")
                    {
                        e.Cancel = true;
                        _status.Text = DeskLanguage.Text("演示导出的文件名无效。", "The demo export file name is invalid.");
                        _status.Visibility = Visibility.Visible;
                        return;
                    }
                    // The name becomes 32 hex digits, a hyphen, then the original name such as
                    // "report.pdf", so repeated exports with the same name do not overwrite each
                    // other.
                    e.ResultFilePath = Path.Combine(outputs, $"{Guid.NewGuid():N}-{fileName}");
                };
            }
            core.NavigationCompleted += (_, e) =>
            {
                // Serving a document replaces its Worker before the original
                // navigation reports completion. The successful replacement is
                // the authoritative page result in that normal case.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                // Success shows the view and collapses the status; failure hides the view and
                // shows the error status.
                _status.Visibility = e.IsSuccess ? Visibility.Collapsed : Visibility.Visible;
                view.Visibility = e.IsSuccess ? Visibility.Visible : Visibility.Hidden;
                if (!e.IsSuccess) _status.Text = DeskLanguage.Text(
                    $"无法载入本地工具：{e.WebErrorStatus}。",
                    $"Could not load the offline tool: {e.WebErrorStatus}.");
            };
            // The request goes to ServeResource, which maps this entry path to its index.html.
            core.Navigate("https://" + Host + _navigationEntry);
        }
        catch (Exception exception) when (exception is WebView2RuntimeNotFoundException or COMException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            if (_disposed) return;
            // The half-built view is removed and disposed, and _view is cleared so
            // EnsureLoadedAsync can run again.
            Children.Remove(view);
            view.Dispose();
            _view = null;
            _status.Text = exception is WebView2RuntimeNotFoundException
                ? DeskLanguage.Text("此工具需要 Microsoft Edge WebView2 Runtime。安装后重新打开该页面即可。", "This tool requires Microsoft Edge WebView2 Runtime. Install it and reopen this page.")
                : DeskLanguage.Text("无法启动本地工具：" + exception.Message, "Could not start the offline tool: " + exception.Message);
        }
    }

    /// <summary>
    /// Runs on each web message; only the exact request from the entry page goes on. Files with
    /// supported extensions are set on the page's "#desktop-folder-files" input through DevTools
    /// DOM calls, and the page callback then receives the count of skipped files.
    /// </summary>
    private async Task ChooseMetadataFolderAsync(CoreWebView2 core, CoreWebView2WebMessageReceivedEventArgs message)
    {
        // The source must be an entry page on the virtual host, and the JSON must be exactly the
        // string "choose-metadata-folder"; a message during an open dialog is ignored.
        if (_disposed || _choosingMetadataFolder
            || !TryLocalUri(message.Source, Host, out var uri) || !IsEntry(uri.AbsolutePath)
            || message.WebMessageAsJson != "\"choose-metadata-folder\"") return;

        _choosingMetadataFolder = true;
        // The owner is taken before the try, so the catch block can parent its warning to the same
        // window.
        var owner = Window.GetWindow(this);
        try
        {
            // Yielding lets the message callback return before the modal dialog blocks in its own
            // message loop.
            await Dispatcher.Yield();
            if (_disposed) return;
            var dialog = new OpenFolderDialog
            {
                Title = DeskLanguage.Text("选择要清理元数据的目录", "Choose a folder for metadata cleanup")
            };
            // A cancelled dialog returns quietly; the finally block still clears the guard.
            if (dialog.ShowDialog(owner) != true) return;

            // Folder enumeration can block on a real disk / network share. Keep
            // the UI thread free while resolving and filtering paths.
            var folder = dialog.FolderName;
            var (supported, unsupported) = await Task.Run(() =>
            {
                // UNC roots, network drives and a folder that is itself a reparse point are
                // rejected with an IOException, which the catch below shows as a warning.
                var root = Path.GetPathRoot(folder)!;
                if (root.StartsWith(@"\\", StringComparison.Ordinal)
                    || new DriveInfo(root).DriveType == DriveType.Network
                    || File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new IOException(DeskLanguage.Text(
                        "请选择本机的普通目录，不要选择网络目录或目录链接。",
                        "Choose a local folder, not a network folder or directory link."));
                }

                var supported = new List<string>();
                var unsupported = 0;
                // Reparse points inside the tree are skipped, and IgnoreInaccessible is false, so
                // one unreadable entry throws UnauthorizedAccessException and the whole import
                // stops instead of skipping it.
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                    IgnoreInaccessible = false
                };
                foreach (var file in Directory.EnumerateFiles(folder, "*", options))
                {
                    // The extension is lowercased, so "PHOTO.JPG" counts as supported; a file with
                    // no extension counts as unsupported.
                    var extension = Path.GetExtension(file).ToLowerInvariant();
                    if (extension is ".jpg" or ".jpeg" or ".png" or ".webp" or ".pdf") supported.Add(file);
                    else unsupported++;
                }
                return (supported, unsupported);
            });
            if (_disposed) return;

            // With no supported files the DOM calls are skipped, but the page still receives the
            // unsupported count.
            if (supported.Count > 0)
            {
                // DOM.getDocument must come first, because querySelector needs the root node id it
                // returns.
                var document = await core.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{}");
                using (var parsedDocument = JsonDocument.Parse(document))
                {
                    var rootNode = parsedDocument.RootElement.GetProperty("root").GetProperty("nodeId").GetInt32();
                    const string selector = "#desktop-folder-files";
                    var query = await core.CallDevToolsProtocolMethodAsync("DOM.querySelector",
                        JsonSerializer.Serialize(new { nodeId = rootNode, selector }));
                    using var parsedNode = JsonDocument.Parse(query);
                    var input = parsedNode.RootElement.GetProperty("nodeId").GetInt32();
                    // A nodeId of 0 means the selector matched nothing.
                    if (input == 0) throw new InvalidOperationException(DeskLanguage.Text("找不到目录导入控件。", "The folder import control was not found."));
                    await core.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles", JsonSerializer.Serialize(new { nodeId = input, files = supported }));
                }
            }
            // Invariant formatting keeps the count a plain integer literal in the script.
            if (!_disposed) await core.ExecuteScriptAsync(
                FormattableString.Invariant($"window.zentarioDesktopFolderReady({unsupported})"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or COMException or InvalidOperationException or JsonException)
        {
            // The warning is shown only while the pane is alive.
            if (!_disposed) PromptWindow.ShowWarning(owner, DeskLanguage.Text("无法导入目录", "Could not import the folder"), exception.Message);
        }
        finally { _choosingMetadataFolder = false; }
    }

    private string BuildDemoScript(DemoWorkspace demo)
    {
        // The query is lazy: each sample is read and Base64-encoded only when Serialize enumerates
        // it below. Extensions compare case-sensitively, so ".PNG" is left out, and ".jpg" is
        // included only for file-checkup.
        var samples = Directory.EnumerateFiles(demo.Files, "*", SearchOption.AllDirectories)
            .Where(demo.IsSampleFile)
            .Where(path => Path.GetExtension(path) is ".png" or ".pdf"
                         || (_slug == "file-checkup" && Path.GetExtension(path) == ".jpg"))
            .Select(path => new
            {
                name = Path.GetFileName(path),
                bytes = Convert.ToBase64String(File.ReadAllBytes(path))
            });
        var encoded = JsonSerializer.Serialize(samples);
        // Serializing the labels yields valid quoted JavaScript string literals for the script.
        var prompt = JsonSerializer.Serialize(DeskLanguage.Text("点击载入演示文件", "Click to load sample files"));
        var hint = JsonSerializer.Serialize(DeskLanguage.Text("演示仅处理内置样例，不接收外部文件。", "The demo processes built-in samples only. External files are not accepted."));
        // The script removes showSaveFilePicker so saves fall back to downloads, answers a click
        // on any file input with the samples and a bubbling change event, blocks file
        // drag-and-drop in the capture phase, and pins three labels to demo text with
        // MutationObservers that undo any page update.
        return $$"""
            (() => {
                // 导出统一走 WebView2 下载处理器，不允许示例进入系统另存对话框。
                Object.defineProperty(window, "showSaveFilePicker", { value: undefined });
                const samples = {{encoded}};
                window.addEventListener("click", event => {
                    const input = event.target;
                    if (!(input instanceof HTMLInputElement) || input.type !== "file") return;
                    event.preventDefault();
                    event.stopImmediatePropagation();
                    const batch = new DataTransfer();
                    for (const sample of samples) {
                        const bytes = Uint8Array.from(atob(sample.bytes), c => c.charCodeAt(0));
                        batch.items.add(new File([bytes], sample.name));
                    }
                    input.files = batch.files;
                    input.dispatchEvent(new Event("change", { bubbles: true }));
                }, true);
                for (const type of ["dragenter", "dragover", "drop"]) {
                    window.addEventListener(type, event => {
                        if (!event.dataTransfer?.types.includes("Files")) return;
                        event.preventDefault();
                        event.stopImmediatePropagation();
                        if (type === "dragover") event.dataTransfer.dropEffect = "none";
                    }, true);
                }
                window.addEventListener("load", () => {
                    const title = document.getElementById("drop-title");
                    const hint = document.getElementById("drop-sub");
                    const button = document.getElementById("btn-select-text");
                    const keepDemoLabel = (node, text) => {
                        if (!node) return;
                        const update = () => {
                            if (node.textContent !== text) node.textContent = text;
                        };
                        update();
                        new MutationObserver(update).observe(node, { childList: true, characterData: true, subtree: true });
                    };
                    keepDemoLabel(title, {{prompt}});
                    keepDemoLabel(hint, {{hint}});
                    keepDemoLabel(button, {{JsonSerializer.Serialize(DeskLanguage.Text("载入示例文件", "Load Sample Files"))}});
                });
            })();
            """;
    }

    internal static bool TryLocalUri(string address, string host, out Uri uri) =>
        Uri.TryCreate(address, UriKind.Absolute, out uri!) && uri.Scheme == "https"
            && uri.Host == host && uri.IsDefaultPort && uri.UserInfo.Length == 0;

    /// <summary>
    /// The Chinese UI accepts the bare entry, its "/zh" and "/en" forms, and the timeline's privacy
    /// page; the English UI accepts only "/en" plus the entry, such as
    /// "/en/tools/evidence-timeline/".
    /// </summary>
    private bool IsEntry(string path)
    {
        if (!DeskLanguage.IsEnglish)
            return path == _entry || path == "/zh" + _entry || path == "/en" + _entry
                || (_slug == "evidence-timeline" && path == "/tools/evidence-timeline/privacy-tech.html");
        return path == _navigationEntry;
    }

    // 官方中文页面的文件类型表是内嵌只读资源；英文界面仅在这个只读快照返回前替换标签。
    private static readonly IReadOnlyDictionary<string, string> EnglishFileTypes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["unknown"] = "Unknown binary / plain text",
        ["pe"] = "Windows executable (PE/MZ)",
        ["elf"] = "Linux executable (ELF)",
        ["macho"] = "macOS executable (Mach-O)",
        ["pdf"] = "PDF document",
        ["zip"] = "ZIP archive / Office container",
        ["rar"] = "RAR archive",
        ["7z"] = "7-Zip archive",
        ["gzip"] = "GZIP stream",
        ["png"] = "PNG image",
        ["jpeg"] = "JPEG image",
        ["gif"] = "GIF image",
        ["webp"] = "WebP image",
        ["lnk"] = "Windows shortcut (LNK)",
        ["ole2"] = "Legacy Office / OLE2 compound document",
        ["mp4"] = "MP4 / MOV media container",
        ["html"] = "HTML / scripted web page",
        ["svg"] = "SVG vector image (may contain scripts)",
        ["shebang"] = "Shell / script file"
    };
    /// <summary>
    /// Matches text such as id: "pe", label: "…" when followed by ", expectedExts:", capturing the
    /// prefix and the id; the lookahead leaves the rest of the entry untouched.
    /// </summary>
    private static readonly Regex InspectorFileTypeLabel = new(
        "(?<prefix>\\bid: \"(?<id>[a-z0-9]+)\", label: )\"[^\"\\r\\n]*\"(?=, expectedExts:)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Answers every intercepted request: off-host or non-GET requests get 403, entry paths map to
    /// index.html, and only four text types come from embedded resources. Entry HTML is tagged with
    /// the page language and given the shared stylesheet and, when allowed, the folder picker
    /// script.
    /// </summary>
    private void ServeResource(CoreWebView2Environment environment, CoreWebView2WebResourceRequestedEventArgs request)
    {
        if (!TryLocalUri(request.Request.Uri, Host, out var uri) || request.Request.Method != "GET")
        {
            request.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", string.Empty);
            return;
        }

        var isEntry = IsEntry(uri.AbsolutePath);
        var isHtml = uri.AbsolutePath.EndsWith(".html", StringComparison.OrdinalIgnoreCase);
        // Any entry path that is not HTML maps to the navigation entry's index.html:
        // "/zh/security/file-checkup/" in the Chinese UI becomes
        // "/security/file-checkup/index.html".
        var path = isEntry && !isHtml ? $"{_navigationEntry}index.html" : uri.AbsolutePath;
        // Other extensions give a null type, the resource is not looked up, and the response is
        // 404.
        var contentType = Path.GetExtension(path) switch
        {
            ".html" => "text/html",
            ".js" => "text/javascript",
            ".css" => "text/css",
            ".txt" => "text/plain",
            _ => null
        };
        // The resource name is "desk-web" plus the path, such as
        // "desk-web/security/file-checkup/index.html".
        var resource = contentType is null ? null
            : typeof(LocalToolPane).Assembly.GetManifestResourceStream("desk-web" + path);
        // In English, each known type id in the file-checkup worker gets its English label,
        // JSON-serialized so quotes are escaped; unknown ids keep their original match.
        if (DeskLanguage.IsEnglish && path == "/security/file-checkup/worker.bundle.js" && resource is not null)
        {
            using var reader = new StreamReader(resource, Encoding.UTF8);
            var script = InspectorFileTypeLabel.Replace(reader.ReadToEnd(), match =>
                EnglishFileTypes.TryGetValue(match.Groups["id"].Value, out var label)
                    ? match.Groups["prefix"].Value + JsonSerializer.Serialize(label)
                    : match.Value);
            // The rewritten text replaces the stream; disposing the reader closes the original
            // one.
            resource = new MemoryStream(Encoding.UTF8.GetBytes(script));
        }
        if (isEntry && resource is not null)
        {
            using var reader = new StreamReader(resource, Encoding.UTF8);
            var html = reader.ReadToEnd();
            var language = DeskLanguage.IsEnglish ? "en" : "zh-CN";
            var outer = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
            // The attribute goes right after the five characters of "<html" and is added only if
            // the page does not already carry it.
            if (outer >= 0 && !html.Contains("data-zentario-page-language", StringComparison.OrdinalIgnoreCase))
                html = html.Insert(outer + 5, " data-zentario-page-language=\"" + language + "\"");
            var insertion = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            // Without a closing head tag nothing can be injected, so the page is refused with 500.
            if (insertion < 0)
            {
                request.Response = environment.CreateWebResourceResponse(null, 500, "Invalid local tool HTML", string.Empty);
                return;
            }
            // The shared stylesheet and picker script are inserted just before the closing head
            // tag.
            var injected = "<link rel=\"stylesheet\" href=\"/shared/embedded-tools.css\">";
            if (CanChooseMetadataFolder)
                injected += "<script src=\"/security/metadata-scrubber/desktop-folder-picker.js\" defer></script>";
            resource = new MemoryStream(Encoding.UTF8.GetBytes(html.Insert(insertion, injected)));
        }
        // Every 200 response carries nosniff and a policy with connect-src 'none', which blocks
        // fetch, XHR and WebSocket connections, plus frame-src and frame-ancestors 'none'.
        request.Response = resource is null
            ? environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty)
            : environment.CreateWebResourceResponse(
                resource, 200, "OK",
                $"Content-Type: {contentType}; charset=utf-8\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: connect-src 'none'; frame-src 'none'; frame-ancestors 'none'");
    }

    /// <summary>
    /// Sets the flag first so pending flows stop at their next check, then disposes the view; the
    /// view stays in Children.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _view?.Dispose();
    }
}
