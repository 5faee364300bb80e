using System.IO;
using System.Text.Json;

namespace LanveLin.Core;

/// <summary>A bounded agent: bound to one model and provider, holding only the tools it names.</summary>
public sealed record AgentDefinitionV2(
    string Id,
    string DisplayName,
    string ModelId,
    string ProviderId,
    string Instructions,
    IReadOnlyCollection<string> ToolIds,
    bool RequiresProject,
    bool UsesKnowledge,
    string AuthorityProfile,
    int MaxSteps,
    TimeSpan MaxDuration);

/// <summary>A workflow node; a node without an agent is a human approval step.</summary>
public sealed record WorkflowNodeV2(string Id, string DisplayName, string? AgentId);

public sealed record WorkflowEdgeV2(string From, string To);

public sealed record AgentWorkflowDefinitionV2(string Id, IReadOnlyList<WorkflowNodeV2> Nodes, IReadOnlyList<WorkflowEdgeV2> Edges, int MaxTransitions);

public sealed record AgentExecutionContext(AgentDefinitionV2 Agent, string Input);

public sealed record AgentExecutionResult(string Output, string Detail);

public enum WorkflowRunState { Succeeded, Failed, Cancelled, Refused, TimedOut }

public sealed record WorkflowStepTrace(string NodeId, string DisplayName, string? AgentId, string Outcome, string Output, string Detail, DateTimeOffset CompletedUtc);

public sealed record WorkflowRunTrace(
    string RunId,
    string WorkflowId,
    WorkflowRunState State,
    string Outcome,
    DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc,
    IReadOnlyList<WorkflowStepTrace> Steps);

public sealed record AgentWorkforceState(
    IReadOnlyList<AgentDefinitionV2> Agents,
    IReadOnlyList<AgentWorkflowDefinitionV2> Workflows,
    IReadOnlyList<WorkflowRunTrace> Runs);

public static class AgentWorkflowBuilder
{
    public const string ApprovalNodeId = "approval";

    /// <summary>Approval first when asked, then the agents in the given order, each handing off to the next.</summary>
    public static AgentWorkflowDefinitionV2 BuildDeterministicHandoff(string id, IReadOnlyList<string> agentIds, bool requireApproval)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidDataException("WORKFLOW_ID_INVALID");
        if (agentIds.Count == 0 || agentIds.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("WORKFLOW_AGENTS_REQUIRED");
        if (agentIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != agentIds.Count) throw new InvalidDataException("WORKFLOW_AGENT_DUPLICATE");
        var nodes = new List<WorkflowNodeV2>();
        if (requireApproval) nodes.Add(new(ApprovalNodeId, "Human approval before " + agentIds[0], null));
        nodes.AddRange(agentIds.Select(agentId => new WorkflowNodeV2("agent:" + agentId, agentId, agentId)));
        var edges = nodes.Zip(nodes.Skip(1), (from, to) => new WorkflowEdgeV2(from.Id, to.Id)).ToArray();
        return new(id.Trim(), nodes, edges, edges.Length);
    }

    /// <summary>The nodes in run order; refuses anything but one acyclic chain within its transition budget.</summary>
    internal static IReadOnlyList<WorkflowNodeV2> Order(AgentWorkflowDefinitionV2 workflow)
    {
        if (string.IsNullOrWhiteSpace(workflow.Id) || workflow.Nodes.Count == 0) throw new InvalidDataException("WORKFLOW_DEFINITION_INVALID");
        var byId = workflow.Nodes.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        if (workflow.Edges.Any(x => !byId.ContainsKey(x.From) || !byId.ContainsKey(x.To))) throw new InvalidDataException("WORKFLOW_EDGE_INVALID");
        if (workflow.Edges.GroupBy(x => x.From, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1)
            || workflow.Edges.GroupBy(x => x.To, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
            throw new InvalidDataException("WORKFLOW_NOT_DETERMINISTIC");
        var starts = workflow.Nodes.Where(n => !workflow.Edges.Any(e => e.To.Equals(n.Id, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (starts.Length != 1) throw new InvalidDataException("WORKFLOW_CYCLE_REFUSED");
        var order = new List<WorkflowNodeV2> { starts[0] };
        for (WorkflowEdgeV2? next; (next = workflow.Edges.FirstOrDefault(e => e.From.Equals(order[^1].Id, StringComparison.OrdinalIgnoreCase))) is not null;)
        {
            if (order.Count > workflow.MaxTransitions) throw new InvalidDataException("WORKFLOW_TRANSITION_BUDGET_EXCEEDED");
            order.Add(byId[next.To]);
        }
        if (order.Count != workflow.Nodes.Count) throw new InvalidDataException("WORKFLOW_CYCLE_REFUSED");
        return order;
    }
}

/// <summary>Persistent bounded agents, deterministic workflows and their run traces.</summary>
public sealed class AgentWorkforceCoordinator
{
    public const string FileName = "agent-workforce.json";
    private const string Kind = "agent-workforce";
    private const int RunsKept = 100;
    private readonly StateStore _store;
    private AgentWorkforceState _state;

    public AgentWorkforceCoordinator(StateStore store)
    {
        _store = store;
        _state = store.Load<AgentWorkforceState>(FileName, Kind, Validate).Value ?? new([], [], []);
    }

    public IReadOnlyList<AgentDefinitionV2> Agents => _state.Agents;
    public IReadOnlyList<AgentWorkflowDefinitionV2> Workflows => _state.Workflows;
    public IReadOnlyList<WorkflowRunTrace> Runs => _state.Runs;

    public void UpsertAgent(AgentDefinitionV2 agent, Func<string, bool> isModelAdmitted, Func<string, bool> isProviderAdmitted, Func<string, bool> isToolAdmitted)
    {
        if (ValidateAgent(agent) is { } refused) throw new InvalidDataException(refused);
        if (!isModelAdmitted(agent.ModelId)) throw new InvalidOperationException("AGENT_MODEL_NOT_ADMITTED");
        if (!isProviderAdmitted(agent.ProviderId)) throw new InvalidOperationException("AGENT_PROVIDER_NOT_ADMITTED");
        if (agent.ToolIds.Any(tool => !isToolAdmitted(tool))) throw new InvalidOperationException("AGENT_TOOL_NOT_ADMITTED");
        Save(_state with { Agents = [.. _state.Agents.Where(x => !x.Id.Equals(agent.Id, StringComparison.OrdinalIgnoreCase)), agent with { ToolIds = agent.ToolIds.ToArray() }] });
    }

    public void UpsertWorkflow(AgentWorkflowDefinitionV2 workflow)
    {
        AgentWorkflowBuilder.Order(workflow);
        if (workflow.Nodes.Any(n => n.AgentId is not null && FindAgent(n.AgentId) is null)) throw new InvalidOperationException("WORKFLOW_AGENT_UNKNOWN");
        Save(_state with { Workflows = [.. _state.Workflows.Where(x => !x.Id.Equals(workflow.Id, StringComparison.OrdinalIgnoreCase)), workflow] });
    }

    /// <summary>
    /// Runs the workflow's chain: each agent's output is the next node's input. Project and knowledge
    /// requirements are checked before any node runs; an agent runs only within its step budget and
    /// its duration. The trace is recorded whatever the outcome.
    /// </summary>
    public async Task<WorkflowRunTrace> RunAsync(
        string workflowId,
        string input,
        string? projectScope,
        bool knowledgeAvailable,
        Func<AgentExecutionContext, CancellationToken, Task<AgentExecutionResult>> executeNode,
        Func<WorkflowNodeV2, CancellationToken, Task<bool>> approveNode,
        CancellationToken ct)
    {
        var workflow = _state.Workflows.FirstOrDefault(x => x.Id.Equals(workflowId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("WORKFLOW_UNKNOWN");
        var nodes = AgentWorkflowBuilder.Order(workflow);
        var started = DateTimeOffset.UtcNow;
        var steps = new List<WorkflowStepTrace>();
        WorkflowRunTrace Finish(WorkflowRunState state, string outcome)
        {
            var trace = new WorkflowRunTrace(Guid.NewGuid().ToString("N"), workflow.Id, state, OutputSecurityRedactor.Redact(outcome), started, DateTimeOffset.UtcNow, steps);
            Save(_state with { Runs = [.. _state.Runs.TakeLast(RunsKept - 1), trace] });
            return trace;
        }

        var agents = new Dictionary<string, AgentDefinitionV2>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes.Where(n => n.AgentId is not null))
        {
            var agent = FindAgent(node.AgentId!);
            if (agent is null) return Finish(WorkflowRunState.Refused, "WORKFLOW_AGENT_UNKNOWN");
            if (agent.RequiresProject && string.IsNullOrWhiteSpace(projectScope)) return Finish(WorkflowRunState.Refused, "AGENT_PROJECT_REQUIRED");
            if (agent.UsesKnowledge && !knowledgeAvailable) return Finish(WorkflowRunState.Refused, "AGENT_KNOWLEDGE_REQUIRED");
            agents[node.Id] = agent;
        }

        string current = input;
        int agentSteps = 0;
        foreach (var node in nodes)
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                if (!agents.TryGetValue(node.Id, out var agent))
                {
                    bool approved = await approveNode(node, ct);
                    steps.Add(new(node.Id, node.DisplayName, null, approved ? "APPROVED" : "REFUSED", string.Empty, "human approval", DateTimeOffset.UtcNow));
                    if (!approved) return Finish(WorkflowRunState.Refused, "WORKFLOW_APPROVAL_REFUSED");
                    continue;
                }
                if (++agentSteps > agent.MaxSteps) return Finish(WorkflowRunState.Failed, "AGENT_STEP_BUDGET_EXCEEDED");
                budget.CancelAfter(agent.MaxDuration);
                var result = await executeNode(new AgentExecutionContext(agent, current), budget.Token);
                steps.Add(new(node.Id, node.DisplayName, agent.Id, "COMPLETED", result.Output, result.Detail, DateTimeOffset.UtcNow));
                current = result.Output;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return Finish(WorkflowRunState.Cancelled, "WORKFLOW_CANCELLED");
            }
            catch (OperationCanceledException) when (budget.IsCancellationRequested)
            {
                return Finish(WorkflowRunState.TimedOut, "AGENT_DURATION_EXCEEDED");
            }
            catch (Exception ex)
            {
                steps.Add(new(node.Id, node.DisplayName, node.AgentId, "FAILED", string.Empty, OutputSecurityRedactor.Redact(ex.Message), DateTimeOffset.UtcNow));
                return Finish(WorkflowRunState.Failed, ex.Message);
            }
        }
        return Finish(WorkflowRunState.Succeeded, "WORKFLOW_COMPLETED");
    }

    public string ExportTraceJson(WorkflowRunTrace trace) => JsonSerializer.Serialize(trace, StateStore.Json);

    private AgentDefinitionV2? FindAgent(string id) => _state.Agents.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    private void Save(AgentWorkforceState state)
    {
        _store.Save(FileName, Kind, state, Validate);
        _state = state;
    }

    private static string? ValidateAgent(AgentDefinitionV2 agent)
    {
        if (new[] { agent.Id, agent.DisplayName, agent.ModelId, agent.ProviderId, agent.Instructions }.Any(string.IsNullOrWhiteSpace) || agent.ToolIds is null)
            return "AGENT_DEFINITION_INVALID";
        if (agent.MaxSteps is < 1 or > 64) return "AGENT_STEPS_OUT_OF_RANGE";
        if (agent.MaxDuration < TimeSpan.FromSeconds(1) || agent.MaxDuration > TimeSpan.FromSeconds(7200)) return "AGENT_DURATION_OUT_OF_RANGE";
        return null;
    }

    private static string? Validate(AgentWorkforceState state)
    {
        if (state.Agents is null || state.Workflows is null || state.Runs is null) return "AGENT_WORKFORCE_STATE_INVALID";
        return state.Agents.Select(ValidateAgent).FirstOrDefault(x => x is not null);
    }
}
