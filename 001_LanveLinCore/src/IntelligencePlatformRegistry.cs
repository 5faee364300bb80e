namespace LanveLin.Core;

public enum ProviderConfigurationState { Unconfigured, Configured, Active }

public sealed record IntelligenceProviderRecord(string Id, ProviderConfigurationState State);

public sealed record IntelligencePlatformState(IReadOnlyList<ModelDescriptorV2> Models, IReadOnlyList<IntelligenceProviderRecord> Providers, string? PreferredChatModelId, string? PreferredProviderId);

/// <summary>
/// The Intelligence registry: the local models and providers the product knows and the preferred
/// chat selection, persisted in intelligence-platform-v2.json; seeded with the pinned models and
/// the pinned llama.cpp provider.
/// </summary>
public sealed class IntelligencePlatformRegistry
{
    private const string File = "intelligence-platform-v2.json", Kind = "intelligence-platform";
    private static readonly Func<IntelligencePlatformState, string?> Validator = value =>
        value.Models.All(x => !string.IsNullOrWhiteSpace(x.Id)) && value.Models.DistinctBy(x => x.Id.ToLowerInvariant()).Count() == value.Models.Count
        && value.Providers.All(x => !string.IsNullOrWhiteSpace(x.Id)) && value.Providers.DistinctBy(x => x.Id.ToLowerInvariant()).Count() == value.Providers.Count
            ? null : "INTELLIGENCE_PLATFORM_INVALID";
    private readonly StateStore _store;
    private readonly List<ModelDescriptorV2> _models;
    private readonly List<IntelligenceProviderRecord> _providers;

    public IntelligencePlatformRegistry(StateStore store)
    {
        _store = store;
        var loaded = store.Load(File, Kind, Validator).Value;
        var pinned = new ModelRegistryV2();
        _models = [.. loaded?.Models ?? [pinned.Get(ModelRegistryV2.ChatModelId)!, pinned.Get(ModelRegistryV2.EmbeddingModelId)!]];
        _providers = [.. loaded?.Providers ?? [new(ProviderRegistry.LlamaCppProviderId, ProviderConfigurationState.Configured)]];
        PreferredChatModelId = loaded is null ? ModelRegistryV2.ChatModelId : loaded.PreferredChatModelId;
        PreferredProviderId = loaded is null ? ProviderRegistry.LlamaCppProviderId : loaded.PreferredProviderId;
    }

    public IReadOnlyList<ModelDescriptorV2> Models => _models.ToArray();
    public IReadOnlyList<IntelligenceProviderRecord> Providers => _providers.ToArray();
    public string? PreferredChatModelId { get; }
    public string? PreferredProviderId { get; }

    public void Save() => _store.Save(File, Kind, new IntelligencePlatformState(Models, Providers, PreferredChatModelId, PreferredProviderId), Validator);

    internal ModelDescriptorV2? Find(string id) => _models.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    internal void Add(ModelDescriptorV2 descriptor) => _models.Add(descriptor);
}

/// <summary>The Intelligence studio's model lifecycle: a model enters the registry as an identity only, never as runnable.</summary>
public sealed class IntelligenceStudioLifecycle(IntelligencePlatformRegistry platform)
{
    /// <summary>Registering the same artifact again keeps the existing entry; another artifact under the same id is refused.</summary>
    public void RegisterModel(ModelDescriptorV2 descriptor)
    {
        if (string.IsNullOrWhiteSpace(descriptor.Id) || descriptor.Sha256.Length != 64 || !descriptor.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("MODEL_DESCRIPTOR_INVALID");
        if (descriptor.Admission != ModelAdmissionState.Registered || descriptor.RoutingEligible || descriptor.FallbackEligible)
            throw new InvalidDataException("MODEL_REGISTRATION_MUST_BE_UNQUALIFIED");
        var existing = platform.Find(descriptor.Id);
        if (existing is null) platform.Add(descriptor);
        else if (!existing.Sha256.Equals(descriptor.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("MODEL_ID_CONFLICT");
    }
}

/// <summary>A model known only from research: no pinned artifact identity and no physical qualification yet.</summary>
public sealed record SyrinexModelCandidate(string Id, string DisplayName, string State, IReadOnlyList<string> Capabilities, string Detail);

/// <summary>Research candidates for the roles a managed model can be qualified for by the role fixtures.</summary>
public sealed class SyrinexModelCandidateCatalog
{
    private const string Detail = "No artifact identity is pinned. Import a GGUF through the managed-model hub and qualify it by running the role fixture.";

    public IReadOnlyList<SyrinexModelCandidate> Candidates { get; } =
    [
        new("candidate.research", "Local research interpretation model", "RESEARCH", [nameof(SyrinexCapabilityRole.ResearchInterpretation)], Detail),
        new("candidate.coding", "Local coding patch model", "RESEARCH", [nameof(SyrinexCapabilityRole.ExecutableCodingPatch)], Detail),
        new("candidate.review", "Local code review model", "RESEARCH", [nameof(SyrinexCapabilityRole.CodeReview)], Detail)
    ];
}
