using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace Sparresan.ScreenSaver.Tests;

/// <summary>
/// The jobs as a user meets them; they need the X server named by DISPLAY and xdotool.
/// </summary>
public class JobTests
{
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "Sparresan.ScreenSaver.exe");

    [Fact]
    public void SettingsDialogSavesTypedValuesRestoresDefaultsAndWarnsOfDamage()
    {
        string path = Path.Combine(RuleTests.TempDirectory(), "settings.json");
        var defaults = SavingsSettings.PackagedDefaults(Path.Combine(AppContext.BaseDirectory, "content"));
        string icon = Path.Combine(AppContext.BaseDirectory, "assets", "normerel.ico");
        using (var form = new SettingsForm(new SettingsStore(path, defaults), new AppLanguage("en"), icon))
        {
            form.Show(); Application.DoEvents();
            Assert.DoesNotContain(Texts(form), text => text.Contains("could not be read"));
            foreach (var (name, text) in new[] { ("monthly", "2500"), ("initial", "1"), ("start_age", "40"), ("annual", "-3.5") }) form.Controls.Find(name, true)[0].Text = text;
            form.Controls.Find("reset", true)[0].Select(); ((Button)form.Controls.Find("reset", true)[0]).PerformClick();
            Assert.Equal(defaults.Monthly, (double)((NumericUpDown)form.Controls.Find("monthly", true)[0]).Value);
            Assert.Equal(defaults.StartAge, (int)((NumericUpDown)form.Controls.Find("start_age", true)[0]).Value);
            Assert.False(File.Exists(path));
            foreach (var (name, text) in new[] { ("monthly", "2500"), ("initial", "1"), ("start_age", "40"), ("annual", "-3.5") }) form.Controls.Find(name, true)[0].Text = text;
            ((Button)form.Controls.Find("save", true)[0]).PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        Assert.Equal(new SettingsSnapshot(new SavingsSettings(2500, 1, 40, -3.5), SettingsStatus.Saved), new SettingsStore(path, defaults).Load());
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
        using var saver = Start(RuleTests.TempDirectory(), "/p", "12", "13");
        Answer("screensaver$");
        Assert.True(saver.WaitForExit(20000));
        Assert.Equal(2, saver.ExitCode);
    }

    [Fact]
    public void LanguageFileBesideTheProgramChoosesSwedish()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "language.txt");
        File.WriteAllText(file, "sv\n");
        try
        {
            using var saver = Start(RuleTests.TempDirectory(), "/x");
            Answer("sk.*rmsl.*ckare$");
            Assert.True(saver.WaitForExit(20000));
            Assert.Equal(2, saver.ExitCode);
        }
        finally { File.Delete(file); }
    }

    private static IEnumerable<string> Texts(Control control) => control.Controls.Cast<Control>().SelectMany(Texts).Prepend(control.Text);

    /// <summary>
    /// Starts the built program as a user would, with its data folder in the given directory.
    /// </summary>
    internal static Process Start(string data, params string[] args)
    {
        var info = new ProcessStartInfo("mono", string.Join(" ", args.Prepend(Program).Select(x => "\"" + x + "\""))) { UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = data;
        return Process.Start(info)!;
    }

    /// <summary>
    /// Waits for a window whose title matches the pattern and presses Return in it. Mono writes
    /// WM_NAME, which xdotool matches, as Latin-1, so the patterns leave out non-ASCII letters.
    /// </summary>
    internal static void Answer(string pattern) => XDoTool("search", "--sync", "--name", "^Sparresan .*" + pattern, "windowfocus", "--sync", "key", "Return");

    internal static void XDoTool(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool", string.Join(" ", args.Select(x => "\"" + x + "\""))) { UseShellExecute = false };
        using var tool = Process.Start(info)!;
        Assert.True(tool.WaitForExit(30000), "xdotool " + string.Join(" ", args));
    }
}
