// A stand-in for WebView2 (Microsoft.Web.WebView2.Core), compiled off Windows in place of the
// package. It hands the work to Debian's Chromium over the DevTools protocol: the page runs in a
// Chromium app window, requests are intercepted with the Fetch domain, and window.chrome.webview is
// a script that talks to a DevTools binding. Settings, NewWindowRequested and PermissionRequested
// exist for their callers only: the page opens no window and asks no permission, so neither event
// is raised.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException(string message) : Exception(message);

public enum CoreWebView2PermissionState { Deny }

public enum CoreWebView2CapturePreviewImageFormat { Png }

// The names are those of the DevTools protocol's resource types, which a request is matched by.
public enum CoreWebView2WebResourceContext { Document, Image }

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
{
    public string Source { get; } = source;

    public string TryGetWebMessageAsString()
    {
        using var message = JsonDocument.Parse(json);
        return message.RootElement.ValueKind == JsonValueKind.String ? message.RootElement.GetString()! : throw new ArgumentException("The message is not a string.");
    }
}

public class CoreWebView2WebResourceRequest(string uri)
{
    public string Uri { get; } = uri;
}

public class CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
{
    internal Stream Content { get; } = content;
    internal int StatusCode { get; } = statusCode;
    internal string ReasonPhrase { get; } = reasonPhrase;
    internal string Headers { get; } = headers;
}

public class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public class CoreWebView2Environment
{
    private CoreWebView2Environment(string browser, string userDataFolder) => (Browser, UserDataFolder) = (browser, userDataFolder);

    internal string Browser { get; }
    internal string UserDataFolder { get; }

    /// <summary>
    /// The browser is looked for where WebView2 looks for a fixed runtime, the folder named by
    /// WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, and else where Debian installs it.
    /// </summary>
    private static string BrowserPath(string? folder) => Path.Combine(
        folder ?? (Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") is { Length: > 0 } fixedRuntime ? fixedRuntime : "/usr/bin"), "chromium");

    public static string GetAvailableBrowserVersionString()
    {
        var browser = BrowserPath(null);
        if (!File.Exists(browser)) throw new WebView2RuntimeNotFoundException("Chromium is not installed: " + browser);
        try
        {
            using var process = Process.Start(new ProcessStartInfo(browser, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return Regex.Match(output, @"\d+(\.\d+)+").Value;
        }
        catch (System.ComponentModel.Win32Exception error) { throw new WebView2RuntimeNotFoundException(error.Message); }
    }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder) =>
        Task.FromResult(new CoreWebView2Environment(BrowserPath(browserExecutableFolder),
            userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-" + Environment.UserName)));

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);
}

public class CoreWebView2
{
    // The page calls this DevTools binding; the script below gives it WebView2's shape.
    private const string Binding = "__webview2PostMessage";
    private const string Bridge = $$"""
        (() => {
            const webview = new EventTarget();
            webview.postMessage = message => {{Binding}}(JSON.stringify(message));
            window.chrome = window.chrome || {};
            window.chrome.webview = webview;
        })();
        """;

    private readonly Process browser;
    private readonly ClientWebSocket socket;
    private string session = "";
    private string mainFrame = "";
    private readonly SynchronizationContext ui;
    private readonly Dictionary<int, TaskCompletionSource<JsonElement>> pending = [];
    private readonly List<(Regex Uri, CoreWebView2WebResourceContext Context)> filters = [];
    private int nextId;
    private Task sending = Task.CompletedTask;
    private string source = "about:blank";

    private CoreWebView2(Process browser, ClientWebSocket socket)
    {
        (this.browser, this.socket) = (browser, socket);
        ui = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested { add { } remove { } }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    /// <summary>
    /// Starts Chromium as an app window over the given screen bounds and attaches to its page. The
    /// profile's DevToolsActivePort file tells the port that Chromium picked.
    /// </summary>
    internal static async Task<CoreWebView2> LaunchAsync(CoreWebView2Environment environment, Rectangle bounds)
    {
        Directory.CreateDirectory(environment.UserDataFolder);
        var portFile = Path.Combine(environment.UserDataFolder, "DevToolsActivePort");
        File.Delete(portFile);
        // WebView2 offers no translation; a new profile starts with Chromium's turned off.
        var preferences = Path.Combine(environment.UserDataFolder, "Default", "Preferences");
        if (!File.Exists(preferences))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(preferences)!);
            File.WriteAllText(preferences, """{"translate":{"enabled":false}}""");
        }
        // The flags are those Chromium needs here, as root on a closed network; --test-type keeps
        // its warning about --no-sandbox off the page.
        var browser = Process.Start(new ProcessStartInfo(environment.Browser, string.Join(" ",
            $"--app=data:text/html, --user-data-dir=\"{environment.UserDataFolder}\" --remote-debugging-address=127.0.0.1 --remote-debugging-port=0",
            $"--window-position={bounds.X},{bounds.Y} --window-size={bounds.Width},{bounds.Height}",
            "--no-sandbox --disable-gpu --no-first-run --no-default-browser-check --disable-background-networking",
            "--disable-component-update --disable-sync --password-store=basic --test-type")) { UseShellExecute = false })!;
        try
        {
            for (var attempt = 0; !File.Exists(portFile) || File.ReadAllLines(portFile).Length < 2; attempt++)
            {
                if (browser.HasExited || attempt == 300) throw new InvalidOperationException("Chromium did not open its DevTools port.");
                await Task.Delay(100);
            }
            var lines = File.ReadAllLines(portFile);
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{lines[0]}{lines[1]}"), CancellationToken.None);
            var view = new CoreWebView2(browser, socket);
            view.Listen();
            var page = "";
            for (var attempt = 0; page.Length == 0; attempt++)
            {
                if (attempt == 100) throw new InvalidOperationException("Chromium opened no page.");
                var targets = await view.SendAsync("Target.getTargets", []);
                page = targets.GetProperty("targetInfos").EnumerateArray()
                    .Where(target => target.GetProperty("type").GetString() == "page")
                    .Select(target => target.GetProperty("targetId").GetString()!).FirstOrDefault() ?? "";
                if (page.Length == 0) await Task.Delay(100);
            }
            var attached = await view.SendAsync("Target.attachToTarget", new() { ["targetId"] = page, ["flatten"] = true });
            // From here on commands and events are the page's; a page target's id is also the id
            // of its main frame.
            view.session = attached.GetProperty("sessionId").GetString()!;
            view.mainFrame = page;
            await view.SendAsync("Page.enable", []);
            await view.SendAsync("Runtime.enable", []);
            await view.SendAsync("Runtime.addBinding", new() { ["name"] = Binding });
            await view.SendAsync("Page.addScriptToEvaluateOnNewDocument", new() { ["source"] = Bridge });
            await view.SendAsync("Fetch.enable", new() { ["patterns"] = new JsonArray(new JsonObject { ["urlPattern"] = "*" }) });
            return view;
        }
        catch
        {
            Close(browser);
            throw;
        }
    }

    public void Navigate(string uri) => _ = SendAsync("Page.navigate", new() { ["url"] = uri });

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
        filters.Add((new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase), resourceContext));

    public void PostWebMessageAsJson(string webMessageAsJson) =>
        _ = SendAsync("Runtime.evaluate", new() { ["expression"] = $"window.chrome.webview.dispatchEvent(new MessageEvent('message', {{ data: {webMessageAsJson} }}))" });

    /// <summary>
    /// The result comes back as JSON text, as WebView2 gives it; undefined, a function or a thrown
    /// error give "null".
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var result = await SendAsync("Runtime.evaluate", new() { ["expression"] = javaScript, ["returnByValue"] = true });
        return !result.TryGetProperty("exceptionDetails", out _) && result.GetProperty("result").TryGetProperty("value", out var value) ? value.GetRawText() : "null";
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        var image = Convert.FromBase64String((await SendAsync("Page.captureScreenshot", new() { ["format"] = "png" })).GetProperty("data").GetString()!);
        await imageStream.WriteAsync(image, 0, image.Length);
    }

    internal void Close()
    {
        socket.Dispose();
        Close(browser);
    }

    private static void Close(Process browser)
    {
        try { if (!browser.HasExited) browser.Kill(); }
        catch (InvalidOperationException) { }
        browser.Dispose();
    }

    /// <summary>
    /// Commands go out one at a time in the order they were asked for, and each completes when
    /// Chromium answers its id.
    /// </summary>
    private Task<JsonElement> SendAsync(string method, JsonObject parameters)
    {
        var id = ++nextId;
        var command = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters };
        if (session.Length > 0) command["sessionId"] = session;
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var bytes = Encoding.UTF8.GetBytes(command.ToJsonString());
        lock (pending)
        {
            pending[id] = answer;
            sending = sending.ContinueWith(_ => socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
        }
        return answer.Task;
    }

    /// <summary>
    /// Reads Chromium's messages until the socket closes: answers complete their commands, and this
    /// session's events are handled on the UI thread, as WebView2 raises them.
    /// </summary>
    private void Listen() => _ = Task.Run(async () =>
    {
        var buffer = new byte[65536];
        try
        {
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, received.Count);
                } while (!received.EndOfMessage);
                var root = JsonDocument.Parse(message.ToArray()).RootElement;
                if (root.TryGetProperty("id", out var answerId))
                {
                    TaskCompletionSource<JsonElement>? answer;
                    lock (pending) pending.Remove(answerId.GetInt32(), out answer);
                    if (root.TryGetProperty("error", out var error)) answer?.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
                    else answer?.TrySetResult(root.GetProperty("result"));
                }
                else if (root.TryGetProperty("sessionId", out var sessionId) && sessionId.GetString() == session) ui.Post(_ => OnEvent(root.GetProperty("method").GetString()!, root.GetProperty("params")), null);
            }
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException or IOException) { }
        finally
        {
            // A closed browser answers nothing more, so whatever still waits fails instead of hanging.
            lock (pending)
            {
                foreach (var answer in pending.Values) answer.TrySetException(new InvalidOperationException("Chromium closed."));
                pending.Clear();
            }
        }
    });

    private void OnEvent(string method, JsonElement parameters)
    {
        if (method == "Page.frameNavigated" && !parameters.GetProperty("frame").TryGetProperty("parentId", out _))
            source = parameters.GetProperty("frame").GetProperty("url").GetString()!;
        else if (method == "Runtime.bindingCalled" && parameters.GetProperty("name").GetString() == Binding)
            WebMessageReceived?.Invoke(this, new(source, parameters.GetProperty("payload").GetString()!));
        else if (method == "Fetch.requestPaused") OnRequest(parameters);
    }

    /// <summary>
    /// A document request is first offered as a navigation, to be cancelled; then a request that a
    /// filter matches is offered to WebResourceRequested, whose response Chromium receives. Any other
    /// request goes on to the network.
    /// </summary>
    private void OnRequest(JsonElement parameters)
    {
        var requestId = parameters.GetProperty("requestId").GetString();
        var uri = parameters.GetProperty("request").GetProperty("url").GetString()!;
        var type = parameters.GetProperty("resourceType").GetString();
        if (type == nameof(CoreWebView2WebResourceContext.Document))
        {
            var navigation = new CoreWebView2NavigationStartingEventArgs(uri);
            if (parameters.GetProperty("frameId").GetString() == mainFrame) NavigationStarting?.Invoke(this, navigation);
            else FrameNavigationStarting?.Invoke(this, navigation);
            if (navigation.Cancel)
            {
                _ = SendAsync("Fetch.failRequest", new() { ["requestId"] = requestId, ["errorReason"] = "Aborted" });
                return;
            }
        }
        var requested = new CoreWebView2WebResourceRequestedEventArgs(new(uri));
        if (filters.Any(filter => filter.Context.ToString() == type && filter.Uri.IsMatch(uri))) WebResourceRequested?.Invoke(this, requested);
        if (requested.Response is not { } response)
        {
            _ = SendAsync("Fetch.continueRequest", new() { ["requestId"] = requestId });
            return;
        }
        using var body = new MemoryStream();
        response.Content.CopyTo(body);
        var headers = new JsonArray();
        foreach (var line in response.Headers.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries))
            headers.Add(new JsonObject { ["name"] = line.Split(':')[0].Trim(), ["value"] = line.Substring(line.IndexOf(':') + 1).Trim() });
        _ = SendAsync("Fetch.fulfillRequest", new()
        {
            ["requestId"] = requestId, ["responseCode"] = response.StatusCode, ["responsePhrase"] = response.ReasonPhrase,
            ["responseHeaders"] = headers, ["body"] = Convert.ToBase64String(body.ToArray())
        });
    }
}
