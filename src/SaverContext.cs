/*
 * Runs the screen saver as a WinForms application context that hosts a WebView2 renderer in one
 * primary window, and in saver mode adds black cover windows on the other monitors. The
 * constructor builds the windows and wires their events. On the first idle the windows are shown,
 * or reparented into the preview host, and an 80 ms timer starts polling for input, preview
 * resizing and a 30-second startup deadline. When the primary window is shown, StartBrowser loads
 * settings, locks down WebView2, injects a settings snapshot and navigates to packaged content;
 * the renderer's "ready" message arms the exit gate and completes the ready task. Failures, input,
 * Escape and closed windows all end in Stop, which the stopping flag limits to one run.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Sparresan.ScreenSaver;

internal sealed class SaverContext : ApplicationContext
{
    private readonly LaunchOptions options;
    private readonly AppLanguage language;
    /// <summary>
    /// Every tracked form; closing any of them stops the whole saver, and Stop disposes them all.
    /// </summary>
    private readonly List<Form> windows = [];
    private readonly WebView2 browser = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(20, 22, 29)
    };

    /// <summary>
    /// Each tick runs Poll.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 80 };
    private readonly ExitGate gate = new();
    private readonly Stopwatch startup = Stopwatch.StartNew();
    private readonly List<string> failures = [];
    /// <summary>
    /// Completed with true by the renderer's "ready" message and faulted by Fail; Poll uses
    /// IsCompleted for the startup deadline and Verify awaits it.
    /// </summary>
    private readonly TaskCompletionSource<bool> ready = new();
    private readonly List<object> evidence = [];
    /// <summary>
    /// Ids of navigations cancelled by ContentPolicy, so the unsuccessful NavigationCompleted they
    /// later raise is not reported as a failure.
    /// </summary>
    private readonly HashSet<ulong> blockedNavigations = [];
    /// <summary>
    /// Set once by Stop and checked by Fail, StartOnIdle and after each await in StartBrowser, so
    /// callbacks arriving late do not touch disposed objects.
    /// </summary>
    private bool stopping;
    private bool cursorHidden;
    private readonly Form primary;
    private readonly Icon applicationIcon;
    private StreamWriter? log;
    private SavingsSettings savings;
    private SettingsStatus savingsStatus;

    internal int ExitCode { get; private set; }

    internal SaverContext(LaunchOptions options, AppLanguage language)
    {
        this.options = options;
        this.language = language;
        // One log per process id, overwritten rather than appended; AutoFlush keeps entries on
        // disk even if the process ends abruptly.
        log = new StreamWriter(Path.Combine(Program.DataDirectory, $"run-{Environment.ProcessId}.log"), false) { AutoFlush = true };
        Write("start " + options.Mode + " language=" + language.Code);
        // Verify mode writes a result.json with passed=false right away, so a run that dies early
        // still leaves a failing result.
        if (options.Mode == LaunchMode.Verify) { Directory.CreateDirectory(options.EvidenceDirectory); SaveEvidence(false); }
        applicationIcon = new Icon(Path.Combine(AppContext.BaseDirectory, "assets", "krona-lp.ico"));
        primary = new Form
        {
            Text = language.WindowTitle,
            Icon = applicationIcon,
            BackColor = Color.FromArgb(20, 22, 29),
            KeyPreview = true
        };

        if (options.Mode is LaunchMode.Saver or LaunchMode.Preview)
        {
            primary.FormBorderStyle = FormBorderStyle.None;
            primary.ShowInTaskbar = false;
        }

        if (options.Mode == LaunchMode.Saver)
        {
            primary.StartPosition = FormStartPosition.Manual;
            // Falls back to the first listed screen when no primary screen is reported.
            primary.Bounds = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).Bounds;
            primary.TopMost = true;
            // Each non-primary screen gets a topmost black cover; tracking it means closing a
            // cover also stops the saver.
            foreach (var screen in Screen.AllScreens.Where(x => !x.Primary))
            {
                var cover = new Form
                {
                    BackColor = Color.Black,
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    Bounds = screen.Bounds,
                    TopMost = true
                };
                Track(cover);
            }
        }
        else if (options.Mode is LaunchMode.Test or LaunchMode.Verify)
        {
            primary.StartPosition = FormStartPosition.CenterScreen;
            primary.ClientSize = new Size(1280, 720);
        }
        Track(primary);
        primary.Controls.Add(browser);
        // KeyPreview lets the form see Escape before child controls; Escape from the window stops
        // in every mode.
        primary.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { Write("escape window"); Stop(); } };
        // WebView2 is started only once the primary window is shown.
        primary.Shown += async (_, _) => await StartBrowser();
        timer.Tick += (_, _) => Poll();
        // Showing windows and starting the timer wait for the first idle, after the message loop
        // is running.
        Application.Idle += StartOnIdle;
    }

    private void StartOnIdle(object? sender, EventArgs e)
    {
        // Unsubscribed at once so the startup work runs a single time.
        Application.Idle -= StartOnIdle;
        if (stopping) return;
        if (options.Mode == LaunchMode.Saver) { Cursor.Hide(); cursorHidden = true; }
        foreach (var window in windows.Where(x => x != primary)) window.Show();
        if (options.Mode == LaunchMode.Preview)
        {
            // In preview mode the window style is changed and the window is made a child of the
            // host window passed in options.Parent, then sized to its client area.
            Native.SetWindowLongPtr(primary.Handle, -16, 0x50000000);
            Native.SetParent(primary.Handle, options.Parent);
            ResizePreview();
        }
        timer.Start();
        primary.Show();
    }

    private void Track(Form form) { windows.Add(form); form.FormClosed += (_, _) => Stop(); }

    private void Write(string message) => log?.WriteLine($"{DateTimeOffset.Now:O} {message}");

    /// <summary>
    /// Ignored once stopping. Otherwise records the code, sets ExitCode to 1, faults ready (no
    /// effect if it already completed), rewrites result.json in verify mode and stops.
    /// </summary>
    private void Fail(string code)
    {
        if (stopping) return;
        failures.Add(code); Write("ERROR " + code); ExitCode = 1;
        ready.TrySetException(new InvalidOperationException(code));
        if (options.Mode == LaunchMode.Verify) SaveEvidence(false);
        Stop();
    }

    private async Task StartBrowser()
    {
        try
        {
            string content = Path.Combine(AppContext.BaseDirectory, "content");
            if (!File.Exists(Path.Combine(content, "index.html"))) throw new FileNotFoundException("content/index.html saknas");
            var defaults = SavingsSettings.PackagedDefaults(content);
            // Verify runs read settings.json from the evidence directory instead of the normal
            // data directory.
            string settingsLocation = options.Mode == LaunchMode.Verify ? options.EvidenceDirectory : Program.DataDirectory;
            var loaded = new SettingsStore(Path.Combine(settingsLocation, "settings.json"), defaults).Load();
            savings = loaded.Values; savingsStatus = loaded.Status;
            Write("settings " + loaded.Status);
            var environment = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(Program.DataDirectory, "WebView2"), null);
            // Stop may have run while awaiting, disposing the browser, so startup is abandoned
            // here and after the next await.
            if (stopping) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (stopping) return;
            var core = browser.CoreWebView2!;
            core.Settings.AreDevToolsEnabled = options.Mode is LaunchMode.Test or LaunchMode.Verify;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.IsMuted = true;
            // Serves the content folder under the virtual host name; Deny keeps other origins from
            // loading those resources.
            core.SetVirtualHostNameToFolderMapping(ContentPolicy.Host, content, CoreWebView2HostResourceAccessKind.Deny);
            core.NavigationStarting += (_, e) =>
            {
                // Disallowed navigations are cancelled and their id remembered for
                // NavigationCompleted.
                if (!ContentPolicy.Allowed(e.Uri)) { blockedNavigations.Add(e.NavigationId); e.Cancel = true; Write("blocked navigation"); }
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.ProcessFailed += (_, e) => Fail("WebView2 " + e.ProcessFailedKind);
            core.NavigationCompleted += (_, e) => {
                // A cancelled navigation still completes unsuccessfully; removing its id skips it
                // here, while any other failed navigation is fatal.
                if (blockedNavigations.Remove(e.NavigationId)) return;
                if (!e.IsSuccess) Fail("navigation " + e.WebErrorStatus);
            };
            core.WebMessageReceived += (_, e) =>
            {
                // Messages from sources ContentPolicy rejects are ignored. A non-string message
                // makes TryGetWebMessageAsString throw ArgumentException, which is reported as a
                // failure.
                if (!ContentPolicy.Allowed(e.Source)) return;
                try
                {
                    string message = e.TryGetWebMessageAsString();
                    // "ready" passes the current cursor position and UTC time to gate.Arm. "input"
                    // exits only in saver mode and "escape" only in saver or test mode. Error
                    // messages are cut to 160 characters, so a 500-character message keeps its
                    // first 160.
                    if (message == "ready") { gate.Arm(Cursor.Position, DateTime.UtcNow); ready.TrySetResult(true); Write("ready WebView2=" + environment.BrowserVersionString); }
                    else if (message == "input" && options.Mode == LaunchMode.Saver) { Write("input renderer"); Stop(); }
                    else if (message == "escape" && options.Mode is LaunchMode.Saver or LaunchMode.Test) { Write("escape renderer"); Stop(); }
                    else if (message.StartsWith("error:", StringComparison.Ordinal)) Fail(message[..Math.Min(message.Length, 160)]);
                }
                catch (ArgumentException) { Fail("invalid renderer message"); }
            };
            // Every request of every resource context passes through the handler below; disallowed
            // URIs get a 403 response with an empty body.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                if (!ContentPolicy.Allowed(e.Request.Uri)) { e.Response = environment.CreateWebResourceResponse(null, 403, "External resources disabled", ""); Write("blocked external resource"); }
            };
            // Runs on each new document before page scripts, exposing a frozen settings object and
            // the status string; Verify later checks that the renderer reports the same values
            // back.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                $"window.sparresanNativeSettings=Object.freeze({JsonSerializer.Serialize(savings)});" +
                $"window.sparresanNativeSettingsStatus={JsonSerializer.Serialize(savingsStatus.ToString())};");
            // Mode is lowercased, so Saver becomes mode=saver, followed by the language code.
            core.Navigate($"https://{ContentPolicy.Host}/index.html?mode={options.Mode.ToString().ToLowerInvariant()}&lang={language.Code}");
            if (options.Mode == LaunchMode.Verify) await Verify();
        }
        catch (Exception error) { if (!stopping) Fail("startup " + error.GetType().Name + ": " + error.Message); }
    }

    private void ResizePreview()
    {
        // If the host window is gone, the preview stops. Otherwise the size is clamped to at least
        // 1×1 pixels.
        if (!Native.IsWindow(options.Parent)) { Stop(); return; }
        if (Native.GetClientRect(options.Parent, out var rectangle))
            Native.MoveWindow(primary.Handle, 0, 0, Math.Max(1, rectangle.Right), Math.Max(1, rectangle.Bottom), true);
    }

    private void Poll()
    {
        if (options.Mode == LaunchMode.Preview) ResizePreview();
        // Only saver mode asks the gate whether cursor position or input means exiting.
        if (options.Mode == LaunchMode.Saver && gate.ShouldExit(Cursor.Position, Native.AnyInput(), DateTime.UtcNow)) { Write("input poll"); Stop(); }
        // Measured from construction. Once Fail faults ready, IsCompleted is true, so the deadline
        // fires only once.
        if (!ready.Task.IsCompleted && startup.Elapsed > TimeSpan.FromSeconds(30)) Fail("Grafiken startade inte inom 30 sekunder.");
    }

    /// <summary>
    /// ExecuteScriptAsync returns the script result as JSON text, parsed here into a JsonElement.
    /// </summary>
    private async Task<JsonElement> Eval(string script)
        => JsonSerializer.Deserialize<JsonElement>(await browser.CoreWebView2!.ExecuteScriptAsync(script));

    private async Task Verify()
    {
        Directory.CreateDirectory(options.EvidenceDirectory);
        try
        {
            // A faulted ready task or a 30-second timeout throws into the catch below and fails
            // the run.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // Seeks to each 10-second mark from 0 to 60 and to 1.3 s after each mark up to 51.3,
            // checking the renderer's report every time.
            foreach (double time in new double[] { 0, 1.3, 10, 11.3, 20, 21.3, 30, 31.3, 40, 41.3, 50, 51.3, 60 })
            {
                var result = await Eval("window.sparresanSaver.seek(" + time.ToString(CultureInfo.InvariantCulture) + ")");
                evidence.Add(result);
                // The renderer's echoed settings are deserialized and compared with != against the
                // native snapshot.
                if (JsonSerializer.Deserialize<SavingsSettings>(result.GetProperty("settings").GetRawText()) != savings)
                    throw new InvalidOperationException("Renderer savings parameters differ from the native snapshot.");
                if (result.GetProperty("settingsStatus").GetString() != savingsStatus.ToString())
                    throw new InvalidOperationException("Renderer settings status differs from the native snapshot.");
                if (result.GetProperty("language").GetString() != language.Code) throw new InvalidOperationException("Renderer language differs from the installed preference.");
                if (result.GetProperty("documentLanguage").GetString() != language.Code) throw new InvalidOperationException("Renderer language differs from the installed preference.");
                // English expects amounts ending in " SEK", other languages " kr".
                if (result.GetProperty("capital").GetString()?.EndsWith(language.English ? " SEK" : " kr", StringComparison.Ordinal) != true)
                    throw new InvalidOperationException("Currency presentation changed or lost its unit.");
                if (result.GetProperty("textFits").EnumerateObject().Any(x => !x.Value.GetBoolean()))
                    throw new InvalidOperationException("An amount overlaps its allocated text area.");
                if (!result.GetProperty("stable").GetBoolean() || result.GetProperty("parts").GetInt32() != 5)
                    throw new InvalidOperationException("Figurens identitet eller antal delar ändrades.");
                // Waits briefly before capturing. The file name uses one decimal, so 1.3 gives
                // frame-1.3.png and 10 gives frame-10.0.png.
                await Task.Delay(150);
                using var stream = File.Create(Path.Combine(options.EvidenceDirectory, "frame-" + time.ToString("0.0", CultureInfo.InvariantCulture) + ".png"));
                await browser.CoreWebView2!.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            }
            await Eval("window.sparresanSaver.playFromStart()");
            // After 65 s of playback from the start, the state must show at least one loop, zero
            // errors and a time strictly between 0 and 10.
            await Task.Delay(65000);
            var final = await Eval("window.sparresanSaver.state()");
            evidence.Add(final);
            if (final.GetProperty("loops").GetInt32() < 1 || final.GetProperty("errors").GetInt32() != 0 ||
                final.GetProperty("time").GetDouble() <= 0 || final.GetProperty("time").GetDouble() >= 10)
                throw new InvalidOperationException("Det verkliga loopprovet misslyckades.");
            // Tries an external navigation; 200 ms later the browser source must still be an
            // allowed address.
            browser.CoreWebView2!.Navigate("https://example.com/");
            await Task.Delay(200);
            if (!ContentPolicy.Allowed(browser.Source.AbsoluteUri)) throw new InvalidOperationException("Extern navigation tilläts.");
            Write("verify PASS");
        }
        catch (Exception error)
        {
            // Failures here are recorded, not rethrown; the finally block writes result.json and
            // stops.
            failures.Add(error.Message); ExitCode = 1; Write("ERROR verify " + error.Message);
        }
        finally { SaveEvidence(ExitCode == 0 && failures.Count == 0); Stop(); }
    }

    private void SaveEvidence(bool passed)
    {
        // webView2 is null when the core was never created.
        File.WriteAllText(Path.Combine(options.EvidenceDirectory, "result.json"),
            JsonSerializer.Serialize(new { passed, language = language.Code, webView2 = browser.CoreWebView2?.Environment.BrowserVersionString, evidence, failures }, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void Stop()
    {
        // Calls made again from FormClosed handlers while windows are disposed return here.
        if (stopping) return;
        stopping = true; timer.Stop(); Application.Idle -= StartOnIdle; Write("stop exit=" + ExitCode);
        // The browser is disposed before the windows that contain it.
        browser.Dispose();
        foreach (var window in windows.ToArray()) window.Dispose();
        applicationIcon.Dispose();
        // The cursor is shown again only if StartOnIdle hid it.
        if (cursorHidden) { Cursor.Show(); cursorHidden = false; }
        log?.Dispose(); log = null;
        // Ends the message loop, so the process can exit with ExitCode.
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        // Stop does nothing if it already ran; the timer is disposed either way.
        if (disposing) { Stop(); timer.Dispose(); }
        base.Dispose(disposing);
    }
}
