/*
 * Builds an in-memory vector index by embedding eight-line chunks of Knowledge documents through
 * an IEmbeddingProvider. For a query, each chunk scores 0.7 × cosine similarity plus 0.3 × the
 * share of query terms it contains. The constructor requires every chunk vector to have one length
 * and finite values. SearchHybridAsync requires the query vector to match that length, so building
 * and querying must use embeddings of the same size.
 */
using System.IO;

namespace LanveLin.Core;

public sealed record RetrievalEvidence(string Document, int LineStart, int LineEnd, string Snippet, double Score);

/// <summary>A run of document lines and its embedding vector.</summary>
public sealed record KnowledgeChunk(string Document, int LineStart, int LineEnd, string Text, float[] Vector);

/// <summary>Embedded chunks of the Knowledge documents, searched by vector similarity combined with lexical overlap.</summary>
public sealed class KnowledgeIntelligenceIndex
{
    public const int ChunkLines = 8;
    private const double VectorWeight = 0.7;

    public KnowledgeIntelligenceIndex(IReadOnlyList<KnowledgeChunk> chunks)
    {
        Chunks = chunks?.ToArray() ?? throw new ArgumentNullException(nameof(chunks));
        // The dimension comes from the first chunk; an empty index has 0.
        Dimensions = Chunks.Count == 0 ? 0 : Chunks[0].Vector.Length;
        if (Chunks.Any(x => x.Vector is null || x.Vector.Length != Dimensions || x.Vector.Any(v => !float.IsFinite(v))))
            throw new InvalidDataException("EMBEDDING_DIMENSIONS_INCONSISTENT");
    }

    public IReadOnlyList<KnowledgeChunk> Chunks { get; }
    public int Dimensions { get; }

    /// <summary>Embeds every non-blank run of up to eight lines of each document.</summary>
    public static async Task<KnowledgeIntelligenceIndex> BuildAsync(KnowledgeState state, IEmbeddingProvider provider, CancellationToken ct)
    {
        var chunks = new List<KnowledgeChunk>();
        foreach (var document in state.Documents)
        {
            // Windows are fixed at eight lines, so 20 lines give chunks 1–8, 9–16 and 17–20. A
            // blank window is skipped but does not shift the numbering of later chunks.
            for (int start = 0; start < document.LineCount; start += ChunkLines)
            {
                ct.ThrowIfCancellationRequested();
                var lines = document.Lines.Skip(start).Take(ChunkLines).ToArray();
                string text = string.Join('\n', lines).Trim();
                if (text.Length == 0) continue;
                // Each chunk is embedded one at a time, and cancellation is checked before each
                // call.
                chunks.Add(new(document.DisplayName, start + 1, start + lines.Length, text, await provider.EmbedAsync(text, ct)));
            }
        }
        return new KnowledgeIntelligenceIndex(chunks);
    }

    public async Task<IReadOnlyList<RetrievalEvidence>> SearchHybridAsync(string query, IEmbeddingProvider provider, int limit, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A blank query or an empty index returns nothing without calling the provider.
        if (string.IsNullOrWhiteSpace(query) || Chunks.Count == 0) return [];
        float[] vector = await provider.EmbedAsync(query, ct);
        if (vector.Length != Dimensions) throw new InvalidDataException("EMBEDDING_DIMENSIONS_MISMATCH");
        string[] terms = KnowledgeIndex.Terms(query).Distinct().ToArray();
        return Chunks
            .Select(chunk =>
            {
                var chunkTerms = KnowledgeIndex.Terms(chunk.Text).ToHashSet();
                // Example: query terms {cache, size} and a chunk holding only "cache" give lexical
                // 0.5; with cosine 0.4 the score is 0.28 + 0.15 = 0.43.
                double lexical = terms.Length == 0 ? 0 : terms.Count(chunkTerms.Contains) / (double)terms.Length;
                // Chunks that score zero or below are dropped, the rest are sorted best first, a
                // limit below 1 returns one, and snippets are capped at 600 characters.
                return (chunk, score: VectorWeight * Cosine(vector, chunk.Vector) + (1 - VectorWeight) * lexical);
            })
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .Take(Math.Max(limit, 1))
            .Select(x => new RetrievalEvidence(x.chunk.Document, x.chunk.LineStart, x.chunk.LineEnd, x.chunk.Text.Length > 600 ? x.chunk.Text[..600] : x.chunk.Text, x.score))
            .ToArray();
    }

    private static double Cosine(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < a.Length; i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
        // A zero vector scores 0 instead of dividing by zero; the loop relies on both vectors
        // having the length the dimension checks enforce.
        return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
    }
}
