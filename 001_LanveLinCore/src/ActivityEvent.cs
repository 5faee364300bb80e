/*
 * Checks an activity event against the record contract and throws InvalidDataException carrying a
 * code for the first rule it breaks. The enums fix which kinds and severities exist.
 */
using System.IO;

namespace LanveLin.Core;

public enum ActivityKind { System, Status, Command, Chat, Conversation, Project, Configuration, Connection, Provider, Runtime, Intelligence, Capability, AgentRun, Security, Operation, ProjectGuardReceipt }

/// <summary>
/// Information is an alias of Info with the same value, so Enum.IsDefined accepts either spelling.
/// </summary>
public enum ActivitySeverity { Trace, Info, Success, Task, Attention, Warning, Error, Certified, Information = Info }

public sealed record ActivityEvent(string Id, DateTimeOffset TimeUtc, ActivityKind Kind, ActivitySeverity Severity, string Title, string Detail, string? EvidenceReference);

/// <summary>Contracts that records crossing the product's boundaries must meet.</summary>
public static class SyrinexEcosystemContracts
{
    public static void Validate(ActivityEvent value)
    {
        if (value is null) throw new InvalidDataException("ACTIVITY_EVENT_MISSING");
        if (string.IsNullOrWhiteSpace(value.Id) || value.Id.Length > 128) throw new InvalidDataException("ACTIVITY_EVENT_ID_INVALID");
        // Rejects any non-zero offset and the default value, so only set UTC stamps pass. Title
        // and Detail below may be empty, just not null.
        if (value.TimeUtc.Offset != TimeSpan.Zero || value.TimeUtc == default) throw new InvalidDataException("ACTIVITY_EVENT_TIME_INVALID");
        if (!Enum.IsDefined(value.Kind) || !Enum.IsDefined(value.Severity)) throw new InvalidDataException("ACTIVITY_EVENT_CLASS_INVALID");
        if (value.Title is null || value.Detail is null) throw new InvalidDataException("ACTIVITY_EVENT_TEXT_MISSING");
    }
}
