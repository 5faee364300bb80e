namespace LanveLin.Core;

/// <summary>The redaction applied to every message the app shows: the same rules as DiagnosticRedactor.</summary>
public static class OutputSecurityRedactor
{
    public static string Redact(string? value) => DiagnosticRedactor.Redact(value);
}
