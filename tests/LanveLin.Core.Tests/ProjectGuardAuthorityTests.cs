/*
 * Exercises ProductAuthority's consent flow from request to evidence. Evaluate issues a decision,
 * Approve turns an issued decision into a single-use or session grant, Consume spends it against a
 * matching request, and Record writes a receipt that EvidenceRepository persists through a
 * StateStore. The order matters: Approve refuses decisions the authority did not issue, and
 * Consume refuses requests it has not evaluated. Each test gets a fresh authority whose clock
 * reads the mutable _now field, plus a temporary folder that Dispose deletes.
 * ProjectGuardConsumerPolicy and ProjectGuardCockpitProjection are checked as views over the same
 * grants and requests.
 */
using System.Text.Json;
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class ProjectGuardAuthorityTests : IDisposable
{
    /// <summary>
    /// A fixed start instant makes grant expiry deterministic; tests move time by assigning _now.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// removes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lanvelin-guard-").FullName;
    private readonly AuthoritySubject _user = new("user:local");
    private DateTimeOffset _now = Start;
    private readonly ProductAuthority _authority;

    /// <summary>
    /// The clock is a closure over _now, so reassigning the field changes the time the authority is
    /// given.
    /// </summary>
    public ProjectGuardAuthorityTests() => _authority = new ProductAuthority(() => _now);

    public void Dispose() => Directory.Delete(_root, true);

    // As MainWindow.CreateExplicitUserRequest builds it.
    private AuthorityRequest Request(AuthorityOperation operation, string kind, string value, string scope) =>
        new("req-" + Guid.NewGuid().ToString("N"), _user, operation, new AuthorityResource(kind + ":" + value, kind, scope), scope, "Because the user asked.");

    /// <summary>
    /// Every call gets a fresh id but the same operation, resource and scope, which is what lets a
    /// session grant serve it again.
    /// </summary>
    private AuthorityRequest Runtime() => Request(AuthorityOperation.StartProcess, "runtime", "pin", "runtime:pin");

    /// <summary>
    /// Returns the thrown exception's message, which carries the authority's refusal code;
    /// ThrowsAny also accepts derived exception types.
    /// </summary>
    private static string Code(Action action) => Assert.ThrowsAny<Exception>(action).Message;

    /// <summary>
    /// Reads the evidence file back directly, with a validator that accepts everything by returning
    /// null.
    /// </summary>
    private StateLoadResult<AuthorityEvidenceState> LoadEvidence(StateStore store) =>
        store.Load<AuthorityEvidenceState>("authority-evidence-v1.json", "authority-evidence", _ => null);

    [Fact]
    public void One_approved_action_is_consumed_once_recorded_and_kept_as_evidence()
    {
        var store = new StateStore(_root);
        AuthorityRequest request = Request(AuthorityOperation.FileRead, "context-file", "/home/a/notes.md", "/home/a/notes.md");
        // A file read requires explicit approval, so a decision alone grants nothing.
        AuthorityDecision decision = _authority.Evaluate(request);
        Assert.Equal(AuthorityDecisionCode.RequiresExplicitApproval, decision.Code);
        AuthorityGrant grant = _authority.Approve(request, decision, _user, GrantKind.SingleUse);
        // Consuming a single-use grant returns it with zero uses left; a second consume of the
        // same id is refused as spent.
        AuthorityGrant consumed = _authority.Consume(request, grant.GrantId);
        Assert.Equal(0, consumed.RemainingUses);
        // The receipt carries the grant id and the request's scope as its effective scope. It is
        // both kept on the authority and appended to the evidence file.
        AuthorityReceipt receipt = _authority.Record(request, decision, consumed, "SUCCESS", _now);
        new EvidenceRepository(store).Append(receipt);

        Assert.Equal(receipt, Assert.Single(_authority.Receipts));
        Assert.Equal(("SUCCESS", "/home/a/notes.md", grant.GrantId), (receipt.Outcome, receipt.EffectiveScope, receipt.GrantId));
        Assert.Equal(receipt, Assert.Single(LoadEvidence(store).Value!.Receipts));
        Assert.Equal("AUTHORITY_GRANT_SPENT", Code(() => _authority.Consume(request, grant.GrantId)));
    }

    [Fact]
    public void Session_grant_serves_identical_requests_until_revoked_and_no_other_scope()
    {
        AuthorityRequest first = Runtime();
        AuthorityDecision decision = _authority.Evaluate(first);
        AuthorityGrant grant = _authority.Approve(first, decision, _user, GrantKind.ReusableForSession);
        // Session grants report int.MaxValue remaining uses, and the repeated consumes below keep
        // succeeding.
        Assert.Equal(int.MaxValue, _authority.Consume(first, grant.GrantId).RemainingUses);

        // The next identical request carries a new id but finds the same session key and grant.
        AuthorityRequest next = Runtime();
        _authority.Evaluate(next);
        Assert.Equal(ProjectGuardConsumerPolicy.SessionKey(first), ProjectGuardConsumerPolicy.SessionKey(next));
        Assert.Equal(grant.GrantId, _authority.Consume(next, grant.GrantId).GrantId);
        Assert.Equal(grant.GrantId, _authority.Consume(next, grant.GrantId).GrantId);

        // The same operation and resource with a different scope gives a different session key, so
        // the grant does not match.
        AuthorityRequest otherScope = Request(AuthorityOperation.StartProcess, "runtime", "pin", "runtime:other");
        _authority.Evaluate(otherScope);
        Assert.NotEqual(ProjectGuardConsumerPolicy.SessionKey(first), ProjectGuardConsumerPolicy.SessionKey(otherScope));
        Assert.Equal("AUTHORITY_GRANT_MISMATCH", Code(() => _authority.Consume(otherScope, grant.GrantId)));

        // Revoking keeps the grant listed and marked as revoked, so later consumes fail as revoked
        // rather than not found.
        _authority.Revoke(grant.GrantId);
        Assert.True(Assert.Single(_authority.Grants).Revoked);
        Assert.Equal("AUTHORITY_GRANT_REVOKED", Code(() => _authority.Consume(next, grant.GrantId)));
    }

    [Fact]
    public void Session_grants_expire_and_are_refused_for_operations_that_are_not_session_eligible()
    {
        AuthorityRequest runtime = Runtime();
        AuthorityGrant grant = _authority.Approve(runtime, _authority.Evaluate(runtime), _user, GrantKind.ReusableForSession);
        // Setting the clock exactly to ExpiresUtc already counts as expired.
        _now = grant.ExpiresUtc!.Value;
        Assert.Equal("AUTHORITY_GRANT_EXPIRED", Code(() => _authority.Consume(runtime, grant.GrantId)));

        // A configuration write is not session eligible: Approve refuses a session grant for it,
        // and SessionKey throws.
        AuthorityRequest write = Request(AuthorityOperation.ConfigurationWrite, "syrinex-workspace-root", "/data", "/data");
        Assert.Equal("AUTHORITY_GRANT_KIND_REFUSED", Code(() => _authority.Approve(write, _authority.Evaluate(write), _user, GrantKind.ReusableForSession)));
        Assert.Equal("PROJECTGUARD_SESSION_NOT_ELIGIBLE", Code(() => ProjectGuardConsumerPolicy.SessionKey(write)));
    }

    [Fact]
    public void Denial_records_a_receipt_without_grant_and_success_needs_one()
    {
        AuthorityRequest request = Request(AuthorityOperation.NetworkEgress, "external-provider", "p1", "provider:p1");
        AuthorityDecision decision = _authority.Evaluate(request);
        // A denial is recorded without a grant, its effective scope is the literal none, and no
        // grant is created.
        AuthorityReceipt denied = _authority.Record(request, decision, null, "DENIED_BY_USER", _now);
        Assert.Equal(("DENIED_BY_USER", null, "none"), (denied.Outcome, denied.GrantId, denied.EffectiveScope));
        Assert.Empty(_authority.Grants);
        // Recording SUCCESS requires a grant, so the same call with null throws.
        Assert.Equal("AUTHORITY_RECEIPT_GRANT_INVALID", Code(() => _authority.Record(request, decision, null, "SUCCESS", _now)));
    }

    [Fact]
    public void Authority_refuses_what_it_did_not_issue_or_cannot_match()
    {
        AuthorityRequest request = Request(AuthorityOperation.Read, "project-file", "/p/a.cs", "/p/a.cs");
        // A requested scope that differs from the resource's scope comes back as a decision with a
        // reason code, not an exception; a blank reason is likewise Denied.
        Assert.Equal("AUTHORITY_SCOPE_MISMATCH", _authority.Evaluate(request with { RequestedScope = "/p" }).ReasonCode);
        Assert.Equal(AuthorityDecisionCode.Denied, _authority.Evaluate(request with { Reason = " " }).Code);
        // A hand-built decision with the right request id is still refused, so only decisions the
        // authority itself issued are accepted.
        var forged = new AuthorityDecision(request.Id, AuthorityDecisionCode.RequiresExplicitApproval, "USER_APPROVAL_REQUIRED");
        Assert.Equal("AUTHORITY_DECISION_NOT_ISSUED", Code(() => _authority.Approve(request, forged, _user, GrantKind.SingleUse)));

        AuthorityDecision decision = _authority.Evaluate(request);
        // The approving subject must equal the request's subject.
        Assert.Equal("AUTHORITY_SUBJECT_MISMATCH", Code(() => _authority.Approve(request, decision, new AuthoritySubject("user:other"), GrantKind.SingleUse)));
        AuthorityGrant grant = _authority.Approve(request, decision, _user, GrantKind.SingleUse);
        // Another file under the same scope string is refused by Consume as not evaluated until it
        // is evaluated, and afterwards as a mismatch because the resource differs.
        AuthorityRequest otherFile = Request(AuthorityOperation.Read, "project-file", "/p/b.cs", "/p/a.cs");
        Assert.Equal("AUTHORITY_REQUEST_NOT_EVALUATED", Code(() => _authority.Consume(otherFile, grant.GrantId)));
        _authority.Evaluate(otherFile);
        Assert.Equal("AUTHORITY_GRANT_MISMATCH", Code(() => _authority.Consume(otherFile, grant.GrantId)));
        Assert.Equal("AUTHORITY_GRANT_NOT_FOUND", Code(() => _authority.Consume(request, "grant-unknown")));
        // A success receipt that pairs a request with a grant issued for a different request is
        // refused too.
        Assert.Equal("AUTHORITY_RECEIPT_GRANT_INVALID", Code(() => _authority.Record(otherFile, _authority.Evaluate(otherFile), grant, "SUCCESS", _now)));
    }

    [Fact]
    public void Local_ai_pair_under_both_spellings_is_the_session_eligible_launch_and_loopback()
    {
        // These operation names are aliases with equal enum values, so comparing against any
        // spelling matches the others.
        Assert.Equal(AuthorityOperation.ModelRuntimeLaunch, AuthorityOperation.StartProcess);
        Assert.Equal(AuthorityOperation.ModelRuntimeLaunch, AuthorityOperation.LocalModelRuntime);
        Assert.Equal(AuthorityOperation.ModelLoopbackConnect, AuthorityOperation.UseLocalhostNetwork);
        Assert.Equal(AuthorityOperation.ModelLoopbackConnect, AuthorityOperation.LocalLoopbackModelEndpoint);

        AuthorityRequest process = Runtime();
        AuthorityRequest loopback = Request(AuthorityOperation.LocalLoopbackModelEndpoint, "loopback", "8080", "loopback:127.0.0.1:8080");
        Assert.True(ProjectGuardConsumerPolicy.IsSessionEligible(process) && ProjectGuardConsumerPolicy.IsSessionEligible(loopback));
        // Launch and loopback are both session eligible but get separate session keys, so one
        // grant cannot cover the other.
        Assert.NotEqual(ProjectGuardConsumerPolicy.SessionKey(process), ProjectGuardConsumerPolicy.SessionKey(loopback));
        ProjectGuardConsumerPrompt prompt = ProjectGuardConsumerPolicy.Describe(loopback);
        Assert.True(prompt.SessionEligible);
        // The consent prompt exposes the requested scope in its technical details.
        Assert.Contains("loopback:127.0.0.1:8080", prompt.TechnicalDetails);
        Assert.False(ProjectGuardConsumerPolicy.Describe(Request(AuthorityOperation.GitCommit, "github-pull-request", "o/r", "/p")).SessionEligible);
        // Consent choices also have alias names with equal values.
        Assert.Equal(ProjectGuardConsentChoice.Denied, ProjectGuardConsentChoice.Deny);
        Assert.Equal(ProjectGuardConsentChoice.AllowSession, ProjectGuardConsentChoice.AllowForSession);
    }

    [Fact]
    public void Cockpit_projects_grant_states_receipts_and_exports_json()
    {
        // Builds one active session grant, one spent single-use grant and one denial without a
        // grant, which gives three receipts, two of them failed or denied.
        AuthorityRequest runtime = Runtime();
        AuthorityDecision runtimeDecision = _authority.Evaluate(runtime);
        AuthorityGrant session = _authority.Approve(runtime, runtimeDecision, _user, GrantKind.ReusableForSession);
        _authority.Record(runtime, runtimeDecision, _authority.Consume(runtime, session.GrantId), "SUCCESS", _now);
        AuthorityRequest write = Request(AuthorityOperation.FileWrite, "artifact-output", "Report", "/out");
        AuthorityDecision writeDecision = _authority.Evaluate(write);
        AuthorityGrant once = _authority.Consume(write, _authority.Approve(write, writeDecision, _user, GrantKind.SingleUse).GrantId);
        _authority.Record(write, writeDecision, once, "FAILED", _now);
        AuthorityRequest egress = Request(AuthorityOperation.ExternalEgress, "image-generation-egress", "abc", "egress:abc");
        _authority.Record(egress, _authority.Evaluate(egress), null, "DENIED_BY_USER", _now);

        AuthorityCockpitSnapshot cockpit = ProjectGuardCockpitProjection.Project(_authority);
        Assert.Equal("GRANTS_ACTIVE", cockpit.ProtectionState);
        // Grants are projected in approval order with their state and remaining uses.
        Assert.Equal(new[] { ("ACTIVE", int.MaxValue), ("SPENT", 0) }, cockpit.Grants.Select(x => (x.State, x.RemainingUses)));
        Assert.Equal((3, 2), (cockpit.Receipts.Count, cockpit.DeniedOrFailedCount));

        using JsonDocument json = JsonDocument.Parse(ProjectGuardCockpitProjection.ExportJson(_authority));
        Assert.Equal("/out", json.RootElement.GetProperty("Grants")[1].GetProperty("Scope").GetString());
        Assert.Equal("DENIED_BY_USER", json.RootElement.GetProperty("Receipts")[2].GetProperty("Outcome").GetString());

        // Once the session grant is revoked, no active grant remains and protection reports
        // FAIL_CLOSED.
        _authority.Revoke(session.GrantId);
        Assert.Equal("FAIL_CLOSED", ProjectGuardCockpitProjection.Project(_authority).ProtectionState);
    }

    [Fact]
    public void Evidence_survives_a_restart_and_keeps_the_newest_500()
    {
        var store = new StateStore(_root);
        AuthorityRequest request = Request(AuthorityOperation.NetworkEgress, "external-provider", "p1", "provider:p1");
        AuthorityDecision decision = _authority.Evaluate(request);
        AuthorityReceipt Denied() => _authority.Record(request, decision, null, "DENIED_BY_USER", _now);
        AuthorityReceipt first = Denied();
        new EvidenceRepository(store).Append(first);

        // A second repository over the same store continues the existing file, so receipts
        // appended before the restart are kept.
        var restarted = new EvidenceRepository(store);
        // 499 more appends make exactly 500 with the first still at index 0; the next append drops
        // the oldest, so the file keeps the newest 500 in append order.
        for (int i = 0; i < 499; i++) restarted.Append(Denied());
        Assert.Equal(first, LoadEvidence(store).Value!.Receipts[0]);
        restarted.Append(Denied());
        IReadOnlyList<AuthorityReceipt> kept = LoadEvidence(store).Value!.Receipts;
        Assert.Equal(500, kept.Count);
        Assert.DoesNotContain(first, kept);
        Assert.Equal(_authority.Receipts[^1], kept[^1]);
    }
}
