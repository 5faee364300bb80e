/*
 * Runs one prompt-to-answer turn: it checks the prompt, gathers citations, plans the model
 * context, records both sides of the conversation and returns the answer with a receipt. The
 * retrieval provider and an optional preparation step supply the evidence, and the gateway starts,
 * drives and stops the model runtime. The first constructor wires in lexical retrieval over a
 * knowledge index.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace LanveLin.Core;

/// <summary>Model-agnostic generation application boundary; the provider gateway owns runtime identity and lifecycle.</summary>
public sealed class WorkspaceGenerationService
{
    private readonly ConversationEngine _conversations;
    private readonly IWorkspaceRetrievalProvider _retrieval;
    private readonly IRuntimeProviderGateway _gateway;
    private readonly Func<CancellationToken, Task>? _prepareRetrieval;

    public WorkspaceGenerationService(
        ConversationRepository repository,
        KnowledgeIndex knowledge,
        IRuntimeProviderGateway gateway)
        : this(repository, new LexicalWorkspaceRetrievalProvider(knowledge), gateway)
    {
    }

    public WorkspaceGenerationService(
        ConversationRepository repository,
        IWorkspaceRetrievalProvider retrieval,
        IRuntimeProviderGateway gateway,
        Func<CancellationToken, Task>? prepareRetrieval = null)
    {
        // The conversation engine is built here from the repository, so plans and commits in this
        // service share its active conversation.
        _conversations = new(repository ?? throw new ArgumentNullException(nameof(repository)), null);
        _retrieval = retrieval ?? throw new ArgumentNullException(nameof(retrieval));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _prepareRetrieval = prepareRetrieval;
    }

    public string RetrievalMode => _retrieval.Mode;

    public async Task<WorkspaceGenerationResult> GenerateAsync(
        string runtimeExecutable,
        string modelPath,
        int port,
        string prompt,
        Action<string> onDelta,
        CancellationToken ct,
        string? workModeInstruction = null)
    {
        if (string.IsNullOrWhiteSpace(prompt)) throw new InvalidDataException("GENERATION_PROMPT_INVALID");
        if (prompt.Length > 32_000) throw new InvalidDataException("GENERATION_PROMPT_TOO_LARGE");
        ct.ThrowIfCancellationRequested();
        if (_prepareRetrieval is not null) await _prepareRetrieval(ct);
        ct.ThrowIfCancellationRequested();
        // Citations are numbered from "1" in retrieval order, and the plan refers to evidence by
        // these labels. Each plan is built with a budget of 24000 and then checked against the raw
        // citations.
        IReadOnlyList<Citation> citations = await _retrieval.RetrieveAsync(prompt, 5, ct);
        var indexedCitations = citations.Select((citation, index) => new ContextEvidence((index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), citation.Document, citation.Line, citation.Snippet)).ToArray();
        ContextPlan plan = _conversations.Plan(prompt, indexedCitations, 24000, workModeInstruction);
        CitationProjectionAuthority.Validate(plan, citations);
        DateTimeOffset started = DateTimeOffset.UtcNow;
        // The user turn is committed before the runtime starts, so it stays recorded even if
        // generation then fails or is cancelled.
        _conversations.CommitUser(prompt);
        try
        {
            await _gateway.EnsureReadyAsync(runtimeExecutable, modelPath, port, ct);
            // Streamed text goes to onDelta as it arrives; the returned string is the full answer,
            // and an empty or blank answer is rejected before anything is committed for the
            // assistant.
            string answer = await _gateway.GenerateAsync(port, plan, citations, onDelta, ct);
            if (string.IsNullOrWhiteSpace(answer))
            {
                throw new InvalidDataException("GENERATION_EMPTY_RESPONSE");
            }
            _conversations.CommitAssistant(answer);
            // The receipt's model id comes from the gateway only for LlamaCppProviderGateway;
            // other gateways get a fixed label.
            ConversationGenerationReceipt receipt = new(
                _conversations.EnsureActive().Id,
                _gateway.ProviderId,
                _gateway.RuntimeIdentity,
                _gateway is LlamaCppProviderGateway llama ? llama.ModelId : "model.provider-managed",
                started,
                DateTimeOffset.UtcNow,
                false,
                indexedCitations.Length);
            return new(answer, plan, citations, receipt);
        }
        catch (OperationCanceledException)
        {
            // Stop the runtime when the caller cancels.
            try { await _gateway.StopAsync(); } catch { }
            // Only cancellation stops the runtime here; errors from stopping are swallowed so the
            // caller sees the original cancellation, and other exceptions pass through with the
            // runtime left running.
            throw;
        }
    }

    public Task StopAsync() => _gateway.StopAsync();
}
