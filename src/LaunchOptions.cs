/*
 * Turns the command-line arguments into a launch mode plus an optional window handle or evidence
 * directory. Anything not matched exactly throws ArgumentException.
 */
using System.Globalization;

namespace Sparresan.ScreenSaver;

internal sealed record LaunchOptions(LaunchMode Mode, nint Parent = 0, string? EvidenceDirectory = null)
{
    public static LaunchOptions Parse(string[] args)
    {
        if (args.Length == 0) return new(LaunchMode.Settings);
        // The first argument is lower-cased and may carry its value after a colon. For example,
        // "/P:1234" becomes command "/p" with "1234" placed first among the remaining arguments.
        var first = args[0].ToLowerInvariant().Split(':', 2);
        // Dashes become slashes, so "-s" means the same as "/s".
        string command = first[0].Replace('-', '/');
        string[] remaining = first.Length == 2 ? [first[1], .. args.Skip(1)] : [.. args.Skip(1)];
        // Preview needs exactly one plain decimal handle that is nonzero and fits in nint.
        // NumberStyles.None rejects signs, spaces and thousands separators.
        if (command == "/p" && remaining.Length == 1 && ulong.TryParse(remaining[0], NumberStyles.None, CultureInfo.InvariantCulture, out ulong parent) && parent > 0 && parent <= (ulong)nint.MaxValue)
            return new(LaunchMode.Preview, (nint)parent);
        if (command == "/c" && remaining.Length == 0) return new(LaunchMode.Settings);
        // Unlike preview, an owner of 0 is accepted here and yields no owner window.
        if (command == "/c" && remaining.Length == 1 && ulong.TryParse(remaining[0], NumberStyles.None, CultureInfo.InvariantCulture, out ulong owner) && owner <= (ulong)nint.MaxValue)
            return new(LaunchMode.Settings, (nint)owner);
        if (command == "/s" && remaining.Length == 0) return new(LaunchMode.Saver);
        if (command == "/test" && remaining.Length == 0) return new(LaunchMode.Test);
        // Verify requires one fully qualified path, so a relative path falls through to the
        // exception.
        if (command == "/verify" && remaining.Length == 1 && Path.IsPathFullyQualified(remaining[0])) return new(LaunchMode.Verify, EvidenceDirectory: remaining[0]);
        throw new ArgumentException("Ogiltigt startval. Använd /test för ett fönsterprov eller /s för helskärm.");
    }
}
