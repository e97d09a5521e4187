/*
 * Holds the four savings parameters, each mapped to a required snake_case JSON key. It rejects
 * non-finite or out-of-range values once they are parsed or constructed, and can load a packaged
 * defaults file from a content directory.
 */
namespace Sparresan.ScreenSaver;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record SavingsSettings
{
    public SavingsSettings(double Monthly, double Initial, int StartAge, double Annual)
    {
        this.Monthly = Monthly;
        this.Initial = Initial;
        this.StartAge = StartAge;
        this.Annual = Annual;
    }

    [JsonRequired, JsonPropertyName("monthly")]
    public double Monthly { get; init; }
    [JsonRequired, JsonPropertyName("initial")]
    public double Initial { get; init; }
    [JsonRequired, JsonPropertyName("start_age")]
    public int StartAge { get; init; }
    [JsonRequired, JsonPropertyName("annual")]
    public double Annual { get; init; }

    /// <summary>
    /// Fails on NaN, infinity or any value outside its range, e.g. Annual 25 or Monthly -1. It
    /// throws JsonException, so SettingsStore.Load and SettingsForm.Save catch it together with
    /// parse errors. It returns this so calls can be chained.
    /// </summary>
    public SavingsSettings Validate()
    {
        if (!double.IsFinite(Monthly) || Monthly < 0 || Monthly > 100000 ||
            !double.IsFinite(Initial) || Initial < 0 || Initial > 10000000 ||
            StartAge < 0 || StartAge > 80 ||
            !double.IsFinite(Annual) || Annual < -20 || Annual > 20)
            throw new JsonException("Invalid savings parameters.");
        return this;
    }

    /// <summary>
    /// A JSON null literal deserializes to null and becomes an exception here. A missing required
    /// key makes the deserializer throw.
    /// </summary>
    public static SavingsSettings FromJson(string json) =>
        (JsonSerializer.Deserialize<SavingsSettings>(json) ?? throw new JsonException("Missing parameters.")).Validate();
    /// <summary>
    /// File-access errors are not caught here and reach the caller.
    /// </summary>
    public static SavingsSettings PackagedDefaults(string contentDirectory) =>
        FromJson(File.ReadAllText(Path.Combine(contentDirectory, "saver-defaults.json")));
}
