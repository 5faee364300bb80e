using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class AgentTemplateTests
{
    private static AgentProductTemplate T(string id) => SyrinexAgentProductCatalog.Get(id);

    [Fact]
    public void Project_NamesTheFirstMissingPrerequisiteAndOnlyThenReady()
    {
        AgentTemplateState State(AgentProductTemplate template, bool gateway = true, bool project = true, bool knowledge = true) =>
            SyrinexAgentProductCatalog.Project(template, gateway, project, knowledge, id => id == "tool.qualified").State;
        Assert.All(SyrinexAgentProductCatalog.Templates, t => Assert.Equal(AgentTemplateState.Ready, State(t)));
        Assert.Equal(AgentTemplateState.UnavailableProofMissing, State(T("template.ask") with { ToolIds = ["tool.qualified", "tool.unproven"] }));
        Assert.Equal(AgentTemplateState.UnavailableMissingPrerequisite, State(T("template.build"), gateway: false, project: false));
        Assert.Equal(AgentTemplateState.NeedsKnowledge, State(T("template.research"), gateway: false, knowledge: false));
        Assert.Equal(AgentTemplateState.NeedsRuntime, State(T("template.ask"), gateway: false, project: false, knowledge: false));
        Assert.Equal("NEEDS KNOWLEDGE", SyrinexAgentProductCatalog.Project(T("template.research"), true, true, false, _ => true).StateLabel);
        Assert.Throws<InvalidOperationException>(() => T("template.unknown"));
    }

    private static readonly ConnectedProviderConfiguration[] Providers =
    [
        new("provider.cloud", "Cloud", ConnectedProviderKind.OpenAiCompatible, new Uri("http://127.0.0.1:9/v1/"), "cloud-model", "cloud.key", ConnectedProviderLifecycleState.EnabledVerified, 60, "test", true),
        new("provider.staged", "Staged", ConnectedProviderKind.OpenAiCompatible, new Uri("http://127.0.0.1:9/v1/"), "staged-model", "staged.key", ConnectedProviderLifecycleState.Qualified, 60, "test", false),
    ];

    private static SyrinexAgentJourneyPlan Plan(string template, SyrinexOperatingMode mode, string? provider, bool local, bool project = true, bool knowledge = true) =>
        SyrinexAgentJourneyPlanner.Plan(T(template), mode, provider, local, Providers, project, knowledge);

    [Fact]
    public void Plan_RoutesLocallyOrToAnEnabledProviderAndRefusesWithACode()
    {
        var local = Plan("template.ask", SyrinexOperatingMode.Private, null, true);
        Assert.Equal((false, SyrinexAgentJourneyPlanner.LocalProviderId, AgentJourneyContextKind.NoWorkspaceEvidence, AgentJourneyOutputKind.Answer),
            (local.Route.External, local.Route.ProviderId, local.ContextKind, local.OutputKind));

        var external = Plan("template.build", SyrinexOperatingMode.CloudAssist, "provider.cloud", true);
        Assert.Equal((true, "cloud-model", AgentJourneyContextKind.SelectedProjectExactEvidence, AgentJourneyOutputKind.ValidatedChangeSet),
            (external.Route.External, external.Route.ModelId, external.ContextKind, external.OutputKind));
        Assert.Equal(AgentJourneyContextKind.SelectedKnowledgeSemanticWhenReady, Plan("template.research", SyrinexOperatingMode.Private, null, true).ContextKind);

        string Refused(Func<SyrinexAgentJourneyPlan> plan) => Assert.Throws<InvalidOperationException>(() => plan()).Message;
        Assert.Equal("EXTERNAL_ROUTE_BLOCKED_IN_PRIVATE", Refused(() => Plan("template.ask", SyrinexOperatingMode.Private, "provider.cloud", true)));
        Assert.Equal("PREFERRED_ROUTE_UNKNOWN", Refused(() => Plan("template.ask", SyrinexOperatingMode.CloudAssist, "provider.staged", true)));
        Assert.Equal("EXTERNAL_AUTO_ROUTE_NOT_AUTHORIZED", Refused(() => Plan("template.ask", SyrinexOperatingMode.ConnectedPrivate, null, false)));
        Assert.Equal("AGENT_JOURNEY_PROJECT_REQUIRED", Refused(() => Plan("template.project", SyrinexOperatingMode.Private, null, true, project: false)));
        Assert.Equal("AGENT_JOURNEY_KNOWLEDGE_REQUIRED", Refused(() => Plan("template.research", SyrinexOperatingMode.Private, null, true, knowledge: false)));
    }
}
