/*
 * Runs one connected chat turn. It checks that the route and provider agree and that the provider
 * is Enabled, retrieves up to five citations for the prompt, and plans a bounded request through
 * ConversationEngine. It sends the plan's single-prompt text to the gateway under the route's
 * connected mode, with streamed deltas passed to onDelta. The final output is projected against
 * the plan's citations, committed as the assistant turn and returned with a receipt.
 */
namespace LanveLin.Core;

/// <summary>
/// The connected twin of WorkspaceGenerationService: the same planned, cited turn, answered by an
/// enabled connected provider on the route the user chose. The route's operating mode decides
/// whether the gateway may call out at all.
/// </summary>
public sealed class ConnectedWorkspaceGenerationService
{
    private readonly ConversationEngine _conversations;
    private readonly IWorkspaceRetrievalProvider _retrieval;
    private readonly ConnectedProviderGateway _gateway;
    private readonly WindowsConnectedSecretResolver _resolver;

    public ConnectedWorkspaceGenerationService(ConversationRepository repository, IWorkspaceRetrievalProvider retrieval, ConnectedProviderGateway gateway, WindowsConnectedSecretResolver resolver)
    {
        // No ContextEngine is passed, so the engine builds a default one; it works on the given
        // repository, so turns land in its active conversation.
        _conversations = new(repository ?? throw new ArgumentNullException(nameof(repository)), null);
        _retrieval = retrieval ?? throw new ArgumentNullException(nameof(retrieval));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public string RetrievalMode => _retrieval.Mode;

    public async Task<WorkspaceGenerationResult> GenerateAsync(SyrinexRoutePlan route, ConnectedProviderConfiguration provider, string prompt, Action<string> onDelta, CancellationToken ct, string? workModeInstruction = null)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(provider);
        if (!route.External) throw new InvalidOperationException("CONNECTED_ROUTE_EXPECTED");
        // Route and provider must name the same provider, ignoring case, and exactly the same
        // model id.
        if (!route.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase) || route.ModelId != provider.ModelId) throw new InvalidDataException("CONNECTED_ROUTE_MODEL_MISMATCH");
        if (provider.State != ConnectedProviderLifecycleState.Enabled) throw new InvalidOperationException("SYRINEX_PROVIDER_NOT_ENABLED");
        if (string.IsNullOrWhiteSpace(prompt)) throw new InvalidDataException("GENERATION_PROMPT_INVALID");
        if (prompt.Length > 32_000) throw new InvalidDataException("GENERATION_PROMPT_TOO_LARGE");
        ct.ThrowIfCancellationRequested();
        IReadOnlyList<Citation> citations = await _retrieval.RetrieveAsync(prompt, 5, ct);
        // Labels are 1-based positions in retrieval order, so the third citation is cited as [3].
        var evidence = citations.Select((citation, index) => new ContextEvidence((index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), citation.Document, citation.Line, citation.Snippet)).ToArray();
        // 24,000 is the character budget that ContextEngine measures system text, prompt, evidence
        // and history against.
        ContextPlan plan = _conversations.Plan(prompt, evidence, 24000, workModeInstruction);
        CitationProjectionAuthority.Validate(plan, citations);
        DateTimeOffset started = DateTimeOffset.UtcNow;
        // The user turn is saved before the gateway call, so a failed or cancelled call leaves it
        // in history without an answer.
        _conversations.CommitUser(prompt);
        var result = await _gateway.GenerateAsync(SyrinexProductPolicy.ToConnectedMode(route.Mode), provider, plan.DeterministicText, _resolver, onDelta, ct);
        string answer = CitationProjectionAuthority.Project(result.Output, plan, citations);
        // A blank projected answer throws before the assistant turn is committed, leaving the user
        // turn unanswered.
        if (string.IsNullOrWhiteSpace(answer)) throw new InvalidDataException("GENERATION_EMPTY_RESPONSE");
        _conversations.CommitAssistant(answer);
        return new(answer, plan, citations, new ConversationGenerationReceipt(_conversations.EnsureActive().Id, provider.Id, "connected.openai-compatible", provider.ModelId, started, DateTimeOffset.UtcNow, true, citations.Count));
    }
}
