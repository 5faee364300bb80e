/*
 * Builds one read-only projection for the Intelligence and Connections views from the platform
 * model registry, connected providers, research candidates, hardware facts, deployment policy and
 * mode, and three readiness flags worked out by the caller. Project maps each platform model to a
 * view and builds the connection cards in a fixed order: the local chat model, each connected
 * provider, local embeddings, then this PC. It asks SyrinexCapabilityRouter for a default general
 * route using only the local chat candidate and labels the operating mode. CustomerStateLabel
 * turns a card state into its display text.
 */
namespace LanveLin.Core;

public enum CustomerConnectionState { Ready, Configured, NotConfigured, NeedsAttention, Blocked }

/// <summary>One card of the Connections view; Section is one of Intelligence, Work &amp; Data, Tools, Compute.</summary>
public sealed record SyrinexConnectionEntry(string Id, string DisplayName, string Section, CustomerConnectionState State, string Detail);

/// <summary>State is READY, HELD or REGISTERED.</summary>
public sealed record SyrinexLocalModelView(string Id, string DisplayName, string State, string Role, IReadOnlyList<string> Capabilities, string ProviderId, string Detail);

/// <summary>
/// In Project, State is READY or NOT RUNNING, and Backend joins the detected hardware backends.
/// </summary>
public sealed record SyrinexRuntimeView(string Id, string DisplayName, string State, string Backend, string ProviderId, string Detail);

public sealed record IntelligenceExperienceProjection(
    string OperatingModeLabel, bool ConnectedRoutingEnabled, IReadOnlyList<SyrinexConnectionEntry> Connections, IReadOnlyList<SyrinexLocalModelView> LocalModels,
    IReadOnlyList<SyrinexModelCandidate> ResearchCandidates, IReadOnlyList<SyrinexRuntimeView> Runtimes, SyrinexCapabilityRouteDecision DefaultGeneralRoute);

/// <summary>What the Intelligence and Connections views show: identities, qualification and usability kept apart.</summary>
public static class SyrinexIntelligenceExperience
{
    public static IntelligenceExperienceProjection Project(IntelligencePlatformRegistry platform, ConnectedProviderRegistry connected, SyrinexModelCandidateCatalog candidates,
        DetectedHardwareFacts hardware, SyrinexDeploymentPolicy deployment, ConnectedMode mode, bool localChatUsable, bool embeddingReady, bool runtimeReady)
    {
        var models = platform.Models.Select(model =>
        {
            // The Chat flag alone decides the role label; any model without it is labelled
            // EMBEDDING.
            bool chat = model.Capabilities.HasFlag(ModelCapability.Chat);
            // Only the two known ids, compared case-insensitively, can be usable: the chat id
            // follows localChatUsable, the embedding id embeddingReady, and any other model is
            // never usable.
            bool usable = model.Id.Equals(ModelRegistryV2.ChatModelId, StringComparison.OrdinalIgnoreCase) ? localChatUsable
                : model.Id.Equals(ModelRegistryV2.EmbeddingModelId, StringComparison.OrdinalIgnoreCase) && embeddingReady;
            // Registered admission shows REGISTERED whatever the usability; past that, usability
            // picks READY or HELD.
            var state = model.Admission == ModelAdmissionState.Registered ? "REGISTERED" : usable ? "READY" : "HELD";
            // Lists each set flag except None, by its enum name and in enum order.
            var capabilities = Enum.GetValues<ModelCapability>().Where(x => x != ModelCapability.None && model.Capabilities.HasFlag(x)).Select(x => x.ToString()).ToArray();
            // A model with no flags set still shows the single capability "Embedding".
            return new SyrinexLocalModelView(model.Id, model.DisplayName, state, chat ? "GENERAL REASONING" : "EMBEDDING", capabilities.Length > 0 ? capabilities : ["Embedding"], model.ProviderId, model.Detail);
        }).ToArray();

        var connections = new List<SyrinexConnectionEntry>
        {
            new(ModelRegistryV2.ChatModelId, "Qwen3 Local", "Intelligence", localChatUsable ? CustomerConnectionState.Ready : CustomerConnectionState.NotConfigured,
                localChatUsable ? "Private local intelligence on this PC." : "Set up the verified local model to use private intelligence.")
        };
        foreach (var provider in connected.Items)
        {
            // Enabled shows as Blocked when the deployment disables connected extensions or the
            // mode is LocalOnly; any state not named here, such as Tested or Qualified, shows as
            // Configured.
            var state = provider.State switch
            {
                ConnectedProviderLifecycleState.Failed => CustomerConnectionState.NeedsAttention,
                ConnectedProviderLifecycleState.Staged => CustomerConnectionState.NotConfigured,
                ConnectedProviderLifecycleState.Enabled when !deployment.ConnectedExtensionsEnabled || mode == ConnectedMode.LocalOnly => CustomerConnectionState.Blocked,
                ConnectedProviderLifecycleState.Enabled => CustomerConnectionState.Ready,
                _ => CustomerConnectionState.Configured
            };
            // Detail reads "<model id> • <state in lower case>", with the blocked note added only
            // to Blocked cards.
            connections.Add(new(provider.Id, provider.DisplayName, "Intelligence", state, $"{provider.ModelId} • {provider.State.ToString().ToLowerInvariant()}"
                + (state == CustomerConnectionState.Blocked ? " • blocked by the operating mode or deployment profile" : string.Empty)));
        }
        connections.Add(new(ModelRegistryV2.EmbeddingModelId, "Local semantic knowledge", "Work & Data", embeddingReady ? CustomerConnectionState.Ready : CustomerConnectionState.NotConfigured,
            embeddingReady ? "Knowledge embeddings are computed on this PC." : "Set up the verified embedding model for semantic retrieval."));
        // Bytes to GiB with 1024 steps: 17179869184 bytes gives 16, shown as "16"; "0.#" keeps at
        // most one decimal, as in 15.7.
        var gib = hardware.TotalRamBytes / (1024.0 * 1024 * 1024);
        // The compute card is always Ready; it only reports the detected hardware.
        connections.Add(new("compute.this-pc", "This PC", "Compute", CustomerConnectionState.Ready,
            $"{hardware.Architecture} • {hardware.LogicalProcessors} logical processors • {gib:0.#} GiB RAM • {string.Join(", ", hardware.Backends)} backend"));

        // At most one candidate, the local FastWorker route, and only when local chat is usable.
        SyrinexRouteCandidate[] local = localChatUsable
            ? [new($"local:{ProviderRegistry.LlamaCppProviderId}:{ModelRegistryV2.ChatModelId}:fastworker", SyrinexCapabilityRole.FastWorker, ProviderRegistry.LlamaCppProviderId, ModelRegistryV2.ChatModelId, "runtime.llamacpp." + ProviderRegistry.LlamaCppRuntimePin, false)]
            : [];
        // Planned in Private mode with auto selection and no preferred route, whatever the current
        // mode: an empty list gives NO_QUALIFIED_ROUTE, and the single local candidate gives
        // LOCAL_ROUTE_SELECTED.
        var route = SyrinexCapabilityRouter.Select(new("general-reasoning", SyrinexCapabilityRole.FastWorker, SyrinexOperatingMode.Private, null, true, false, false, false), local);
        var runtime = new SyrinexRuntimeView("runtime.llamacpp." + ProviderRegistry.LlamaCppRuntimePin, "llama.cpp server", runtimeReady ? "READY" : "NOT RUNNING",
            string.Join(", ", hardware.Backends), ProviderRegistry.LlamaCppProviderId, "Pinned build " + ProviderRegistry.LlamaCppRuntimePin + " on authenticated loopback.");

        // LocalOnly and any other value are labelled LOCAL ONLY. ConnectedRoutingEnabled comes
        // from the deployment profile, not from the mode.
        return new(mode switch { ConnectedMode.ConnectedPrivate => "CONNECTED PRIVATE", ConnectedMode.CloudBoost => "CLOUD BOOST", _ => "LOCAL ONLY" },
            deployment.ConnectedExtensionsEnabled, connections, models, candidates.Candidates, [runtime], route);
    }

    /// <summary>
    /// Any value not listed, including Blocked, is labelled BLOCKED.
    /// </summary>
    public static string CustomerStateLabel(CustomerConnectionState state) => state switch
    {
        CustomerConnectionState.Ready => "READY",
        CustomerConnectionState.Configured => "CONFIGURED",
        CustomerConnectionState.NotConfigured => "NOT SET UP",
        CustomerConnectionState.NeedsAttention => "NEEDS ATTENTION",
        _ => "BLOCKED"
    };
}
