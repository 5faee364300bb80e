/*
 * Tests the local model lifecycle in three parts. The first registers a user GGUF by content hash
 * in IntelligencePlatformRegistry. The second evaluates LocalAiReadinessContract into blocking
 * actions and per-component health. The third qualifies models in SyrinexManagedModelHub through
 * runtime and role probes until one answers a chat turn. UserDescriptor builds a descriptor from a
 * picked file, and the two probe classes return fixed outcomes so each qualification step can be
 * made to pass or fail. Each test writes under its own temp directory, removed on Dispose, and
 * fresh registries or hubs over the same StateStore show what was persisted.
 */
using System.Security.Cryptography;
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class LocalAiTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("syrinex-localai-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes the given bytes under the given name in the test directory and returns the path.
    /// Writing the same bytes under two names is what makes content identity testable.
    /// </summary>
    private string Gguf(byte[] data, string name)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>The descriptor RegisterLocalGguf_Click builds from the picked file.</summary>
    private static ModelDescriptorV2 UserDescriptor(string path)
    {
        // The file must be a regular .gguf file no larger than 64 GiB (64L << 30 bytes).
        var file = ProjectGuard.ValidateRegularFile(path, 64L << 30, ".gguf");
        // The id takes the first 16 characters of the lowercase hex SHA-256 of the content, so a
        // renamed copy keeps the same id. The display name comes from the file name.
        string hash; using (var stream = file.OpenRead()) hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        return new ModelDescriptorV2("model.user." + hash[..16], Path.GetFileNameWithoutExtension(file.Name), "User supplied", "GGUF", "local", file.Name, hash, "USER_SUPPLIED", ModelCapability.Chat, 8192, "provider.llamacpp", new HardwareRequirement(0, 0, ["cpu"]), ModelAdmissionState.Registered, false, false, "Registered identity only.");
    }

    [Fact]
    public void RegisterLocalGguf_SameContentGetsSameIdAndIsSavedOnce()
    {
        var store = new StateStore(Path.Combine(_dir, "state"));
        var platform = new IntelligencePlatformRegistry(store);
        var studio = new IntelligenceStudioLifecycle(platform);
        // The same random bytes under two file names give the same id. Registering both, with a
        // save after each, leaves one model entry in the reloaded registry.
        var data = RandomNumberGenerator.GetBytes(2048);
        var first = UserDescriptor(Gguf(data, "a.gguf"));
        var second = UserDescriptor(Gguf(data, "renamed.gguf"));
        Assert.Equal(first.Id, second.Id);
        studio.RegisterModel(first); platform.Save();
        studio.RegisterModel(second); platform.Save();
        var reloaded = new IntelligencePlatformRegistry(store);
        Assert.Single(reloaded.Models, x => x.Id == first.Id);
        // After the reload, the preferred chat model is still model.chat.qwen3-8b on
        // provider.llamacpp, and that provider reads as Configured.
        Assert.Equal(("model.chat.qwen3-8b", "provider.llamacpp"), (reloaded.PreferredChatModelId, reloaded.PreferredProviderId));
        Assert.Contains(reloaded.Providers, x => x.Id == "provider.llamacpp" && x.State == ProviderConfigurationState.Configured);
        // Reusing an id with a different hash is refused as MODEL_ID_CONFLICT. A descriptor marked
        // RoutingEligible is refused as MODEL_REGISTRATION_MUST_BE_UNQUALIFIED.
        var refused = Assert.Throws<InvalidDataException>(() => studio.RegisterModel(first with { Sha256 = new string('a', 64) }));
        Assert.Equal("MODEL_ID_CONFLICT", refused.Message);
        refused = Assert.Throws<InvalidDataException>(() => studio.RegisterModel(first with { Id = "model.user.x", RoutingEligible = true }));
        Assert.Equal("MODEL_REGISTRATION_MUST_BE_UNQUALIFIED", refused.Message);
    }

    /// <summary>
    /// Every input defaults to ready, so each case flips only the fact it examines. The model flag
    /// fills three slots, and the third is ANDed with admitted; the embedding flag also fills three
    /// slots.
    /// </summary>
    private static LocalAiReadinessSnapshot Readiness(bool model = true, bool package = true, bool closure = true, GatewayRuntimeState state = GatewayRuntimeState.Unavailable,
        bool admitted = true, bool embedding = true, KnowledgeIndexStatus semantic = KnowledgeIndexStatus.Ready, int documents = 3) =>
        LocalAiReadinessContract.Evaluate(new(model, model, model && admitted, package, closure, state, embedding, embedding, embedding, semantic, documents));

    [Fact]
    public void Readiness_EachBlockingStateNamesItsRecoveryAction()
    {
        // Without a model, chat is blocked with InstallVerifiedModel, while the "Chat model"
        // component itself asks for ConfigureChatModel.
        var noModel = Readiness(model: false);
        Assert.Equal((false, false, true, LocalAiRecoveryAction.InstallVerifiedModel), (noModel.LocalChatUsable, noModel.ModelReady, noModel.RuntimeReady, noModel.BlockingAction));
        Assert.Equal((ComponentState.Missing, LocalAiRecoveryAction.ConfigureChatModel), Component(noModel, "Chat model"));
        // Missing package and closure, or a bad closure alone, both block chat with RepairRuntime;
        // only the bad-closure case is checked for an overall NeedsAttention.
        var noPackage = Readiness(package: false, closure: false);
        Assert.Equal((false, true, false, LocalAiRecoveryAction.RepairRuntime), (noPackage.LocalChatUsable, noPackage.ModelReady, noPackage.RuntimeReady, noPackage.BlockingAction));
        Assert.Equal((ComponentState.Missing, LocalAiRecoveryAction.RepairRuntime), Component(noPackage, "Local runtime"));
        var badClosure = Readiness(closure: false);
        Assert.Equal((false, true, false, LocalAiRecoveryAction.RepairRuntime), (badClosure.LocalChatUsable, badClosure.RuntimePackagePresent, badClosure.RuntimeClosureValid, badClosure.BlockingAction));
        Assert.Equal(ComponentState.NeedsAttention, badClosure.Health.Overall);
        var ready = Readiness();
        Assert.Equal((true, LocalAiRecoveryAction.None, ComponentState.Ready), (ready.LocalChatUsable, ready.BlockingAction, ready.Health.Overall));
        Assert.All(ready.Health.Components, x => Assert.Equal((ComponentState.Ready, LocalAiRecoveryAction.None), (x.State, x.Action)));
    }

    [Fact]
    public void Health_FaultsAndPendingWorkNeedAttentionWithTheirActions()
    {
        // A Faulted gateway state blocks chat with RepairRuntime.
        Assert.Equal(LocalAiRecoveryAction.RepairRuntime, Readiness(state: GatewayRuntimeState.Faulted).BlockingAction);
        // A stored model that has not yet been re-admitted this session cannot chat.
        var pending = Readiness(admitted: false);
        Assert.False(pending.LocalChatUsable);
        Assert.Equal((ComponentState.NeedsAttention, LocalAiRecoveryAction.ConfigureChatModel), Component(pending, "Chat model"));
        // Chat stays usable without semantic Knowledge, but a stale index asks for a rebuild.
        var stale = Readiness(semantic: KnowledgeIndexStatus.Stale);
        Assert.Equal((true, ComponentState.NeedsAttention), (stale.LocalChatUsable, stale.Health.Overall));
        Assert.Equal((ComponentState.NeedsAttention, LocalAiRecoveryAction.RebuildKnowledge), Component(stale, "Knowledge index"));
        // With no embedding model, the "Embedding model" component is Missing, yet "Knowledge
        // index" reads Ready with no action even though Stale was passed.
        var noEmbedding = Readiness(embedding: false, semantic: KnowledgeIndexStatus.Stale);
        Assert.Equal((ComponentState.Missing, LocalAiRecoveryAction.ConfigureEmbeddingModel), Component(noEmbedding, "Embedding model"));
        Assert.Equal((ComponentState.Ready, LocalAiRecoveryAction.None), Component(noEmbedding, "Knowledge index"));
    }

    /// <summary>
    /// Looks up one component by display name; Single throws if the name is absent or appears
    /// twice.
    /// </summary>
    private static (ComponentState, LocalAiRecoveryAction) Component(LocalAiReadinessSnapshot snapshot, string name) =>
        snapshot.Health.Components.Single(x => x.DisplayName == name) is var c ? (c.State, c.Action) : default;

    /// <summary>
    /// Reports the artifact as present exactly when the file exists, with the inference result
    /// taken from the constructor.
    /// </summary>
    private sealed class RuntimeProbe(bool inferred) : ISyrinexLocalModelProbe
    {
        public Task<SyrinexLocalModelProbeResult> ProbeAsync(ModelDescriptorV2 descriptor, string artifactPath, CancellationToken ct) =>
            Task.FromResult(new SyrinexLocalModelProbeResult(File.Exists(artifactPath), inferred, ModelCapability.Chat, "probe"));
    }

    /// <summary>
    /// Passes every role except those listed in failing, and tags each result with the role name.
    /// </summary>
    private sealed class RoleProbe(params SyrinexCapabilityRole[] failing) : ISyrinexModelRoleProbe
    {
        public Task<SyrinexModelRoleProbeResult> ProbeAsync(ModelDescriptorV2 descriptor, string artifactPath, SyrinexCapabilityRole role, CancellationToken ct) =>
            Task.FromResult(new SyrinexModelRoleProbeResult(!failing.Contains(role), "role-" + role, "fixture"));
    }

    [Fact]
    public async Task ManagedModel_BecomesRuntimeProvenOnlyWhenRuntimeAndEveryRoleProbePass()
    {
        var store = new StateStore(Path.Combine(_dir, "state"));
        var modelRoot = Path.Combine(_dir, "models");
        var hub = new SyrinexManagedModelHub(store, modelRoot);
        var source = Gguf(RandomNumberGenerator.GetBytes(4096), "coder.gguf");
        var model = await hub.ImportAsync(source, "Coder", "Apache-2.0", ModelCapability.Chat, [SyrinexCapabilityRole.ExecutableCodingPatch, SyrinexCapabilityRole.CodeReview], CancellationToken.None);
        Assert.Equal(SyrinexManagedModelStage.Imported, model.Stage);
        async Task<SyrinexManagedModelStage> Qualify(bool inferred, params SyrinexCapabilityRole[] failing) =>
            (await hub.QualifyAsync(model.ModelId, new RuntimeProbe(inferred), new RoleProbe(failing), CancellationToken.None)).Stage;
        // A failed inference keeps the model at Imported. Inference with one failing role reaches
        // only RuntimeLoaded. Passing every role gives RuntimeProven.
        Assert.Equal(SyrinexManagedModelStage.Imported, await Qualify(false));
        Assert.Equal(SyrinexManagedModelStage.RuntimeLoaded, await Qualify(true, SyrinexCapabilityRole.CodeReview));
        // While the model is only RuntimeLoaded, and with a predicate that returns false, no route
        // candidate appears.
        Assert.Empty(hub.LocalRouteCandidates(_ => false));
        Assert.Equal(SyrinexManagedModelStage.RuntimeProven, await Qualify(true));
        // A new hub over the same store and model root shows that the proven stage, ManagedReady
        // admission and provider.llamacpp were persisted.
        var reloaded = new SyrinexManagedModelHub(store, modelRoot);
        var proven = Assert.Single(reloaded.ManagedModels);
        Assert.Equal((SyrinexManagedModelStage.RuntimeProven, ModelAdmissionState.ManagedReady, "provider.llamacpp"), (proven.Stage, proven.Descriptor.Admission, proven.ProviderId));
        Assert.Equal([SyrinexCapabilityRole.ExecutableCodingPatch, SyrinexCapabilityRole.CodeReview], reloaded.LocalRouteCandidates(_ => false).Select(x => x.Role));
        // When the predicate returns true, the built-in qwen3-8b chat model also appears, as a
        // FastWorker candidate.
        Assert.Contains(reloaded.LocalRouteCandidates(_ => true), x => x.ModelId == "model.chat.qwen3-8b" && x.Role == SyrinexCapabilityRole.FastWorker);
        // A later failure demotes it, and an altered stored copy is not probed at all.
        Assert.Equal(SyrinexManagedModelStage.RuntimeLoaded, await Qualify(true, SyrinexCapabilityRole.ExecutableCodingPatch));
        // Appending one byte to the copy under the model root changes its identity, and
        // qualification then throws MANAGED_MODEL_IDENTITY_MISMATCH.
        File.AppendAllText(Path.Combine(modelRoot, proven.Descriptor.FileName), "x");
        Assert.Equal("MANAGED_MODEL_IDENTITY_MISMATCH", (await Assert.ThrowsAsync<InvalidDataException>(() => Qualify(true))).Message);
    }

    [Fact]
    public async Task ManagedModel_ChosenAsRouteAnswersAChatTurnUnderItsOwnId()
    {
        var store = new StateStore(Path.Combine(_dir, "state"));
        var hub = new SyrinexManagedModelHub(store, Path.Combine(_dir, "models"));
        var model = await hub.ImportAsync(Gguf(RandomNumberGenerator.GetBytes(4096), "writer.gguf"), "Writer", "MIT", ModelCapability.Chat, [SyrinexCapabilityRole.ResearchInterpretation], CancellationToken.None);
        // An imported but unqualified model has no chat runtime, and ChatRuntime throws
        // KeyNotFoundException with MANAGED_MODEL_NOT_PROVEN.
        Assert.Equal("MANAGED_MODEL_NOT_PROVEN", Assert.Throws<KeyNotFoundException>(() => hub.ChatRuntime(model.ModelId)).Message);
        await hub.QualifyAsync(model.ModelId, new RuntimeProbe(true), new RoleProbe(), CancellationToken.None);

        // After qualification, ChatRuntime returns a gateway and the artifact path. The await
        // using block disposes the gateway.
        var (gateway, artifact) = hub.ChatRuntime(model.ModelId);
        await using (gateway)
        {
            var conversations = new ConversationRepository(store);
            var service = new WorkspaceGenerationService(conversations, new FixedWorkspaceRetrievalProvider([]), gateway);
            // The fixed provider supplies no evidence. The asserted answer is the prompt echoed
            // after "You said: ", and the receipt carries the managed model's id.
            var result = await service.GenerateAsync(StandIn.Executable, artifact, StandIn.FreePort(), "Draft the memo", _ => { }, CancellationToken.None);
            Assert.Equal(("You said: Draft the memo", model.ModelId), (result.Answer, result.Receipt.ModelId));
            Assert.Equal(2, conversations.Active!.Entries.Count);
        }
    }
}
