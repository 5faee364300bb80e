/*
 * Collects the files, Knowledge documents and images attached to one request. Each is staged with
 * an id, size, provenance and hash, and readable text is captured as a document at staging time.
 * Images are staged as unavailable with no text, and EnsureReadyForGeneration refuses to proceed
 * while any remain. Retrieval wraps a copy of the staged list: its provider searches each staged
 * document on its own, falls back to a citation of the first non-blank line when nothing matches,
 * and puts those citations ahead of the base provider's within a limit of at most ten.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LanveLin.Core;

public enum ContextIntakeKind { File, ProjectFile, Knowledge, Image }

public enum ContextIntakeState { Ready, Unavailable }

public sealed record ContextIntakeItem(
    string Id,
    string DisplayName,
    ContextIntakeKind Kind,
    ContextIntakeState State,
    long Bytes,
    string Provenance,
    string? ContentSha256,
    bool RequiresVision,
    bool VisionAvailable);

/// <summary>One staged item with the text captured when it was staged (none for an item the route cannot read).</summary>
public sealed record StagedContextSource(ContextIntakeItem Item, KnowledgeDocumentState? Content);

/// <summary>Files, project files, Knowledge sources and images attached to one request; local only.</summary>
public sealed class RequestContextIntake
{
    /// <summary>
    /// Text intake accepts the Knowledge extensions plus .bat.
    /// </summary>
    private static readonly string[] TextExtensions = [.. ProjectGuard.KnowledgeExtensions, ".bat"];
    private static readonly string[] VisualExtensions = [".png", ".jpg", ".jpeg", ".webp"];
    /// <summary>
    /// Images may be up to 20,000,000 bytes; text files use KnowledgeIndex.MaxFileBytes instead.
    /// </summary>
    private const long MaxVisualBytes = 20_000_000;
    private readonly List<StagedContextSource> _sources = [];

    public IReadOnlyList<StagedContextSource> Sources => _sources.ToArray();
    public int Count => _sources.Count;

    public StagedContextSource StageTextFile(string path, ContextIntakeKind kind, string sourceKind, string provenance)
    {
        // Validation refuses missing files, links on the path, unlisted extensions and oversized
        // files before anything is read.
        var file = ProjectGuard.ValidateRegularFile(path, KnowledgeIndex.MaxFileBytes, TextExtensions);
        var document = KnowledgeIndex.CreateDocument(file.Name, sourceKind, File.ReadAllText(file.FullName, Encoding.UTF8));
        // The hash covers the raw file bytes rather than the decoded text and is stored as
        // lowercase hex.
        string sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file.FullName)));
        return Stage(new(NewId(), file.Name, kind, ContextIntakeState.Ready, file.Length, provenance, sha, false, false), document);
    }

    public StagedContextSource StageKnowledge(KnowledgeDocumentState document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Size is the UTF-8 byte count of the lines joined with newlines, because a Knowledge
        // document has no file length here.
        long bytes = Encoding.UTF8.GetByteCount(string.Join('\n', document.Lines));
        return Stage(new(NewId(), document.DisplayName, ContextIntakeKind.Knowledge, ContextIntakeState.Ready, bytes, "Knowledge source • " + document.SourceKind, document.Id, false, false), document);
    }

    /// <summary>Stages an image the current route cannot analyze; it blocks generation until removed.</summary>
    public StagedContextSource StageUnavailableVisual(string path, ContextIntakeKind kind, string provenance)
    {
        var file = ProjectGuard.ValidateRegularFile(path, MaxVisualBytes, VisualExtensions);
        string sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file.FullName)));
        // No content is captured: the item is Unavailable, needs vision and records vision as not
        // available.
        return Stage(new(NewId(), file.Name, kind, ContextIntakeState.Unavailable, file.Length, provenance, sha, true, false), null);
    }

    public StagedContextSource Get(string id) =>
        _sources.FirstOrDefault(x => x.Item.Id == id) ?? throw new KeyNotFoundException("CONTEXT_ITEM_NOT_FOUND");

    public bool Remove(string id) => _sources.RemoveAll(x => x.Item.Id == id) > 0;

    public void Clear() => _sources.Clear();

    /// <summary>
    /// Returns a copy, so later staging or removal does not alter a provider or saved capture that
    /// already holds it.
    /// </summary>
    public IReadOnlyList<StagedContextSource> CaptureSources() => _sources.ToArray();

    /// <summary>Replays captured sources; a ready item without its captured text is refused and nothing changes.</summary>
    public void ReplaceSources(IReadOnlyList<StagedContextSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Every item is checked before the list is cleared, so a null entry or a ready item
        // without text leaves the current list untouched; unavailable items may lack text.
        if (sources.Any(x => x?.Item is null || (x.Item.State == ContextIntakeState.Ready && x.Content is null)))
            throw new InvalidDataException("CONTEXT_SOURCE_INVALID");
        _sources.Clear();
        _sources.AddRange(sources);
    }

    public void EnsureReadyForGeneration()
    {
        // Any unavailable item blocks generation, so an attached image must be removed first.
        if (_sources.Any(x => x.Item.State != ContextIntakeState.Ready))
            throw new InvalidOperationException("CONTEXT_INTAKE_ITEM_UNAVAILABLE");
    }

    /// <summary>Staged evidence first, then the base provider's, within the request's limit.</summary>
    public IWorkspaceRetrievalProvider WrapRetrieval(IWorkspaceRetrievalProvider baseRetrieval) =>
        new StagedContextRetrievalProvider(CaptureSources(), baseRetrieval ?? throw new ArgumentNullException(nameof(baseRetrieval)));

    /// <summary>Only the staged sources: what an external route may receive.</summary>
    public IWorkspaceRetrievalProvider ExternalRequestRetrieval() => new StagedContextRetrievalProvider(CaptureSources(), null);

    private StagedContextSource Stage(ContextIntakeItem item, KnowledgeDocumentState? content)
    {
        var source = new StagedContextSource(item, content);
        _sources.Add(source);
        return source;
    }

    /// <summary>
    /// Ids are ctx- plus the first 12 hex digits of a new GUID.
    /// </summary>
    private static string NewId() => "ctx-" + Guid.NewGuid().ToString("N")[..12];

    private sealed class StagedContextRetrievalProvider(IReadOnlyList<StagedContextSource> sources, IWorkspaceRetrievalProvider? baseRetrieval) : IWorkspaceRetrievalProvider
    {
        /// <summary>
        /// Names the combined mode, for example request-context+ followed by the base provider's
        /// mode.
        /// </summary>
        public string Mode => baseRetrieval is null ? "request-context" : "request-context+" + baseRetrieval.Mode;

        public async Task<IReadOnlyList<Citation>> RetrieveAsync(string query, int limit, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // A limit of 25 becomes 10, and 0 becomes 1.
            int bounded = Math.Clamp(limit, 1, 10);
            var staged = new List<Citation>();
            // The share divides by all staged items, images included: with a bound of 10 and 3
            // items, each document gets 3 hits, and with 12 items the quotient 0 is raised to 1.
            int perSource = Math.Max(1, bounded / Math.Max(1, sources.Count));
            foreach (var document in sources.Select(x => x.Content).OfType<KnowledgeDocumentState>())
            {
                // An attached source is evidence even when no query term matches it: its first non-blank line stands for it.
                var index = new KnowledgeIndex();
                // Each document gets its own index, so its hits do not compete with other staged
                // documents.
                index.Add(document);
                var hits = index.Search(query, perSource);
                int first = document.Lines.ToList().FindIndex(x => !string.IsNullOrWhiteSpace(x));
                // Without hits, the first non-blank line is cited with a line number counted from
                // 1; a document with only blank lines adds nothing.
                staged.AddRange(hits.Count > 0 || first < 0 ? hits : [new Citation(document.DisplayName, first + 1, KnowledgeIndex.Snippet(document.Lines[first]))]);
            }
            // The base provider is asked for the full bound, not what remains after the staged
            // citations.
            var baseHits = baseRetrieval is null ? [] : await baseRetrieval.RetrieveAsync(query, bounded, ct);
            // Staged citations come first, duplicates are dropped by default equality, and Take
            // trims to the bound: with a bound of 4, three staged and four base hits yield the
            // three staged plus the first base one.
            return staged.Concat(baseHits).Distinct().Take(bounded).ToArray();
        }
    }
}
