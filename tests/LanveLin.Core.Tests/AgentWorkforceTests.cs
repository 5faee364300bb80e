using System.IO;
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class AgentWorkforceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "syrinex-agents-" + Guid.NewGuid().ToString("N"));
    private StateStore Store => new(_root);

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    internal static AgentDefinitionV2 Agent(string id, int steps = 8, int seconds = 120, bool project = false, bool knowledge = false, params string[] tools) =>
        new(id, id, "model.chat", "provider.local", "Be brief.", tools, project, knowledge, "explicit-user-approval", steps, TimeSpan.FromSeconds(seconds));

    private static void Upsert(AgentWorkforceCoordinator workforce, AgentDefinitionV2 agent) => workforce.UpsertAgent(agent, _ => true, _ => true, _ => false);

    private AgentWorkforceCoordinator Team(bool approval, params AgentDefinitionV2[] agents)
    {
        var workforce = new AgentWorkforceCoordinator(Store);
        foreach (var agent in agents) Upsert(workforce, agent);
        workforce.UpsertWorkflow(AgentWorkflowBuilder.BuildDeterministicHandoff("team", agents.Select(x => x.Id).ToArray(), approval));
        return workforce;
    }

    [Fact]
    public void SaveAgent_PersistsBoundedAgentAndRefusesUnadmittedToolsModelsAndBounds()
    {
        var workforce = new AgentWorkforceCoordinator(Store);
        workforce.UpsertAgent(Agent("a", tools: "tool.read"), _ => true, _ => true, id => id == "tool.read");
        Assert.Equal("tool.read", Assert.Single(new AgentWorkforceCoordinator(Store).Agents).ToolIds.Single());

        Assert.Equal("AGENT_TOOL_NOT_ADMITTED", Assert.Throws<InvalidOperationException>(() => Upsert(workforce, Agent("b", tools: "tool.write"))).Message);
        Assert.Equal("AGENT_MODEL_NOT_ADMITTED", Assert.Throws<InvalidOperationException>(() => workforce.UpsertAgent(Agent("b"), _ => false, _ => true, _ => true)).Message);
        Assert.Equal("AGENT_PROVIDER_NOT_ADMITTED", Assert.Throws<InvalidOperationException>(() => workforce.UpsertAgent(Agent("b"), _ => true, _ => false, _ => true)).Message);
        foreach (var (agent, code) in new[] { (Agent("b", steps: 0), "AGENT_STEPS_OUT_OF_RANGE"), (Agent("b", steps: 65), "AGENT_STEPS_OUT_OF_RANGE"), (Agent("b", seconds: 7201), "AGENT_DURATION_OUT_OF_RANGE"), (Agent(" "), "AGENT_DEFINITION_INVALID") })
            Assert.Equal(code, Assert.Throws<InvalidDataException>(() => Upsert(workforce, agent)).Message);
        Assert.Single(workforce.Agents);
    }

    [Fact]
    public void SaveWorkflow_BuildsApprovalFirstChainAndRefusesUnknownDuplicateAndCyclicDefinitions()
    {
        var workforce = Team(true, Agent("a"), Agent("b"));
        var saved = Assert.Single(new AgentWorkforceCoordinator(Store).Workflows);
        Assert.Equal(["approval", "agent:a", "agent:b"], saved.Nodes.Select(x => x.Id));
        Assert.Equal([("approval", "agent:a"), ("agent:a", "agent:b")], saved.Edges.Select(x => (x.From, x.To)));
        var plain = AgentWorkflowBuilder.BuildDeterministicHandoff("plain", ["b", "a"], false);
        Assert.Equal((2, 1, 1), (plain.Nodes.Count, plain.Edges.Count, plain.MaxTransitions));
        Assert.Equal("b", plain.Nodes[0].AgentId);

        Assert.Equal("WORKFLOW_AGENT_DUPLICATE", Assert.Throws<InvalidDataException>(() => AgentWorkflowBuilder.BuildDeterministicHandoff("w", ["a", "A"], false)).Message);
        Assert.Equal("WORKFLOW_AGENT_UNKNOWN", Assert.Throws<InvalidOperationException>(() => workforce.UpsertWorkflow(AgentWorkflowBuilder.BuildDeterministicHandoff("w", ["a", "ghost"], false))).Message);
        var cyclic = plain with { Id = "cyclic", Edges = [.. plain.Edges, new WorkflowEdgeV2("agent:a", "agent:b")] };
        Assert.Equal("WORKFLOW_CYCLE_REFUSED", Assert.Throws<InvalidDataException>(() => workforce.UpsertWorkflow(cyclic)).Message);
        var overBudget = AgentWorkflowBuilder.BuildDeterministicHandoff("budget", ["a", "b"], true) with { MaxTransitions = 1 };
        Assert.Equal("WORKFLOW_TRANSITION_BUDGET_EXCEEDED", Assert.Throws<InvalidDataException>(() => workforce.UpsertWorkflow(overBudget)).Message);
        Assert.Single(workforce.Workflows);
    }

    [Fact]
    public async Task Run_RefusalsCancellationFailureAndBoundsEndTheRunAndAreRecorded()
    {
        var calls = 0;
        Task<AgentExecutionResult> Echo(AgentExecutionContext context, CancellationToken ct) { calls++; return Task.FromResult(new AgentExecutionResult(context.Input, "ok")); }
        var approved = Team(true, Agent("a"), Agent("b"));
        Assert.Equal(WorkflowRunState.Refused, (await approved.RunAsync("team", "task", null, false, Echo, (_, _) => Task.FromResult(false), default)).State);
        Assert.Equal(0, calls);

        using var cts = new CancellationTokenSource();
        var cancelled = await approved.RunAsync("team", "task", null, false, (c, ct) => { cts.Cancel(); ct.ThrowIfCancellationRequested(); return Echo(c, ct); }, (_, _) => Task.FromResult(true), cts.Token);
        Assert.Equal(WorkflowRunState.Cancelled, cancelled.State);

        var failed = await approved.RunAsync("team", "task", null, false, (_, _) => throw new InvalidOperationException("NODE_BROKE"), (_, _) => Task.FromResult(true), default);
        Assert.Equal((WorkflowRunState.Failed, "NODE_BROKE", "FAILED"), (failed.State, failed.Outcome, failed.Steps[^1].Outcome));

        Upsert(approved, Agent("a", seconds: 1));
        var slow = await approved.RunAsync("team", "task", null, false, async (_, ct) => { await Task.Delay(5000, ct); return new("late", ""); }, (_, _) => Task.FromResult(true), default);
        Assert.Equal(WorkflowRunState.TimedOut, slow.State);

        Upsert(approved, Agent("b", steps: 1));
        Assert.Equal("AGENT_STEP_BUDGET_EXCEEDED", (await approved.RunAsync("team", "task", null, false, Echo, (_, _) => Task.FromResult(true), default)).Outcome);

        Upsert(approved, Agent("a", project: true));
        Assert.Equal("AGENT_PROJECT_REQUIRED", (await approved.RunAsync("team", "task", null, true, Echo, (_, _) => Task.FromResult(true), default)).Outcome);
        Upsert(approved, Agent("a", knowledge: true));
        Assert.Equal("AGENT_KNOWLEDGE_REQUIRED", (await approved.RunAsync("team", "task", "project:/p", false, Echo, (_, _) => Task.FromResult(true), default)).Outcome);
        Assert.Equal(7, new AgentWorkforceCoordinator(Store).Runs.Count);
    }
}
