/*
 * Stores SavingsSettings in one JSON file, wrapped in a document with a version number, and reads
 * them back. Load always hands back usable values: each handled failure yields the defaults plus a
 * status that separates a missing file from an invalid or unreadable one. Save writes a uniquely
 * named temporary file in the same folder and then replaces or moves it onto the target path.
 */
namespace Sparresan.ScreenSaver;

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

internal enum SettingsStatus { Defaults, Saved, Invalid, Unreadable }
internal sealed record SettingsSnapshot(SavingsSettings Values, SettingsStatus Status);

internal sealed class SettingsStore
{
    /// <summary>
    /// Both keys are required, and only version 1 is accepted by Load.
    /// </summary>
    private sealed record Document([property: JsonRequired, JsonPropertyName("version")] int Version,
        [property: JsonRequired, JsonPropertyName("settings")] SavingsSettings Settings);
    private string path;

    /// <summary>
    /// Defaults are validated once here, so bad packaged defaults throw at construction rather than
    /// during Load.
    /// </summary>
    public SettingsStore(string path, SavingsSettings defaults) { this.path = path; Defaults = defaults.Validate(); }
    public SavingsSettings Defaults { get; }

    public SettingsSnapshot Load()
    {
        // FileShare.Delete lets a concurrent Save replace the file while it is open. FileNotFound
        // and DirectoryNotFound are caught before IOException, from which they derive, so a
        // missing file maps to Defaults rather than Unreadable.
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // Files over 4096 bytes are reported as Invalid without being parsed.
            if (stream.Length > 4096) return new(Defaults, SettingsStatus.Invalid);
            using StreamReader reader = new(stream);
            Document? document = JsonSerializer.Deserialize<Document>(reader.ReadToEnd());
            // A null document, a version other than 1 or out-of-range values (Validate throws
            // JsonException, caught below) all yield Invalid.
            return document is { Version: 1, Settings: { } values }
                ? new(values.Validate(), SettingsStatus.Saved)
                : new(Defaults, SettingsStatus.Invalid);
        }
        catch (FileNotFoundException) { return new(Defaults, SettingsStatus.Defaults); }
        catch (DirectoryNotFoundException) { return new(Defaults, SettingsStatus.Defaults); }
        catch (JsonException) { return new(Defaults, SettingsStatus.Invalid); }
        catch (IOException) { return new(Defaults, SettingsStatus.Unreadable); }
        catch (UnauthorizedAccessException) { return new(Defaults, SettingsStatus.Unreadable); }
    }
    public void Save(SavingsSettings settings)
    {
        // Out-of-range values throw JsonException before anything touches the disk.
        settings.Validate();
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The GUID name keeps concurrent saves apart, and CreateNew fails rather than overwriting.
        // Staying in the target folder keeps File.Replace and File.Move on one volume.
        string temporary = Path.Combine(directory, "settings-" + Guid.NewGuid().ToString("N") + ".tmp");
        // On success the temporary file has already been moved away. On any failure the finally
        // block deletes the leftover file, and the previous settings file stays as it was.
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, new Document(1, settings), new JsonSerializerOptions { WriteIndented = true });
                // Flush(true) forces the bytes to disk before the swap, so the target is never
                // replaced by an incompletely written file.
                stream.Flush(true);
            }
            // File.Replace requires an existing destination, so the first save uses Move instead.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
