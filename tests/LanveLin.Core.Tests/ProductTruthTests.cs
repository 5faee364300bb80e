/*
 * Checks the projections that turn session, local AI, appearance and health facts into the labels
 * and states the product shows. Each test builds input records directly or through a
 * SessionActivationTracker, whose method calls change its Snapshot. It then passes them to a
 * static projector or evaluator and compares tuples of the results. The shared snapshots at the
 * top describe local AI with nothing set up and with everything ready. Input fills the remaining
 * product-truth fields with fixed values, so each case varies only session, readiness, route, mode
 * and recovery.
 */
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class ProductTruthTests
{
    /// <summary>
    /// Health with a Missing overall state, no usable local chat and an empty component list;
    /// LocalReady derives from it with a with expression, so only Overall and LocalChatUsable
    /// differ.
    /// </summary>
    private static readonly LocalAiHealthSnapshot NoHealth = new(ComponentState.Missing, false, []);
    /// <summary>
    /// All five readiness flags are false and the recovery action is InstallVerifiedModel; the
    /// projector reports this as NotConfigured.
    /// </summary>
    private static readonly LocalAiReadinessSnapshot NotSetUp = new(false, false, false, false, false, LocalAiRecoveryAction.InstallVerifiedModel, NoHealth);
    /// <summary>
    /// All five flags are true and there is no recovery action; paired with a usable route, this
    /// gives LocalAiUsable true and LocalAiState Ready.
    /// </summary>
    private static readonly LocalAiReadinessSnapshot LocalReady = new(true, true, true, true, true, LocalAiRecoveryAction.None, NoHealth with { Overall = ComponentState.Ready, LocalChatUsable = true });

    /// <summary>
    /// The fixed positional values fill the middle fields of SyrinexProductTruthInput, and tests
    /// override fields such as KnowledgeDocuments, ConversationActive, OperatingMode and
    /// EvidenceReceipts by name through with expressions; the defaults describe an unusable route
    /// in Private mode with no recovery.
    /// </summary>
    private static SyrinexProductTruthInput Input(SessionActivationSnapshot session, LocalAiReadinessSnapshot ai, string route = "Local AI unavailable", bool routeUsable = false,
        SyrinexOperatingMode mode = SyrinexOperatingMode.Private, bool recovery = false) =>
        new(session, ai, mode, route, routeUsable, false, 0, false, false, 0, true, 0, recovery);

    [Fact]
    public void Session_origin_and_workspace_labels_follow_the_users_choice()
    {
        // A fresh tracker has not yet been told whether preserved state exists, so the session
        // label reads as unresolved.
        var session = new SessionActivationTracker();
        Assert.Equal("SESSION ORIGIN UNRESOLVED", ProductionStateVocabulary.Project(session.Snapshot, false).SessionLabel);
        // Observing preserved state leaves a pending choice; StartEmpty resolves it to a clean
        // start with no workspace and clears the pending flag.
        session.ObservePreservedState(true);
        Assert.True(session.Snapshot.PreservedStatePending);
        session.StartEmpty();
        var clean = ProductionStateVocabulary.Project(session.Snapshot, false);
        Assert.Equal(("CLEAN START", "NO ACTIVE WORKSPACE"), (clean.SessionLabel, clean.WorkspaceLabel));
        Assert.False(session.Snapshot.PreservedStatePending);

        // Going by the results, the three ContinuePreserved flags select project, knowledge and
        // conversation: (false, true, false) yields KNOWLEDGE ACTIVE here, (true, false, false)
        // later makes the project Ready, and (false, false, true) sets ConversationRestored.
        var continued = new SessionActivationTracker();
        continued.ObservePreservedState(true);
        continued.ContinuePreserved(false, true, false);
        var labels = ProductionStateVocabulary.Project(continued.Snapshot, false);
        Assert.Equal(("CONTINUED WORKSPACE", "KNOWLEDGE ACTIVE"), (labels.SessionLabel, labels.WorkspaceLabel));
        // Back on the clean-start tracker, an explicit project plus a restored conversation counts
        // as mixed; the second Project argument passes whether a conversation is restored.
        session.ActivateExplicitProject();
        session.ActivateExplicitConversationRestore();
        Assert.Equal("MIXED ACTIVE CONTEXT", ProductionStateVocabulary.Project(session.Snapshot, session.Snapshot.ConversationRestored).WorkspaceLabel);
        // After a new conversation the label falls back to PROJECT ACTIVE, so a new conversation
        // is not counted as a restored one.
        session.ActivateNewConversation();
        Assert.Equal("PROJECT ACTIVE", ProductionStateVocabulary.Project(session.Snapshot, session.Snapshot.ConversationRestored).WorkspaceLabel);

        // Continuing when nothing could be activated is an empty session, not a continued one.
        var nothing = new SessionActivationTracker();
        nothing.ObservePreservedState(true);
        nothing.ContinuePreserved(false, false, true);
        Assert.Equal(SessionWorkspaceMode.Empty, nothing.Snapshot.WorkspaceMode);
        // The restored conversation is still recorded even though the workspace mode stays Empty.
        Assert.True(nothing.Snapshot.ConversationRestored);
    }

    [Fact]
    public void Product_truth_for_nothing_set_up_local_ai_ready_recovery_and_an_external_route_in_private()
    {
        // Telling the tracker that no preserved state exists gives every case in this test the
        // same session snapshot.
        var tracker = new SessionActivationTracker();
        tracker.ObservePreservedState(false);
        var session = tracker.Snapshot;

        // With nothing set up, project and knowledge are NotConfigured, but recovery is Ready
        // because no recovery is running.
        var nothing = SyrinexProductTruthProjector.Project(Input(session, NotSetUp));
        Assert.Equal((false, ProductTruthState.NotConfigured, false, "NO ACTIVE WORKSPACE"), (nothing.LocalAiUsable, nothing.LocalAiState, nothing.RouteUsable, nothing.WorkspaceLabel));
        Assert.Equal((ProductTruthState.NotConfigured, ProductTruthState.NotConfigured, ProductTruthState.Ready), (nothing.ProjectState, nothing.KnowledgeState, nothing.RecoveryState));
        Assert.Equal("NOT CONFIGURED", SyrinexProductTruthProjector.Label(nothing.LocalAiState));

        // Two knowledge documents make knowledge Ready, and an active conversation takes over the
        // workspace label from NO ACTIVE WORKSPACE.
        var ready = SyrinexProductTruthProjector.Project(Input(session, LocalReady, "Qwen3 Local", true) with { KnowledgeDocuments = 2, ConversationActive = true });
        Assert.Equal((true, ProductTruthState.Ready, true, ProductTruthState.Ready), (ready.LocalAiUsable, ready.LocalAiState, ready.RouteUsable, ready.KnowledgeState));
        Assert.Equal("CONVERSATION ACTIVE", ready.WorkspaceLabel);

        // The recovery flag alone switches the recovery state to the one labelled RECOVERING,
        // while local AI stays ready.
        var recovering = SyrinexProductTruthProjector.Project(Input(session, LocalReady, "Qwen3 Local", true, recovery: true));
        Assert.Equal("RECOVERING", SyrinexProductTruthProjector.Label(recovering.RecoveryState));
        // A ready model with every other readiness flag false is a partial setup, which reads as
        // NeedsAttention rather than NotConfigured.
        var broken = SyrinexProductTruthProjector.Project(Input(session, NotSetUp with { ModelReady = true }));
        Assert.Equal(ProductTruthState.NeedsAttention, broken.LocalAiState);

        // Private keeps work local: an external route counts only outside Private.
        var external = Input(session, NotSetUp, "provider.openai / gpt", true);
        // The route label passes through unchanged, but Private mode makes the route unusable even
        // though routeUsable is true.
        var blocked = SyrinexProductTruthProjector.Project(external);
        Assert.Equal(("provider.openai / gpt", false), (blocked.RouteLabel, blocked.RouteUsable));
        Assert.True(SyrinexProductTruthProjector.Project(external with { OperatingMode = SyrinexOperatingMode.CloudAssist }).RouteUsable);
        // A negative receipt count is refused with an InvalidDataException whose message is the
        // code.
        Assert.Equal("PRODUCT_TRUTH_INPUT_INVALID", Assert.Throws<InvalidDataException>(() => SyrinexProductTruthProjector.Project(external with { EvidenceReceipts = -1 })).Message);
    }

    [Fact]
    public void Experience_state_resolves_a_pending_workspace_and_animates_only_real_work()
    {
        var tracker = new SessionActivationTracker();
        tracker.ObservePreservedState(true);
        var input = new ExperienceStateInput(tracker.Snapshot, true, true, true, GatewayRuntimeState.Ready, 0, false, false, true, 0, false, false);
        // The session stays Resolving while preserved state is pending, even with the runtime
        // Ready, and with no run active the runtime may not animate.
        var pending = ExperienceStateProjector.Project(input);
        Assert.Equal((ExperienceStatus.Resolving, ExperienceStatus.Ready, ExperienceStatus.Empty, false), (pending.Session, pending.Runtime, pending.Operation, pending.MayAnimateRuntime));

        // Continuing with the project resolves the session, but the record still holds the old
        // snapshot, so the next projection must swap in tracker.Snapshot.
        tracker.ContinuePreserved(true, false, false);
        // A streaming update with an active run lets the runtime animate; one evidence item makes
        // Evidence Ready and the run makes Operation Busy.
        var running = ExperienceStateProjector.Project(input with { Session = tracker.Snapshot, UpdateState = GatewayRuntimeState.Streaming, RunActive = true, EvidenceCount = 1 });
        Assert.Equal((ExperienceStatus.Ready, ExperienceStatus.Busy, ExperienceStatus.Ready, ExperienceStatus.Ready, true),
            (running.Session, running.Operation, running.Project, running.Evidence, running.MayAnimateRuntime));
        // A faulted update wins over the active run: runtime and recovery both show Recovery, and
        // animation stays off.
        var faulted = ExperienceStateProjector.Project(input with { UpdateState = GatewayRuntimeState.Faulted, RunActive = true, RecoveryActive = true });
        Assert.Equal((ExperienceStatus.Recovery, ExperienceStatus.Recovery, false), (faulted.Runtime, faulted.Recovery, faulted.MayAnimateRuntime));
    }

    [Fact]
    public void Visual_profile_stops_the_pulse_under_reduced_motion_and_goes_opaque_for_contrast_and_transparency()
    {
        var running = new AigVisualFacts(true, false, false, false);
        // With the default appearance, the profile keeps surfaces translucent, shadows on and the
        // runtime pulse allowed.
        var balanced = AigExperienceContract.Project(AppearanceState.Default, 1400, false, true, running);
        Assert.Equal(("READY", true, true), (balanced.StateRing, balanced.RuntimePulseAllowed, balanced.ShadowsEnabled));
        Assert.True(balanced.SurfaceOpacity < 1);

        // Reduced motion turns the pulse off, and these facts ring ACTIVE instead of READY.
        var still = AigExperienceContract.Project(AppearanceState.Default with { ReducedMotion = true }, 1400, false, true, new AigVisualFacts(false, true, false, false));
        Assert.Equal(("ACTIVE", false), (still.StateRing, still.RuntimePulseAllowed));

        // The third argument set to true forces HighContrast even when Immersive was asked for,
        // with opaque surfaces, no shadows and no pulse; ReducedTransparency keeps its mode but
        // likewise goes opaque without shadows.
        var contrast = AigExperienceContract.Project(AppearanceState.Default with { EffectsMode = AigExperienceMode.Immersive }, 1400, true, true, running);
        var reduced = AigExperienceContract.Project(AppearanceState.Default with { EffectsMode = AigExperienceMode.ReducedTransparency }, 1400, false, true, running);
        Assert.Equal((AigExperienceMode.HighContrast, 1.0, false, false), (contrast.Mode, contrast.SurfaceOpacity, contrast.ShadowsEnabled, contrast.RuntimePulseAllowed));
        Assert.Equal((AigExperienceMode.ReducedTransparency, 1.0, false), (reduced.Mode, reduced.SurfaceOpacity, reduced.ShadowsEnabled));

        // With 800 instead of 1400 as the second argument, an Immersive request falls back to
        // Balanced.
        Assert.Equal(AigExperienceMode.Balanced, AigExperienceContract.Project(AppearanceState.Default with { EffectsMode = AigExperienceMode.Immersive }, 800, false, true, running).Mode);
        Assert.Equal("ERROR", AigExperienceContract.Project(AppearanceState.Default, 1400, false, true, new AigVisualFacts(false, false, true, true)).StateRing);
        // The appearance validator returns its code rather than throwing.
        Assert.Equal("APPEARANCE_STATE_INVALID", StateValidators.Appearance(AppearanceState.Default with { Theme = "Neon" }));
    }

    [Fact]
    public void Class_one_health_is_healthy_when_local_ai_is_set_up_and_degrades_to_the_worst_component()
    {
        // A fully set-up input whose state root is the temp folder; its evaluation attaches no
        // recovery action to any component.
        var healthy = new ClassOneHealthInput(true, true, GatewayRuntimeState.Ready, true, true, true, KnowledgeIndexStatus.Ready, 3, true, true, 1, 1,
            Path.GetTempPath(), true, false, ["LOCAL_PROFILE_STATE_LOADED"], new DetectedHardwareFacts("X64", 8, 16L << 30, ["cpu"]));
        var snapshot = ClassOneHealthEvaluator.Evaluate(healthy);
        Assert.Equal(ClassOneHealthLevel.Healthy, snapshot.Overall);
        Assert.All(snapshot.Components, x => Assert.Null(x.RecoveryAction));

        // Each of the three problems becomes one Degraded component, and the codes appear in
        // component order; Degraded is the worst level present, so it becomes Overall.
        var degraded = ClassOneHealthEvaluator.Evaluate(healthy with { ModelReady = false, SemanticStatus = KnowledgeIndexStatus.Stale, RecoveryCodes = ["KNOWLEDGE_RESTORE_REFUSED"] });
        Assert.Equal(ClassOneHealthLevel.Degraded, degraded.Overall);
        Assert.Equal(["CHAT_MODEL_SETUP_REQUIRED", "KNOWLEDGE_SEMANTIC_STALE", "STATE_RECOVERY_REQUIRED"],
            degraded.Components.Where(x => x.Level == ClassOneHealthLevel.Degraded).Select(x => x.Code));
        // An invalid runtime closure and a reparse-point state root each fail their own component,
        // and Overall takes the worst level, Failed.
        var failed = ClassOneHealthEvaluator.Evaluate(healthy with { RuntimeClosureValid = false, StateRootReparsePoint = true });
        Assert.Equal((ClassOneHealthLevel.Failed, 2), (failed.Overall, failed.Components.Count(x => x.Level == ClassOneHealthLevel.Failed)));
    }
}
