using System.IO;

namespace LanveLin.Core;

public enum ExtensionKind { Mcp, Ollama, OpenAiCompatible }

/// <summary>Configuration is as far as this coordinator goes: nothing here qualifies or enables an extension.</summary>
public enum ExtensionState { NotConfigured, Configured, Disabled }

public sealed record ExtensionConfiguration(
    string Id,
    string DisplayName,
    ExtensionKind Kind,
    Uri Endpoint,
    bool LoopbackOnly,
    string? CredentialReference,
    ExtensionState State,
    string ClaimBoundary);

/// <summary>The extension studio's governed MCP, Ollama and OpenAI-compatible endpoint configurations, persisted.</summary>
public sealed class ExtensionLifecycleCoordinator
{
    public const string FileName = "extensions.json";
    private const string Kind = "extension-lifecycle";
    private const string Unqualified = "Not configured; no endpoint is contacted, qualified or enabled.";
    private readonly StateStore _store;

    private static readonly ExtensionConfiguration[] Seeds =
    [
        new("extension.mcp", "MCP server", ExtensionKind.Mcp, new Uri("http://127.0.0.1:3000/"), true, null, ExtensionState.NotConfigured, Unqualified),
        new("extension.ollama", "Ollama", ExtensionKind.Ollama, new Uri("http://127.0.0.1:11434/"), true, null, ExtensionState.NotConfigured, Unqualified),
        new("extension.openai-compatible", "OpenAI-compatible endpoint", ExtensionKind.OpenAiCompatible, new Uri("http://127.0.0.1:8080/v1/"), false, null, ExtensionState.NotConfigured, Unqualified)
    ];

    public ExtensionLifecycleCoordinator(StateStore store)
    {
        _store = store;
        var saved = store.Load<ExtensionConfiguration[]>(FileName, Kind, Validate).Value ?? [];
        Items = Seeds.Select(seed => saved.FirstOrDefault(x => x.Id == seed.Id) ?? seed).ToArray();
    }

    public IReadOnlyList<ExtensionConfiguration> Items { get; private set; }

    public ExtensionConfiguration Configure(string id, string displayName, ExtensionKind kind, Uri endpoint, bool loopbackOnly, string? credentialReference, string claimBoundary)
    {
        Find(id);
        if (!endpoint.IsAbsoluteUri || endpoint.Scheme is not ("http" or "https")) throw new InvalidDataException("EXTENSION_ENDPOINT_INVALID");
        if (loopbackOnly && !endpoint.IsLoopback) throw new InvalidDataException("EXTENSION_ENDPOINT_NOT_LOOPBACK");
        var updated = new ExtensionConfiguration(id, displayName, kind, endpoint, loopbackOnly, credentialReference, ExtensionState.Configured, claimBoundary);
        Replace(updated);
        return updated;
    }

    public void Disable(string id) => Replace(Find(id) with { State = ExtensionState.Disabled });

    private ExtensionConfiguration Find(string id) => Items.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("EXTENSION_UNKNOWN");

    private void Replace(ExtensionConfiguration item)
    {
        var items = Items.Select(x => x.Id == item.Id ? item : x).ToArray();
        _store.Save(FileName, Kind, items, Validate);
        Items = items;
    }

    private static string? Validate(ExtensionConfiguration[] items) =>
        items.Any(x => string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.DisplayName) || x.Endpoint is null || !x.Endpoint.IsAbsoluteUri)
            ? "EXTENSION_STATE_INVALID" : null;
}
