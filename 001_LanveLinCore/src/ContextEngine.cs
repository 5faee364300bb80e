using System.Text;

namespace LanveLin.Core;

/// <summary>One request as the runtime receives it; DeterministicText is the same request as a single prompt.</summary>
public sealed record ContextPlan(
    string System,
    string User,
    IReadOnlyList<ChatEntry> History,
    IReadOnlyList<ContextEvidence> Evidence,
    int Budget,
    string DeterministicText);

/// <summary>Builds a bounded request from instructions, the user's text, history and evidence.</summary>
public sealed class ContextEngine
{
    public ContextPlan Build(string system, string user, IReadOnlyList<ChatEntry> history, IReadOnlyList<ContextEvidence> evidence, int budget)
    {
        if (string.IsNullOrWhiteSpace(user)) throw new InvalidDataException("CONTEXT_USER_INVALID");
        if (budget < 1) throw new InvalidDataException("CONTEXT_BUDGET_INVALID");
        system = (system ?? string.Empty).Trim();
        string evidenceText = string.Concat(evidence.Select(x => $"[{x.Label}] {x.Document}:{x.Line} {x.Snippet}\n"));
        int used = system.Length + user.Length + evidenceText.Length;
        // System text, the user's text and all evidence must fit; history fills what is left,
        // newest turns kept first.
        if (used > budget) throw new InvalidDataException("CONTEXT_BUDGET_EXCEEDED");
        var kept = new List<ChatEntry>();
        foreach (ChatEntry entry in history.Reverse())
        {
            used += entry.Role.Length + entry.Text.Length + 2;
            if (used > budget) break;
            kept.Insert(0, entry);
        }
        var text = new StringBuilder();
        if (system.Length > 0) text.Append("SYSTEM:\n").Append(system).Append("\n\n");
        if (evidenceText.Length > 0) text.Append("EVIDENCE:\n").Append(evidenceText).Append('\n');
        foreach (ChatEntry entry in kept) text.Append(entry.Role.ToUpperInvariant()).Append(":\n").Append(entry.Text).Append("\n\n");
        text.Append("USER:\n").Append(user);
        return new(system, user, kept, evidence.ToArray(), budget, text.ToString());
    }
}
