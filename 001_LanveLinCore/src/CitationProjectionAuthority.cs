using System.Text.RegularExpressions;

namespace LanveLin.Core;

public sealed record ConversationGenerationReceipt(
    string ConversationId,
    string ProviderId,
    string RuntimeIdentity,
    string ModelId,
    DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc,
    bool ExternalEgress,
    int CitationCount);

public sealed record WorkspaceGenerationResult(string Answer, ContextPlan Plan, IReadOnlyList<Citation> Citations, ConversationGenerationReceipt Receipt);

/// <summary>Keeps the evidence a request cites and the citations it reports bound to each other.</summary>
public static class CitationProjectionAuthority
{
    /// <summary>The plan's evidence must be exactly the citations, in order, labelled 1..n.</summary>
    public static void Validate(ContextPlan plan, IReadOnlyList<Citation> citations)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(citations);
        if (plan.Evidence.Count != citations.Count) throw new InvalidDataException("CITATION_PLAN_MISMATCH");
        for (int i = 0; i < citations.Count; i++)
        {
            ContextEvidence evidence = plan.Evidence[i];
            Citation citation = citations[i];
            if (evidence.Label != (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                || evidence.Document != citation.Document || evidence.Line != citation.Line || evidence.Snippet != citation.Snippet)
                throw new InvalidDataException("CITATION_PLAN_MISMATCH");
        }
    }

    /// <summary>Removes citation markers from provider output that name no evidence of the plan.</summary>
    public static string Project(string output, ContextPlan plan, IReadOnlyList<Citation> citations)
    {
        Validate(plan, citations);
        var labels = plan.Evidence.Select(x => x.Label).ToHashSet(StringComparer.Ordinal);
        return Regex.Replace(output ?? string.Empty, @"\[(\d+)\]", match => labels.Contains(match.Groups[1].Value) ? match.Value : string.Empty);
    }
}
