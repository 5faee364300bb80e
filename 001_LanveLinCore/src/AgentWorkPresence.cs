namespace LanveLin.Core;

public enum AgentWorkPresenceState { Active, Background, Interrupted }

/// <summary>
/// Work running in this process, with its persisted marker: written while the work runs, removed
/// when it ends, and reconciled to interrupted by the next start if the process ended first.
/// </summary>
public sealed record AgentWorkPresence(string DisplayName, AgentWorkPresenceState State, DateTimeOffset StartedUtc)
{
    private const string FileName = "agent-work-presence.json";
    private const string Kind = "agent-work-presence";

    public static AgentWorkPresence Begin(StateStore store, string displayName) => new AgentWorkPresence(displayName, AgentWorkPresenceState.Active, DateTimeOffset.UtcNow).Save(store);

    public AgentWorkPresence Save(StateStore store)
    {
        store.Save(FileName, Kind, this, Validate);
        return this;
    }

    public static void End(StateStore store) => store.Delete(FileName);

    /// <summary>At start no work of this process can be running, so a marker left behind is stale: it is returned as interrupted, once.</summary>
    public static AgentWorkPresence? ReconcileStale(StateStore store)
    {
        var loaded = store.Load<AgentWorkPresence>(FileName, Kind, Validate);
        if (loaded.Status == StateLoadStatus.Missing) return null;
        store.Delete(FileName);
        return (loaded.Value ?? new("unknown work", AgentWorkPresenceState.Active, DateTimeOffset.UtcNow)) with { State = AgentWorkPresenceState.Interrupted };
    }

    private static string? Validate(AgentWorkPresence presence) => string.IsNullOrWhiteSpace(presence.DisplayName) ? "AGENT_PRESENCE_INVALID" : null;
}
