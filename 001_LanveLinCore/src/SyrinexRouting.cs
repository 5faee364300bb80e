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
