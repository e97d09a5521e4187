/*
 * Holds the UI language as a code and supplies each user-facing string in English or Swedish based
 * on it. Read looks for a short language.txt beside the program and hands its text to Resolve,
 * which prefers an explicit "en" or "sv" and otherwise falls back to the current UI culture.
 */
namespace Sparresan.ScreenSaver;

internal sealed record AppLanguage(string Code)
{
    /// <summary>
    /// Only the exact code "en" counts as English, and any other code gets the Swedish strings.
    /// </summary>
    public bool English => Code == "en";

    public string Title => English ? "Sparresan – screensaver" : "Sparresan – skärmsläckare";
    public string WindowTitle => Title + (English ? " (Escape to close)" : " (Escape stänger)");
    public string Settings => English
        ? "Sparresan — The Savings Journey\nA product from Norrsken Kapital\n\nA peaceful archipelago, a journey through life and a seamless loop.\nSilent playback from age 6 to 80. Amounts are in Swedish kronor (SEK).\n\nChoose your screensaver, wait time and sign-in options in Windows Screen Saver Settings.\nEscape closes the preview. In full screen, mouse movement or a key also closes it."
        : "Sparresan\nEn produkt från Norrsken Kapital\n\nEn rofylld skärgård, en resa genom livet och en mjuk loop.\nTyst uppspelning från 6 till 80 år.\n\nVälj skärmsläckare, väntetid och inloggning i Windows skärmsläckarinställningar.\nEscape stänger provet. I helskärm avslutar även musrörelse eller en tangent.";
    public string InvalidOptions => English
        ? "Invalid launch option. Use /test for a window preview or /s for full screen."
        : "Ogiltigt startval. Använd /test för ett fönsterprov eller /s för helskärm.";
    public string StartupError => English
        ? "The screensaver could not start. Check that Microsoft Edge WebView2 Runtime is installed and that the complete program folder is still present."
        : "Skärmsläckaren kunde inte starta. Kontrollera att Microsoft Edge WebView2 Runtime är installerat och att hela programmappen finns kvar.";

    /// <summary>
    /// The preference is trimmed and lower-cased, so " EN\n" picks English. Null, empty or any
    /// other text falls through to the culture, where only the two-letter name "sv" gives Swedish.
    /// For example, a German culture with no preference gives "en".
    /// </summary>
    public static AppLanguage Resolve(string? preference, System.Globalization.CultureInfo culture)
        => new(preference?.Trim().ToLowerInvariant() == "en"
            ? "en"
            : preference?.Trim().ToLowerInvariant() == "sv"
                ? "sv"
                : culture.TwoLetterISOLanguageName == "sv" ? "sv" : "en");

    public static AppLanguage Read(string directory, System.Globalization.CultureInfo culture)
    {
        try
        {
            using var file = File.OpenRead(Path.Combine(directory, "language.txt"));
            // A file longer than 16 bytes is ignored and treated like a missing one, so only a
            // short code plus whitespace is ever read.
            if (file.Length <= 16) { using var reader = new StreamReader(file); return Resolve(reader.ReadToEnd(), culture); }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Reached when the file is absent, unreadable or too long, so the choice rests on the
        // culture alone.
        return Resolve(null, culture);
    }
}
