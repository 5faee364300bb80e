/*
 * Turns authority requests into what the consent dialog shows and the Privacy view lists. Describe
 * maps an operation to a title and summary, adds the request's reason and technical identifiers,
 * and marks whether an allow-for-session choice may be offered. The same eligibility rule decides
 * which session grants ProductAuthority.Approve accepts. The cockpit projection reads the
 * authority's grants and receipts at one clock instant, derives each grant's state and an overall
 * protection state, and can export that picture as JSON.
 */
using System.Text.Json;

namespace LanveLin.Core;

/// <summary>
/// Deny and AllowForSession are aliases with the same values as Denied and AllowSession.
/// </summary>
public enum ProjectGuardConsentChoice { Denied, AllowOnce, AllowSession, Deny = Denied, AllowForSession = AllowSession }

public sealed record ProjectGuardConsumerPrompt(string Title, string Summary, string Detail, string TechnicalDetails, bool SessionEligible);

/// <summary>What the consent dialog tells the user about a request, and which requests may be allowed for the session.</summary>
public static class ProjectGuardConsumerPolicy
{
    /// <summary>Only starting the local runtime and using its loopback endpoint may be allowed for the session.</summary>
    public static bool IsSessionEligible(AuthorityRequest request) =>
        request.Operation is AuthorityOperation.ModelRuntimeLaunch or AuthorityOperation.ModelLoopbackConnect;

    /// <summary>One key per subject, operation, resource and scope, so only an identical request finds the session grant.</summary>
    public static string SessionKey(AuthorityRequest request) => IsSessionEligible(request)
        ? string.Join('|', request.Subject.Id, (int)request.Operation, request.Resource.Id, request.RequestedScope)
        : throw new InvalidOperationException("PROJECTGUARD_SESSION_NOT_ELIGIBLE");

    /// <summary>
    /// The switch matches enum values, so aliases such as FileRead or StartProcess get the wording
    /// of the operation they name; any operation not listed, including writes, exports and AppExit,
    /// falls to the generic change prompt.
    /// </summary>
    public static ProjectGuardConsumerPrompt Describe(AuthorityRequest request)
    {
        (string title, string summary) = request.Operation switch
        {
            AuthorityOperation.ModelRuntimeLaunch => ("Start SYRINEX local AI?", "SYRINEX needs to start its pinned local AI runtime on this computer."),
            AuthorityOperation.ModelLoopbackConnect => ("Connect to SYRINEX local AI?", "SYRINEX needs to use the authenticated loopback endpoint of its local AI runtime on this device."),
            AuthorityOperation.NetworkEgress or AuthorityOperation.ModelDownload => ("Send data over the network?", "SYRINEX needs to contact a service outside this computer."),
            AuthorityOperation.Read or AuthorityOperation.ModelFileRead or AuthorityOperation.ProjectGitInspect or AuthorityOperation.EvidenceRead
                or AuthorityOperation.KnowledgePackageRead or AuthorityOperation.DocumentImport or AuthorityOperation.ProjectImport
                => ("Allow SYRINEX to read this?", "SYRINEX needs to read something you selected on this computer."),
            AuthorityOperation.ProjectDelete or AuthorityOperation.LocalStateDelete or AuthorityOperation.DocumentDelete
                => ("Allow SYRINEX to delete this?", "SYRINEX needs to delete something on this computer."),
            _ => ("Allow SYRINEX to make this change?", "SYRINEX needs to create or change files, settings or a project on this computer.")
        };
        // The technical details put operation, resource kind and id, scope and request id on
        // separate lines, joined with the platform newline.
        string technical = string.Join(Environment.NewLine,
            "Operation: " + request.Operation,
            "Resource: " + request.Resource.Kind + " " + request.Resource.Id,
            "Scope: " + request.RequestedScope,
            "Request: " + request.Id);
        // Detail carries the caller's stated reason unchanged.
        return new(title, summary, request.Reason, technical, IsSessionEligible(request));
    }
}

public sealed record AuthorityCockpitGrantView(string GrantId, AuthorityOperation Operation, string State, int RemainingUses, string Scope);

public sealed record AuthorityCockpitSnapshot(string ProtectionState, IReadOnlyList<AuthorityCockpitGrantView> Grants, IReadOnlyList<AuthorityReceipt> Receipts, int DeniedOrFailedCount);

/// <summary>The Privacy view's picture of the authority: grants with their state, receipts, and its JSON export.</summary>
public static class ProjectGuardCockpitProjection
{
    public static AuthorityCockpitSnapshot Project(ProductAuthority authority)
    {
        // The clock is read once, so every grant is judged against the same instant.
        DateTimeOffset now = authority.Now;
        // The first matching state wins: revoked, then expired (expiry at or before now), then
        // spent, else active; session grants never read SPENT because Consume leaves them at
        // int.MaxValue.
        AuthorityCockpitGrantView[] grants = authority.Grants.Select(x => new AuthorityCockpitGrantView(x.GrantId, x.Operation,
            x.Revoked ? "REVOKED" : x.ExpiresUtc <= now ? "EXPIRED" : x.RemainingUses <= 0 ? "SPENT" : "ACTIVE",
            x.RemainingUses, x.Scope)).ToArray();
        IReadOnlyList<AuthorityReceipt> receipts = authority.Receipts;
        // Uses a case-insensitive substring match, so an outcome such as denied_by_user or
        // launch_failed counts.
        int deniedOrFailed = receipts.Count(x => x.Outcome.Contains("DENIED", StringComparison.OrdinalIgnoreCase) || x.Outcome.Contains("FAILED", StringComparison.OrdinalIgnoreCase));
        // Nothing is allowed without a grant; while none is active the authority refuses everything.
        return new(grants.Any(x => x.State == "ACTIVE") ? "GRANTS_ACTIVE" : "FAIL_CLOSED", grants, receipts, deniedOrFailed);
    }

    /// <summary>
    /// Serializes the same snapshot Project builds, using the StateStore JSON options.
    /// </summary>
    public static string ExportJson(ProductAuthority authority) => JsonSerializer.Serialize(Project(authority), StateStore.Json);
}
