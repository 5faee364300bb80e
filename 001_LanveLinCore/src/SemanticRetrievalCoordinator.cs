/*
 * Keeps semantic retrieval tied to the exact document set and embedding model its vectors came
 * from, and falls back to lexical search otherwise. Synchronize records the current documents and
 * their fingerprint. BuildEmbeddingsAsync, or RestoreCachedIndex followed by
 * AttachProviderToCachedIndex, installs an index stamped with the fingerprint it was built for.
 * Every query builds a fresh selector, so a later Synchronize takes effect on the next call.
 * EmbeddingIndexStore persists the vectors through StateStore under its own kind and a validator,
 * so a malformed or foreign file loads as Held and is never used.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LanveLin.Core;

/// <summary>
/// Stale covers both a different embedding model and changed documents; Held covers every load that
/// produced no value, including unreadable files.
/// </summary>
public enum EmbeddingIndexLoadStatus { Loaded, Missing, Stale, Held }

public sealed record EmbeddingIndexLoadResult(EmbeddingIndexLoadStatus Status, KnowledgeIntelligenceIndex? Index, string DiagnosticCode);

/// <summary>Persisted vectors, bound to the Knowledge fingerprint and the embedding model they were built from.</summary>
public sealed record EmbeddingIndexSnapshot(string Fingerprint, string ModelId, IReadOnlyList<KnowledgeChunk> Chunks);

/// <summary>The semantic index file under the state root.</summary>
public sealed class EmbeddingIndexStore(StateStore state)
{
    public const string FileName = "semantic-index-v2.json";
    private const string Kind = "semantic-index";

    /// <summary>
    /// All vectors must share the first chunk's length: with a first vector of length 4, any chunk
    /// of length 3 makes the whole snapshot invalid. Chunks also need a document name, a line range
    /// starting at 1 or later with end not before start, and non-null text.
    /// </summary>
    private static readonly Func<EmbeddingIndexSnapshot, string?> Validator = value =>
        string.IsNullOrWhiteSpace(value.Fingerprint) || string.IsNullOrWhiteSpace(value.ModelId) || value.Chunks is not { Count: > 0 }
        || value.Chunks.Any(x => x is null || string.IsNullOrWhiteSpace(x.Document) || x.LineStart < 1 || x.LineEnd < x.LineStart || x.Text is null || x.Vector is not { Length: > 0 } || x.Vector.Length != value.Chunks[0].Vector?.Length)
            ? "EMBEDDING_INDEX_INVALID" : null;

    /// <summary>
    /// The validator runs before writing, so an invalid snapshot throws InvalidDataException and
    /// the existing file stays as it was.
    /// </summary>
    public void Save(EmbeddingIndexSnapshot snapshot) => state.Save(FileName, Kind, snapshot, Validator);

    public StateLoadResult<EmbeddingIndexSnapshot> Load() => state.Load(FileName, Kind, Validator);

    public void Delete() => state.Delete(FileName);
}

/// <summary>
/// The workspace retrieval the app asks: hybrid semantic retrieval while a current index and its embedding
/// provider are attached, lexical retrieval over the Knowledge index otherwise.
/// </summary>
public sealed class SemanticRetrievalCoordinator : IWorkspaceRetrievalProvider
{
    private readonly LexicalWorkspaceRetrievalProvider _lexical;
    private readonly string _embeddingModelId;
    /// <summary>
    /// Starts as an empty document set, so SemanticStatus reads Empty until the first Synchronize.
    /// </summary>
    private KnowledgeState _state = new([]);
    private string _fingerprint = Fingerprint(new([]));
    /// <summary>
    /// The index can outlive the documents it describes; _indexFingerprint records which document
    /// set it belongs to, and CachedIndexReady compares that with _fingerprint.
    /// </summary>
    private KnowledgeIntelligenceIndex? _index;
    private string? _indexFingerprint;
    /// <summary>
    /// Null after a restore, so stored vectors do not serve until a verified provider is attached.
    /// </summary>
    private IEmbeddingProvider? _provider;
    private bool _building;

    /// <param name="embeddingModelId">The identity the verified embedding provider reports; stored vectors of any other model are stale.</param>
    public SemanticRetrievalCoordinator(KnowledgeIndex knowledge, string embeddingModelId = ModelRegistryV2.EmbeddingModelId)
    {
        _lexical = new LexicalWorkspaceRetrievalProvider(knowledge);
        if (string.IsNullOrWhiteSpace(embeddingModelId)) throw new ArgumentException("EMBEDDING_MODEL_ID_INVALID", nameof(embeddingModelId));
        _embeddingModelId = embeddingModelId;
    }

    /// <summary>
    /// After Synchronize with different documents this turns false without discarding _index, so
    /// switching back to the same documents makes it true again.
    /// </summary>
    public bool CachedIndexReady => _index is not null && _indexFingerprint == _fingerprint;
    public bool SemanticReady => CachedIndexReady && _provider is not null;
    public int EmbeddingDimensions => _index?.Dimensions ?? 0;

    /// <summary>
    /// Order matters: no documents reads Empty even during a build, and a running build reads
    /// Indexing even when an older index is still current.
    /// </summary>
    public KnowledgeIndexStatus SemanticStatus =>
        _state.Documents.Count == 0 ? KnowledgeIndexStatus.Empty
        : _building ? KnowledgeIndexStatus.Indexing
        : CachedIndexReady ? KnowledgeIndexStatus.Ready
        : KnowledgeIndexStatus.Stale;

    public string Mode => Selector().Mode;

    /// <summary>
    /// The selector is given the hybrid provider only when both an index and a provider exist, plus
    /// a gate that reads SemanticReady, so a stale index still carries a hybrid provider but the
    /// gate reads false.
    /// </summary>
    public Task<IReadOnlyList<Citation>> RetrieveAsync(string query, int limit, CancellationToken ct) => Selector().RetrieveAsync(query, limit, ct);

    /// <summary>Binds the coordinator to the current documents; vectors built from other documents stop serving.</summary>
    public void Synchronize(KnowledgeState state)
    {
        // A null state throws ArgumentNullException; a state the Knowledge validator refuses
        // throws InvalidDataException carrying its code, and nothing is changed.
        if (StateValidators.Knowledge(state ?? throw new ArgumentNullException(nameof(state))) is { } refused) throw new InvalidDataException(refused);
        _state = state;
        _fingerprint = Fingerprint(state);
    }

    public async Task BuildEmbeddingsAsync(IEmbeddingProvider provider, CancellationToken ct)
    {
        RequireModel(provider);
        if (_state.Documents.Count == 0) throw new InvalidOperationException("KNOWLEDGE_EMPTY");
        if (_building) throw new InvalidOperationException("EMBEDDING_INDEX_BUILD_RUNNING");
        (KnowledgeState state, string fingerprint) = (_state, _fingerprint);
        _building = true;
        try
        {
            // On failure or cancellation the previous index and provider stay in place, and the
            // finally block still clears the building flag.
            var index = await KnowledgeIntelligenceIndex.BuildAsync(state, provider, ct);
            (_index, _indexFingerprint, _provider) = (index, fingerprint, provider);
        }
        finally { _building = false; }
    }

    public void PersistCachedIndex(EmbeddingIndexStore store)
    {
        if (!CachedIndexReady) throw new InvalidOperationException("EMBEDDING_INDEX_NOT_READY");
        // Readiness guarantees _fingerprint equals the index's fingerprint; the model id stored is
        // the coordinator's, which RequireModel keeps equal to the provider's.
        store.Save(new EmbeddingIndexSnapshot(_fingerprint, _embeddingModelId, _index!.Chunks));
    }

    /// <summary>Loads stored vectors only when they match the synchronized documents and this embedding model.</summary>
    public EmbeddingIndexLoadResult RestoreCachedIndex(EmbeddingIndexStore store)
    {
        var loaded = store.Load();
        if (loaded.Status == StateLoadStatus.Missing) return new(EmbeddingIndexLoadStatus.Missing, null, "EMBEDDING_INDEX_MISSING");
        // A load problem keeps its StateStore code behind the prefix, for example
        // STATE_KIND_MISMATCH becomes EMBEDDING_INDEX_STATE_KIND_MISMATCH.
        if (loaded.Value is not { } snapshot) return new(EmbeddingIndexLoadStatus.Held, null, "EMBEDDING_INDEX_" + loaded.DiagnosticCode);
        // The model is checked before the documents, and a Stale result leaves any index already
        // in memory untouched.
        if (snapshot.ModelId != _embeddingModelId) return new(EmbeddingIndexLoadStatus.Stale, null, "EMBEDDING_INDEX_MODEL_MISMATCH");
        if (snapshot.Fingerprint != _fingerprint) return new(EmbeddingIndexLoadStatus.Stale, null, "EMBEDDING_INDEX_KNOWLEDGE_CHANGED");
        var index = new KnowledgeIntelligenceIndex(snapshot.Chunks);
        // A restored index serves only once a running embedding provider is attached to it.
        (_index, _indexFingerprint, _provider) = (index, snapshot.Fingerprint, null);
        return new(EmbeddingIndexLoadStatus.Loaded, index, "EMBEDDING_INDEX_LOADED");
    }

    public void AttachProviderToCachedIndex(IEmbeddingProvider provider)
    {
        // Requires a matching model first, then a current index, so this only succeeds after a
        // successful restore or build for the synchronized documents.
        RequireModel(provider);
        if (!CachedIndexReady) throw new InvalidOperationException("EMBEDDING_INDEX_NOT_READY");
        _provider = provider;
    }

    private FailClosedWorkspaceRetrievalProvider Selector() =>
        new(_lexical, _index is not null && _provider is not null ? new HybridWorkspaceRetrievalProvider(_index, _provider) : null, () => SemanticReady);

    private void RequireModel(IEmbeddingProvider provider)
    {
        if ((provider ?? throw new ArgumentNullException(nameof(provider))).ModelId != _embeddingModelId)
            throw new InvalidDataException("EMBEDDING_MODEL_IDENTITY_MISMATCH");
    }

    /// <summary>
    /// Hashes only ids and display names in list order: documents (a, A.md) and (b, B.md) hash the
    /// text "a\tA.md\nb\tB.md". Reordering or renaming changes the fingerprint; changed content
    /// under the same id and name does not.
    /// </summary>
    private static string Fingerprint(KnowledgeState state) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', state.Documents.Select(x => x.Id + "\t" + x.DisplayName)))));
}
