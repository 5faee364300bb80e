/*
 * Maps a document count and the embedding model's readiness to one Knowledge product state plus a
 * short detail line. The checks run in a fixed order: no documents, embedding model not
 * registered, model file unavailable, then the semantic index status. The first check that fails
 * decides the result.
 */
namespace LanveLin.Core;

/// <summary>State of the semantic index against the current Knowledge.</summary>
public enum KnowledgeIndexStatus { Empty, Indexing, Ready, Stale }

public enum KnowledgeProductState { Empty, LexicalOnly, Indexing, Hybrid, StaleRebuildRequired }

public sealed record KnowledgeHealthInput(int Documents, bool EmbeddingRegistered, bool EmbeddingArtifactReady, KnowledgeIndexStatus Semantic);

public sealed record KnowledgeHealthSnapshot(KnowledgeProductState State, string Detail);

public static class KnowledgeHealthEvaluator
{
    public static KnowledgeHealthSnapshot Evaluate(KnowledgeHealthInput input)
    {
        string sources = $"{input.Documents} source(s)";
        // A zero or negative count is Empty whatever the embedding state.
        if (input.Documents <= 0) return new(KnowledgeProductState.Empty, "no Knowledge sources admitted");
        if (!input.EmbeddingRegistered) return new(KnowledgeProductState.LexicalOnly, sources + " • embedding model not set up");
        if (!input.EmbeddingArtifactReady) return new(KnowledgeProductState.LexicalOnly, sources + " • embedding model file unavailable");
        // Documents exist at this point, so an Empty or Stale index both map to
        // StaleRebuildRequired.
        return input.Semantic switch
        {
            KnowledgeIndexStatus.Ready => new(KnowledgeProductState.Hybrid, sources + " • semantic index matches current Knowledge"),
            KnowledgeIndexStatus.Indexing => new(KnowledgeProductState.Indexing, sources + " • semantic index building"),
            _ => new(KnowledgeProductState.StaleRebuildRequired, sources + " • semantic index missing or built from other Knowledge")
        };
    }
}
