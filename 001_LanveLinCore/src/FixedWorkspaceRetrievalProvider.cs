/*
 * Serves a fixed list of citations that ignores the query, for use where retrieval should return
 * the same known evidence. The constructor copies and checks the list once, and RetrieveAsync
 * returns its first few entries.
 */
using System.IO;

namespace LanveLin.Core;

/// <summary>Immutable evidence fixture that returns a fixed, bounded set of citations.</summary>
public sealed class FixedWorkspaceRetrievalProvider : IWorkspaceRetrievalProvider
{
    private readonly IReadOnlyList<Citation> _citations;

    public FixedWorkspaceRetrievalProvider(
        IReadOnlyList<Citation> citations,
        string mode = "fixed-evidence")
    {
        // Copying the list means later changes to the caller's list do not change what is served.
        var copy = citations?.ToArray() ?? throw new ArgumentNullException(nameof(citations));
        _citations = copy;
        // The 80-character limit applies to the untrimmed text, and Mode stores it trimmed.
        if (string.IsNullOrWhiteSpace(mode) || mode.Length > 80) throw new InvalidDataException("FIXED_RETRIEVAL_MODE_INVALID");
        Mode = mode.Trim();
        if (_citations.Count > 20) throw new InvalidDataException("FIXED_RETRIEVAL_TOO_MANY_CITATIONS");
        if (_citations.Any(x => string.IsNullOrWhiteSpace(x.Document) || x.Line < 1)) throw new InvalidDataException("FIXED_RETRIEVAL_CITATION_INVALID");
    }

    /// <summary>Immutable fixture mode label.</summary>
    public string Mode { get; }

    public Task<IReadOnlyList<Citation>> RetrieveAsync(string query, int limit, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The limit is forced into 1 to 10, so 0 yields one citation and 50 yields at most ten.
        int boundedLimit = Math.Clamp(limit, 1, 10);
        return Task.FromResult<IReadOnlyList<Citation>>(_citations.Take(boundedLimit).ToArray());
    }
}
