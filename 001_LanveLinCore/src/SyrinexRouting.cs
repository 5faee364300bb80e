namespace LanveLin.Core;

/// <summary>
/// Roles a route may serve. A connected provider passes the same bounded fixture as a local
/// model, so its Unverified names are the same roles.
/// </summary>
public enum SyrinexCapabilityRole
{
    FastWorker, Chat, ResearchInterpretation, ExecutableCodingPatch, CodeReview, Image, Embedding,
    ResearchUnverified = ResearchInterpretation, CodeUnverified = ExecutableCodingPatch, ReviewUnverified = CodeReview
}

/// <summary>One route a request may take: a local runtime model or a connected provider's model (External).</summary>
public sealed record SyrinexRouteCandidate(string Id, SyrinexCapabilityRole Role, string ProviderId, string ModelId, string RuntimeId, bool External);

/// <summary>The route a send was planned on, with the operating mode it was planned in.</summary>
public sealed record SyrinexRoutePlan(string ProviderId, string ModelId, bool External, SyrinexOperatingMode Mode);

/// <summary>
/// PreferredRouteId is the user's explicit selection; AutoSelect lets the router choose;
/// ExternalAutoAuthorized lets auto selection pick an external route; ProtectedContext is set
/// when staged context would travel with the request.
/// </summary>
public sealed record SyrinexCapabilityRouteRequest(string RequestId, SyrinexCapabilityRole Role, SyrinexOperatingMode Mode, string? PreferredRouteId,
    bool AutoSelect, bool ExternalAutoAuthorized, bool NetworkAvailable, bool ProtectedContext);

/// <summary>Candidate is set only when Allowed; Reason is a fixed code either way.</summary>
public sealed record SyrinexCapabilityRouteDecision(bool Allowed, SyrinexRouteCandidate? Candidate, string Reason, bool ProjectGuardRequired);

public enum SyrinexWorkMode
{
    Ask, Research, Write, WorkOnProject, ChangeWithPlan,
    ProjectAssistant = WorkOnProject, BuildAssistant = ChangeWithPlan
}

/// <summary>What a work mode asks of its route, and the instruction added to its prompt.</summary>
public sealed record SyrinexWorkModeContract(SyrinexWorkMode Mode, string DisplayName, SyrinexCapabilityRole Role, string Instruction);

public static class SyrinexWorkModeCatalog
{
    private static readonly SyrinexWorkModeContract[] Contracts =
    [
        new(SyrinexWorkMode.Ask, "Ask", SyrinexCapabilityRole.FastWorker, "Answer the request directly and concisely."),
        new(SyrinexWorkMode.Research, "Research", SyrinexCapabilityRole.ResearchInterpretation, "Answer only from the supplied evidence, cite each claim by its evidence label, and say what the evidence does not cover."),
        new(SyrinexWorkMode.Write, "Write", SyrinexCapabilityRole.FastWorker, "Write the requested text in clear, finished prose."),
        new(SyrinexWorkMode.WorkOnProject, "Work on project", SyrinexCapabilityRole.CodeReview, "Work from the supplied project evidence only and name the files it comes from."),
        new(SyrinexWorkMode.ChangeWithPlan, "Change with plan", SyrinexCapabilityRole.ExecutableCodingPatch, "State a short plan first, then propose the changes for review; nothing is applied without the user's approval."),
    ];

    public static SyrinexWorkModeContract Get(SyrinexWorkMode mode) =>
        Contracts.FirstOrDefault(x => x.Mode == mode) ?? throw new ArgumentOutOfRangeException(nameof(mode), "SYRINEX_WORK_MODE_UNKNOWN");
}

/// <summary>
/// Hard constraints first: the role, then Private mode and the network for external routes. An
/// explicit selection must name an eligible route; auto selection prefers a local route and takes
/// an external one only when the request authorizes it.
/// </summary>
public static class SyrinexCapabilityRouter
{
    public static SyrinexCapabilityRouteDecision Select(SyrinexCapabilityRouteRequest request, IEnumerable<SyrinexRouteCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(request);
        var eligible = candidates.Where(x => x.Role == request.Role).OrderBy(x => x.External).ThenBy(x => x.Id, StringComparer.Ordinal).ToArray();
        SyrinexRouteCandidate? chosen;
        if (request.PreferredRouteId is not null)
        {
            chosen = eligible.FirstOrDefault(x => x.Id.Equals(request.PreferredRouteId, StringComparison.OrdinalIgnoreCase));
            if (chosen is null) return Refused("PREFERRED_ROUTE_UNKNOWN");
        }
        else if (!request.AutoSelect) return Refused("ROUTE_SELECTION_REQUIRED");
        else
        {
            chosen = eligible.FirstOrDefault(x => !x.External);
            if (chosen is null && eligible.Length > 0 && request.Mode != SyrinexOperatingMode.Private && !request.ExternalAutoAuthorized) return Refused("EXTERNAL_AUTO_ROUTE_NOT_AUTHORIZED");
            chosen ??= eligible.FirstOrDefault();
            if (chosen is null) return Refused("NO_QUALIFIED_ROUTE");
        }
        if (chosen.External && request.Mode == SyrinexOperatingMode.Private) return Refused("EXTERNAL_ROUTE_BLOCKED_IN_PRIVATE");
        if (chosen.External && !request.NetworkAvailable) return Refused("EXTERNAL_ROUTE_NETWORK_UNAVAILABLE");
        return new(true, chosen, chosen.External ? "EXTERNAL_ROUTE_SELECTED" : "LOCAL_ROUTE_SELECTED", chosen.External || request.ProtectedContext);
    }

    private static SyrinexCapabilityRouteDecision Refused(string reason) => new(false, null, reason, false);
}

/// <summary>The roles one connected provider/model passed, with the evidence that recorded them.</summary>
public sealed record SyrinexConnectedCapability(string ProviderId, string ModelId, IReadOnlyList<SyrinexCapabilityRole> Roles, string Evidence, DateTimeOffset RecordedUtc);

/// <summary>Connected capabilities, persisted in connected-capabilities.json; only an enabled provider whose model still matches becomes a route.</summary>
public sealed class SyrinexConnectedCapabilityRegistry
{
    private const string File = "connected-capabilities.json", Kind = "connected-capabilities";
    private static readonly Func<IReadOnlyList<SyrinexConnectedCapability>, string?> Validator = items =>
        items.All(x => !string.IsNullOrWhiteSpace(x.ProviderId) && !string.IsNullOrWhiteSpace(x.ModelId) && x.Roles is { Count: > 0 } && x.Roles.All(r => Enum.IsDefined(r)) && !string.IsNullOrWhiteSpace(x.Evidence))
            ? null : "CONNECTED_CAPABILITY_INVALID";
    private readonly StateStore _store;
    private readonly object _gate = new();
    private List<SyrinexConnectedCapability> _items;

    public SyrinexConnectedCapabilityRegistry(StateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _items = store.Load(File, Kind, Validator).Value?.ToList() ?? [];
    }

    public IReadOnlyList<SyrinexConnectedCapability> Items { get { lock (_gate) return _items.ToArray(); } }

    /// <summary>Replaces what was recorded for the provider; only a provider that passed its test may record roles.</summary>
    public SyrinexConnectedCapability Record(ConnectedProviderConfiguration provider, IEnumerable<SyrinexCapabilityRole> roles, string evidence)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (provider.State is not (ConnectedProviderLifecycleState.Tested or ConnectedProviderLifecycleState.Qualified or ConnectedProviderLifecycleState.Enabled))
            throw new InvalidOperationException("CONNECTED_CAPABILITY_PROVIDER_NOT_QUALIFIED");
        var value = new SyrinexConnectedCapability(provider.Id, provider.ModelId, roles.Distinct().OrderBy(x => x).ToArray(), evidence, DateTimeOffset.UtcNow);
        lock (_gate) Save(_items.Where(x => !x.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase)).Append(value).ToList());
        return value;
    }

    public void Remove(string providerId)
    {
        lock (_gate) Save(_items.Where(x => !x.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    public IReadOnlyList<SyrinexRouteCandidate> RouteCandidates(IEnumerable<ConnectedProviderConfiguration> providers) =>
        (from capability in Items
         join provider in providers on capability.ProviderId.ToLowerInvariant() equals provider.Id.ToLowerInvariant()
         where provider.State == ConnectedProviderLifecycleState.Enabled && provider.ModelId == capability.ModelId
         from role in capability.Roles
         select new SyrinexRouteCandidate($"connected:{provider.Id}:{provider.ModelId}:{role}".ToLowerInvariant(), role, provider.Id, provider.ModelId, "connected.openai-compatible", true)).ToArray();

    private void Save(List<SyrinexConnectedCapability> next)
    {
        _store.Save(File, Kind, (IReadOnlyList<SyrinexConnectedCapability>)next, Validator);
        _items = next;
    }
}

/// <summary>The one qualified image-generation route: a provider and the image model it served.</summary>
public sealed record SyrinexImageRouteQualification(string ProviderId, string ImageModelId, string Evidence, DateTimeOffset QualifiedUtc);

/// <summary>Image route qualification, persisted in image-route.json.</summary>
public sealed class SyrinexImageRouteRegistry(StateStore store)
{
    private const string File = "image-route.json", Kind = "image-route";
    private static readonly Func<SyrinexImageRouteQualification, string?> Validator = x =>
        string.IsNullOrWhiteSpace(x.ProviderId) || string.IsNullOrWhiteSpace(x.ImageModelId) || x.ImageModelId.Any(char.IsWhiteSpace) || string.IsNullOrWhiteSpace(x.Evidence) ? "IMAGE_ROUTE_QUALIFICATION_INVALID" : null;

    public SyrinexImageRouteQualification? Load() => store.Load(File, Kind, Validator).Value;

    public void Save(SyrinexImageRouteQualification qualification) => store.Save(File, Kind, qualification, Validator);

    /// <summary>Valid only for the same provider while it is enabled.</summary>
    public bool IsValidFor(SyrinexImageRouteQualification qualification, ConnectedProviderConfiguration provider) =>
        provider.Id.Equals(qualification.ProviderId, StringComparison.OrdinalIgnoreCase) && provider.State == ConnectedProviderLifecycleState.Enabled;
}
