namespace LanveLin.Core;

public enum AgentWorkPresenceState { Active, Background, Interrupted }

/// <summary>Work that is running in this process; its persisted marker outlives the process only if it ends unexpectedly.</summary>
public sealed record AgentWorkPresence(string DisplayName, AgentWorkPresenceState State, DateTimeOffset StartedUtc);

/// <summary>The persisted presence marker: written while work runs, removed when it ends, reconciled to interrupted on restart.</summary>
public sealed class AgentWorkPresenceStore(StateStore store)
{
    public const string FileName = "agent-work-presence.json";
    private const string Kind = "agent-work-presence";

    public AgentWorkPresence Begin(string displayName) => Set(new(displayName, AgentWorkPresenceState.Active, DateTimeOffset.UtcNow));

    public AgentWorkPresence Set(AgentWorkPresence presence)
    {
        store.Save(FileName, Kind, presence, Validate);
        return presence;
    }

    public void End() => store.Delete(FileName);

    /// <summary>At start no work of this process can be running, so a marker left behind is stale: it is returned as interrupted, once.</summary>
    public AgentWorkPresence? ReconcileStale()
    {
        var loaded = store.Load<AgentWorkPresence>(FileName, Kind, Validate);
        if (loaded.Status == StateLoadStatus.Missing) return null;
        store.Delete(FileName);
        return (loaded.Value ?? new("unknown work", AgentWorkPresenceState.Active, DateTimeOffset.UtcNow)) with { State = AgentWorkPresenceState.Interrupted };
    }

    private static string? Validate(AgentWorkPresence presence) => string.IsNullOrWhiteSpace(presence.DisplayName) ? "AGENT_PRESENCE_INVALID" : null;
}
