/*
 * Holds admitted text documents in memory, each split into lines and identified by the SHA-256 of
 * its normalized text. Searches rank lines by the lowercase terms they share with the query.
 * Documents enter through AddFile, which passes through ProjectGuard, or through the internal
 * CreateDocument and Add pair. Export and Import move the whole list as a KnowledgeState, which is
 * validated on import. Terms and Snippet are shared with the semantic index, so both tokenize text
 * alike.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LanveLin.Core;

/// <summary>One admitted text source; Id is the SHA-256 of its lines, so the same content is one document.</summary>
public sealed record KnowledgeDocumentState(string Id, string DisplayName, string SourceKind, IReadOnlyList<string> Lines)
{
    public int LineCount => Lines.Count;
}

public sealed record KnowledgeState(IReadOnlyList<KnowledgeDocumentState> Documents);

public static partial class StateValidators
{
    /// <summary>
    /// Ids must be at least 10 characters long and unique under ordinal comparison, so one content
    /// cannot be imported twice.
    /// </summary>
    public static readonly Func<KnowledgeState, string?> Knowledge = value =>
        value.Documents is null
        || value.Documents.Any(x => x is null || x.Id is null || x.Id.Length < 10 || string.IsNullOrWhiteSpace(x.DisplayName) || string.IsNullOrWhiteSpace(x.SourceKind) || x.Lines is null || x.Lines.Any(l => l is null))
        || value.Documents.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != value.Documents.Count
            ? "KNOWLEDGE_STATE_INVALID" : null;
}

/// <summary>The bounded lexical Knowledge index: admitted text files as documents of lines.</summary>
public sealed class KnowledgeIndex
{
    public const long MaxFileBytes = 2_000_000;
    private readonly List<KnowledgeDocumentState> _documents = [];

    public IReadOnlyList<KnowledgeDocumentState> Documents => _documents.ToArray();
    public int DocumentCount => _documents.Count;
    /// <summary>
    /// Total lines across all documents, not the document count.
    /// </summary>
    public int Count => _documents.Sum(x => x.LineCount);

    /// <summary>Admits one bounded text file through the guard; a repeat of the same content adds nothing.</summary>
    public void AddFile(string path, string sourceKind)
    {
        var file = ProjectGuard.ValidateRegularFile(path, MaxFileBytes, ProjectGuard.KnowledgeExtensions.ToArray());
        Add(CreateDocument(file.Name, sourceKind, File.ReadAllText(file.FullName, Encoding.UTF8)));
    }

    internal void Add(KnowledgeDocumentState document)
    {
        // Deduplication is by Id, so the same content admitted under another name keeps the first
        // display name.
        if (_documents.All(x => x.Id != document.Id)) _documents.Add(document);
    }

    internal static KnowledgeDocumentState CreateDocument(string displayName, string sourceKind, string text)
    {
        if (string.IsNullOrWhiteSpace(sourceKind)) throw new InvalidDataException("KNOWLEDGE_SOURCE_KIND_INVALID");
        if (text.Contains('\0')) throw new InvalidDataException("KNOWLEDGE_FILE_NOT_TEXT");
        // Example: "a\r\nb\n\n" becomes "a\nb\n\n", then "a\nb", then ["a","b"]; empty text gives
        // a single empty line.
        string[] lines = text.ReplaceLineEndings("\n").TrimEnd('\n').Split('\n');
        // The hash covers the joined normalized lines, so CRLF and LF copies of a file get the
        // same Id.
        return new(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', lines)))), displayName, sourceKind, lines);
    }

    /// <summary>Lines ranked by how many distinct query terms they hold, then by how often; ties keep document order.</summary>
    public IReadOnlyList<Citation> Search(string query, int limit)
    {
        // A repeated query term counts once; a query with no usable terms returns nothing.
        string[] terms = Terms(query).Distinct().ToArray();
        if (terms.Length == 0) return [];
        // distinct counts the query terms present in a line, and hits counts every line term that
        // matches, so repeats raise it. For the query "alpha beta", "alpha beta" (2, 2) ranks
        // above "alpha alpha" (1, 2). The sort is stable, a limit below 1 returns one line, and
        // citation line numbers are 1-based.
        return _documents
            .SelectMany(document => document.Lines.Select((line, index) => (document, line, index, terms: Terms(line).ToArray())))
            .Select(x => (x.document, x.line, x.index, distinct: terms.Count(t => x.terms.Contains(t)), hits: x.terms.Count(terms.Contains)))
            .Where(x => x.distinct > 0)
            .OrderByDescending(x => x.distinct).ThenByDescending(x => x.hits)
            .Take(Math.Max(limit, 1))
            .Select(x => new Citation(x.document.DisplayName, x.index + 1, Snippet(x.line)))
            .ToArray();
    }

    public KnowledgeState Export() => new(_documents.ToArray());

    public void Import(KnowledgeState state)
    {
        // An invalid state throws before Clear, so the existing documents survive a refused
        // import.
        if (StateValidators.Knowledge(state) is { } refused) throw new InvalidDataException(refused);
        _documents.Clear();
        _documents.AddRange(state.Documents);
    }

    public void Clear() => _documents.Clear();

    /// <summary>
    /// Terms are runs of letters, digits or underscores; single-character terms such as "a" are
    /// dropped.
    /// </summary>
    internal static IEnumerable<string> Terms(string text) =>
        TermPattern.Matches(text.ToLowerInvariant()).Select(x => x.Value).Where(x => x.Length > 1);

    internal static string Snippet(string text)
    {
        string trimmed = text.Trim();
        // Snippets are capped at 400 characters after trimming.
        return trimmed.Length > 400 ? trimmed[..400] : trimmed;
    }

    private static readonly Regex TermPattern = new(@"[\p{L}\p{N}_]+", RegexOptions.Compiled);
}
