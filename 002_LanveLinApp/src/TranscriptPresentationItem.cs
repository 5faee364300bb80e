/*
 * Builds immutable transcript rows for display, with factories that fix each row's role, sender,
 * caption and avatar glyph.
 */
using System.Text.Json;

namespace LanveLin.App;

public sealed record TranscriptPresentationItem(string Role, string Sender, string Body, string Detail, string AvatarGlyph)
{
    public string AutomationLabel => Sender + ". " + Body;

    public static TranscriptPresentationItem User(string body) =>
        new("user", "You", body ?? string.Empty, "LOCAL USER", "U");

    /// <summary>
    /// A null, empty or whitespace detail becomes "INTELLIGENCE"; other details are trimmed.
    /// </summary>
    public static TranscriptPresentationItem Assistant(string body, string? detail = null) =>
        new("assistant", "SYRINEX", body ?? string.Empty, string.IsNullOrWhiteSpace(detail) ? "INTELLIGENCE" : detail.Trim(), "X");

    /// <summary>
    /// Any role other than "user", compared ignoring case, becomes an assistant row captioned
    /// "CONVERSATION".
    /// </summary>
    public static TranscriptPresentationItem FromHistory(string role, string text) =>
        role.Equals("user", StringComparison.OrdinalIgnoreCase) ? User(text) : Assistant(text, "CONVERSATION");
}
