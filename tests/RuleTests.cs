/*
 * Calls the program's rule types directly: launch argument parsing, the exit gate's delay and
 * movement threshold, the content URL policy, the language choice, the ranges for settings values
 * and the statuses of the settings store. Tests across the assembly run one at a time because of
 * the attribute below, so the process-level tests in JobTests cannot overlap with each other or
 * with these.
 */
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using Sparresan.ScreenSaver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sparresan.ScreenSaver.Tests;

public class RuleTests
{
    [Fact]
    public void LaunchOptionsAcceptTheScreensaverShapes()
    {
        // No arguments means settings. Both "/c:0" and "/c 0" give handle 0, the case of the
        // letter does not matter, and '-' works like '/'.
        Assert.Equal(new LaunchOptions(LaunchMode.Settings), LaunchOptions.Parse([]));
        Assert.Equal(new LaunchOptions(LaunchMode.Settings), LaunchOptions.Parse(["/c"]));
        Assert.Equal(new LaunchOptions(LaunchMode.Settings, 0), LaunchOptions.Parse(["/c:0"]));
        Assert.Equal(new LaunchOptions(LaunchMode.Settings, 77), LaunchOptions.Parse(["-C", "77"]));
        Assert.Equal(new LaunchOptions(LaunchMode.Preview, 1234), LaunchOptions.Parse(["/p:1234"]));
        Assert.Equal(new LaunchOptions(LaunchMode.Saver), LaunchOptions.Parse(["/S"]));
        Assert.Equal(new LaunchOptions(LaunchMode.Test), LaunchOptions.Parse(["-test"]));
        Assert.Equal(new LaunchOptions(LaunchMode.Verify, EvidenceDirectory: "/tmp/evidence"), LaunchOptions.Parse(["/verify", "/tmp/evidence"]));
    }

    [Fact]
    public void LaunchOptionsRefuseEveryOtherShape()
    {
        // Refused shapes are a missing or non-positive preview handle, extra arguments,
        // 9223372036854775808 (one past long.MaxValue), a hex number, an argument after "/s", a
        // relative or missing evidence folder, and an empty string.
        foreach (string[] args in new[] { new[] { "/x" }, ["/p"], ["/p:0"], ["/p", "-5"], ["/p", "1", "2"], ["/p", "9223372036854775808"],
            ["/c", "0x10"], ["/s", "1"], ["/verify", "relative/dir"], ["/verify"], [""] })
            Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(args));
    }

    [Fact]
    public void ExitGateWaitsThenExitsOnInputOrAMoveOverSixPixels()
    {
        var gate = new ExitGate();
        var now = new DateTime(2026, 1, 1);
        // Before Arm, even input does not end the saver.
        Assert.False(gate.ShouldExit(new Point(500, 500), true, now));
        gate.Arm(new Point(100, 100), now);
        // Within 1.5 s of arming, input is ignored; from 1.5 s on, a move of 6 pixels on each axis
        // is allowed, while 7 on either axis or any input ends the saver.
        Assert.False(gate.ShouldExit(new Point(500, 500), true, now.AddSeconds(1.4)));
        Assert.False(gate.ShouldExit(new Point(106, 94), false, now.AddSeconds(1.5)));
        Assert.True(gate.ShouldExit(new Point(107, 100), false, now.AddSeconds(1.5)));
        Assert.True(gate.ShouldExit(new Point(100, 93), false, now.AddSeconds(2)));
        Assert.True(gate.ShouldExit(new Point(100, 100), true, now.AddSeconds(2)));
        // The x distance from int.MinValue to int.MaxValue is larger than int can hold, and it
        // must still count as a move.
        gate.Arm(new Point(int.MinValue, int.MinValue), now);
        Assert.True(gate.ShouldExit(new Point(int.MaxValue, int.MinValue), false, now.AddSeconds(2)));
    }

    [Fact]
    public void ContentPolicyAllowsOnlyTheContentHostOverHttps()
    {
        // Only https on the default port (443 written out or left implicit) to sparresan.invalid,
        // with no user info and an absolute URL, is allowed.
        Assert.True(ContentPolicy.Allowed("https://sparresan.invalid/index.html?mode=test&lang=en"));
        Assert.True(ContentPolicy.Allowed("https://sparresan.invalid:443/index.html"));
        Assert.False(ContentPolicy.Allowed("http://sparresan.invalid/index.html"));
        Assert.False(ContentPolicy.Allowed("https://sparresan.invalid:8443/index.html"));
        Assert.False(ContentPolicy.Allowed("https://user@sparresan.invalid/"));
        Assert.False(ContentPolicy.Allowed("https://example.com/"));
        Assert.False(ContentPolicy.Allowed("index.html"));
    }

    [Fact]
    public void LanguagePreferenceWinsOverTheCulture()
    {
        var swedish = CultureInfo.GetCultureInfo("sv-SE");
        // The preference is trimmed and its case ignored; an unknown code falls back to the
        // culture, and a culture that is not Swedish gives en.
        Assert.Equal("en", AppLanguage.Resolve(" EN\n", swedish).Code);
        Assert.Equal("sv", AppLanguage.Resolve("sv", CultureInfo.InvariantCulture).Code);
        Assert.Equal("sv", AppLanguage.Resolve("de", swedish).Code);
        Assert.Equal("en", AppLanguage.Resolve(null, CultureInfo.GetCultureInfo("de-DE")).Code);
        string directory = TempDirectory();
        Assert.Equal("en", AppLanguage.Read(directory, CultureInfo.InvariantCulture).Code);
        File.WriteAllText(Path.Combine(directory, "language.txt"), "sv\n");
        Assert.Equal("sv", AppLanguage.Read(directory, CultureInfo.InvariantCulture).Code);
        // A file padded with 20 spaces is not honoured, so the invariant culture decides and gives
        // en.
        File.WriteAllText(Path.Combine(directory, "language.txt"), "sv" + new string(' ', 20));
        Assert.Equal("en", AppLanguage.Read(directory, CultureInfo.InvariantCulture).Code);
    }

    [Fact]
    public void SavingsSettingsKeepToTheDialogsRanges()
    {
        // The upper bounds all pass: 100000 monthly, 10000000 initial and age 80; annual may go as
        // low as -20. Missing fields, null, a value past a bound, NaN and infinity throw
        // JsonException.
        Assert.Equal(new SavingsSettings(100000, 10000000, 80, -20), SavingsSettings.FromJson("""{"monthly":100000,"initial":10000000,"start_age":80,"annual":-20}"""));
        Assert.Throws<JsonException>(() => SavingsSettings.FromJson("""{"monthly":100,"initial":0,"start_age":20}"""));
        Assert.Throws<JsonException>(() => SavingsSettings.FromJson("null"));
        Assert.Throws<JsonException>(() => new SavingsSettings(100000.01, 0, 0, 0).Validate());
        Assert.Throws<JsonException>(() => new SavingsSettings(0, -1, 0, 0).Validate());
        Assert.Throws<JsonException>(() => new SavingsSettings(0, 0, 81, 0).Validate());
        Assert.Throws<JsonException>(() => new SavingsSettings(0, 0, 0, 20.5).Validate());
        Assert.Throws<JsonException>(() => new SavingsSettings(double.NaN, 0, 0, 0).Validate());
        Assert.Throws<JsonException>(() => new SavingsSettings(0, double.PositiveInfinity, 0, 0).Validate());
    }

    [Fact]
    public void SettingsStoreReportsEachStatusAndSavesVersionOne()
    {
        // The store's folder does not exist yet; loading a missing file gives the defaults with
        // status Defaults.
        string directory = TempDirectory(), path = Path.Combine(directory, "data", "settings.json");
        var defaults = new SavingsSettings(500, 0, 20, 4);
        var store = new SettingsStore(path, defaults);
        Assert.Equal(new SettingsSnapshot(defaults, SettingsStatus.Defaults), store.Load());
        var saved = new SavingsSettings(750.5, 1000, 30, -2.5);
        store.Save(saved);
        // Saving twice leaves a single file in the folder, so no temporary or backup file stays
        // behind.
        store.Save(saved);
        Assert.Equal(new SettingsSnapshot(saved, SettingsStatus.Saved), store.Load());
        Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("version").GetInt32());
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        // An invalid save throws and leaves the earlier saved values in place.
        Assert.Throws<JsonException>(() => store.Save(new SavingsSettings(-1, 0, 0, 0)));
        Assert.Equal(saved, store.Load().Values);
        // Truncated JSON, version 2, an age past 80, no settings object and a long run of spaces
        // before "{}" each load as the defaults with status Invalid.
        foreach (string damaged in new[] { "{", """{"version":2,"settings":{"monthly":1,"initial":1,"start_age":1,"annual":1}}""",
            """{"version":1,"settings":{"monthly":1,"initial":1,"start_age":99,"annual":1}}""", """{"version":1}""", new string(' ', 4097) + "{}" })
        {
            File.WriteAllText(path, damaged);
            Assert.Equal(new SettingsSnapshot(defaults, SettingsStatus.Invalid), store.Load());
        }
        // A directory in the file's place cannot be read as a file, which gives Unreadable instead
        // of Invalid.
        Directory.CreateDirectory(path + ".d");
        Assert.Equal(SettingsStatus.Unreadable, new SettingsStore(path + ".d", defaults).Load().Status);
        // The constructor checks the defaults, so age 90 throws.
        Assert.Throws<JsonException>(() => new SettingsStore(path, new SavingsSettings(0, 0, 90, 0)));
    }

    internal static string TempDirectory()
    {
        // A GUID makes the folder unique for each call; nothing deletes it afterwards.
        string directory = Path.Combine(Path.GetTempPath(), "sparresan-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }
}
