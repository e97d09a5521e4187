/*
 * Accepts a URL only if it is absolute HTTPS to exactly the fixed Host, on the default port and
 * with no user info. Any text that fails to parse is rejected.
 */
namespace Sparresan.ScreenSaver;
internal static class ContentPolicy
{
    public const string Host = "sparresan.invalid";
    public static bool Allowed(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && uri.Host == Host && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo);
}
