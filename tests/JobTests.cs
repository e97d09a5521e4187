/*
 * Runs the built program end to end under mono, each test with XDG_DATA_HOME pointed at a fresh
 * temporary folder so that its run log and settings stay apart. The tests then wait for lines in
 * that run log, find the program's windows through xdotool and answer them or send keys, and check
 * the exit code. EndsCleanly and ChromiumRuns scan /proc for any process whose command line names
 * the data folder as Chromium's user data directory, so a test fails if the browser outlives the
 * program. The settings dialog test builds SettingsForm in this process instead.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Sparresan.ScreenSaver.Tests;

/// <summary>
/// The jobs as a user meets them; they need the X server named by DISPLAY and xdotool.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The test build output holds the program; Start puts this path in front of the arguments
    /// unless the first argument already ends in .exe.
    /// </summary>
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "Sparresan.ScreenSaver.exe");

    [Fact]
    public void SettingsDialogSavesTypedValuesRestoresDefaultsAndWarnsOfDamage()
    {
        // The file is in a new folder and does not exist yet, so the form opens with the packaged
        // defaults and no warning.
        string path = Path.Combine(RuleTests.TempDirectory(), "settings.json");
        var defaults = SavingsSettings.PackagedDefaults(Path.Combine(AppContext.BaseDirectory, "content"));
        string icon = Path.Combine(AppContext.BaseDirectory, "assets", "normerel.ico");
        using (var form = new SettingsForm(new SettingsStore(path, defaults), new AppLanguage("en"), icon))
        {
            form.Show(); Application.DoEvents();
            // Searches nested controls and takes the first match; a missing name throws
            // IndexOutOfRangeException rather than failing an assertion.
            Control Find(string name) => form.Controls.Find(name, true)[0];
            // All four values lie inside the dialog's ranges that RuleTests checks; for example,
            // -3.5 is within the annual range of -20 to 20.
            void Type() { foreach (var (name, text) in new[] { ("monthly", "2500"), ("initial", "1"), ("start_age", "40"), ("annual", "-3.5") }) Find(name).Text = text; }
            Assert.DoesNotContain(Texts(form), text => text.Contains("could not be read"));
            Type();
            ((Button)Find("reset")).PerformClick();
            Assert.Equal(defaults.Monthly, (double)((NumericUpDown)Find("monthly")).Value);
            Assert.Equal(defaults.StartAge, (int)((NumericUpDown)Find("start_age")).Value);
            // Reset restores the defaults in the fields without writing anything, so the settings
            // file still does not exist.
            Assert.False(File.Exists(path));
            Type();
            ((Button)Find("save")).PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        // A fresh store reads back exactly the typed values with status Saved, which proves that
        // the save click wrote them to disk.
        Assert.Equal(new SettingsSnapshot(new SavingsSettings(2500, 1, 40, -3.5), SettingsStatus.Saved), new SettingsStore(path, defaults).Load());
        // Broken JSON makes the Swedish dialog show its warning and fill the fields with the
        // defaults.
        File.WriteAllText(path, "{ damaged");
        using (var form = new SettingsForm(new SettingsStore(path, defaults), new AppLanguage("sv"), icon))
        {
            form.Show(); Application.DoEvents();
            Assert.Contains(Texts(form), text => text.StartsWith("Sparade inställningar kunde inte läsas."));
            Assert.Equal((decimal)defaults.Initial, ((NumericUpDown)form.Controls.Find("initial", true)[0]).Value);
        }
    }

    [Fact]
    public void BadStartShowsTheRefusalAndExitsWithTwo()
    {
        // "/p" with two numbers is a refused shape; the refusal window's title ends in
        // "screensaver", and the program exits with 2 once Return is pressed in it.
        using var saver = Start(RuleTests.TempDirectory(), "/p", "12", "13");
        Answer("screensaver$");
        Assert.True(saver.WaitForExit(20000));
        Assert.Equal(2, saver.ExitCode);
    }

    [Fact]
    public void LanguageFileBesideTheProgramChoosesSwedish()
    {
        // The file sits beside the shared program, so it would change every later run; the finally
        // block removes it even when an assertion fails.
        string file = Path.Combine(AppContext.BaseDirectory, "language.txt");
        File.WriteAllText(file, "sv\n");
        try
        {
            using var saver = Start(RuleTests.TempDirectory(), "/x");
            // The pattern matches the Swedish title, which shows that the file overrides the
            // culture; "/x" is refused, as in the English case.
            Answer("sk.*rmsl.*ckare$");
            Assert.True(saver.WaitForExit(20000));
            Assert.Equal(2, saver.ExitCode);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void WindowTestShowsThePageUntilEscape()
    {
        string data = RuleTests.TempDirectory();
        using var saver = Start(data, "/test");
        // Waiting for the ready line makes sure the window exists and shows the page before Escape
        // is sent.
        WaitForLog(data, " ready WebView2=");
        Press(@"\(Escape to close\)$", "Escape");
        EndsCleanly(saver, data);
        Assert.Contains("escape window", RunLog(data));
    }

    [Fact]
    public void FullScreenEndsOnAMouseMoveAfterItIsReady()
    {
        string data = RuleTests.TempDirectory();
        // The pointer is placed before the start so that the saver arms at a known spot. Two quiet
        // seconds must not end it; a 20-pixel move then goes past the six-pixel limit that
        // ExitGate allows.
        XDoTool("mousemove", "600", "500");
        using var saver = Start(data, "/s");
        WaitForLog(data, " ready WebView2=");
        Thread.Sleep(2000);
        Assert.False(saver.HasExited);
        XDoTool("mousemove_relative", "20", "0");
        EndsCleanly(saver, data);
        Assert.Contains("input poll", RunLog(data));
    }

    [Fact]
    public void PreviewLivesInTheHostWindowUntilItIsGone()
    {
        string data = RuleTests.TempDirectory();
        // "/p 1" names a window handle that does not exist, so the preview is refused with exit
        // code 2.
        using (var missing = Start(data, "/p", "1")) { Assert.True(missing.WaitForExit(30000)); Assert.Equal(2, missing.ExitCode); }
        var host = new Form { ClientSize = new Size(400, 300) };
        host.Show(); Application.DoEvents();
        // The host form's X window id is passed the way a screensaver host passes its preview
        // window.
        using var saver = Start(data, "/p:" + host.Handle);
        WaitForLog(data, " ready WebView2=");
        Thread.Sleep(500);
        var tree = Process.Start(new ProcessStartInfo("xwininfo", "-tree -stats -id " + host.Handle) { UseShellExecute = false, RedirectStandardOutput = true })!;
        string text = tree.StandardOutput.ReadToEnd();
        // The saver's window is the host's child, at its origin and of its size.
        string size = Regex.Match(text, @"Width: (\d+)").Groups[1].Value + "x" + Regex.Match(text, @"Height: (\d+)").Groups[1].Value;
        // Matches a child line of xwininfo's tree: a hex window id, a title starting with
        // "Sparresan", then the host's width and height at offset +0+0.
        Assert.Matches(@"\n\s+0x[0-9a-f]+ ""Sparresan [^\n]*\)\s+" + size + @"\+0\+0", text);
        // Destroying the host window must make the saver exit with 0 on its own.
        host.Dispose(); Application.DoEvents();
        EndsCleanly(saver, data);
    }

    [Fact]
    public void SelfTestSeeksThroughTheLoopAndPasses()
    {
        string data = RuleTests.TempDirectory(), evidence = RuleTests.TempDirectory();
        // Known settings make the expected capital computable here and the status come out as
        // Saved.
        File.WriteAllText(Path.Combine(evidence, "settings.json"), """{"version":1,"settings":{"monthly":1500,"initial":20000,"start_age":20,"annual":7}}""");
        using var saver = Start(data, "/verify", evidence);
        Assert.True(saver.WaitForExit(180000));
        Assert.Equal(0, saver.ExitCode);
        using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(evidence, "result.json")));
        Assert.True(result.RootElement.GetProperty("passed").GetBoolean());
        Assert.Equal(13, Directory.GetFiles(evidence, "frame-*.png").Length);
        // At 30 s the age is 43: 276 months of saving from 20.
        double growth = Math.Pow(1.07, 1.0 / 12), grown = Math.Pow(growth, 276);
        // The starting sum grows over 276 months, and the monthly deposits add up as a geometric
        // series: growth ≈ 1.005654 and grown = 1.07^23 ≈ 4.7405, so 20000·4.7405 plus
        // 1500·3.7405/0.005654 comes to roughly 1.09 million.
        long capital = (long)Math.Round(20000 * grown + 1500 * (grown - 1) / (growth - 1));
        var state = result.RootElement.GetProperty("evidence")[6];
        Assert.Equal(30, state.GetProperty("time").GetDouble());
        // Whole kronor with a space as the group separator, as in "1 234 567 SEK".
        Assert.Equal(capital.ToString("#,0", new NumberFormatInfo { NumberGroupSeparator = " " }) + " SEK", state.GetProperty("capital").GetString());
        Assert.Equal("Saved", state.GetProperty("settingsStatus").GetString());
        Assert.False(ChromiumRuns(data));
    }

    [Fact]
    public void StartupWithoutThePageFailsWithOneAndSaysWhy()
    {
        string program = RuleTests.TempDirectory(), data = RuleTests.TempDirectory();
        // Copies the program without the test assemblies, and its folders without index.html, so
        // that startup cannot find the page.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(x => !x.Contains("Tests")))
            File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        foreach (string folder in new[] { "assets", "content" })
        {
            Directory.CreateDirectory(Path.Combine(program, folder));
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, folder)).Where(x => !x.EndsWith("index.html")))
                File.Copy(file, Path.Combine(program, folder, Path.GetFileName(file)));
        }
        // The first argument ends in .exe, so Start runs this copy instead of Program.
        using var saver = Start(data, Path.Combine(program, "Sparresan.ScreenSaver.exe"), "/test");
        Assert.True(saver.WaitForExit(60000));
        Assert.Equal(1, saver.ExitCode);
        Assert.Contains("ERROR startup FileNotFoundException: content/index.html saknas", RunLog(data));
    }

    /// <summary>
    /// The control's own text comes first, then the texts of all its descendants, depth first.
    /// </summary>
    private static IEnumerable<string> Texts(Control control) => control.Controls.Cast<Control>().SelectMany(Texts).Prepend(control.Text);

    /// <summary>
    /// Starts the built program as a user would, with its data folder in the given directory.
    /// </summary>
    private static Process Start(string data, params string[] args)
    {
        if (!args[0].EndsWith(".exe")) args = [Program, .. args];
        // Each argument is wrapped in double quotes, so values with spaces stay single arguments.
        var info = new ProcessStartInfo("mono", string.Join(" ", args.Select(x => "\"" + x + "\""))) { UseShellExecute = false };
        // The program keeps its data below NormeRel/SparresanScreenSaver inside this folder, which
        // is where RunLog reads.
        info.EnvironmentVariables["XDG_DATA_HOME"] = data;
        return Process.Start(info)!;
    }

    private static string RunLog(string data)
    {
        string folder = Path.Combine(data, "NormeRel", "SparresanScreenSaver");
        // Joins all run logs, or gives "" before the folder exists, so WaitForLog keeps polling.
        return Directory.Exists(folder) ? string.Concat(Directory.GetFiles(folder, "run-*.log").Select(x => File.ReadAllText(x))) : "";
    }

    private static void WaitForLog(string data, string text)
    {
        var clock = Stopwatch.StartNew();
        // Polls every 200 ms and fails after 60 seconds, naming the missing text.
        while (!RunLog(data).Contains(text)) { Assert.True(clock.Elapsed.TotalSeconds < 60, "No \"" + text + "\" in the run log."); Thread.Sleep(200); }
    }

    /// <summary>
    /// The program ends with 0 and no Chromium process uses its data folder any more.
    /// </summary>
    private static void EndsCleanly(Process saver, string data)
    {
        Assert.True(saver.WaitForExit(30000));
        Assert.Equal(0, saver.ExitCode);
        Assert.False(ChromiumRuns(data));
    }

    private static bool ChromiumRuns(string data) => Directory.GetDirectories("/proc").Any(process =>
    {
        // Processes that end or cannot be read during the scan count as not running.
        try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains("--user-data-dir=" + data); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    });

    /// <summary>
    /// Waits for a window whose title matches the pattern and presses Return in it. Mono writes
    /// WM_NAME, which xdotool matches, as Latin-1, so the patterns leave out non-ASCII letters.
    /// </summary>
    private static void Answer(string pattern) => Press(pattern, "Return");

    /// <summary>
    /// "search --sync" blocks until a window with this title exists; the title must start with
    /// "Sparresan ".
    /// </summary>
    private static void Press(string pattern, string key) => XDoTool("search", "--sync", "--name", "^Sparresan .*" + pattern, "windowfocus", "--sync", "key", key);

    private static void XDoTool(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool", string.Join(" ", args.Select(x => "\"" + x + "\""))) { UseShellExecute = false };
        using var tool = Process.Start(info)!;
        // xdotool gets 30 seconds; after that it is killed and the test fails with the command it
        // ran.
        if (tool.WaitForExit(30000)) return;
        tool.Kill();
        Assert.Fail("xdotool " + string.Join(" ", args));
    }
}
