/*
 * Offers three retrieval providers behind one citation interface: lexical search over the
 * knowledge index, hybrid semantic search turned into citations, and a selector that uses semantic
 * retrieval when it is present and ready and lexical retrieval otherwise. The lexical and hybrid
 * providers clamp the limit to 1 to 10 and return nothing for a blank query.
 */
namespace LanveLin.Core;

/// <summary>Deterministic lexical retrieval over the existing bounded knowledge index.</summary>
public sealed class LexicalWorkspaceRetrievalProvider : IWorkspaceRetrievalProvider
{
    private readonly KnowledgeIndex _knowledge;

    public string Mode => "lexical";

    public LexicalWorkspaceRetrievalProvider(KnowledgeIndex knowledge)
    {
        _knowledge = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
    }

    public Task<IReadOnlyList<Citation>> RetrieveAsync(string query, int limit, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A blank query returns an empty list and skips the index search.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Task.FromResult<IReadOnlyList<Citation>>(Array.Empty<Citation>());
        }
        return Task.FromResult<IReadOnlyList<Citation>>(_knowledge.Search(query, Math.Clamp(limit, 1, 10)));
    }
}

/// <summary>Adapts the hybrid semantic index to the generation citation contract.</summary>
public sealed class HybridWorkspaceRetrievalProvider : IWorkspaceRetrievalProvider
{
    private readonly KnowledgeIntelligenceIndex _knowledge;
    private readonly IEmbeddingProvider _provider;

    public string Mode => "hybrid-semantic";

    public HybridWorkspaceRetrievalProvider(KnowledgeIntelligenceIndex knowledge, IEmbeddingProvider provider)
    {
        _knowledge = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public async Task<IReadOnlyList<Citation>> RetrieveAsync(string query, int limit, CancellationToken ct)
    {
        // The token is not checked up front here; it is passed to the hybrid search instead.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<Citation>();
        }
        IReadOnlyList<RetrievalEvidence> evidence = await _knowledge.SearchHybridAsync(
            query,
            _provider,
            Math.Clamp(limit, 1, 10),
            ct);
        // Only the first line of each evidence range becomes the citation line.
        return evidence
            .Select(item => new Citation(item.Document, item.LineStart, item.Snippet))
            .ToArray();
    }
}

/// <summary>Chooses semantic retrieval when it is ready and otherwise falls back to lexical retrieval.</summary>
public sealed class FailClosedWorkspaceRetrievalProvider : IWorkspaceRetrievalProvider
{
    private readonly IWorkspaceRetrievalProvider _lexical;
    private readonly IWorkspaceRetrievalProvider? _semantic;
    private readonly Func<bool> _semanticReady;

    /// <summary>Reports the mode that the deterministic selector can actually use at this moment.</summary>
    public string Mode => _semantic is not null && _semanticReady() ? _semantic.Mode : _lexical.Mode;

    public FailClosedWorkspaceRetrievalProvider(
        IWorkspaceRetrievalProvider lexical,
        IWorkspaceRetrievalProvider? semantic,
        Func<bool>? semanticReady = null)
    {
        _lexical = lexical ?? throw new ArgumentNullException(nameof(lexical));
        _semantic = semantic;
        // Without a readiness callback, semantic retrieval counts as ready whenever a semantic
        // provider was given.
        _semanticReady = semanticReady ?? (() => semantic is not null);
    }

    public Task<IReadOnlyList<Citation>> RetrieveAsync(string query, int limit, CancellationToken ct)
    {
        // Readiness is checked again on every call, and Mode checks it separately, so Mode read
        // just before a call can name a different provider if readiness changes in between.
        IWorkspaceRetrievalProvider provider = _semantic is not null && _semanticReady() ? _semantic : _lexical;
        return provider.RetrieveAsync(query, limit, ct);
    }
}
