/*
 * Entry point that sets up WinForms, picks the UI language and parses the launch mode. It then
 * either shows the savings settings dialog or runs a SaverContext message loop. Named
 * session-local mutexes coordinate instances: an existing setup mutex makes the process quit, and
 * a second settings or full-screen launch leaves early. Test, preview and verify runs get a mutex
 * named per process. Failures while starting the saver are written to startup-error.log under
 * DataDirectory and return 1.
 */
using System.Text.Json;
namespace Sparresan.ScreenSaver;
internal static class Program
{
    /// <summary>
    /// Wraps a raw handle so ShowDialog can use a window from another process as its owner.
    /// </summary>
    private sealed record WindowOwner(nint Handle) : IWin32Window;
    internal static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NormeRel", "SparresanScreenSaver");
    [STAThread]
    private static int Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var runningInstance = new Mutex(false, @"Local\NormeRel.SparresanScreenSaver.Running");
        // The mere existence of the setup mutex ends the process with 1 before any UI is shown.
        // The opened handle is only released.
        if (Mutex.TryOpenExisting(@"Local\NormeRel.SparresanScreenSaver.Setup", out var setupInstance))
        {
            setupInstance.Dispose();
            return 1;
        }
        var language = AppLanguage.Read(AppContext.BaseDirectory, System.Globalization.CultureInfo.CurrentUICulture);
        LaunchOptions options;
        try { options = LaunchOptions.Parse(args); }
        catch (ArgumentException) { MessageBox.Show(language.InvalidOptions, language.Title); return 2; }
        if (options.Mode == LaunchMode.Settings)
        {
            // Asking for initial ownership reveals whether this is the first settings process. A
            // second one only shows a notice and exits with 0.
            using var mutex = new Mutex(true, @"Local\NormeRel.SparresanScreenSaver.Settings", out bool owned);
            try
            {
                if (!owned) { MessageBox.Show(language.English ? "Savings settings are already open." : "Sparinställningarna är redan öppna.", language.Title); return 0; }
                var defaults = SavingsSettings.PackagedDefaults(Path.Combine(AppContext.BaseDirectory, "content"));
                using var form = new SettingsForm(new SettingsStore(Path.Combine(DataDirectory, "settings.json"), defaults), language,
                    Path.Combine(AppContext.BaseDirectory, "assets", "normerel.ico"));
                // A nonzero owner that still names a live window becomes the dialog's owner.
                // Otherwise the dialog is centered on screen.
                if (options.Parent != 0 && Native.IsWindow(options.Parent)) form.ShowDialog(new WindowOwner(options.Parent));
                else { form.StartPosition = FormStartPosition.CenterScreen; form.ShowDialog(); }
                return 0;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                MessageBox.Show(language.StartupError, language.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
        // Preview exits with 2 when the handle from /p no longer names a window.
        if (options.Mode == LaunchMode.Preview && !Native.IsWindow(options.Parent)) return 2;
        // The full-screen lock name is shared, so a second /s run exits with 0. The other modes
        // include the process id, so their locks never collide.
        string lockName = options.Mode == LaunchMode.Saver ? @"Local\NormeRel.SparresanScreenSaver.Fullscreen" : $@"Local\NormeRel.SparresanScreenSaver.Test.{Environment.ProcessId}";
        using var instance = new Mutex(true, lockName, out bool owner);
        if (options.Mode == LaunchMode.Saver && !owner) return 0;
        Directory.CreateDirectory(DataDirectory);
        try
        {
            using var context = new SaverContext(options, language);
            Application.Run(context);
            return context.ExitCode;
        }
        catch (Exception exception)
        {
            // Overwrites the log with a round-trip ("O") timestamp, the exception type name and
            // its message.
            File.WriteAllText(Path.Combine(DataDirectory, "startup-error.log"), $"{DateTimeOffset.Now:O}\n{exception.GetType().Name}: {exception.Message}");
            // Only full-screen and verify runs show the error box. Test and preview failures leave
            // just the log.
            if (options.Mode is LaunchMode.Saver or LaunchMode.Verify) MessageBox.Show(language.StartupError, language.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
