namespace Sparresan.ScreenSaver;

/// <summary>
/// Only PerMonitorV2 is asked for.
/// </summary>
internal enum HighDpiMode { PerMonitorV2 }

/// <summary>
/// Members that newer .NET has and net48 lacks, following .NET's own rules.
/// </summary>
internal static class Compat
{
    private static bool Separator(char value) => value is '\\' or '/';

    extension(Path)
    {
        /// <summary>
        /// A leading '/' on Unix; on Windows a drive letter with a separator, or two separators
        /// (or a separator and '?') as in UNC and device paths.
        /// </summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 2 && Separator(path[0]) && (path[1] == '?' || Separator(path[1]))
                || path.Length >= 3 && path[0] is >= 'A' and <= 'Z' or >= 'a' and <= 'z' && path[1] == ':' && Separator(path[2]);
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(nint)
    {
        public static nint MaxValue => IntPtr.Size == 8 ? unchecked((nint)long.MaxValue) : int.MaxValue;
    }

    extension(Application)
    {
        /// <summary>
        /// net48 takes the DPI mode from the program's config file, so nothing is set here and,
        /// as in .NET when the mode cannot be applied, false is returned.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
