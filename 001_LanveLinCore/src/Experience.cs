/*
 * Turns stored appearance choices, window width and runtime facts into the visual profile the
 * shell draws. Separately, it turns session, model, route, Knowledge, evidence and runtime facts
 * into one ExperienceStatus per area plus a one-line summary. Both projections are static
 * functions of their arguments, so callers can recompute them whenever an input changes.
 * StateValidators.Appearance rejects a stored theme or effects mode that is not allowed, and
 * ResolveMode replaces any undefined mode that still arrives with Balanced.
 */
using System.IO;

namespace LanveLin.Core;

/// <summary>
/// The validator and ResolveMode both use Enum.IsDefined, so a numeric value outside these five
/// members is either refused or replaced by Balanced.
/// </summary>
public enum AigExperienceMode { Balanced, Immersive, ClassicTranslucent, ReducedTransparency, HighContrast }

/// <summary>The user's appearance choices, persisted with <see cref="StateValidators.Appearance"/>; Theme is Dark or Light.</summary>
public sealed record AppearanceState(string Theme, AigExperienceMode EffectsMode, bool ReducedMotion)
{
    /// <summary>
    /// Dark theme, Balanced effects, motion allowed; this value passes the Appearance validator.
    /// </summary>
    public static AppearanceState Default { get; } = new("Dark", AigExperienceMode.Balanced, false);
}

public static partial class StateValidators
{
    /// <summary>
    /// Returns an error code when Theme is not exactly "Dark" or "Light" (the pattern match is
    /// case-sensitive) or when EffectsMode is undefined; null means the value is accepted.
    /// </summary>
    public static readonly Func<AppearanceState, string?> Appearance = value =>
        value.Theme is not ("Dark" or "Light") || !Enum.IsDefined(value.EffectsMode) ? "APPEARANCE_STATE_INVALID" : null;
}

/// <summary>Runtime facts the shell ring shows: running (ready, starting, streaming, stopping), loading, faulted, and state recovery.</summary>
public sealed record AigVisualFacts(bool RuntimeRunning, bool RuntimeLoading, bool RuntimeFaulted, bool Recovery);

/// <summary>StateRing is ERROR, RECOVERY, ACTIVE, READY or IDLE.</summary>
public sealed record AigVisualProfile(AigExperienceMode Mode, double SurfaceOpacity, bool ShadowsEnabled, string StateRing, bool RuntimePulseAllowed);

public static class AigExperienceContract
{
    /// <summary>Below this width the immersive margins and shadows give way to the balanced mode.</summary>
    private const double ImmersiveMinWidth = 1100;

    /// <summary>
    /// A cast integer outside the enum, such as (AigExperienceMode)9, resolves to Balanced rather
    /// than flowing on into the profile.
    /// </summary>
    public static AigExperienceMode ResolveMode(AppearanceState appearance) =>
        Enum.IsDefined(appearance.EffectsMode) ? appearance.EffectsMode : AigExperienceMode.Balanced;

    /// <summary>
    /// The system high-contrast setting overrides the stored mode. High contrast and reduced transparency
    /// draw opaque surfaces without shadows, and nothing pulses under reduced motion or high contrast.
    /// </summary>
    public static AigVisualProfile Project(AppearanceState appearance, double width, bool highContrast, bool active, AigVisualFacts facts)
    {
        // High contrast wins over any stored mode, including Immersive, so the width fallback
        // below never applies to it.
        var mode = highContrast ? AigExperienceMode.HighContrast : ResolveMode(appearance);
        // Example: Immersive at width 1099 drops to Balanced (opacity 0.9); at width 1100 it stays
        // Immersive (opacity 0.86).
        if (mode == AigExperienceMode.Immersive && width < ImmersiveMinWidth) mode = AigExperienceMode.Balanced;
        var opaque = mode is AigExperienceMode.HighContrast or AigExperienceMode.ReducedTransparency;
        // Order of precedence: fault, then recovery, then loading, then running. A runtime that is
        // both faulted and recovering shows ERROR, and one that is loading while running shows
        // ACTIVE.
        var ring = facts.RuntimeFaulted ? "ERROR" : facts.Recovery ? "RECOVERY" : facts.RuntimeLoading ? "ACTIVE" : facts.RuntimeRunning ? "READY" : "IDLE";
        var opacity = opaque ? 1.0 : mode == AigExperienceMode.ClassicTranslucent ? 0.82 : mode == AigExperienceMode.Immersive ? 0.86 : 0.9;
        // Shadows are exactly the inverse of forced opacity. The pulse needs motion allowed, no
        // high contrast, an active window and an ACTIVE or READY ring, so ERROR, RECOVERY and IDLE
        // never pulse.
        return new(mode, opacity, !opaque, ring,
            !appearance.ReducedMotion && mode != AigExperienceMode.HighContrast && active && ring is ("ACTIVE" or "READY"));
    }
}

public enum ExperienceStatus { Empty, Resolving, Ready, Active, Busy, Recovery }

public sealed record ExperienceStateInput(SessionActivationSnapshot Session, bool ModelReady, bool LocalRoute, bool LocalRuntimeReady, GatewayRuntimeState UpdateState,
    int KnowledgeCount, bool SemanticReady, bool ConversationRestored, bool Restartable, int EvidenceCount, bool RunActive, bool RecoveryActive);

public sealed record ExperienceState(ExperienceStatus Session, string Summary, ExperienceStatus Runtime, ExperienceStatus Operation, ExperienceStatus Authority, ExperienceStatus Model,
    ExperienceStatus Provider, ExperienceStatus Project, ExperienceStatus Knowledge, ExperienceStatus Evidence, ExperienceStatus Recovery, bool MayAnimateRuntime);

public static class ExperienceStateProjector
{
    /// <summary>
    /// A pending preserved workspace keeps the session resolving. The runtime animates only while it loads or a
    /// run is active, never while it is faulted or state recovery is active.
    /// </summary>
    public static ExperienceState Project(ExperienceStateInput input)
    {
        // Negative counts are refused before any status is derived; zero is valid and yields Empty
        // for Knowledge and Evidence.
        if (input.KnowledgeCount < 0 || input.EvidenceCount < 0) throw new InvalidDataException("EXPERIENCE_INPUT_INVALID");
        var session = input.Session;
        // Resolving takes precedence, so an unresolved or pending workspace stays Resolving even
        // with a project active. Otherwise any active project, active Knowledge, positive
        // Knowledge count or restored conversation makes the session Ready.
        var sessionStatus = session.WorkspaceMode == SessionWorkspaceMode.Unresolved || session.PreservedStatePending ? ExperienceStatus.Resolving
            : session.ProjectActive || session.KnowledgeActive || input.KnowledgeCount > 0 || input.ConversationRestored ? ExperienceStatus.Ready
            : ExperienceStatus.Empty;
        // Any other update state falls to the default arm, which is Ready only when the local
        // runtime reports ready.
        var runtime = input.UpdateState switch
        {
            GatewayRuntimeState.Faulted => ExperienceStatus.Recovery,
            GatewayRuntimeState.Starting or GatewayRuntimeState.Loading => ExperienceStatus.Resolving,
            GatewayRuntimeState.Streaming => ExperienceStatus.Busy,
            _ => input.LocalRuntimeReady ? ExperienceStatus.Ready : ExperienceStatus.Empty
        };
        // When documents exist but semantic search is not ready, Knowledge is Active rather than
        // Ready.
        var knowledge = input.KnowledgeCount == 0 ? ExperienceStatus.Empty : input.SemanticReady ? ExperienceStatus.Ready : ExperienceStatus.Active;
        // Example: a Ready session with model and route, 3 documents indexed and no receipts reads
        // "Active local workspace • model ready • route usable • 3 knowledge document(s) with
        // semantic search • 0 evidence receipt(s)".
        var summary = string.Join(" • ",
            sessionStatus switch { ExperienceStatus.Resolving => "Preserved workspace awaiting your choice", ExperienceStatus.Ready => "Active local workspace", _ => "Empty local workspace" },
            input.ModelReady ? "model ready" : "model setup required",
            input.LocalRoute ? "route usable" : "no usable route",
            $"{input.KnowledgeCount} knowledge document(s){(knowledge == ExperienceStatus.Ready ? " with semantic search" : "")}",
            $"{input.EvidenceCount} evidence receipt(s)") + (input.RecoveryActive ? " • recovery active" : "");
        // Arguments are positional and must follow the ExperienceState parameter order; Authority
        // is always Ready here. The last argument is true, for example, for a Starting runtime
        // with no run, and false for a Faulted runtime or while recovery is active, even during a
        // run.
        return new(sessionStatus, summary, runtime,
            input.RunActive ? ExperienceStatus.Busy : ExperienceStatus.Empty,
            ExperienceStatus.Ready,
            input.ModelReady ? ExperienceStatus.Ready : ExperienceStatus.Empty,
            input.LocalRoute ? ExperienceStatus.Ready : ExperienceStatus.Empty,
            session.ProjectActive ? ExperienceStatus.Ready : ExperienceStatus.Empty,
            knowledge,
            input.EvidenceCount > 0 ? ExperienceStatus.Ready : ExperienceStatus.Empty,
            input.RecoveryActive ? ExperienceStatus.Recovery : ExperienceStatus.Ready,
            (input.RunActive || runtime == ExperienceStatus.Resolving) && runtime != ExperienceStatus.Recovery && !input.RecoveryActive);
    }
}
