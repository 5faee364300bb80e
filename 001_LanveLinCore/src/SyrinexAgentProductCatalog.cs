namespace LanveLin.Core;

public enum AgentTemplateState { Ready, NotReady, NeedsRuntime, NeedsKnowledge, UnavailableMissingPrerequisite, UnavailableProofMissing }

/// <summary>A bounded assistant for one work mode; starter templates name no side-effect tools.</summary>
public sealed record AgentProductTemplate(
    string Id,
    string DisplayName,
    string Description,
    SyrinexWorkMode Mode,
    SyrinexCapabilityRole PreferredCapability,
    bool RequiresProject,
    bool RequiresKnowledge,
    IReadOnlyList<string> ToolIds,
    string Instructions);

public sealed record AgentTemplateProjection(AgentTemplateState State, string StateLabel, string Detail);

/// <summary>The agent templates the Work view offers: one per work mode.</summary>
public static class SyrinexAgentProductCatalog
{
    public static IReadOnlyList<AgentProductTemplate> Templates { get; } =
    [
        Template("template.ask", "Ask assistant", "Answers a question directly on the chosen route, with no workspace evidence.", SyrinexWorkMode.Ask, false, false),
        Template("template.research", "Research assistant", "Answers from your admitted Knowledge documents and cites them.", SyrinexWorkMode.Research, false, true),
        Template("template.project", "Project assistant", "Explains and reviews the connected project from its own files.", SyrinexWorkMode.WorkOnProject, true, false),
        Template("template.build", "Build assistant", "Proposes a change set for the connected project; you review it before anything is applied.", SyrinexWorkMode.ChangeWithPlan, true, false),
        Template("template.write", "Write assistant", "Drafts the requested text in finished prose.", SyrinexWorkMode.Write, false, false),
    ];

    public static AgentProductTemplate Get(string id) =>
        Templates.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("AGENT_TEMPLATE_UNKNOWN");

    /// <summary>The first missing thing decides the state: tool proof, then the project, the knowledge and the route.</summary>
    public static AgentTemplateProjection Project(AgentProductTemplate template, bool gatewayReady, bool projectActive, bool knowledgeAvailable, Func<string, bool> isToolAvailable)
    {
        var (state, detail) =
            template.ToolIds.Any(id => !isToolAvailable(id)) ? (AgentTemplateState.UnavailableProofMissing, "A tool this template names is not qualified.")
            : template.RequiresProject && !projectActive ? (AgentTemplateState.UnavailableMissingPrerequisite, "Open a project first; this template works from its files.")
            : template.RequiresKnowledge && !knowledgeAvailable ? (AgentTemplateState.NeedsKnowledge, "Add Knowledge documents first; this template answers from them.")
            : !gatewayReady ? (AgentTemplateState.NeedsRuntime, "No usable AI route yet; start local intelligence or enable a connected provider.")
            : (AgentTemplateState.Ready, "Ready on the chosen route.");
        return new(state, Label(state), detail);
    }

    public static string Label(AgentTemplateState state) => state switch
    {
        AgentTemplateState.Ready => "READY",
        AgentTemplateState.NeedsRuntime => "NEEDS AI ROUTE",
        AgentTemplateState.NeedsKnowledge => "NEEDS KNOWLEDGE",
        AgentTemplateState.UnavailableMissingPrerequisite => "NEEDS PROJECT",
        AgentTemplateState.UnavailableProofMissing => "PROOF MISSING",
        _ => "NOT READY"
    };

    public static AgentDefinitionV2 BuildAgent(AgentProductTemplate template, string modelId, string providerId) =>
        new("agent." + template.Id, template.DisplayName, modelId, providerId, template.Instructions, template.ToolIds,
            template.RequiresProject, template.RequiresKnowledge, "explicit-user-approval", 8, TimeSpan.FromMinutes(10));

    /// <summary>One agent, no approval node: a template run is started by the user's own click.</summary>
    public static AgentWorkflowDefinitionV2 BuildWorkflow(AgentProductTemplate template, AgentDefinitionV2 agent) =>
        AgentWorkflowBuilder.BuildDeterministicHandoff("workflow." + template.Id, [agent.Id], false);

    private static AgentProductTemplate Template(string id, string name, string description, SyrinexWorkMode mode, bool project, bool knowledge)
    {
        var contract = SyrinexWorkModeCatalog.Get(mode);
        return new(id, name, description, mode, contract.Role, project, knowledge, [], contract.Instruction);
    }
}

public enum AgentJourneyContextKind { NoWorkspaceEvidence, SelectedKnowledgeSemanticWhenReady, SelectedProjectExactEvidence }

public enum AgentJourneyOutputKind { Answer, ValidatedChangeSet }

public sealed record SyrinexAgentJourneyPlan(SyrinexRoutePlan Route, AgentJourneyContextKind ContextKind, AgentJourneyOutputKind OutputKind);

/// <summary>Plans a template run: its context and output, and the route the capability router admits for its role.</summary>
public static class SyrinexAgentJourneyPlanner
{
    public const string LocalProviderId = "provider.llamacpp";
    public const string LocalModelId = "model.chat.qwen3-8b";

    /// <summary>A null providerId lets the router choose; throws the router's reason when no route is admitted.</summary>
    public static SyrinexAgentJourneyPlan Plan(AgentProductTemplate template, SyrinexOperatingMode mode, string? providerId, bool localUsable,
        IEnumerable<ConnectedProviderConfiguration> providers, bool projectActive, bool knowledgeAvailable)
    {
        if (template.RequiresProject && !projectActive) throw new InvalidOperationException("AGENT_JOURNEY_PROJECT_REQUIRED");
        if (template.RequiresKnowledge && !knowledgeAvailable) throw new InvalidOperationException("AGENT_JOURNEY_KNOWLEDGE_REQUIRED");
        var context = template.RequiresProject ? AgentJourneyContextKind.SelectedProjectExactEvidence
            : template.RequiresKnowledge ? AgentJourneyContextKind.SelectedKnowledgeSemanticWhenReady
            : AgentJourneyContextKind.NoWorkspaceEvidence;
        var role = template.PreferredCapability;
        var candidates = providers.Where(x => x.State == ConnectedProviderLifecycleState.EnabledVerified)
            .Select(x => new SyrinexRouteCandidate($"connected:{x.Id}:{x.ModelId}".ToLowerInvariant(), role, x.Id, x.ModelId, "connected.openai-compatible", true)).ToList();
        if (localUsable) candidates.Add(new($"local:{LocalProviderId}:{LocalModelId}", role, LocalProviderId, LocalModelId, "runtime.llamacpp", false));
        var preferred = providerId is null ? null : candidates.FirstOrDefault(x => x.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase))?.Id ?? providerId;
        var decision = SyrinexCapabilityRouter.Select(new SyrinexCapabilityRouteRequest("agent-journey:" + template.Id, role, mode, preferred, providerId is null, false,
            mode != SyrinexOperatingMode.Private, context != AgentJourneyContextKind.NoWorkspaceEvidence), candidates);
        if (!decision.Allowed || decision.Candidate is not { } route) throw new InvalidOperationException(decision.Reason);
        return new(new SyrinexRoutePlan(route.ProviderId, route.ModelId, route.External, mode), context,
            template.Mode == SyrinexWorkMode.ChangeWithPlan ? AgentJourneyOutputKind.ValidatedChangeSet : AgentJourneyOutputKind.Answer);
    }
}
