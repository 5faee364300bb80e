namespace LanveLin.Core;

public enum ComponentState { Ready, Missing, NeedsAttention }

public sealed record ComponentRecord(string Id, string DisplayName, ComponentState State, string Detail);

/// <summary>In-memory state of the local model components, seeded as missing until admission or restore sets them.</summary>
public sealed class ComponentRegistry
{
    private readonly Dictionary<string, ComponentRecord> _items = new(StringComparer.OrdinalIgnoreCase)
    {
        ["model.chat.qwen3-8b"] = new("model.chat.qwen3-8b", "Qwen3-8B chat model", ComponentState.Missing, "A verified chat model has not been admitted."),
        ["model.embedding.qwen3-0.6b"] = new("model.embedding.qwen3-0.6b", "Qwen3 embedding model", ComponentState.Missing, "A verified embedding model has not been admitted.")
    };

    public ComponentRecord Get(string id) => _items.TryGetValue(id, out var item) ? item : throw new KeyNotFoundException("COMPONENT_UNKNOWN");

    public void Set(ComponentRecord record)
    {
        if (!_items.ContainsKey(record.Id)) throw new KeyNotFoundException("COMPONENT_UNKNOWN");
        _items[record.Id] = record;
    }
}

public enum LocalAiRecoveryAction { None, InstallVerifiedModel, ConfigureChatModel, ConfigureEmbeddingModel, RebuildKnowledge, RepairRuntime }

public sealed record LocalAiComponentHealth(string Id, string DisplayName, ComponentState State, string Detail, LocalAiRecoveryAction Action);

public sealed record LocalAiHealthSnapshot(ComponentState Overall, bool LocalChatUsable, IReadOnlyList<LocalAiComponentHealth> Components);

public sealed record LocalAiReadinessSnapshot(bool LocalChatUsable, bool ModelReady, bool RuntimeReady, bool RuntimePackagePresent, bool RuntimeClosureValid, LocalAiRecoveryAction BlockingAction, LocalAiHealthSnapshot Health);
