/*
 * Grants and records permission for app operations in a fixed sequence. Evaluate checks a
 * request's shape and stores a decision that always asks for the user's approval. Approve turns
 * that stored decision into a single-use or session grant, Consume spends the grant, and Record
 * writes a receipt of the outcome. ProductAuthority keeps its decisions, grants and receipts in
 * memory, keyed by request and grant ids, and each step throws an exception carrying a code when
 * its input does not match what an earlier step stored. EvidenceRepository separately persists
 * receipts through a StateStore and keeps the newest 500.
 */
using System.IO;

namespace LanveLin.Core;

/// <summary>
/// What a request asks to do. The App classifies every member (ProjectGuardApprovalUx); a name a caller
/// uses for a classified operation is its alias, so both spellings compare equal.
/// </summary>
public enum AuthorityOperation
{
    AppExit, ApplicationStart,
    PurposeInitialize, ProjectInitialize, ProjectImport, ProjectExport, ProjectReplace, ProjectDelete,
    LocalStateCreate, LocalStateCommit, LocalStateDelete,
    EvidenceCreate, EvidenceRead, KnowledgePackageRead, KnowledgePackageWrite,
    ModelFileRead, ModelCacheWrite, ModelDownload, ModelActivate, ModelRuntimeLaunch, ModelLoopbackConnect,
    DocumentImport, DocumentExport, DocumentDelete,
    // Operations that no classified name covers, each with its own line in the classification.
    Read, ModelArtifactReplace, ProjectGitInspect, GitCommit, NetworkEgress, ConfigurationWrite,
    /// <summary>
    /// Aliases share the value of the operation they name, so they pass Enum.IsDefined, compare
    /// equal and cast to the same int in session keys; .NET does not fix which of several names
    /// ToString prints for a shared value.
    /// </summary>
    StartProcess = ModelRuntimeLaunch, LocalModelRuntime = ModelRuntimeLaunch,
    UseLocalhostNetwork = ModelLoopbackConnect, LocalLoopbackModelEndpoint = ModelLoopbackConnect,
    ModelArtifactRead = ModelFileRead, ConsumeExternalArtifact = ModelFileRead,
    ModelArtifactWrite = ModelCacheWrite, Create = ModelCacheWrite, Replace = ModelArtifactReplace,
    ProjectRoot = Read, FileRead = Read, ReadGitMetadata = ProjectGitInspect, FileWrite = DocumentExport,
    ExternalEgress = NetworkEgress, ConnectedModel = NetworkEgress, ConnectionsNetwork = NetworkEgress, ProviderRoleQualification = NetworkEgress
}

/// <summary>
/// There is no allow code: Evaluate can only deny or ask, and permission exists only as a grant
/// from Approve.
/// </summary>
public enum AuthorityDecisionCode { Denied, RequiresExplicitApproval }

/// <summary>
/// A single-use grant lives 10 minutes and has one use; a session grant lives 8 hours and Consume
/// never decrements it.
/// </summary>
public enum GrantKind { SingleUse, ReusableForSession }

/// <summary>The person on whose behalf requests are made.</summary>
public sealed record AuthoritySubject(string Id);

public sealed record AuthorityResource(string Id, string Kind, string Scope);

/// <summary>
/// RequestedScope must equal Resource.Scope exactly, or Evaluate denies with
/// AUTHORITY_SCOPE_MISMATCH; Id is the key of the stored decision.
/// </summary>
public sealed record AuthorityRequest(string Id, AuthoritySubject Subject, AuthorityOperation Operation, AuthorityResource Resource, string RequestedScope, string Reason);

/// <summary>
/// RequireIssued compares decisions by record value, so any decision with the same request id, code
/// and reason code as the stored one is accepted.
/// </summary>
public sealed record AuthorityDecision(string RequestId, AuthorityDecisionCode Code, string ReasonCode);

/// <summary>RemainingUses is int.MaxValue for a session grant.</summary>
public sealed record AuthorityGrant(string GrantId, GrantKind Kind, string SubjectId, AuthorityOperation Operation, string ResourceId, string Scope, bool Revoked, DateTimeOffset? ExpiresUtc, int RemainingUses);

/// <summary>EffectiveScope is the scope of the grant exercised, or "none" when no grant was issued.</summary>
public sealed record AuthorityReceipt(string ReceiptId, string RequestId, string SubjectId, AuthorityOperation Operation, string ResourceId, string? GrantId, string EffectiveScope, string Outcome, DateTimeOffset CompletedUtc);

/// <summary>
/// The product's ProjectGuard authority: evaluates requests, issues and spends grants, and records
/// receipts. Fail-closed: whatever it cannot match to what it issued is refused with a code.
/// </summary>
public sealed class ProductAuthority
{
    private static readonly TimeSpan SingleUseLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(8);
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Holds one decision per request id, and only for requests that passed Evaluate; evaluating
    /// the same id again replaces the entry.
    /// </summary>
    private readonly Dictionary<string, AuthorityDecision> _decisions = new(StringComparer.Ordinal);
    /// <summary>
    /// Grants are never removed: Consume and Revoke replace an entry with a changed copy at the
    /// same index.
    /// </summary>
    private readonly List<AuthorityGrant> _grants = [];
    private readonly List<AuthorityReceipt> _receipts = [];

    public ProductAuthority(Func<DateTimeOffset>? clock = null) => _clock = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// Copied on each read, so callers hold a snapshot that later approvals, spends or revocations
    /// do not change.
    /// </summary>
    public IReadOnlyList<AuthorityGrant> Grants => _grants.ToArray();

    /// <summary>In the order recorded.</summary>
    public IReadOnlyList<AuthorityReceipt> Receipts => _receipts.ToArray();

    internal DateTimeOffset Now => _clock();

    /// <summary>Every well-formed request needs the user's explicit approval; a malformed one is denied.</summary>
    public AuthorityDecision Evaluate(AuthorityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A missing Subject or Resource counts as blank through the null-conditional reads, which
        // also keeps Resource.Kind from being read on a null Resource; Enum.IsDefined refuses
        // operation values cast from undefined integers.
        string? refused =
            string.IsNullOrWhiteSpace(request.Id) || string.IsNullOrWhiteSpace(request.Subject?.Id) || !Enum.IsDefined(request.Operation)
            || string.IsNullOrWhiteSpace(request.Resource?.Id) || string.IsNullOrWhiteSpace(request.Resource.Kind) || string.IsNullOrWhiteSpace(request.Reason)
                ? "AUTHORITY_REQUEST_INVALID"
            : string.IsNullOrWhiteSpace(request.RequestedScope) || request.RequestedScope != request.Resource.Scope ? "AUTHORITY_SCOPE_MISMATCH"
            : null;
        // A denial is returned but not stored, so passing it to Approve or Record fails with
        // AUTHORITY_DECISION_NOT_ISSUED; Id may be null here, hence the empty fallback.
        if (refused is not null) return new(request.Id ?? string.Empty, AuthorityDecisionCode.Denied, refused);
        var decision = new AuthorityDecision(request.Id, AuthorityDecisionCode.RequiresExplicitApproval, "USER_APPROVAL_REQUIRED");
        _decisions[request.Id] = decision;
        return decision;
    }

    public AuthorityGrant Approve(AuthorityRequest request, AuthorityDecision decision, AuthoritySubject user, GrantKind kind)
    {
        RequireIssued(request, decision);
        // A null user yields a null id and so mismatches any subject.
        if (user?.Id != request.Subject.Id) throw new UnauthorizedAccessException("AUTHORITY_SUBJECT_MISMATCH");
        // && binds tighter than ||, so undefined kinds are refused and a session grant is allowed
        // only for runtime launch or loopback connect; ModelDownload with ReusableForSession, for
        // example, throws.
        if (!Enum.IsDefined(kind) || kind == GrantKind.ReusableForSession && !ProjectGuardConsumerPolicy.IsSessionEligible(request))
            throw new UnauthorizedAccessException("AUTHORITY_GRANT_KIND_REFUSED");
        bool session = kind == GrantKind.ReusableForSession;
        // Expiry counts from the injected clock: approved at time T, a single-use grant expires at
        // T+10 min with 1 use, and a session grant expires at T+8 h with int.MaxValue uses.
        var grant = new AuthorityGrant("grant-" + Guid.NewGuid().ToString("N"), kind, request.Subject.Id, request.Operation, request.Resource.Id,
            request.RequestedScope, false, _clock() + (session ? SessionLifetime : SingleUseLifetime), session ? int.MaxValue : 1);
        _grants.Add(grant);
        return grant;
    }

    /// <summary>Spends one use of the grant for this evaluated request and returns the grant as it now stands.</summary>
    public AuthorityGrant Consume(AuthorityRequest request, string grantId)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only checks that the request id was evaluated; the grant's own fields bind it to this
        // request through Matches.
        if (!_decisions.ContainsKey(request.Id)) throw new UnauthorizedAccessException("AUTHORITY_REQUEST_NOT_EVALUATED");
        int index = IndexOf(grantId);
        AuthorityGrant grant = _grants[index];
        if (grant.Revoked) throw new UnauthorizedAccessException("AUTHORITY_GRANT_REVOKED");
        // An expiry equal to the current time already counts as expired.
        if (grant.ExpiresUtc <= _clock()) throw new UnauthorizedAccessException("AUTHORITY_GRANT_EXPIRED");
        if (grant.RemainingUses <= 0) throw new UnauthorizedAccessException("AUTHORITY_GRANT_SPENT");
        if (!Matches(grant, request)) throw new UnauthorizedAccessException("AUTHORITY_GRANT_MISMATCH");
        // Only single-use grants are decremented: 1 becomes 0, so a second Consume throws
        // AUTHORITY_GRANT_SPENT, while session grants stay at int.MaxValue until they expire or
        // are revoked.
        if (grant.Kind == GrantKind.SingleUse) _grants[index] = grant = grant with { RemainingUses = grant.RemainingUses - 1 };
        return grant;
    }

    public void Revoke(string grantId)
    {
        int index = IndexOf(grantId);
        // Revocation is permanent and the grant stays listed, so the cockpit shows it as REVOKED;
        // an unknown id throws AUTHORITY_GRANT_NOT_FOUND.
        _grants[index] = _grants[index] with { Revoked = true };
    }

    /// <summary>A receipt without a grant is only accepted for a denial.</summary>
    public AuthorityReceipt Record(AuthorityRequest request, AuthorityDecision decision, AuthorityGrant? grant, string outcome, DateTimeOffset at)
    {
        // The decision must be the stored one, so a receipt can only follow a well-formed
        // evaluation, including one the user then declined.
        RequireIssued(request, decision);
        if (string.IsNullOrWhiteSpace(outcome)) throw new InvalidDataException("AUTHORITY_OUTCOME_MISSING");
        // Without a grant, the outcome must begin with DENIED in any letter case; with one, a
        // grant of that id must have been issued here, and its subject, operation, resource and
        // scope must match the request.
        if (grant is null ? !outcome.StartsWith("DENIED", StringComparison.OrdinalIgnoreCase)
            : !_grants.Any(x => x.GrantId == grant.GrantId) || !Matches(grant, request))
            throw new UnauthorizedAccessException("AUTHORITY_RECEIPT_GRANT_INVALID");
        var receipt = new AuthorityReceipt("rcpt-" + Guid.NewGuid().ToString("N"), request.Id, request.Subject.Id, request.Operation,
            request.Resource.Id, grant?.GrantId, grant?.Scope ?? "none", outcome.Trim(), at);
        _receipts.Add(receipt);
        return receipt;
    }

    private void RequireIssued(AuthorityRequest request, AuthorityDecision decision)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (decision is null || !_decisions.TryGetValue(request.Id, out AuthorityDecision? issued) || issued != decision)
            throw new UnauthorizedAccessException("AUTHORITY_DECISION_NOT_ISSUED");
    }

    private int IndexOf(string grantId)
    {
        // Uses an ordinal match, so a null or unknown id finds nothing and throws
        // AUTHORITY_GRANT_NOT_FOUND.
        int index = _grants.FindIndex(x => string.Equals(x.GrantId, grantId, StringComparison.Ordinal));
        return index >= 0 ? index : throw new UnauthorizedAccessException("AUTHORITY_GRANT_NOT_FOUND");
    }

    /// <summary>
    /// Operations compare as enum values, so an alias matches the operation it names; scope
    /// compares ordinally, so letter case matters.
    /// </summary>
    private static bool Matches(AuthorityGrant grant, AuthorityRequest request) =>
        grant.SubjectId == request.Subject.Id && grant.Operation == request.Operation
        && grant.ResourceId == request.Resource.Id && string.Equals(grant.Scope, request.RequestedScope, StringComparison.Ordinal);
}

public sealed record AuthorityEvidenceState(int Schema, IReadOnlyList<AuthorityReceipt> Receipts);

/// <summary>Bounded append-only store of authority receipts, kept across restarts through the state store.</summary>
public sealed class EvidenceRepository
{
    private const string FileName = "authority-evidence-v1.json";
    private const string Kind = "authority-evidence";
    /// <summary>
    /// Caps the stored receipts: Append drops the oldest beyond this count, and Validate rejects a
    /// larger list.
    /// </summary>
    private const int MaxReceipts = 500;
    private readonly StateStore _store;
    private AuthorityEvidenceState _state;

    public EvidenceRepository(StateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // An unreadable or held file leaves an empty list; the next append replaces it, as the
        // activity timeline does.
        _state = store.Load<AuthorityEvidenceState>(FileName, Kind, Validate).Value ?? new(1, []);
    }

    /// <summary>Keeps the newest receipts, at most MaxReceipts.</summary>
    public void Append(AuthorityReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // For example, with 500 receipts stored, appending one keeps the newest 500 and drops the
        // oldest.
        var next = new AuthorityEvidenceState(1, _state.Receipts.Append(receipt).TakeLast(MaxReceipts).ToArray());
        // Saved before _state is updated, so if Save throws, the in-memory list stays as it was.
        _store.Save(FileName, Kind, next, Validate);
        _state = next;
    }

    /// <summary>
    /// Returns a code when the state is invalid and null when it is valid: schema 1, at most 500
    /// receipts, none null, every id and outcome non-blank, and receipt ids distinct under ordinal
    /// comparison.
    /// </summary>
    private static string? Validate(AuthorityEvidenceState value) =>
        value.Schema != 1 || value.Receipts is null || value.Receipts.Count > MaxReceipts
        || value.Receipts.Any(x => x is null || string.IsNullOrWhiteSpace(x.ReceiptId) || string.IsNullOrWhiteSpace(x.Outcome))
        || value.Receipts.Select(x => x.ReceiptId).Distinct(StringComparer.Ordinal).Count() != value.Receipts.Count
            ? "AUTHORITY_EVIDENCE_INVALID" : null;
}
