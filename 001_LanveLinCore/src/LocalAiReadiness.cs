/*
 * Turns a fixed set of local observations into readiness flags, four health rows and one blocking
 * recovery action. Evaluate depends only on its input, so the same LocalAiHealthInput always gives
 * the same snapshot. ComponentRegistry is a separate in-memory table of two component ids, and it
 * can update those entries but never add new ones.
 */
namespace LanveLin.Core;

public enum ComponentState { Ready, Missing, NeedsAttention }

public sealed record ComponentRecord(string Id, ComponentState State, string Detail);

/// <summary>In-memory state of the local model components, seeded as missing until admission or restore sets them.</summary>
public sealed class ComponentRegistry
{
    /// <summary>
    /// Lookups ignore case. Because Set refuses unknown ids, the key set never grows past these
    /// two.
    /// </summary>
    private readonly Dictionary<string, ComponentRecord> _items = new(StringComparer.OrdinalIgnoreCase)
    {
        ["model.chat.qwen3-8b"] = new("model.chat.qwen3-8b", ComponentState.Missing, "A verified chat model has not been admitted."),
        ["model.embedding.qwen3-0.6b"] = new("model.embedding.qwen3-0.6b", ComponentState.Missing, "A verified embedding model has not been admitted.")
    };

    /// <summary>
    /// An unknown id throws instead of returning null.
    /// </summary>
    public ComponentRecord Get(string id) => _items.TryGetValue(id, out var item) ? item : throw new KeyNotFoundException("COMPONENT_UNKNOWN");

    public void Set(ComponentRecord record)
    {
        if (!_items.ContainsKey(record.Id)) throw new KeyNotFoundException("COMPONENT_UNKNOWN");
        _items[record.Id] = record;
    }
}

public enum LocalAiRecoveryAction { None, InstallVerifiedModel, ConfigureChatModel, ConfigureEmbeddingModel, RebuildKnowledge, RepairRuntime }

public sealed record LocalAiComponentHealth(string DisplayName, ComponentState State, string Detail, LocalAiRecoveryAction Action);

public sealed record LocalAiHealthSnapshot(ComponentState Overall, bool LocalChatUsable, IReadOnlyList<LocalAiComponentHealth> Components);

public sealed record LocalAiReadinessSnapshot(bool LocalChatUsable, bool ModelReady, bool RuntimeReady, bool RuntimePackagePresent, bool RuntimeClosureValid, LocalAiRecoveryAction BlockingAction, LocalAiHealthSnapshot Health);

/// <summary>Bounded local observations: which admissions exist, whether their files resolve and verified, the packaged runtime, and Knowledge.</summary>
public sealed record LocalAiHealthInput(
    bool ModelRegistered, bool ModelResolved, bool ModelAdmitted,
    bool RuntimePackagePresent, bool RuntimeClosureValid, GatewayRuntimeState RuntimeState,
    bool EmbeddingRegistered, bool EmbeddingResolved, bool EmbeddingVerified,
    KnowledgeIndexStatus SemanticStatus, int KnowledgeDocuments);

/// <summary>
/// Local chat is usable when the chat model is admitted for this session and the packaged runtime is
/// present, closure-verified and not faulted. The runtime blocks first: no model can run without it.
/// </summary>
public static class LocalAiReadinessContract
{
    public static LocalAiReadinessSnapshot Evaluate(LocalAiHealthInput input)
    {
        // All three facts are needed. A registered model whose file does not resolve is not ready.
        var modelReady = input.ModelRegistered && input.ModelResolved && input.ModelAdmitted;
        // Any state except Faulted counts, including Unavailable and Stopping, so the runtime does
        // not need to be running for chat to be usable.
        var runtimeReady = input.RuntimePackagePresent && input.RuntimeClosureValid && input.RuntimeState != GatewayRuntimeState.Faulted;
        var embeddingReady = input.EmbeddingRegistered && input.EmbeddingResolved && input.EmbeddingVerified;
        var usable = modelReady && runtimeReady;
        // There are always four rows in this order: chat model, runtime, embedding model,
        // knowledge index. The chat row is Missing when the model is unregistered or unresolved,
        // and NeedsAttention when it resolves but is not admitted. The runtime row checks package,
        // then closure, then fault.
        LocalAiComponentHealth[] components =
        [
            modelReady ? new("Chat model", ComponentState.Ready, "Verified chat model admitted for this hardware.", LocalAiRecoveryAction.None)
                : !input.ModelRegistered || !input.ModelResolved ? new("Chat model", ComponentState.Missing, "No verified chat model is installed.", LocalAiRecoveryAction.ConfigureChatModel)
                : new("Chat model", ComponentState.NeedsAttention, "The stored chat model has not been re-admitted in this session.", LocalAiRecoveryAction.ConfigureChatModel),
            !input.RuntimePackagePresent ? new("Local runtime", ComponentState.Missing, "The packaged runtime is missing; repair or reinstall the application.", LocalAiRecoveryAction.RepairRuntime)
                : !input.RuntimeClosureValid ? new("Local runtime", ComponentState.NeedsAttention, "The packaged runtime failed closure verification.", LocalAiRecoveryAction.RepairRuntime)
                : !runtimeReady ? new("Local runtime", ComponentState.NeedsAttention, "The local runtime stopped with a fault.", LocalAiRecoveryAction.RepairRuntime)
                : new("Local runtime", ComponentState.Ready, "Pinned runtime verified; state " + input.RuntimeState.ToString().ToLowerInvariant() + ".", LocalAiRecoveryAction.None),
            embeddingReady ? new("Embedding model", ComponentState.Ready, "Verified embedding model admitted.", LocalAiRecoveryAction.None)
                : new("Embedding model", input.EmbeddingRegistered ? ComponentState.NeedsAttention : ComponentState.Missing, "Semantic Knowledge retrieval needs a verified embedding model.", LocalAiRecoveryAction.ConfigureEmbeddingModel),
            input.KnowledgeDocuments == 0 || !embeddingReady || input.SemanticStatus == KnowledgeIndexStatus.Ready
                ? new("Knowledge index", ComponentState.Ready, input.KnowledgeDocuments == 0 ? "No Knowledge sources yet." : embeddingReady ? "Semantic index matches current Knowledge." : "Lexical retrieval over current Knowledge.", LocalAiRecoveryAction.None)
                : new("Knowledge index", ComponentState.NeedsAttention, input.SemanticStatus == KnowledgeIndexStatus.Indexing ? "The semantic index is being built." : "The semantic index does not match current Knowledge.",
                    input.SemanticStatus == KnowledgeIndexStatus.Indexing ? LocalAiRecoveryAction.None : LocalAiRecoveryAction.RebuildKnowledge)
        ];
        // Missing rows do not lower the overall state, but NeedsAttention rows do. For example, an
        // unregistered embedding model with usable chat still gives Ready, while a registered but
        // unverified one gives NeedsAttention.
        var overall = usable && components.All(x => x.State != ComponentState.NeedsAttention) ? ComponentState.Ready : ComponentState.NeedsAttention;
        // The runtime is checked before the model. The model case reports InstallVerifiedModel
        // even though the chat row itself suggests ConfigureChatModel.
        var blocking = !runtimeReady ? LocalAiRecoveryAction.RepairRuntime : !modelReady ? LocalAiRecoveryAction.InstallVerifiedModel : LocalAiRecoveryAction.None;
        return new(usable, modelReady, runtimeReady, input.RuntimePackagePresent, input.RuntimeClosureValid, blocking, new(overall, usable, components));
    }
}
