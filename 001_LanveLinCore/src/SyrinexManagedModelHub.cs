/*
 * Keeps a persisted list of user-imported GGUF models and moves each through Imported,
 * RuntimeLoaded and RuntimeProven. ImportAsync hashes the source, copies it into modelRoot under a
 * hash-derived name through ModelImportTransaction, and records it as Imported. QualifyAsync
 * re-verifies the stored copy, starts again from Imported, and promotes the model by the results
 * of the injected runtime and role probes, saving the outcome at each exit. LocalRouteCandidates
 * and ChatRuntime expose only RuntimeProven managed models, next to the pinned chat model. Every
 * change goes through Save, which writes the store before it replaces the in-memory list.
 */
using System.IO;

namespace LanveLin.Core;

/// <summary>Imported holds a verified copy; RuntimeLoaded passed the runtime probe; RuntimeProven also passed every role probe.</summary>
public enum SyrinexManagedModelStage { Imported, RuntimeLoaded, RuntimeProven }

/// <summary>
/// QualifyAsync goes on to the role probes only when both Loaded and Inferred are true, and shows
/// Detail when either is false.
/// </summary>
public sealed record SyrinexLocalModelProbeResult(bool Loaded, bool Inferred, ModelCapability Capability, string Detail);

/// <summary>
/// Evidence is collected when Passed; Detail is shown, prefixed by the role, when it is not.
/// </summary>
public sealed record SyrinexModelRoleProbeResult(bool Passed, string Evidence, string Detail);

/// <summary>Loads a managed artifact in the pinned runtime and runs a bounded inference.</summary>
public interface ISyrinexLocalModelProbe
{
    Task<SyrinexLocalModelProbeResult> ProbeAsync(ModelDescriptorV2 descriptor, string artifactPath, CancellationToken ct);
}

/// <summary>Runs one role's bounded fixture against a managed artifact.</summary>
public interface ISyrinexModelRoleProbe
{
    Task<SyrinexModelRoleProbeResult> ProbeAsync(ModelDescriptorV2 descriptor, string artifactPath, SyrinexCapabilityRole role, CancellationToken ct);
}

/// <summary>
/// Evidence stays empty until every role probe passes; Detail holds the last outcome message.
/// </summary>
public sealed record SyrinexManagedModel(ModelDescriptorV2 Descriptor, long Bytes, IReadOnlyList<SyrinexCapabilityRole> Roles, SyrinexManagedModelStage Stage, IReadOnlyList<string> Evidence, string Detail)
{
    public string ModelId => Descriptor.Id;
    public string DisplayName => Descriptor.DisplayName;
    public string ProviderId => Descriptor.ProviderId;
}

/// <summary>
/// Managed local models beside the pinned chat model: imported by verify-then-publish into the model
/// store, persisted in managed-models-v2.json, and promoted to RuntimeProven only by passing probes.
/// </summary>
public sealed class SyrinexManagedModelHub(StateStore store, string modelRoot)
{
    private const string File = "managed-models-v2.json", Kind = "managed-models";
    /// <summary>
    /// Used on both load and save: each SHA-256 must be 64 hex characters, each FileName a bare
    /// name with no directory part, each model must have a role, and model ids must be distinct.
    /// Returns null when valid, a code otherwise.
    /// </summary>
    private static readonly Func<IReadOnlyList<SyrinexManagedModel>, string?> Validator = items =>
        items.All(x => x.Descriptor.Sha256.Length == 64 && Path.GetFileName(x.Descriptor.FileName) == x.Descriptor.FileName && x.Roles.Count > 0)
        && items.DistinctBy(x => x.ModelId).Count() == items.Count ? null : "MANAGED_MODELS_INVALID";
    /// <summary>
    /// Roles the pinned chat model serves; Image and Embedding are not among them.
    /// </summary>
    private static readonly SyrinexCapabilityRole[] PinnedRoles = [SyrinexCapabilityRole.FastWorker, SyrinexCapabilityRole.Chat, SyrinexCapabilityRole.ResearchInterpretation, SyrinexCapabilityRole.ExecutableCodingPatch, SyrinexCapabilityRole.CodeReview];
    /// <summary>
    /// A missing or refused store value starts the hub with no managed models.
    /// </summary>
    private List<SyrinexManagedModel> _models = store.Load(File, Kind, Validator).Value?.ToList() ?? [];

    public IReadOnlyList<SyrinexManagedModel> ManagedModels => _models.ToArray();

    public async Task<SyrinexManagedModel> ImportAsync(string source, string displayName, string license, ModelCapability capabilities, IReadOnlyList<SyrinexCapabilityRole> roles, CancellationToken ct)
    {
        // Checked before any file is read or copied.
        if (roles.Count == 0) throw new InvalidDataException("MANAGED_MODEL_ROLES_REQUIRED");
        // The source must be a regular .gguf file of at most 64 GiB (64L << 30 = 68,719,476,736
        // bytes).
        var file = ProjectGuard.ValidateRegularFile(source, 64L << 30, ".gguf");
        var hash = await ModelVerifier.HashAsync(file.FullName, ct);
        // The stored name and id come from the first 16 hex characters of the hash, so importing
        // the same file again gives the same id, and Save replaces the earlier record.
        var profile = new FrozenProfile("managed-" + hash[..16] + ".gguf", hash, file.Length);
        var imported = await new ModelImportTransaction().ImportVerifiedAsync(file.FullName, modelRoot, profile, ct);
        // The new descriptor starts as DownloadedImported, not routing-eligible, with an 8192
        // context length, the llama.cpp provider and a cpu-only requirement.
        var descriptor = new ModelDescriptorV2("model.managed." + hash[..16], displayName, "User supplied", "GGUF", "managed", profile.Name, hash, license, capabilities, 8192,
            ProviderRegistry.LlamaCppProviderId, new(0, 0, ["cpu"]), ModelAdmissionState.DownloadedImported, false, false, "Verified managed copy; runtime and role qualification required.");
        // Duplicate roles are dropped, and their first-seen order is kept for probing.
        var model = new SyrinexManagedModel(descriptor, imported.Bytes, roles.Distinct().ToArray(), SyrinexManagedModelStage.Imported, [], descriptor.Detail);
        Save(model);
        return model;
    }

    /// <summary>Re-verifies the stored copy, then runs the runtime probe and every role probe; the model becomes RuntimeProven only when all pass.</summary>
    public async Task<SyrinexManagedModel> QualifyAsync(string modelId, ISyrinexLocalModelProbe runtime, ISyrinexModelRoleProbe roles, CancellationToken ct)
    {
        // Lookup is case-insensitive; an unknown id throws without touching the store.
        var model = _models.FirstOrDefault(x => x.ModelId.Equals(modelId, StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("MANAGED_MODEL_UNKNOWN");
        var path = Path.Combine(modelRoot, model.Descriptor.FileName);
        // The stored copy must still match the recorded hash and byte count; a mismatch throws and
        // leaves the record as it was.
        if (!await new ModelVerifier().VerifyAsync(path, new(model.Descriptor.FileName, model.Descriptor.Sha256, model.Bytes), ct))
            throw new InvalidDataException("MANAGED_MODEL_IDENTITY_MISMATCH");
        // Earlier proof is dropped so a failed run demotes the model. If a probe throws, nothing
        // is saved and the stored record keeps its earlier stage.
        var imported = model with { Stage = SyrinexManagedModelStage.Imported, Descriptor = model.Descriptor with { Admission = ModelAdmissionState.DownloadedImported, RoutingEligible = false }, Evidence = [] };
        var loaded = await runtime.ProbeAsync(imported.Descriptor, path, ct);
        // Failing to load or to infer saves the model as Imported with the probe's detail.
        if (!loaded.Loaded || !loaded.Inferred) return Save(imported with { Detail = loaded.Detail });
        var evidence = new List<string>();
        // Roles are probed in stored order; the first failure saves RuntimeLoaded with "<Role>:
        // <detail>" and skips the roles after it.
        foreach (var role in model.Roles)
        {
            var result = await roles.ProbeAsync(imported.Descriptor, path, role, ct);
            if (!result.Passed) return Save(imported with { Stage = SyrinexManagedModelStage.RuntimeLoaded, Detail = role + ": " + result.Detail });
            evidence.Add(result.Evidence);
        }
        // Only here do admission become ManagedReady and RoutingEligible become true.
        return Save(imported with
        {
            Stage = SyrinexManagedModelStage.RuntimeProven, Evidence = evidence, Detail = "Runtime and every role fixture passed.",
            Descriptor = imported.Descriptor with { Admission = ModelAdmissionState.ManagedReady, RoutingEligible = true }
        });
    }

    /// <summary>
    /// Local routes: the pinned chat model for each general role while isUsable says it can run (its
    /// readiness lives outside the hub), and each RuntimeProven managed model for the roles it proved.
    /// </summary>
    public IReadOnlyList<SyrinexRouteCandidate> LocalRouteCandidates(Func<string, bool> isUsable)
    {
        // The pinned chat model gives one candidate per pinned role, or none when isUsable reports
        // it cannot run.
        var pinned = isUsable(ModelRegistryV2.ChatModelId) ? PinnedRoles.Select(role => Candidate(ModelRegistryV2.ChatModelId, role)) : [];
        // Each RuntimeProven managed model adds one candidate per role it proved; models at any
        // other stage add none.
        return [.. pinned, .. _models.Where(x => x.Stage == SyrinexManagedModelStage.RuntimeProven).SelectMany(x => x.Roles.Select(role => Candidate(x.ModelId, role)))];
    }

    /// <summary>A gateway that runs a RuntimeProven managed model for a chat turn, and the stored copy it loads.</summary>
    public (LlamaCppProviderGateway Gateway, string ArtifactPath) ChatRuntime(string modelId)
    {
        // A model that exists but is not RuntimeProven gets the same error as an unknown id.
        var model = _models.FirstOrDefault(x => x.ModelId.Equals(modelId, StringComparison.OrdinalIgnoreCase) && x.Stage == SyrinexManagedModelStage.RuntimeProven)
            ?? throw new KeyNotFoundException("MANAGED_MODEL_NOT_PROVEN");
        // A registry holding only this descriptor, so the gateway can resolve only this model.
        var registry = new ModelRegistryV2();
        registry.Register(model.Descriptor);
        return (new LlamaCppProviderGateway(model.ModelId, registry, new ProviderRegistry()), Path.Combine(modelRoot, model.Descriptor.FileName));
    }

    /// <summary>
    /// The whole id is lower-cased, so a role such as CodeReview appears as "codereview".
    /// </summary>
    private static SyrinexRouteCandidate Candidate(string modelId, SyrinexCapabilityRole role) =>
        new($"local:{ProviderRegistry.LlamaCppProviderId}:{modelId}:{role}".ToLowerInvariant(), role, ProviderRegistry.LlamaCppProviderId, modelId, "runtime.llamacpp." + ProviderRegistry.LlamaCppRuntimePin, false);

    /// <summary>
    /// The store is written, with the validator, before the list is swapped, so if Save throws the
    /// in-memory list is unchanged.
    /// </summary>
    private SyrinexManagedModel Save(SyrinexManagedModel model)
    {
        // Any record with the same id, compared case-insensitively, is replaced, and the new
        // record moves to the end.
        var next = _models.Where(x => !x.ModelId.Equals(model.ModelId, StringComparison.OrdinalIgnoreCase)).Append(model).ToList();
        store.Save(File, Kind, (IReadOnlyList<SyrinexManagedModel>)next, Validator);
        _models = next;
        return model;
    }
}
