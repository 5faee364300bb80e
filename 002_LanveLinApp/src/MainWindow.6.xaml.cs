/*
 * Nested types of the main window that describe import profiles, route choices, provider presets
 * and queued follow-ups, plus two probes that test a model artifact against a local llama.cpp
 * runtime. Each probe call builds its own model and provider registries, registers an adjusted
 * copy of the descriptor, starts the gateway on the stored executable and port, runs one short
 * generation and stops the runtime. The runtime probe reports whether any text came back, while
 * the role probe checks the output for a fixed answer tied to the requested role. The gateway is
 * disposed in a finally block, so that runs whether generation succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LanveLin.Core;

namespace LanveLin.App;

public partial class MainWindow : Window
{
    private sealed record ManagedImportProfile(
        string DisplayName,
        string License,
        ModelCapability Capabilities,
        IReadOnlyList<SyrinexCapabilityRole> Roles);

    /// <summary>
    /// Overriding ToString makes any control that shows items by their string form display only
    /// Label.
    /// </summary>
    private sealed record RouteChoice(string Label, string ProviderId, string ModelId, bool Auto)
    {
        public override string ToString() => Label;
    }

    private sealed record ProviderSetupPreset(
        string Id,
        string DisplayName,
        ConnectedProviderKind Kind,
        string Endpoint,
        string CredentialReference,
        bool EndpointEditable);
    private sealed record QueuedFollowUpView(
        string Id,
        string Summary,
        string Route,
        string Context,
        DateTimeOffset EnqueuedUtc);
    /// <summary>
    /// Pairs the route plan with the context sources staged for a queued follow-up.
    /// </summary>
    private sealed record QueuedFollowUpPayload(
        SyrinexRoutePlan Route,
        IReadOnlyList<StagedContextSource> ContextSources);

    /// <summary>
    /// Executable path and port are fixed at construction and reused by every call, so overlapping
    /// probes on one instance would target the same port.
    /// </summary>
    private sealed class ManagedModelRuntimeProbe : ISyrinexLocalModelProbe
    {
        private readonly string _runtimeExecutable;
        private readonly int _port;

        public ManagedModelRuntimeProbe(string runtimeExecutable, int port)
        {
            _runtimeExecutable = runtimeExecutable;
            _port = port;
        }

        public async Task<SyrinexLocalModelProbeResult> ProbeAsync(ModelDescriptorV2 descriptor, string artifactPath, CancellationToken ct)
        {
            var registry = new ModelRegistryV2();
            // The copy is marked DownloadedImported and excluded from routing and fallback, and it
            // exists only in this call's registry.
            var probeModel = descriptor with { Admission = ModelAdmissionState.DownloadedImported, RoutingEligible = false, FallbackEligible = false };
            registry.Register(probeModel);
            var providers = new ProviderRegistry();
            var gateway = new LlamaCppProviderGateway(descriptor.Id, registry, providers);
            try
            {
                await gateway.EnsureReadyAsync(_runtimeExecutable, artifactPath, _port, ct);
                // Context budget is 4096; the prompt asks for a fixed token, but the result below
                // only checks that some output is non-blank.
                var plan = new ContextEngine().Build("SYRINEX bounded runtime compatibility probe. Follow the requested short response.", "Reply with the single token SYRINEX_MODEL_RUNTIME_OK.", Array.Empty<ChatEntry>(), Array.Empty<ContextEvidence>(), 4096);
                var output = await gateway.GenerateAsync(_port, plan, Array.Empty<Citation>(), null, ct);
                await gateway.StopAsync();
                // The reported capability is the first flag present in the order Chat, Completion,
                // ToolCall; for example Completion|ToolCall reports Completion, and a descriptor
                // with none of the three reports None.
                var capability = descriptor.Capabilities.HasFlag(ModelCapability.Chat) ? ModelCapability.Chat :
                    descriptor.Capabilities.HasFlag(ModelCapability.Completion) ? ModelCapability.Completion :
                    descriptor.Capabilities.HasFlag(ModelCapability.ToolCall) ? ModelCapability.ToolCall :
                    ModelCapability.None;
                // The first flag is true once loading and generation returned; the second is true
                // only when the output is not null, empty or whitespace.
                return new SyrinexLocalModelProbeResult(true, !string.IsNullOrWhiteSpace(output), capability, "Pinned llama.cpp loaded the managed artifact and produced bounded inference.");
            }
            finally
            {
                await gateway.DisposeAsync();
            }
        }
    }

    private sealed class ManagedModelRoleProbe : ISyrinexModelRoleProbe
    {
        private readonly string _runtimeExecutable;
        private readonly int _port;

        public ManagedModelRoleProbe(string runtimeExecutable, int port)
        {
            _runtimeExecutable = runtimeExecutable;
            _port = port;
        }

        public async Task<SyrinexModelRoleProbeResult> ProbeAsync(ModelDescriptorV2 descriptor, string artifactPath, SyrinexCapabilityRole role, CancellationToken ct)
        {
            var registry = new ModelRegistryV2();
            // Unlike the runtime probe, this copy is ManagedReady and routing-eligible, with
            // fallback still disabled.
            var model = descriptor with { Admission = ModelAdmissionState.ManagedReady, RoutingEligible = true, FallbackEligible = false };
            registry.Register(model);
            var providers = new ProviderRegistry();
            var gateway = new LlamaCppProviderGateway(descriptor.Id, registry, providers);
            try
            {
                await gateway.EnsureReadyAsync(_runtimeExecutable, artifactPath, _port, ct);
                // Each supported role maps to a system prompt, a user prompt and an expected
                // substring; any other role throws before generation, and the finally block still
                // disposes the gateway.
                var (system, user, expected) = role switch
                {
                    SyrinexCapabilityRole.ResearchInterpretation => ("Bounded research qualification fixture. Use only facts in the prompt.", "Facts: Project Atlas code is ORBIT-731. Project Delta code is RIVER-204. Question: What is Project Atlas code? Reply with ORBIT-731.", "ORBIT-731"),
                    SyrinexCapabilityRole.ExecutableCodingPatch => ("Bounded coding qualification fixture. Return only the corrected statement.", "C# bug: int Add(int a,int b) { return a - b; } Fix the return statement.", "return a + b;"),
                    SyrinexCapabilityRole.CodeReview => ("Bounded review qualification fixture. Identify the named defect class only.", "Review: var target = Path.Combine(root, userInput); File.WriteAllText(target, data); There is no containment validation. Reply PATH_TRAVERSAL.", "PATH_TRAVERSAL"),
                    _ => throw new InvalidOperationException("MODEL_ROLE_FIXTURE_NOT_IMPLEMENTED")
                };
                // The role fixtures use a larger 6000 context budget than the runtime probe.
                var plan = new ContextEngine().Build(system, user, Array.Empty<ChatEntry>(), Array.Empty<ContextEvidence>(), 6000);
                var output = await gateway.GenerateAsync(_port, plan, Array.Empty<Citation>(), null, ct);
                await gateway.StopAsync();
                // Matching is a case-insensitive substring test, so for ExecutableCodingPatch an
                // output such as "Fix: RETURN A + B;" passes.
                var passed = output.Contains(expected, StringComparison.OrdinalIgnoreCase);
                // Evidence is "role-", the lowercased role name, "-" and the first 16 characters
                // of the hashed output, e.g. "role-codereview-" followed by 16 characters.
                var evidence = "role-" + role.ToString().ToLowerInvariant() + "-" + HashEvidence(output)[..16];
                return new SyrinexModelRoleProbeResult(passed, evidence, passed ? "Bounded role fixture passed." : "Expected role fixture evidence was not observed.");
            }
            finally
            {
                await gateway.DisposeAsync();
            }
        }
    }
}
