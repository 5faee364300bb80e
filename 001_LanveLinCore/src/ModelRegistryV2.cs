/*
 * Holds the model descriptors and provider runtime pins that admission and the llama.cpp gateway
 * consult. ModelRegistryV2 starts with two descriptors, both bound to the llama.cpp provider id.
 * ProviderRegistry knows only that one provider.
 */
namespace LanveLin.Core;

[Flags]
public enum ModelCapability { None = 0, Chat = 1, Completion = 2, ToolCall = 4 }

/// <summary>Registered is identity only; DownloadedImported holds a copied artifact; ManagedReady and Execute may run.</summary>
public enum ModelAdmissionState { Registered, DownloadedImported, ManagedReady, Download = DownloadedImported, Execute = ManagedReady }

/// <summary>
/// Admission holds a model when RAM is below the minimum, when the VRAM minimum is above zero, or
/// when none of the listed accelerators is among the detected backends.
/// </summary>
public sealed record HardwareRequirement(long MinimumRamBytes, long MinimumVramBytes, IReadOnlyList<string> Accelerators);

public sealed record ModelDescriptorV2(
    string Id,
    string DisplayName,
    string Publisher,
    string Format,
    string Source,
    string FileName,
    string Sha256,
    string License,
    ModelCapability Capabilities,
    int ContextLength,
    string ProviderId,
    HardwareRequirement Hardware,
    ModelAdmissionState Admission,
    bool RoutingEligible,
    bool FallbackEligible,
    string Detail);

/// <summary>Model descriptors by id, seeded with the pinned chat and embedding models.</summary>
public sealed class ModelRegistryV2
{
    public const string ChatModelId = "model.chat.qwen3-8b";
    public const string EmbeddingModelId = "model.embedding.qwen3-0.6b";
    private readonly Dictionary<string, ModelDescriptorV2> _models = new(StringComparer.OrdinalIgnoreCase);

    public ModelRegistryV2()
    {
        // 8L << 30 is 8 GiB of RAM, with no VRAM and the cpu backend. The model is seeded as
        // Execute, so the gateway's admission check passes.
        Register(new(ChatModelId, "Qwen3-8B", "Qwen", "GGUF", "pinned", "Qwen3-8B-Q4_K_M.gguf", "d98cdcbd03e17ce47681435b5150e34c1417f50b5c0019dd560e4882c5745785", "Apache-2.0", ModelCapability.Chat | ModelCapability.Completion, 32768, ProviderRegistry.LlamaCppProviderId, new(8L << 30, 0, ["cpu"]), ModelAdmissionState.Execute, true, false, "Pinned local chat model."));
        // 2L << 30 is 2 GiB of RAM. No chat capability flags are set for the embedding model.
        Register(new(EmbeddingModelId, "Qwen3-Embedding-0.6B", "Qwen", "GGUF", "pinned", "Qwen3-Embedding-0.6B-Q8_0.gguf", "06507c7b42688469c4e7298b0a1e16deff06caf291cf0a5b278c308249c3e439", "Apache-2.0", ModelCapability.None, 32768, ProviderRegistry.LlamaCppProviderId, new(2L << 30, 0, ["cpu"]), ModelAdmissionState.Execute, true, false, "Pinned local embedding model."));
    }

    /// <summary>
    /// Returns a copied array, so callers cannot change the registry through it.
    /// </summary>
    public IReadOnlyList<ModelDescriptorV2> Models => _models.Values.ToArray();

    /// <summary>Adds or replaces the descriptor with the same id.</summary>
    public void Register(ModelDescriptorV2 descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (string.IsNullOrWhiteSpace(descriptor.Id) || string.IsNullOrWhiteSpace(descriptor.ProviderId)) throw new InvalidDataException("MODEL_DESCRIPTOR_INVALID");
        // Ids ignore case, so "MODEL.CHAT.QWEN3-8B" replaces the seeded chat descriptor.
        _models[descriptor.Id] = descriptor;
    }

    public ModelDescriptorV2? Get(string id) => _models.GetValueOrDefault(id);
}

/// <summary>The local runtime providers this build can start, with the runtime build each is pinned to.</summary>
public sealed class ProviderRegistry
{
    public const string LlamaCppProviderId = "provider.llamacpp";
    public const string LlamaCppRuntimePin = "4f37f519722aa3242eecb7649466b4a4a2d6d6da";
    /// <summary>
    /// Provider ids ignore case, and the only entry maps the llama.cpp id to its pin.
    /// </summary>
    private readonly Dictionary<string, string> _runtimePins = new(StringComparer.OrdinalIgnoreCase) { [LlamaCppProviderId] = LlamaCppRuntimePin };

    public bool Contains(string providerId) => _runtimePins.ContainsKey(providerId);

    /// <summary>
    /// Returns null for a provider with no pin.
    /// </summary>
    public string? RuntimePin(string providerId) => _runtimePins.GetValueOrDefault(providerId);
}
