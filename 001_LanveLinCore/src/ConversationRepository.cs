using System.Text.RegularExpressions;

namespace LanveLin.Core;

internal sealed record ConversationState(IReadOnlyList<ConversationRecord> Conversations, string? ActiveId);

/// <summary>The local conversations, persisted through the state store in conversations-v2.json.</summary>
public sealed class ConversationRepository
{
    private const string File = "conversations-v2.json";
    private const string Kind = "conversations";
    private readonly StateStore _store;
    private readonly List<ConversationRecord> _items = [];
    private string? _activeId;

    private static readonly Func<ConversationState, string?> Validator = value =>
        value.Conversations is null
        || value.Conversations.Any(x => x is null || string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Title) || x.Entries is null || x.Entries.Any(e => e is null || string.IsNullOrWhiteSpace(e.Role) || e.Text is null))
        || value.Conversations.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != value.Conversations.Count
        || (value.ActiveId is not null && value.Conversations.All(x => x.Id != value.ActiveId))
            ? "CONVERSATION_STATE_INVALID" : null;

    public ConversationRepository(StateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // A missing or refused file starts an empty list; the refused file is kept until the next save.
        if (_store.Load(File, Kind, Validator).Value is { } state)
        {
            _items.AddRange(state.Conversations);
            _activeId = state.ActiveId;
        }
    }

    /// <summary>Most recently updated first.</summary>
    public IReadOnlyList<ConversationRecord> Items => _items.OrderByDescending(x => x.UpdatedUtc).ToArray();

    public ConversationRecord? Active => _items.FirstOrDefault(x => x.Id == _activeId);

    public ConversationRecord New()
    {
        var record = new ConversationRecord("conv-" + Guid.NewGuid().ToString("N"), "New conversation", Array.Empty<ChatEntry>(), DateTimeOffset.UtcNow);
        _items.Add(record);
        _activeId = record.Id;
        Save();
        return record;
    }

    public void Select(string id)
    {
        _activeId = Get(id).Id;
        Save();
    }

    public void Rename(string id, string title)
    {
        title = Regex.Replace(title ?? string.Empty, @"\s+", " ").Trim();
        if (title.Length is 0 or > 120) throw new InvalidDataException("CONVERSATION_TITLE_INVALID");
        Replace(Get(id) with { Title = title, UpdatedUtc = DateTimeOffset.UtcNow });
    }

    /// <summary>Conversations whose title or any entry contains the query, ignoring case; a blank query matches all.</summary>
    public IReadOnlyList<ConversationRecord> Search(string query)
    {
        query = (query ?? string.Empty).Trim();
        return Items.Where(x => query.Length == 0
            || x.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
            || x.Entries.Any(e => e.Text.Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    public void SaveEntries(string id, IReadOnlyList<ChatEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        Replace(Get(id) with { Entries = entries.ToArray(), UpdatedUtc = DateTimeOffset.UtcNow });
    }

    private ConversationRecord Get(string id) => _items.FirstOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException("CONVERSATION_NOT_FOUND");

    private void Replace(ConversationRecord record)
    {
        _items[_items.FindIndex(x => x.Id == record.Id)] = record;
        Save();
    }

    private void Save() => _store.Save(File, Kind, new ConversationState(_items.ToArray(), _activeId), Validator);
}

/// <summary>Plans and records the turns of the active conversation.</summary>
public sealed class ConversationEngine
{
    private const string SystemInstruction = "You are SYRINEX, a private local assistant. Answer from the evidence when it is given and cite it by its label, as [1]. Say so when the evidence does not answer the question.";
    private readonly ConversationRepository _repository;
    private readonly ContextEngine _context;

    public ConversationEngine(ConversationRepository repository, ContextEngine? context)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _context = context ?? new ContextEngine();
    }

    public ContextPlan Plan(string prompt, IReadOnlyList<ContextEvidence> evidence, int budget, string? workModeInstruction) =>
        _context.Build(
            string.IsNullOrWhiteSpace(workModeInstruction) ? SystemInstruction : SystemInstruction + "\n" + workModeInstruction.Trim(),
            prompt,
            _repository.Active?.Entries ?? Array.Empty<ChatEntry>(),
            evidence,
            budget);

    public ConversationRecord EnsureActive() => _repository.Active ?? _repository.New();

    public void CommitUser(string prompt) => Commit("user", prompt);

    public void CommitAssistant(string answer) => Commit("assistant", answer);

    private void Commit(string role, string text)
    {
        ConversationRecord record = EnsureActive();
        _repository.SaveEntries(record.Id, [.. record.Entries, new ChatEntry(role, text)]);
    }
}

/// <summary>The in-memory transcript of the shown conversation; it keeps the last 40 entries.</summary>
public sealed class ChatHistory
{
    public const int Capacity = 40;
    private readonly List<ChatEntry> _items = [];

    public IReadOnlyList<ChatEntry> Items => _items.ToArray();

    public void Add(string role, string text)
    {
        _items.Add(new ChatEntry(role, text));
        if (_items.Count > Capacity) _items.RemoveRange(0, _items.Count - Capacity);
    }

    public void Clear() => _items.Clear();
}

public sealed record FollowUpQueueItem<T>(string Id, string ConversationId, string Prompt, T Payload, DateTimeOffset EnqueuedUtc);

/// <summary>Follow-ups queued per conversation while a turn runs; each conversation's items leave in the order they came.</summary>
public sealed class FollowUpQueue<T>
{
    public const int MaxPerConversation = 10;
    private readonly Dictionary<string, List<FollowUpQueueItem<T>>> _queues = new(StringComparer.Ordinal);

    public FollowUpQueueItem<T> Enqueue(string conversationId, string prompt, T payload)
    {
        if (string.IsNullOrWhiteSpace(conversationId)) throw new ArgumentException("FOLLOW_UP_CONVERSATION_INVALID", nameof(conversationId));
        if (string.IsNullOrWhiteSpace(prompt)) throw new InvalidDataException("FOLLOW_UP_PROMPT_INVALID");
        List<FollowUpQueueItem<T>> queue = _queues.TryGetValue(conversationId, out var found) ? found : _queues[conversationId] = [];
        if (queue.Count >= MaxPerConversation) throw new InvalidOperationException("FOLLOW_UP_QUEUE_FULL");
        var item = new FollowUpQueueItem<T>("followup-" + Guid.NewGuid().ToString("N"), conversationId, prompt, payload, DateTimeOffset.UtcNow);
        queue.Add(item);
        return item;
    }

    public FollowUpQueueItem<T>? Peek(string conversationId) => _queues.GetValueOrDefault(conversationId)?.FirstOrDefault();

    public FollowUpQueueItem<T>? Dequeue(string conversationId)
    {
        FollowUpQueueItem<T>? head = Peek(conversationId);
        if (head is not null) _queues[conversationId].RemoveAt(0);
        return head;
    }

    public bool Remove(string conversationId, string itemId) =>
        _queues.GetValueOrDefault(conversationId)?.RemoveAll(x => x.Id == itemId) > 0;

    public IReadOnlyList<FollowUpQueueItem<T>> ItemsFor(string conversationId) =>
        _queues.GetValueOrDefault(conversationId)?.ToArray() ?? [];

    public void ClearConversation(string conversationId) => _queues.Remove(conversationId);
}
