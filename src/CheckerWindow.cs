/*
 * Hosts a local HTML checker page in an embedded WebView2 browser and bridges it to system scans.
 * Once the window is shown, StartAsync installs the runtime if needed, locks the browser down and
 * serves the page and its images from embedded resources. The page sends string actions that
 * RunActionAsync routes to scanning, clipboard copy or opening links. Results go back as camelCase
 * JSON through Send. When a preview path is given, the window runs nearly invisible: it scans
 * once, walks the page's tabs, saves PNG captures and closes, writing trace and error files next
 * to the path.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ScanClient;

internal sealed class CheckerWindow : Form
{
    /// <summary>
    /// Report labels in positional order. They are paired by index with the array from
    /// Diagnostics.ReadSystem, which must return exactly these 21 entries in the same order.
    /// </summary>
    private static readonly string[] Labels =
    [
        "Windows", "Процессор", "Видеокарта", "Установлено ОЗУ", "Доступно ОЗУ",
        "Место на дисках", "Материнская плата", "BIOS / UEFI", "Виртуализация", "Целостность памяти (HVCI)",
        "Безопасность на основе виртуализации (VBS)", "Defender в реальном времени", "Tamper Protection",
        "Hyper-V", "Smart App Control", "Secure Boot", "TPM", "Visual C++ Redistributable", "DirectX",
        ".NET Framework", "Драйверы видеокарт"
    ];
    /// <summary>
    /// Maps page action names to targets opened through the shell. Any action that is not handled
    /// earlier and is not a key here is ignored.
    /// </summary>
    private static readonly Dictionary<string, string> Links = new()
    {
        ["updates"] = "ms-settings:windowsupdate",
        ["store"] = "https://rigwise.example/",
        ["support"] = "https://rigwise.example/support",
        ["vc"] = "https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist/",
        ["directx"] = "https://www.microsoft.com/en-us/download/details.aspx?id=35",
        ["dotnet"] = "https://dotnet.microsoft.com/en-us/download",
        ["nvidia"] = "https://www.nvidia.com/en-us/drivers/downloading-drivers/",
        ["amd"] = "https://www.amd.com/en/support/download/drivers.html",
        ["7zip"] = "https://www.7-zip.org/download.html",
        ["lightshot"] = "https://app.prntscr.com/en/download.html",
        ["anydesk"] = "https://anydesk.com/en/downloads/windows"
    };
    private const string LocalPage = "https://checker.rigwise.example/";
    /// <summary>
    /// A non-null value switches the window into preview mode, and its path is the base for every
    /// capture, trace and error file.
    /// </summary>
    private readonly string? previewPath;
    private bool scanning;
    private int scanCount;
    /// <summary>
    /// Stays null until the first successful scan and keeps the last good values after a failed
    /// scan, so copy works only once a scan has succeeded.
    /// </summary>
    private string[]? report;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The window attributes are applied only on builds new enough to accept them; the border
        // attribute needs the later build. The return codes are not checked.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return;
        var dark = 1;
        DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;
        var border = 0x0D100C;
        DwmSetWindowAttribute(Handle, 35, ref border, sizeof(int));
    }
    private readonly WebView2 browser = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(10, 13, 11)
    };
    private readonly Label startup = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter
    };
    private bool firstNavigation = true;
    /// <summary>
    /// Replaced only together with report after a successful scan.
    /// </summary>
    private AnticheatResult[] anticheats = [];

    internal CheckerWindow(string? previewPath)
    {
        this.previewPath = previewPath;
        Text = "Rigwise Checker";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(1180, 760);
        MinimumSize = new Size(760, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(10, 13, 11);
        startup.ForeColor = Color.FromArgb(209, 248, 188);
        startup.Font = new Font("Segoe UI", 12);
        startup.Text = "Открываем Rigwise Checker…";
        // The label is added after the browser and brought to front, so it covers the browser
        // until the page reports ready.
        Controls.Add(browser);
        Controls.Add(startup);
        startup.BringToFront();
        // In preview mode the window is kept out of the taskbar and placed at the screen origin.
        // At 2% opacity it is practically invisible while still rendering for captures.
        if (previewPath is not null)
        {
            ShowInTaskbar = false;
            Location = new Point(0, 0);
            Opacity = .02;
            StartPosition = FormStartPosition.Manual;
        }
        // Startup is deferred until the form is shown, so the label is visible while the runtime
        // is installed or created.
        Shown += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            TracePreview("starting");
            if (!RuntimeReady())
            {
                // A preview run never installs the runtime; it fails into the catch below, which
                // writes the error file.
                if (previewPath is not null) throw new InvalidOperationException("WebView2 Runtime unavailable in preview mode.");
                startup.Text = $"Устанавливаем Microsoft Edge WebView2…\nДля первоначальной установки нужен интернет.";
                await InstallRuntimeAsync();
            }
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MellaLia", "Checker", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);
            await browser.EnsureCoreWebView2Async(environment);
            TracePreview("webview ready");
            var view = browser.CoreWebView2;
            view.Settings.AreDevToolsEnabled = false;
            view.Settings.AreDefaultContextMenusEnabled = false;
            view.Settings.AreHostObjectsAllowed = false;
            view.Settings.AreBrowserAcceleratorKeysEnabled = false;
            view.NewWindowRequested += (_, e) => e.Handled = true;
            view.FrameNavigationStarting += (_, e) => e.Cancel = true;
            view.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // Only the very first navigation, and only to the page address, is allowed. A later
            // reload of the same address is cancelled, because firstNavigation is already false.
            view.NavigationStarting += (_, e) =>
            {
                TracePreview($"navigate {e.Uri}");
                e.Cancel = !firstNavigation || e.Uri != LocalPage;
                if (!e.Cancel) firstNavigation = false;
            };
            view.WebMessageReceived += async (_, e) =>
            {
                TracePreview($"message {e.Source}");
                // Messages from any other origin are dropped. A thrown ArgumentException is
                // ignored, and InvalidOperationException is ignored only once the form is
                // disposed.
                if (e.Source != LocalPage) return;
                try { await RunActionAsync(e.TryGetWebMessageAsString()); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) when (IsDisposed) { }
            };
            view.AddWebResourceRequestedFilter(LocalPage, CoreWebView2WebResourceContext.Document);
            view.AddWebResourceRequestedFilter("https://checker.rigwise.example/logo.ico", CoreWebView2WebResourceContext.Image);
            view.AddWebResourceRequestedFilter("https://checker.rigwise.example/brand.png", CoreWebView2WebResourceContext.Image);
            // These requests never reach the network. The page address gets checker.html as
            // uncached UTF-8 HTML, brand.png gets the PNG resource, and everything else reaching
            // here (the logo.ico filter) gets store.ico.
            view.WebResourceRequested += (_, e) =>
            {
                var checker = e.Request.Uri == LocalPage;
                e.Response = environment.CreateWebResourceResponse(Resource(checker ? "checker.html" : e.Request.Uri == "https://checker.rigwise.example/brand.png" ? "brand.png" : "store.ico"),
                    200, "OK", checker ? "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store" : e.Request.Uri == "https://checker.rigwise.example/brand.png" ? "Content-Type: image/png" : "Content-Type: image/x-icon");
            };
            view.Navigate(LocalPage);
        }
        catch (Exception error)
        {
            // In preview mode an error such as a missing runtime becomes out/shot.error.txt for a
            // path out/shot.png, together with exit code 1.
            if (previewPath is not null)
            {
                File.WriteAllText(Path.ChangeExtension(previewPath, ".error.txt"), error.ToString());
                Environment.ExitCode = 1;
                Close();
                return;
            }
            // The label is still in front, so this message replaces the startup text.
            startup.Text = "Не удалось запустить WebView2.\nЗакрой чекер и запусти снова при подключённом интернете.";
        }
    }

    private async Task RunActionAsync(string? action)
    {
        // The page is loaded, so the cover label is hidden and the first scan runs. In preview
        // mode the capture sequence starts only after that scan has set scanCount to 1.
        if (action == "ready")
        {
            startup.Visible = false;
            await ScanAsync();
            if (previewPath is not null) await CapturePreviewAsync(previewPath);
        }
        else if (action == "scan") { await ScanAsync(); }
        else if (action == "copy" && !scanning && report is not null)
        {
            // A copy request during a scan, or before any successful one, is ignored without a
            // notice.
            try
            {
                // Builds "label: value" lines followed by a blank line and a heading. Each
                // anticheat adds its name, three indented checks and a note. Evidence ["a","b"]
                // turns a check into "  Драйвер: text · a; b".
                var text = Labels.Zip(report, (label, value) => $"{label}: {value}").ToList();
                text.AddRange(["", "АНТИЧИТЫ · сведения Windows, не проверка совместимости"]);
                foreach (var item in anticheats)
                {
                    text.Add(item.Name);
                    foreach (var check in new[] { ("Установка", item.Installed), ("Процессы / службы", item.Runtime), ("Драйвер", item.Driver) })
                        text.Add($"  {check.Item1}: {check.Item2.Text}{(check.Item2.Evidence.Length == 0 ? "" : " · " + string.Join("; ", check.Item2.Evidence))}");
                    text.Add($"  {item.Note}");
                }
                Clipboard.SetText(string.Join(Environment.NewLine, text));
                Send(new { type = "notice", text = "Отчёт скопирован" });
            }
            catch (ExternalException) { Send(new { type = "notice", text = "Буфер обмена занят. Попробуй ещё раз." }); }
        }
        else if (Links.TryGetValue(action ?? "", out var url))
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { Send(new { type = "notice", text = "Не удалось открыть страницу." }); }
        }
    }

    private async Task ScanAsync()
    {
        // A scan requested while one is running returns at once, for example a scan click during
        // the scan started by ready.
        if (scanning) return;
        scanning = true;
        Send(new { type = "scanning" });
        try
        {
            // Both reads run on the thread pool. The awaits resume on the UI thread, so the fields
            // and Send are touched there.
            var values = await Task.Run(Diagnostics.ReadSystem);
            // The length is checked before anything is stored, so a mismatched read leaves the
            // previous report in place.
            if (values.Length != Labels.Length) throw new InvalidOperationException("Количество полей отчёта изменилось.");
            var checks = await Task.Run(AnticheatDiagnostics.Read);
            anticheats = checks;
            report = values;
            Send(new
            {
                type = "report",
                fields = Labels.Zip(values, (label, value) => new { label, value }).ToArray(),
                anticheats,
                time = DateTime.Now.ToString("HH:mm")
            });
            // This is incremented only after a report was sent successfully. Failed scans do not
            // count, so the wait in CapturePreviewAsync only accepts a real rescan.
            scanCount++;
        }
        catch (Exception error) when (error is System.Management.ManagementException or UnauthorizedAccessException or IOException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        { Send(new { type = "error", text = "Не удалось прочитать параметры Windows. Повтори проверку." }); }
        finally { scanning = false; }
    }
    private void Send(object data)
    {
        // After disposal there is no browser to post to, so late results are dropped.
        if (IsDisposed || Disposing) return;
        // The camelCase policy sends AnticheatResult members such as Name and Evidence to the page
        // as name and evidence.
        browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(data,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
    }
    private async Task CapturePreviewAsync(string path)
    {
        try
        {
            var view = browser.CoreWebView2;
            TracePreview("checking report");
            if (report is null) throw new InvalidOperationException("System report is unavailable.");
            await view.ExecuteScriptAsync("document.documentElement.classList.add('preview')");
            // ExecuteScriptAsync returns JSON-encoded results, so a count of 4 arrives as the
            // string "4" and a false property as "false". Each tab is checked for its expected
            // card count before moving on.
            if (await view.ExecuteScriptAsync("document.querySelectorAll('#summary .summary-card').length") != "4")
                throw new InvalidOperationException("Overview did not render.");
            using (var file = File.Create(path)) await view.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
            await view.ExecuteScriptAsync("document.querySelector('[data-tab=hardware]').click()");
            if (await view.ExecuteScriptAsync("document.querySelectorAll('#cards .card').length") != "9")
                throw new InvalidOperationException("Hardware report did not render.");
            await view.ExecuteScriptAsync("document.querySelector('[data-tab=protection]').click()");
            if (await view.ExecuteScriptAsync("document.querySelectorAll('#cards .card').length") != "8")
                throw new InvalidOperationException("Protection tab did not render.");
            await view.ExecuteScriptAsync("document.querySelector('[data-tab=anticheats]').click()");
            if (await view.ExecuteScriptAsync("document.querySelectorAll('#anticheats .anticheat-card').length") != "6")
                throw new InvalidOperationException("Anticheat tab did not render.");
            // The second capture sits next to the first: out/shot.png also produces
            // out/shot.anticheats.png.
            using (var file = File.Create(Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + ".anticheats.png")))
                await view.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
            await view.ExecuteScriptAsync("document.querySelector('[data-tab=components]').click()");
            if (await view.ExecuteScriptAsync("document.querySelectorAll('#cards .card').length") != "4")
                throw new InvalidOperationException("Components tab did not render.");
            await view.ExecuteScriptAsync("document.querySelector('[data-tab=downloads]').click()");
            if (await view.ExecuteScriptAsync("document.querySelectorAll('#downloads button').length") != "8")
                throw new InvalidOperationException("Downloads tab did not render.");
            await view.ExecuteScriptAsync("document.querySelector('[data-tab=overview]').click(); document.querySelector('#scan').click()");
            // Polls 80 times at 100 ms, about eight seconds in all, until a second successful scan
            // raises scanCount to 2, then requires the scan button to be enabled again.
            for (var attempt = 0; attempt < 80 && scanCount < 2; attempt++) await Task.Delay(100);
            if (scanCount < 2 || await view.ExecuteScriptAsync("document.querySelector('#scan').disabled") != "false")
                throw new InvalidOperationException("Rescan did not finish.");
        }
        catch (Exception error)
        {
            // Any failure, including a wrong count, leaves an error file and exit code 1. The
            // finally block closes the window either way.
            File.WriteAllText(Path.ChangeExtension(path, ".error.txt"), error.ToString());
            Environment.ExitCode = 1;
        }
        finally { Close(); }
    }
    private void TracePreview(string step)
    {
        if (previewPath is not null) File.AppendAllText(Path.ChangeExtension(previewPath, ".trace.txt"), step + Environment.NewLine);
    }

    private static bool RuntimeReady()
    {
        // An empty version string or the not-found exception both count as no usable runtime.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
    }

    private static async Task InstallRuntimeAsync()
    {
        // A fresh uniquely named temp folder keeps the extracted installer apart from other runs.
        var folder = Directory.CreateTempSubdirectory("mellalia-webview2-");
        var path = Path.Combine(folder.FullName, "MicrosoftEdgeWebview2Setup.exe");
        try
        {
            using (var file = File.Create(path))
            using (var resource = Resource("webview2-setup.exe"))
                await resource.CopyToAsync(file);
            using var installer = Process.Start(new ProcessStartInfo(path, "/silent /install") { UseShellExecute = false }) ?? throw new InvalidOperationException("Windows did not start the WebView2 installer.");
            await installer.WaitForExitAsync();
            // Exit codes are not interpreted; success is judged only by re-detecting the runtime.
            // The code appears in the message for diagnosis.
            if (!RuntimeReady()) throw new InvalidOperationException($"WebView2 install did not complete ({installer.ExitCode}).");
        }
        finally
        {
            // The folder is removed only after the file, because a plain Delete needs an empty
            // folder. Cleanup failures are ignored so they cannot hide the install result.
            try { File.Delete(path); folder.Delete(); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static Stream Resource(string name)
    {
        // The lookup is by exact manifest name. A missing resource throws
        // InvalidOperationException, which StartAsync catches during startup.
        return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidOperationException("Missing embedded resource: " + name);
    }
}
