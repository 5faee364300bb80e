using Xunit;

namespace LanveLin.Core.Tests;

public class ConnectedRoutingPolicyTests
{
    private static readonly SyrinexRouteCandidate Local = new("local:qwen", SyrinexCapabilityRole.FastWorker, "provider.llamacpp", "model.chat.qwen3-8b", "llama.cpp", false);
    private static readonly SyrinexRouteCandidate Cloud = new("connected:provider.deepseek:deepseek-flash:fastworker", SyrinexCapabilityRole.FastWorker, "provider.deepseek", "deepseek-flash", "connected.openai-compatible", true);

    private static SyrinexCapabilityRouteDecision Route(SyrinexOperatingMode mode, string? preferred, bool auto, params SyrinexRouteCandidate[] candidates) =>
        SyrinexCapabilityRouter.Select(new("test", SyrinexCapabilityRole.FastWorker, mode, preferred, auto, false, true, false), candidates);

    [Fact]
    public void Router_BlocksExternalInPrivate_NeedsExplicitSelection_PrefersUsableLocal()
    {
        var blocked = Route(SyrinexOperatingMode.Private, Cloud.Id, false, Local, Cloud);
        Assert.Equal(("EXTERNAL_ROUTE_BLOCKED_IN_PRIVATE", false, null), (blocked.Reason, blocked.Allowed, blocked.Candidate));
        Assert.Equal("EXTERNAL_ROUTE_BLOCKED_IN_PRIVATE", Route(SyrinexOperatingMode.LocalOnly, null, true, Cloud).Reason);

        Assert.Equal("EXTERNAL_AUTO_ROUTE_NOT_AUTHORIZED", Route(SyrinexOperatingMode.CloudAssist, null, true, Cloud).Reason);
        var chosen = Route(SyrinexOperatingMode.CloudAssist, Cloud.Id, false, Local, Cloud);
        Assert.True(chosen.Allowed && chosen.ProjectGuardRequired);
        Assert.Same(Cloud, chosen.Candidate);

        // Auto picks the local route while local AI offers one, even when a connected route exists.
        var auto = Route(SyrinexOperatingMode.CloudAssist, null, true, Cloud, Local);
        Assert.Equal((true, Local, false), (auto.Allowed, auto.Candidate, auto.ProjectGuardRequired));

        Assert.Equal("ROUTE_SELECTION_REQUIRED", Route(SyrinexOperatingMode.Private, null, false, Local).Reason);
        Assert.Equal("PREFERRED_ROUTE_UNKNOWN", Route(SyrinexOperatingMode.ConnectedPrivate, "connected:gone", false, Local, Cloud).Reason);
        // A route qualified for another role is not eligible.
        Assert.Equal("NO_QUALIFIED_ROUTE", Route(SyrinexOperatingMode.Private, null, true, Local with { Role = SyrinexCapabilityRole.CodeReview }).Reason);
    }

    [Fact]
    public void CapabilityRegistry_RoutesOnlyEnabledProvidersWhoseModelStillMatches()
    {
        var store = new StateStore(TempFolder());
        var provider = ConnectedProviderPresets.DeepSeek("SYRINEX_DEEPSEEK_API_KEY", "deepseek-flash") with { State = ConnectedProviderLifecycleState.Qualified };
        var capabilities = new SyrinexConnectedCapabilityRegistry(store);
        capabilities.Record(provider, [SyrinexCapabilityRole.FastWorker, SyrinexCapabilityRole.ResearchUnverified], "provider-qualification:test");
        Assert.Throws<InvalidOperationException>(() => capabilities.Record(provider with { State = ConnectedProviderLifecycleState.Staged }, [SyrinexCapabilityRole.FastWorker], "x"));

        var reloaded = new SyrinexConnectedCapabilityRegistry(store);
        Assert.Empty(reloaded.RouteCandidates([provider]));
        var enabled = provider with { State = ConnectedProviderLifecycleState.Enabled, UserEnabled = true };
        Assert.Equal([SyrinexCapabilityRole.FastWorker, SyrinexCapabilityRole.ResearchInterpretation], reloaded.RouteCandidates([enabled]).Select(x => x.Role));
        Assert.Empty(reloaded.RouteCandidates([enabled with { ModelId = "deepseek-other" }]));
        reloaded.Remove(provider.Id);
        Assert.Empty(new SyrinexConnectedCapabilityRegistry(store).Items);
    }

    [Fact]
    public void EgressManifestHash_ChangesWithTheSentContextOnly()
    {
        Citation[] context = [new("notes.md", 3, "Project Atlas code is ORBIT-731.")];
        var first = ExternalDataEgressManifest.CreateFromCitations("provider.deepseek", "deepseek-flash", "What is the code?", context);
        Assert.Equal(first.ManifestSha256, ExternalDataEgressManifest.CreateFromCitations("provider.deepseek", "deepseek-flash", "What is the code?", context).ManifestSha256);
        Assert.NotEqual(first.ManifestSha256, ExternalDataEgressManifest.CreateFromCitations("provider.deepseek", "deepseek-flash", "What is the code?", [context[0] with { Snippet = "Project Atlas code is ORBIT-732." }]).ManifestSha256);
        Assert.NotEqual(first.ManifestSha256, ExternalDataEgressManifest.CreateFromCitations("provider.deepseek", "deepseek-flash", "What is the code?", []).ManifestSha256);
        Assert.Contains("1 context item(s)", first.HumanSummary());
        Assert.Contains(first.ManifestSha256[..16], first.HumanSummary());
    }

    [Fact]
    public void Preferences_RoundTrip_AndARefusedFileFallsBackToPrivate()
    {
        var store = new StateStore(TempFolder());
        var saved = FullProductRecovery.NormalizePreferences(new(SyrinexOperatingMode.CloudAssist, " provider.deepseek ", false));
        store.Save("prefs.json", "full-product-preferences", saved, FullProductRecovery.ValidatePreferences);
        var loaded = store.Load<SyrinexFullProductPreferences>("prefs.json", "full-product-preferences", FullProductRecovery.ValidatePreferences);
        Assert.Equal(new SyrinexFullProductPreferences(SyrinexOperatingMode.CloudAssist, "provider.deepseek", false), loaded.Value);
        Assert.Null(FullProductRecovery.NormalizePreferences(new(SyrinexOperatingMode.Private, "provider.llamacpp", true)).PreferredProviderId);

        File.WriteAllText(Path.Combine(store.Root, "prefs.json"), """{"Kind":"full-product-preferences","Value":{"Mode":"ConnectedPrivate","PreferredProviderId":null,"AutoRouting":false}}""");
        var refused = store.Load<SyrinexFullProductPreferences>("prefs.json", "full-product-preferences", FullProductRecovery.ValidatePreferences);
        Assert.Equal((StateLoadStatus.Held, "FULL_PRODUCT_PREFERENCES_ROUTE_INVALID"), (refused.Status, refused.DiagnosticCode));
        Assert.Throws<InvalidDataException>(() => FullProductRecovery.NormalizePreferences(new(SyrinexOperatingMode.ConnectedPrivate, null, false)));
        Assert.Equal(SyrinexOperatingMode.Private, FullProductRecovery.NormalizePreferences(refused.Value ?? new(SyrinexOperatingMode.Private, "provider.llamacpp", false)).Mode);
        Assert.Equal(ConnectedMode.LocalOnly, SyrinexProductPolicy.ToConnectedMode(SyrinexOperatingMode.Offline));
    }

    [Fact]
    public void IntelligenceProjection_BlocksAnEnabledProviderInLocalOnly_AndRoutesGeneralReasoningLocally()
    {
        var store = new StateStore(TempFolder());
        var connected = new ConnectedProviderRegistry(store);
        connected.Upsert(ConnectedProviderPresets.DeepSeek("SYRINEX_DEEPSEEK_API_KEY", "deepseek-flash") with { State = ConnectedProviderLifecycleState.Enabled, UserEnabled = true });
        IntelligenceExperienceProjection Project(ConnectedMode mode, bool localUsable) => SyrinexIntelligenceExperience.Project(new IntelligencePlatformRegistry(store), connected,
            new SyrinexModelCandidateCatalog(), new HardwareProfiler().Capture(), new SyrinexDeploymentPolicy(true), mode, localUsable, false, false);

        var local = Project(ConnectedMode.LocalOnly, true);
        Assert.Equal(CustomerConnectionState.Blocked, local.Connections.Single(x => x.Id == "provider.deepseek").State);
        Assert.Equal(("READY", "HELD"), (local.LocalModels.Single(x => x.Id == ModelRegistryV2.ChatModelId).State, local.LocalModels.Single(x => x.Id == ModelRegistryV2.EmbeddingModelId).State));
        Assert.Equal((true, ModelRegistryV2.ChatModelId), (local.DefaultGeneralRoute.Allowed, local.DefaultGeneralRoute.Candidate?.ModelId));
        var cloud = Project(ConnectedMode.CloudBoost, false);
        Assert.Equal(CustomerConnectionState.Ready, cloud.Connections.Single(x => x.Id == "provider.deepseek").State);
        Assert.Equal("NO_QUALIFIED_ROUTE", cloud.DefaultGeneralRoute.Reason);
    }

    internal static string TempFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "syrinex-connected-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
