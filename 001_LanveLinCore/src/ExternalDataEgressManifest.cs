using System.Text.Json;

namespace LanveLin.Core;

/// <summary>One piece of context that leaves the machine: where it came from and a hash of its exact text.</summary>
public sealed record ExternalDataEgressItem(string Source, string Locator, long Size, string Sha256);

/// <summary>
/// What one connected request sends: the request text and each context item, bound to the
/// provider and model. ManifestSha256 covers exactly that payload, so any change to what is sent
/// gives a different approval subject.
/// </summary>
public sealed record ExternalDataEgressManifest(string ProviderId, string ModelId, int RequestCharacters, IReadOnlyList<ExternalDataEgressItem> Items, string ManifestSha256)
{
    /// <summary>Attached context travels as the intake items' captured content, identified by its hash.</summary>
    public static ExternalDataEgressManifest Create(string providerId, string modelId, string request, IReadOnlyList<ContextIntakeItem> items) =>
        Build(providerId, modelId, request, items.Select(x => new ExternalDataEgressItem(x.DisplayName, x.Kind + ":" + x.Provenance, x.Bytes, x.ContentSha256 ?? throw new InvalidDataException("EGRESS_MANIFEST_ITEM_UNHASHED"))));

    public static ExternalDataEgressManifest CreateFromCitations(string providerId, string modelId, string prompt, IReadOnlyList<Citation> citations) =>
        Build(providerId, modelId, prompt, citations.Select(x => new ExternalDataEgressItem(x.Document, "line " + x.Line.ToString(System.Globalization.CultureInfo.InvariantCulture), x.Snippet.Length, ConnectedProviderGateway.Sha256(x.Snippet))));

    public string HumanSummary()
    {
        var sources = Items.Select(x => x.Source).Distinct(StringComparer.Ordinal).ToArray();
        return $"Send to {ProviderId} / {ModelId}: the request ({RequestCharacters} characters)"
            + (Items.Count == 0 ? " with no attached context" : $" and {Items.Count} context item(s) from {sources.Length} source(s): {string.Join(", ", sources.Take(5))}{(sources.Length > 5 ? ", …" : "")}")
            + $". Manifest {ManifestSha256[..16]}.";
    }

    private static ExternalDataEgressManifest Build(string providerId, string modelId, string request, IEnumerable<ExternalDataEgressItem> items)
    {
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(modelId)) throw new InvalidDataException("EGRESS_MANIFEST_ROUTE_INVALID");
        if (string.IsNullOrWhiteSpace(request)) throw new InvalidDataException("EGRESS_MANIFEST_REQUEST_INVALID");
        var payload = items.ToArray();
        var canonical = JsonSerializer.Serialize(new { providerId, modelId, request, items = payload });
        return new(providerId, modelId, request.Length, payload, ConnectedProviderGateway.Sha256(canonical));
    }
}
