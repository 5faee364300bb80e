/*
 * Masks sensitive parts of diagnostic text with six regex replacements applied in a fixed order:
 * Windows and Unix home-folder user names, key/value secrets, bearer tokens, JWT-shaped strings
 * and PEM private key blocks.
 */
#nullable enable

using System.Text.RegularExpressions;

namespace LanveLin.Core;

public static class DiagnosticRedactor
{
    private static readonly Regex UserPath = new(@"(?i)([a-z]:\\users\\)[^\\\s]+", RegexOptions.Compiled);
    private static readonly Regex UnixPath = new(@"(?i)(/home/|/users/)[^/\s]+", RegexOptions.Compiled);
    private static readonly Regex Secret = new(@"(?i)(token|password|secret|api[_-]?key)\s*[:=]\s*[^\s,;]+", RegexOptions.Compiled);
    private static readonly Regex Bearer = new(@"(?i)bearer\s+[a-z0-9._~-]+", RegexOptions.Compiled);
    private static readonly Regex Jwt = new(@"\beyJ[a-zA-Z0-9_-]+\.[a-zA-Z0-9_-]+\.[a-zA-Z0-9_-]+\b", RegexOptions.Compiled);
    private static readonly Regex PrivateKey = new(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----", RegexOptions.Compiled);

    public static string Redact(string? value)
    {
        // A null input gives an empty string rather than throwing.
        var text = value ?? string.Empty;
        text = UserPath.Replace(text, "$1[REDACTED]");
        text = UnixPath.Replace(text, "$1[REDACTED]");
        // The keyword keeps its case and the separator becomes '=', so "Password: abc" turns into
        // "Password=[REDACTED]".
        text = Secret.Replace(text, "$1=[REDACTED]");
        text = Bearer.Replace(text, "Bearer [REDACTED]");
        text = Jwt.Replace(text, "[REDACTED_JWT]");
        return PrivateKey.Replace(text, "[REDACTED_PRIVATE_KEY]");
    }
}
