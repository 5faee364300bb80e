/*
 * Nested helpers for the main window: a UI-preferences record, a matcher that ties an image-route
 * qualification to a provider, a binding that runs workflow agents through the window's gateway
 * and tool registry, and state behind a provider setup dialog. The binding first checks that an
 * agent's model and provider match the gateway's, then optionally retrieves citations, builds a
 * context plan and generates output. The dialog state reads its controls into a provider
 * configuration, keeps the API key in the owner's credential vault, and enables or disables the
 * preset provider before refreshing the owner's views. Every field initialised with null! must be
 * assigned before any member runs.
 */
using System.Globalization;
using LanveLin.Core;
using Microsoft.Win32;
using System.Media;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace LanveLin.App;

public partial class MainWindow : Window
{
    private sealed record UiPreferences(bool SidebarCollapsed, bool ContextOpen);

    private sealed class ImageRouteProviderMatch
    {
        public SyrinexImageRouteQualification Qualification = null!;

        internal bool MatchesProvider(ConnectedProviderConfiguration provider)
        {
            // Ids are compared case-insensitively, so "Abc" and "abc" match.
            return provider.Id.Equals(Qualification.ProviderId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class WorkforceRuntimeBinding
    {
        /// <summary>
        /// Gives access to the window's private members; must be set before any method is called.
        /// </summary>
        public MainWindow Owner = null!;
        /// <summary>
        /// Overwritten by each successful ExecuteAgentAsync; if generation throws, the previous
        /// value stays.
        /// </summary>
        public string LatestOutput = string.Empty;

        internal bool IsToolAvailable(string id)
        {
            // A tool counts only when a single registry entry matches the id and is both enabled
            // and qualified.
            return Owner._actionRegistry.Tools.Any(
                tool => tool.Id.Equals(id, StringComparison.OrdinalIgnoreCase)
                        && tool.State == RegistryState.Enabled
                        && tool.Qualified);
        }

        internal bool IsLocalModelUsable(string id)
        {
            // The conditions are checked in order, so CaptureProductTruth runs only when the id
            // matches and a model is loaded.
            return id.Equals(Owner._gateway.ModelId, StringComparison.OrdinalIgnoreCase)
                   && Owner._model != null
                   && Owner.CaptureProductTruth().LocalAiUsable;
        }

        internal bool IsGatewayProvider(string id)
        {
            return id.Equals(Owner._gateway.ProviderId, StringComparison.OrdinalIgnoreCase);
        }

        internal async Task<AgentExecutionResult> ExecuteAgentAsync(AgentExecutionContext ctx, CancellationToken ct)
        {
            // Rejects any agent bound to a different model or provider than the gateway's, so
            // agents cannot run on another runtime.
            if (!ctx.Agent.ModelId.Equals(Owner._gateway.ModelId, StringComparison.OrdinalIgnoreCase)
                || !ctx.Agent.ProviderId.Equals(Owner._gateway.ProviderId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("WORKFORCE_RUNTIME_BINDING_MISMATCH");
            }

            // An agent that does not use knowledge keeps this empty array and gets no evidence.
            IReadOnlyList<Citation> citations = Array.Empty<Citation>();
            if (ctx.Agent.UsesKnowledge)
            {
                // Asks for at most five citations for the agent's input.
                citations = await Owner.SemanticRetrieval.RetrieveAsync(ctx.Input, 5, ct);
            }

            // Evidence ids are 1-based and follow citation order: three citations yield "1", "2"
            // and "3", formatted with the invariant culture.
            ContextEvidence[] evidence = citations
                .Select(
                    (citation, index) =>
                        new ContextEvidence(
                            (index + 1).ToString(CultureInfo.InvariantCulture),
                            citation.Document,
                            citation.Line,
                            citation.Snippet
                        )
                )
                .ToArray();

            // A new engine is built per run with no chat history, so each run stands alone; 16000
            // is the budget passed to Build.
            ContextPlan plan = new ContextEngine().Build(
                ctx.Agent.Instructions,
                ctx.Input,
                Array.Empty<ChatEntry>(),
                evidence,
                16000);

            // The same citations used for the plan go to the gateway, and LatestOutput is set
            // before the result is returned.
            LatestOutput = await Owner._gateway.GenerateAsync(Owner._port, plan, citations, null, ct);
            return new AgentExecutionResult(LatestOutput, "runtime-bound local assistant complete");
        }

        internal async Task<bool> ApproveNodeAsync(WorkflowNodeV2 node, CancellationToken ct)
        {
            // Yielding first returns control to the caller before the modal box blocks;
            // cancellation is checked only once, before the box opens.
            await Task.Yield();
            ct.ThrowIfCancellationRequested();
            // Only Yes approves; No or closing the box returns false.
            return MessageBox.Show(
                       Owner,
                       "Approve workflow node '" + node.DisplayName + "'?",
                       "SYRINEX Agents",
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }

    private sealed partial class ProviderSetupDialogState
    {
        /// <summary>
        /// Supplies the id, display name, kind and credential reference used by every operation
        /// below.
        /// </summary>
        public ProviderSetupPreset Preset = null!;
        public Window Dialog = null!;
        public TextBox Endpoint = null!;
        public TextBlock Status = null!;
        public ComboBox Model = null!;
        public PasswordBox Secret = null!;
        public MainWindow Owner = null!;

        internal bool MatchesPreset(ConnectedProviderConfiguration provider)
        {
            return string.Equals(provider.Id, Preset.Id, StringComparison.OrdinalIgnoreCase);
        }

        internal void CloseDialog_Click(object sender, RoutedEventArgs e)
        {
            Dialog.Close();
        }

        internal async Task<ConnectedProviderConfiguration?> BuildConfigurationAsync(bool requireModel)
        {
            // The trimmed endpoint must parse as an absolute URI; otherwise the status is set and
            // null is returned.
            if (!Uri.TryCreate(Endpoint.Text.Trim(), UriKind.Absolute, out Uri? uri))
            {
                Status.Text = "Enter a valid absolute endpoint.";
                return null;
            }

            string modelId = Model.Text.Trim();
            if (requireModel && string.IsNullOrWhiteSpace(modelId))
            {
                Status.Text = "Choose or enter a model ID.";
                return null;
            }

            // When no model is required and none was entered, the placeholder "model-discovery" is
            // used.
            if (string.IsNullOrWhiteSpace(modelId))
            {
                modelId = "model-discovery";
            }

            // A typed key is stored under the preset's reference and then cleared from the box; a
            // blank box keeps whatever key is already stored.
            if (!string.IsNullOrWhiteSpace(Secret.Password))
            {
                await Owner._providerCredentialVault.StoreAsync(Preset.CredentialReference, Secret.Password, CancellationToken.None);
                Secret.Clear();
            }

            // Checked after the optional store, so a key saved earlier is enough to proceed.
            if (!await Owner._providerCredentialVault.ExistsAsync(Preset.CredentialReference, CancellationToken.None))
            {
                Status.Text = "Enter an API key before testing or saving this provider.";
                return null;
            }

            // A new configuration always starts in the Configured state, with 120 and false passed
            // as given.
            var configuration = new ConnectedProviderConfiguration(
                Preset.Id,
                Preset.DisplayName,
                Preset.Kind,
                uri,
                modelId,
                Preset.CredentialReference,
                ConnectedProviderLifecycleState.Configured,
                120,
                "Configured inside SYRINEX; qualification and enablement remain explicit.",
                false);
            // Validate can throw; the click handlers catch it and show the message.
            ConnectedProviderPolicy.Validate(configuration);
            return configuration;
        }

        /// <summary>
        /// This is an async void handler, so the catch keeps failures from escaping to the
        /// dispatcher, and the message is redacted before it is shown.
        /// </summary>
        internal async void SaveConfiguration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SaveConfigurationAsync();
            }
            catch (Exception ex)
            {
                Status.Text = "Configuration refused: " + OutputSecurityRedactor.Redact(ex.Message);
            }
        }

        internal async void QualifyChat_Click(object sender, RoutedEventArgs e)
        {
            // The three qualify handlers differ only in the role they pass.
            await QualifyRoleAsync(SyrinexCapabilityRole.Chat);
        }

        internal async void QualifyImage_Click(object sender, RoutedEventArgs e)
        {
            await QualifyRoleAsync(SyrinexCapabilityRole.Image);
        }

        internal async void QualifyEmbedding_Click(object sender, RoutedEventArgs e)
        {
            await QualifyRoleAsync(SyrinexCapabilityRole.Embedding);
        }

        internal async void EnableProvider_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each click builds a new lifecycle service over the owner's provider set and
                // vault.
                ConnectedProviderConfiguration provider =
                    await new ConnectedProviderLifecycleService(Owner.ConnectedProviders, Owner._providerCredentialVault)
                        .EnableAsync(Preset.Id, CancellationToken.None);
                Status.Text = provider.DisplayName + " enabled. Routing still follows the selected operating mode and ProjectGuard.";
                Owner.PublishActivity(
                    ActivityKind.Provider,
                    ActivitySeverity.Success,
                    "Provider enabled",
                    provider.DisplayName + " enabled by explicit user choice.",
                    null);
                // The refreshes run only after a successful enable; on failure only the status
                // text changes.
                Owner.RefreshIntelligenceAndConnections();
                Owner.RefreshAll();
            }
            catch (Exception ex)
            {
                Status.Text = "Enable refused: " + OutputSecurityRedactor.Redact(ex.Message);
            }
        }

        internal void DisableProvider_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabling runs synchronously, unlike enabling, and does not consult the vault.
                ConnectedProviderConfiguration provider =
                    new ConnectedProviderLifecycleService(Owner.ConnectedProviders, Owner._providerCredentialVault)
                        .Disable(Preset.Id);
                Status.Text = provider.DisplayName + " disabled.";
                Owner.PublishActivity(
                    ActivityKind.Provider,
                    ActivitySeverity.Info,
                    "Provider disabled",
                    provider.DisplayName + " removed from routing eligibility.",
                    null);
                Owner.RefreshIntelligenceAndConnections();
                Owner.RefreshAll();
            }
            catch (Exception ex)
            {
                Status.Text = "Disable unavailable: " + OutputSecurityRedactor.Redact(ex.Message);
            }
        }
    }
}
