// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.Core and .WinForms), which
// needs Windows and the Edge WebView2 Runtime. It declares only the members that SaverContext
// calls and hands the page on to Debian's Chromium through PuppeteerSharp: Chromium renders the
// page headless and the control paints screenshots of it. Built on every system but Windows.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny }
    public enum CoreWebView2PermissionState { Deny }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2CapturePreviewImageFormat { Png }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted }

    public sealed class CoreWebView2EnvironmentOptions;

    /// <summary>
    /// These flags only store their values here and start false; in WebView2 they start true and
    /// change how the browser behaves.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
    }

    public sealed class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
    {
        internal Stream? Content { get; } = content;
        internal int StatusCode { get; } = statusCode;
        internal string ReasonPhrase { get; } = reasonPhrase;
        internal string Headers { get; } = headers;
    }

    public sealed class CoreWebView2WebResourceRequest(string uri) { public string Uri { get; } = uri; }

    public sealed class CoreWebView2WebResourceRequestedEventArgs(string uri) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new(uri);
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) : EventArgs
    {
        public string Uri { get; } = uri;
        public ulong NavigationId { get; } = navigationId;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
    {
        public ulong NavigationId { get; } = navigationId;
        public bool IsSuccess { get; } = isSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
    {
        public string Source { get; } = source;
        /// <summary>
        /// The posted string; ArgumentException when the page posted anything else.
        /// </summary>
        public string TryGetWebMessageAsString()
        {
            using var message = JsonDocument.Parse(json);
            return message.RootElement.ValueKind == JsonValueKind.String ? message.RootElement.GetString()! : throw new ArgumentException("The message is not a string.");
        }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }

    public sealed class CoreWebView2Environment
    {
        internal IBrowser Browser { get; }
        public string BrowserVersionString { get; }

        private CoreWebView2Environment(IBrowser browser, string version) { Browser = browser; BrowserVersionString = version; }

        /// <summary>
        /// Starts Debian's Chromium headless with this user-data folder; the first argument names
        /// another folder that holds a chromium executable.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, CoreWebView2EnvironmentOptions? options)
        {
            // The options argument is ignored, and a null folder means /usr/bin/chromium; WebView2
            // uses the installed runtime for a null folder and applies the options.
            var arguments = new List<string> { "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run" };
            if (Environment.UserName == "root") arguments.Add("--no-sandbox");
            var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium"),
                Headless = true, UserDataDir = userDataFolder, Args = [.. arguments]
            }).ConfigureAwait(false);
            // A run that ends before a control takes the browser still ends Chromium with it.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { browser.Process?.Kill(); } catch (InvalidOperationException) { } };
            string version = await browser.GetVersionAsync().ConfigureAwait(false);
            return new(browser, version.Substring(version.IndexOf('/') + 1));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, reasonPhrase, headers);

        /// <summary>
        /// Closes Chromium off the UI thread, so that nothing it awaits needs this thread, and
        /// kills it when it does not end in time.
        /// </summary>
        internal void Close()
        {
            try { if (!Task.Run(() => Browser.CloseAsync()).Wait(TimeSpan.FromSeconds(10))) Browser.Process?.Kill(); }
            catch (AggregateException) { try { Browser.Process?.Kill(); } catch (InvalidOperationException) { } }
        }
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 control;
        private readonly IPage page;
        private readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Regex> filters = [];
        private ulong navigationId;

        internal CoreWebView2(WinForms.WebView2 control, CoreWebView2Environment environment, IPage page) { this.control = control; Environment = environment; this.page = page; }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        /// <summary>
        /// Only stored here; in WebView2 setting it mutes the page's audio.
        /// </summary>
        public bool IsMuted { get; set; }
        internal string Source => page.Url;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
#pragma warning disable CS0067 // the page opens no window, starts no download and asks no permission
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        /// <summary>
        /// Routes every request through Request and gives the page window.chrome.webview.postMessage
        /// before any other script runs.
        /// </summary>
        internal async Task Start()
        {
            page.Request += async (_, e) => await Request(e.Request);
            page.Error += (_, _) => control.Raise(() => ProcessFailed?.Invoke(this, new(CoreWebView2ProcessFailedKind.RenderProcessExited)));
            Environment.Browser.Disconnected += (_, _) => control.Raise(() => ProcessFailed?.Invoke(this, new(CoreWebView2ProcessFailedKind.BrowserProcessExited)));
            await page.SetRequestInterceptionAsync(true);
            await page.ExposeFunctionAsync<string, string, bool>("sparresanWebViewPost", (source, json) =>
            {
                control.Raise(() => WebMessageReceived?.Invoke(this, new(source, json)));
                return true;
            });
            await page.EvaluateExpressionOnNewDocumentAsync(
                "window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: m => window.sparresanWebViewPost(location.href, JSON.stringify(m === undefined ? null : m)) };");
        }

        /// <summary>
        /// The access kind is ignored, and the stub serves the folder's files itself; in WebView2
        /// the access kind decides which other origins may reach the mapped host.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => folders[hostName] = Path.GetFullPath(folderPath);

        /// <summary>
        /// The resource context is ignored, so matching requests of every kind are raised; WebView2
        /// filters by the context too.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
            => filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
            => (await page.EvaluateExpressionOnNewDocumentAsync(javaScript)).Identifier;

        /// <summary>
        /// Completes with IsSuccess false when the navigation was cancelled or failed; the page
        /// that was shown before stays.
        /// </summary>
        public async void Navigate(string uri)
        {
            bool success;
            try { success = (await page.GoToAsync(uri, WaitUntilNavigation.Load))?.Ok ?? true; }
            catch (PuppeteerException) { success = false; }
            ulong id = navigationId;
            _ = control.Raise(() => NavigationCompleted?.Invoke(this, new(id, success, success ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ConnectionAborted)));
        }

        /// <summary>
        /// The script's value as JSON text, "null" for undefined.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
            => page.EvaluateFunctionAsync<string>("s => JSON.stringify((0, eval)(s)) ?? 'null'", javaScript);

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            byte[] image = await page.ScreenshotDataAsync(new ScreenshotOptions { Type = ScreenshotType.Png });
            await imageStream.WriteAsync(image, 0, image.Length);
        }

        internal Task<byte[]> Frame() => page.ScreenshotDataAsync(new ScreenshotOptions { Type = ScreenshotType.Jpeg, Quality = 85 });
        internal Task Resize(int width, int height) => page.SetViewportAsync(new ViewPortOptions { Width = width, Height = height });

        private async Task Request(IRequest request)
        {
            try
            {
                if (request.IsNavigationRequest && request.Frame == page.MainFrame)
                {
                    var starting = new CoreWebView2NavigationStartingEventArgs(request.Url, ++navigationId);
                    await control.Raise(() => NavigationStarting?.Invoke(this, starting));
                    if (starting.Cancel) { await request.AbortAsync(RequestAbortErrorCode.Aborted); return; }
                }
                CoreWebView2WebResourceResponse? response = null;
                if (filters.Any(x => x.IsMatch(request.Url)))
                {
                    var requested = new CoreWebView2WebResourceRequestedEventArgs(request.Url);
                    await control.Raise(() => WebResourceRequested?.Invoke(this, requested));
                    response = requested.Response;
                }
                response ??= Mapped(new Uri(request.Url));
                if (response == null) { await request.ContinueAsync(); return; }
                using var body = new MemoryStream();
                response.Content?.CopyTo(body);
                var headers = response.Headers.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split([':'], 2))
                    .Where(x => x.Length == 2).Select(x => new Dictionary<string, string> { ["name"] = x[0].Trim(), ["value"] = x[1].Trim() }).ToArray();
                // Answered through the protocol itself, since it alone carries the reason phrase.
                await page.Client.SendAsync("Fetch.fulfillRequest", new Dictionary<string, object>
                {
                    ["requestId"] = request.InterceptionId, ["responseCode"] = response.StatusCode, ["responsePhrase"] = response.ReasonPhrase,
                    ["responseHeaders"] = headers, ["body"] = Convert.ToBase64String(body.ToArray())
                });
            }
            catch (PuppeteerException) { }
        }

        /// <summary>
        /// A file of a mapped folder, 404 when it is missing or outside the folder.
        /// </summary>
        private CoreWebView2WebResourceResponse? Mapped(Uri uri)
        {
            if (!folders.TryGetValue(uri.Host, out string? folder)) return null;
            string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            if (!file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                return new(null, (int)HttpStatusCode.NotFound, "Not Found", "");
            string type = file.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? "text/html; charset=utf-8" : "application/octet-stream";
            return new(new MemoryStream(File.ReadAllBytes(file)), (int)HttpStatusCode.OK, "OK", "Content-Type: " + type);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>
    /// Paints what Chromium renders for the page at the control's size.
    /// </summary>
    public class WebView2 : Control
    {
        private Image? frame;
        private bool disposed;

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2? CoreWebView2 { get; private set; }
        public Uri Source => new(CoreWebView2?.Source ?? "about:blank");

        /// <summary>
        /// The environment must be given here; WebView2 also takes null and then creates a default
        /// environment.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            var page = (await environment.Browser.PagesAsync()).FirstOrDefault() ?? await environment.Browser.NewPageAsync();
            var core = new CoreWebView2(this, environment, page);
            await core.Start();
            await core.Resize(Math.Max(1, Width), Math.Max(1, Height));
            CoreWebView2 = core;
            _ = Task.Run(() => PaintFrames(core));
        }

        /// <summary>
        /// Runs the action on the UI thread, as WebView2 raises its events; the task ends when it
        /// has run, or at once when the control is gone.
        /// </summary>
        internal Task Raise(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            try { BeginInvoke(new Action(() => { try { if (!disposed) action(); } finally { done.TrySetResult(true); } })); }
            catch (InvalidOperationException) { done.TrySetResult(false); }
            return done.Task;
        }

        private async Task PaintFrames(CoreWebView2 core)
        {
            while (!disposed)
            {
                try
                {
                    var image = Image.FromStream(new MemoryStream(await core.Frame()));
                    await Raise(() => { frame?.Dispose(); frame = image; Invalidate(); });
                }
                // A frame lost while Chromium resizes, navigates or closes is skipped.
                catch (Exception) { }
                await Task.Delay(100);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (CoreWebView2 != null && Width > 0 && Height > 0) _ = CoreWebView2.Resize(Width, Height);
        }

        /// <summary>
        /// The background is painted only until the first frame, which then covers it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { if (frame == null) base.OnPaintBackground(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame != null) e.Graphics.DrawImage(frame, ClientRectangle);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                CoreWebView2?.Environment.Close();
                frame?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
