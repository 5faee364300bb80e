namespace LanveLin.Core;

/// <summary>Available is what each caller tests as usable, under the names they use for it.</summary>
public enum RegistryState
{
    Available,
    Held,
    Absent,
    Active = Available,
    Qualified = Available,
    Admitted = Available,
    Enabled = Available
}

public enum AclAuthorityRight { RateLimit, AuthorizeSecret }

/// <summary>One tool, agent or adapter, with the rights it holds in each scope.</summary>
public sealed record ActionRegistryEntry(string Id, RegistryState State, bool Qualified, IReadOnlyList<ActionRegistryGrant> Grants);

public sealed record ActionRegistryGrant(string Scope, AclAuthorityRight Right);

public sealed record AclAuthorityDecision(bool Allowed, string Reason);

public sealed record ActionRegistryState(IReadOnlyList<ActionRegistryEntry> Tools, IReadOnlyList<ActionRegistryEntry> Agents, IReadOnlyList<ActionRegistryEntry> Adapters);

/// <summary>The persisted registry of tools, agents and adapters; it ships empty, and an id it does not hold is refused.</summary>
public sealed class ActionRegistry
{
    public const string FileName = "action-registry.json";
    public const string Kind = "action-registry";
    private readonly ActionRegistryState _state;

    public ActionRegistry(StateStore store)
    {
        _state = store.Load<ActionRegistryState>(FileName, Kind, Validate).Value ?? new([], [], []);
    }

    public IReadOnlyList<ActionRegistryEntry> Tools => _state.Tools;
    public IReadOnlyList<ActionRegistryEntry> Agents => _state.Agents;
    public IReadOnlyList<ActionRegistryEntry> Adapters => _state.Adapters;

    /// <summary>Allowed only for an available, qualified entry that holds the right in that scope.</summary>
    public AclAuthorityDecision CheckAuthority(string id, string scope, AclAuthorityRight right)
    {
        var entry = Tools.Concat(Agents).Concat(Adapters).FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return new(false, "ACL_ENTRY_UNKNOWN");
        if (entry.State != RegistryState.Available || !entry.Qualified) return new(false, "ACL_ENTRY_NOT_QUALIFIED");
        return entry.Grants.Any(x => x.Right == right && x.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
            ? new(true, "ACL_ALLOWED")
            : new(false, "ACL_RIGHT_NOT_GRANTED");
    }

    public static readonly Func<ActionRegistryState, string?> Validate = state =>
        state.Tools is null || state.Agents is null || state.Adapters is null
        || state.Tools.Concat(state.Agents).Concat(state.Adapters).Any(x => string.IsNullOrWhiteSpace(x.Id) || x.Grants is null)
            ? "ACTION_REGISTRY_STATE_INVALID" : null;
}
