using System.IO;
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class ExtensionAndPresenceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "syrinex-ext-" + Guid.NewGuid().ToString("N"));
    private StateStore Store => new(_root);

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    [Fact]
    public void Extension_ConfigureAndDisableSurviveRestartWithoutEverEnabling()
    {
        var lifecycle = new ExtensionLifecycleCoordinator(Store);
        Assert.Equal([ExtensionKind.Mcp, ExtensionKind.Ollama, ExtensionKind.OpenAiCompatible], lifecycle.Items.Select(x => x.Kind));
        var ollama = lifecycle.Items.Single(x => x.Kind == ExtensionKind.Ollama);
        var updated = lifecycle.Configure(ollama.Id, ollama.DisplayName, ollama.Kind, new Uri("http://localhost:11500/"), ollama.LoopbackOnly, "cred.ref", "pending");
        Assert.Equal(ExtensionState.Configured, updated.State);
        lifecycle.Disable("extension.mcp");

        var restarted = new ExtensionLifecycleCoordinator(Store);
        Assert.Equal((ExtensionState.Configured, 11500, "cred.ref"), restarted.Items.Where(x => x.Id == ollama.Id).Select(x => (x.State, x.Endpoint.Port, x.CredentialReference)).Single());
        Assert.Equal(ExtensionState.Disabled, restarted.Items.Single(x => x.Id == "extension.mcp").State);

        Assert.Equal("EXTENSION_ENDPOINT_NOT_LOOPBACK", Assert.Throws<InvalidDataException>(() => restarted.Configure(ollama.Id, "O", ollama.Kind, new Uri("http://192.0.2.1/"), true, null, "")).Message);
        Assert.Equal("EXTENSION_ENDPOINT_INVALID", Assert.Throws<InvalidDataException>(() => restarted.Configure(ollama.Id, "O", ollama.Kind, new Uri("file:///tmp/x"), false, null, "")).Message);
        Assert.Throws<InvalidOperationException>(() => restarted.Disable("extension.unknown"));
    }

    [Fact]
    public void WorkPresence_MarkerLeftByAnEndedProcessIsReconciledToInterruptedOnce()
    {
        var presence = new AgentWorkPresenceStore(Store);
        presence.Begin("Research assistant");
        presence.End();
        Assert.Null(new AgentWorkPresenceStore(Store).ReconcileStale());

        presence.Set(presence.Begin("Build assistant") with { State = AgentWorkPresenceState.Background });
        var stale = new AgentWorkPresenceStore(Store).ReconcileStale();
        Assert.Equal(("Build assistant", AgentWorkPresenceState.Interrupted), (stale!.DisplayName, stale.State));
        Assert.Null(new AgentWorkPresenceStore(Store).ReconcileStale());
    }

    [Fact]
    public void ActionRegistry_AllowsOnlyAQualifiedEntryHoldingTheRightInThatScope()
    {
        Assert.False(new ActionRegistry(Store).CheckAuthority("tool.search", "AI", AclAuthorityRight.RateLimit).Allowed);
        ActionRegistryEntry Entry(string id, RegistryState state, bool qualified) => new(id, state, qualified, [new("AI", AclAuthorityRight.RateLimit)]);
        Store.Save(ActionRegistry.FileName, ActionRegistry.Kind, new ActionRegistryState([Entry("tool.search", RegistryState.Qualified, true), Entry("tool.held", RegistryState.Held, true)], [Entry("agent.unproven", RegistryState.Active, false)], []), ActionRegistry.Validate);
        var registry = new ActionRegistry(Store);
        Assert.True(registry.CheckAuthority("TOOL.SEARCH", "ai", AclAuthorityRight.RateLimit).Allowed);
        Assert.False(registry.CheckAuthority("tool.search", "AI", AclAuthorityRight.AuthorizeSecret).Allowed);
        Assert.False(registry.CheckAuthority("tool.search", "project:/p", AclAuthorityRight.RateLimit).Allowed);
        Assert.False(registry.CheckAuthority("tool.held", "AI", AclAuthorityRight.RateLimit).Allowed);
        Assert.False(registry.CheckAuthority("agent.unproven", "AI", AclAuthorityRight.RateLimit).Allowed);
    }
}
