/*
 * Keeps an ordered log of activity events in memory and persists it through the state store,
 * holding at most 300 events. The constructor loads the document through Validate and falls back
 * to an empty schema-1 timeline when no value comes back. Append and Clear build a new state, save
 * it, and only then replace the in-memory copy, so a failed save leaves memory untouched. Stored
 * events stay oldest first, but Events returns them newest first.
 */
using System.IO;
using System.Text.Json;

namespace LanveLin.Core;

/// <summary>Strict immutable wire shape for the bounded activity timeline JSON document.</summary>
public sealed record ActivityTimelineState(int Schema, IReadOnlyList<ActivityEvent> Events);

/// <summary>Bounded append-only activity timeline persisted through the state store.</summary>
public sealed class ActivityTimelineRepository
{
    private const string FileName = "activity-v1.json";
    private const string Kind = "activity-timeline";
    private const int MaxEvents = 300;
    private readonly StateStore _store;
    private ActivityTimelineState _state;

    public ActivityTimelineRepository(StateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        StateLoadResult<ActivityTimelineState> loaded = store.Load<ActivityTimelineState>(FileName, Kind, Validate);
        // The load result's value may be null; the timeline then starts empty, and the diagnostic
        // code is kept in RecoveryCode.
        _state = loaded.Value ?? new(1, Array.Empty<ActivityEvent>());
        RecoveryCode = loaded.DiagnosticCode;
    }

    /// <summary>Diagnostic code reported by the state store when the timeline was loaded.</summary>
    public string? RecoveryCode { get; }

    /// <summary>Newest first, deterministically ordered by timestamp and ordinal event id.</summary>
    public IReadOnlyList<ActivityEvent> Events => _state.Events
        .OrderByDescending(x => x.TimeUtc)
        .ThenByDescending(x => x.Id, StringComparer.Ordinal)
        .ToArray();

    public void Append(ActivityEvent value)
    {
        SyrinexEcosystemContracts.Validate(value);
        // Titles, details and evidence references are cleaned first so the duplicate check
        // compares stored forms; detail and reference are redacted before trimming.
        ActivityEvent sanitized = value with
        {
            Title = Normalize(value.Title, 160),
            Detail = Normalize(OutputSecurityRedactor.Redact(value.Detail), 4096),
            EvidenceReference = value.EvidenceReference is null ? null : Normalize(OutputSecurityRedactor.Redact(value.EvidenceReference), 256)
        };
        // Appends are idempotent by Id: an equal event is a no-op with no save, while a different
        // event under the same Id throws.
        ActivityEvent? existing = _state.Events.FirstOrDefault(x => x.Id == sanitized.Id);
        if (existing is not null)
        {
            if (existing != sanitized) throw new InvalidDataException("ACTIVITY_EVENT_CONFLICT");
            return;
        }
        // Sorting newest first before Take keeps the 300 newest and drops the oldest. An event
        // older than all 300 is dropped at once. The result is then sorted oldest first, the order
        // Validate requires.
        ActivityEvent[] events = _state.Events
            .Append(sanitized)
            .OrderByDescending(x => x.TimeUtc)
            .ThenByDescending(x => x.Id, StringComparer.Ordinal)
            .Take(MaxEvents)
            .OrderBy(x => x.TimeUtc)
            .ThenBy(x => x.Id, StringComparer.Ordinal)
            .ToArray();
        var next = new ActivityTimelineState(1, events);
        _store.Save(FileName, Kind, next, Validate);
        _state = next;
    }

    public void Clear()
    {
        var next = new ActivityTimelineState(1, Array.Empty<ActivityEvent>());
        _store.Save(FileName, Kind, next, Validate);
        _state = next;
    }

    private static string? Validate(ActivityTimelineState? value)
    {
        // Returns null when the state is valid, otherwise an error code; a null Events list or
        // more than MaxEvents entries fails before any item is checked.
        if (value is null || value.Schema != 1 || value.Events is null || value.Events.Count > MaxEvents)
        {
            return "ACTIVITY_TIMELINE_SHAPE_INVALID";
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        DateTimeOffset? previous = null;
        foreach (ActivityEvent item in value.Events)
        {
            try { SyrinexEcosystemContracts.Validate(item); } catch (InvalidDataException) { return "ACTIVITY_EVENT_INVALID"; }
            if (!ids.Add(item.Id)) return "ACTIVITY_EVENT_DUPLICATE";
            // Times must not decrease, but equal times are allowed, so two events at the same
            // instant pass in either Id order.
            if (previous is not null && item.TimeUtc < previous.Value) return "ACTIVITY_TIMELINE_ORDER_INVALID";
            previous = item.TimeUtc;
        }
        return null;
    }

    private static string Normalize(string value, int max)
    {
        // Splitting on whitespace with empty entries removed collapses every run of whitespace to
        // one space and trims the ends, e.g. "  Build\n  done " becomes "Build done". Null or
        // blank input becomes "Activity", then the result is cut to max characters.
        string normalized = string.Join(' ', (value ?? string.Empty).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length == 0) normalized = "Activity";
        return normalized.Length <= max ? normalized : normalized[..max];
    }
}
