namespace LanveLin.Core;

/// <summary>One retrieved line of workspace evidence.</summary>
public sealed record Citation(string Document, int Line, string Snippet);

/// <summary>A citation with the label the request prompt cites it by.</summary>
public sealed record ContextEvidence(string Label, string Document, int Line, string Snippet);

public sealed record ChatEntry(string Role, string Text);

public sealed record ConversationRecord(string Id, string Title, IReadOnlyList<ChatEntry> Entries, DateTimeOffset UpdatedUtc);

public interface IWorkspaceRetrievalProvider
{
    string Mode { get; }

    Task<IReadOnlyList<Citation>> RetrieveAsync(string query, int limit, CancellationToken ct);
}

/// <summary>Turns text into a vector; ModelId names the embedding model the vectors belong to.</summary>
public interface IEmbeddingProvider
{
    string ModelId { get; }

    Task<float[]> EmbedAsync(string text, CancellationToken ct);
}
