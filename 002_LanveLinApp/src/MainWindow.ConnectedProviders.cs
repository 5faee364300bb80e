/*
 * Builds the connected-provider and health parts of the main window and runs a send to an external
 * provider. CaptureClassOneHealth gathers local state into one input for the evaluator, and
 * RenderClassOneHealthText turns the result into plain text. A connected send goes through two
 * handlers. The first resolves the route plan. The second checks the provider, the operating mode
 * and any Project evidence, records an authority action, streams the answer into the transcript
 * and records how it ended. The studio cards stage presets, import qualification receipts and
 * switch the operating mode; they share the lazily created ConnectedProviders registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanveLin.Core;

namespace LanveLin.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Chooses a theme brush by substring: "SUCCESS" or "RESTORED" is tested first, so
        /// "RESTORED_AFTER_FAILED" is green. "DENIED" or "FAILED" gives the danger brush, and
        /// anything else, such as "CANCELLED", gives orange. If the resource is missing or isn't a
        /// Brush, the result is Gray.
        /// </summary>
        Brush OutcomeBrush(string outcome) =>
            TryFindResource(outcome.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase) || outcome.Contains("RESTORED", StringComparison.OrdinalIgnoreCase) ? "Theme.Success" :
            outcome.Contains("DENIED", StringComparison.OrdinalIgnoreCase) || outcome.Contains("FAILED", StringComparison.OrdinalIgnoreCase) ? "Theme.Danger" : "Theme.Orange") as Brush ?? Brushes.Gray;
        /// <summary>
        /// Reads the health input fresh on each call and passes it to ClassOneHealthEvaluator,
        /// which decides the overall level and the component levels.
        /// </summary>
        ClassOneHealthSnapshot CaptureClassOneHealth()
        {
            var stateRootPresent = Directory.Exists(_stateStore.Root);
            var stateRootReparsePoint = false;
            if (stateRootPresent)
            {
                // Only IOException and UnauthorizedAccessException are caught; either one leaves
                // the reparse-point flag false rather than stopping the health check.
                try { stateRootReparsePoint = new DirectoryInfo(_stateStore.Root).Attributes.HasFlag(FileAttributes.ReparsePoint); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // When no coordinator is loaded, a temporary one is built only to count agents and
            // workflows and is not stored. A load failure adds WORKFORCE_STATE_LOAD_FAILED to the
            // recovery codes, and both counts then become 0.
            var workforce = _workforce;
            if (workforce is null)
                try { workforce = new AgentWorkforceCoordinator(_stateStore); }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { _recoveryCodes.Add("WORKFORCE_STATE_LOAD_FAILED"); }
            var ai = CaptureProductTruth().LocalAi;
            var detectedHardware = new HardwareCapabilityProfiler().Capture();
            // The local-only flag is true only when the connected mode is LocalOnly and the
            // deployment policy also disables connected extensions. The embedding flag needs both
            // a configured path and an existing file. The recovery codes are copied to an array at
            // this moment.
            var input = new ClassOneHealthInput(_connectedMode == ConnectedMode.LocalOnly && !_deploymentPolicy.ConnectedExtensionsEnabled, ai.ModelReady, _gateway.State, ai.RuntimePackagePresent, ai.RuntimeClosureValid, _embeddingModel is not null && File.Exists(_embeddingModel), SemanticRetrieval.SemanticStatus, _index.DocumentCount, _workspaceReconciliationCompleted, _project is not null, workforce?.Agents.Count ?? 0, workforce?.Workflows.Count ?? 0, _stateStore.Root, stateRootPresent, stateRootReparsePoint, _recoveryCodes.ToArray(), detectedHardware);
            return ClassOneHealthEvaluator.Evaluate(input);
        }
        string RenderClassOneHealthText(ClassOneHealthSnapshot snapshot)
        {
            var builder = new StringBuilder();
            builder.AppendLine("CLASS ONE HEALTH: " + snapshot.Overall.ToString().ToUpperInvariant());
            builder.AppendLine("Deployment profile: " + snapshot.Profile);
            // Each component becomes one line, for example "WARNING • Index • CODE • detail",
            // followed by " • Recovery: …" only when a recovery action is non-blank.
            foreach (var component in snapshot.Components) builder.Append(component.Level.ToString().ToUpperInvariant()).Append(" • ").Append(component.DisplayName).Append(" • ").Append(component.Code).Append(" • ").Append(component.Detail)
                .Append(string.IsNullOrWhiteSpace(component.RecoveryAction) ? "" : " • Recovery: " + component.RecoveryAction).AppendLine();
            builder.AppendLine("State root: " + DisplayStateRoot(_stateStore.Root));
            builder.AppendLine("Connected extensions: disabled for Class One");
            builder.AppendLine("Cloud credentials required for core product: false");
            // TrimEnd drops the final line break left by AppendLine.
            return builder.ToString().TrimEnd();
        }
        /// <summary>
        /// Shows the state root without the user-specific prefix:
        /// "&lt;LocalAppData&gt;\LanveLin\state" becomes "%LOCALAPPDATA%\LanveLin\state". Any other
        /// path, or any path when the folder lookup returns blank, goes through
        /// OutputSecurityRedactor instead.
        /// </summary>
        static string DisplayStateRoot(string root)
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localAppData) &&
                root.StartsWith(localAppData, StringComparison.OrdinalIgnoreCase))
            {
                // Leading separators are trimmed so the fixed "%LOCALAPPDATA%\" prefix doesn't
                // produce a double backslash.
                var suffix = root[localAppData.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return "%LOCALAPPDATA%\\" + suffix;
            }
            return OutputSecurityRedactor.Redact(root);
        }
        /// <summary>
        /// Checks run in order: the route must be external, the registry provider must be Enabled,
        /// and its model id must match the route's model id by ordinal comparison. Each failure
        /// throws a code string that callers redact and show in Status.
        /// </summary>
        ConnectedProviderConfiguration ProviderForRoute(SyrinexRoutePlan route)
        {
            ArgumentNullException.ThrowIfNull(route);
            if (!route.External) throw new InvalidOperationException("CONNECTED_ROUTE_EXPECTED");
            var provider = ConnectedProviders.Get(route.ProviderId);
            if (provider.State != ConnectedProviderLifecycleState.Enabled) throw new InvalidOperationException("SYRINEX_PROVIDER_NOT_ENABLED");
            if (!string.Equals(provider.ModelId, route.ModelId, StringComparison.Ordinal)) throw new InvalidDataException("CONNECTED_ROUTE_MODEL_MISMATCH");
            return provider;
        }
        /// <summary>
        /// A null retrieval falls back to the context intake's external-request retrieval.
        /// Credentials are resolved through a resolver backed by the provider credential vault.
        /// </summary>
        ConnectedWorkspaceGenerationService ConnectedWorkspaceGenerationForRoute(ConnectedProviderConfiguration provider, IWorkspaceRetrievalProvider? retrieval = null) =>
            new(_conversations, retrieval ?? _contextIntake.ExternalRequestRetrieval(), ProviderGateway(provider), new WindowsConnectedSecretResolver(_providerCredentialVault));

        /// <summary>
        /// First stage of the send. It returns silently on an empty prompt or while a turn is
        /// active. Because the overload it calls is async void, its exceptions do not come back
        /// here, so this catch in practice covers route planning and reading the route.
        /// </summary>
        private void SendConnectedProduct_Click(object sender, RoutedEventArgs e)
        {
            var prompt = Prompt.Text.Trim(); if (prompt.Length == 0 || _active is not null) return;
            try
            {
                var route = BuildCurrentRoutePlan(prompt);
                if (!route.External) { Status.Text = "The selected route is local."; return; }
                SendConnectedProduct_Click(sender, e, route);
            }
            catch (Exception ex) { Status.Text = "Connected route unavailable: " + OutputSecurityRedactor.Redact(ex.Message); }
        }
        /// <summary>
        /// Second stage of the send: the prompt and the busy check are read again because this
        /// overload can be reached without the one-argument handler, and a send still awaiting its
        /// project evidence counts as busy. Refusals before BeginChatTurn only set Status, so no
        /// transcript entry, authority record or network call exists yet.
        /// </summary>
        private async void SendConnectedProduct_Click(object sender, RoutedEventArgs e, SyrinexRoutePlan route)
        {
            var prompt = Prompt.Text.Trim();
            if (prompt.Length == 0 || _active is not null || _projectEvidencePending) return;
            // A context intake that is not ready stops the send here without any Status text from
            // this method.
            if (!EnsureContextIntakeReadyForSend()) return;
            ConnectedProviderConfiguration provider;
            // The provider is resolved before the mode check. A bad route therefore shows the
            // route error and opens Connections, even in PRIVATE mode.
            try { provider = ProviderForRoute(route); }
            catch (Exception ex) { Status.Text = "Connected route unavailable: " + OutputSecurityRedactor.Redact(ex.Message); ShowSection(ProductSection.Connections); return; }
            // Either field alone blocks the send: the Private operating mode, or the LocalOnly
            // connected mode.
            if (_operatingMode == SyrinexOperatingMode.Private || _connectedMode == ConnectedMode.LocalOnly) { Status.Text = "External provider routing is blocked in PRIVATE mode."; return; }
            IWorkspaceRetrievalProvider retrieval;
            ExternalDataEgressManifest? providerEgress;
            // In Project and Build modes the external request may carry only the evidence
            // retrieved here, and that evidence is fixed before any turn begins.
            if (_currentWorkMode is SyrinexWorkMode.ProjectAssistant or SyrinexWorkMode.BuildAssistant)
            {
                if (_project is null) { Status.Text = "Open a Project before using this Work Mode."; return; }
                var projectRetrieval = new ProjectWorkspaceRetrievalProvider(_project, 240); IWorkspaceRetrievalProvider candidate = projectRetrieval;
                // Staged intake context is layered over the project retrieval only when the intake
                // holds items.
                if (_contextIntake.Count > 0) candidate = _contextIntake.WrapRetrieval(candidate);
                IReadOnlyList<Citation> candidates;
                // The flag stays set across the await, so a second click during retrieval is
                // refused by the busy check. The finally clears it on success and on failure.
                _projectEvidencePending = true;
                try { candidates = await candidate.RetrieveAsync(prompt, 5, CancellationToken.None); }
                catch (Exception ex) { Status.Text = "Project evidence unavailable: " + OutputSecurityRedactor.Redact(ex.Message); return; }
                finally { _projectEvidencePending = false; }
                // No evidence means nothing is sent and no transcript entry is made.
                if (candidates.Count == 0)
                {
                    Status.Text = "No bounded Project evidence matched this request; external Project/Build routing was not sent.";
                    return;
                }
                // The egress manifest is built from exactly these citations, and the fixed
                // provider replays the same list. The model therefore receives only what the
                // manifest describes.
                providerEgress = ExternalDataEgressManifest.CreateFromCitations(provider.Id, provider.ModelId, prompt, candidates);
                retrieval = new FixedWorkspaceRetrievalProvider(candidates, "approved-project-egress");
            }
            else
            {
                retrieval = _contextIntake.ExternalRequestRetrieval();
                // Without staged context the manifest is null, which selects the "no attached
                // protected context" authority request below.
                providerEgress = HasStagedContext ? BuildExternalEgressManifest(prompt, route) : null;
            }
            var generation = ConnectedWorkspaceGenerationForRoute(provider, retrieval);
            // From here on every path reaches the finally block, which syncs history and ends the
            // turn.
            BeginChatTurn("Preparing governed connected response…");
            AddUserTranscript(prompt);
            Prompt.Clear();
            RefreshAll();
            (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant? Grant, DateTimeOffset CreatedAt)? networkAction = null;
            // Once SUCCESS is recorded this stays true, so a later exception such as from
            // ClearContextIntakeAfterSuccessfulSend cannot also record CANCELLED or FAILED.
            var networkDone = false;
            // Adds an empty assistant entry whose index is reused for each streamed update and for
            // the final answer.
            var transcriptIndex = AddAssistantTranscript(string.Empty, "CONNECTED • " + provider.DisplayName + " / " + provider.ModelId);
            var streamed = new StringBuilder();
            try
            {
                // Plain requests are keyed by provider id. Requests carrying context are keyed by
                // the manifest hash and summarised from the manifest. If this call throws,
                // networkAction stays null and no completion is recorded.
                networkAction = providerEgress is null
                    ? BeginExplicitUserAction(AuthorityOperation.NetworkEgress, "external-provider", provider.Id, "provider:" + provider.Id, $"Call {provider.DisplayName} / {provider.ModelId} for this explicit user request in {SyrinexProductPolicy.CustomerLabel(_operatingMode)} mode. No attached protected context is included.")
                    : BeginExplicitUserAction(AuthorityOperation.NetworkEgress, "external-egress", providerEgress.ManifestSha256, "egress:" + providerEgress.ManifestSha256, providerEgress.HumanSummary());
                Status.Text = "Calling " + provider.DisplayName + " • " + provider.ModelId;
                // Deltas arrive through a callback marshalled to the UI thread with
                // Dispatcher.Invoke. Each delta is appended to the buffer and the whole
                // accumulated text is re-rendered into the same entry.
                var result = await generation.GenerateAsync(route, provider, prompt, delta => Dispatcher.Invoke(() =>
                {
                    streamed.Append(delta);
                    ReplaceAssistantTranscript(transcriptIndex, streamed.ToString(), "CONNECTED • " + provider.DisplayName + " / " + provider.ModelId);
                    Transcript.ScrollIntoView(Transcript.Items[transcriptIndex]);
                }), _active.Token, CurrentWorkModeInstruction());
                // The returned answer replaces the streamed text, so the stored entry matches the
                // final result rather than the concatenated deltas.
                ReplaceAssistantTranscript(transcriptIndex, result.Answer, "CONNECTED • " + provider.DisplayName + " / " + provider.ModelId);
                BindCompletedWorkModeOutput(result.Answer, provider.Id, provider.ModelId);
                CompleteExplicitUserAction(networkAction.Value, "SUCCESS");
                networkDone = true;
                // Staged intake context is cleared only after a successful send; on failure or
                // cancellation it stays available for a retry.
                ClearContextIntakeAfterSuccessfulSend();
                SyncHistoryFromActive(); RefreshConversationList();
                Status.Text = $"Ready • {provider.DisplayName} / {provider.ModelId} • {result.Citations.Count} explicit-context citation(s) • retrieval {generation.RetrievalMode}";
            }
            catch (OperationCanceledException ex)
            {
                // ReloadTranscriptFromActive discards the partly streamed entry, and one marker
                // entry replaces it.
                if (!networkDone && networkAction is not null) CompleteExplicitUserAction(networkAction.Value, "CANCELLED");
                ReloadTranscriptFromActive();
                // A cancellation whose message contains PROJECTGUARD_USER_DENIED is shown as an
                // authority denial rather than an ordinary cancel.
                var denied = ex.Message.Contains("PROJECTGUARD_USER_DENIED", StringComparison.Ordinal);
                AddAssistantTranscript(denied ? "[AUTHORITY-DENIED] External request was not sent." : "[CANCELLED] Connected operation cancelled safely.", "CONNECTED");
                Status.Text = denied ? "External request denied by ProjectGuard" : "Connected operation cancelled safely";
            }
            catch (Exception ex)
            {
                if (!networkDone && networkAction is not null) CompleteExplicitUserAction(networkAction.Value, "FAILED");
                ReloadTranscriptFromActive();
                AddAssistantTranscript("Connected provider unavailable: " + DiagnosticRedactor.Redact(ex.Message), "CONNECTED");
                // Retry is offered only for general failures, not for cancellation or denial.
                _retryPrompt = prompt; RetryButton.Visibility = Visibility.Visible;
                Status.Text = "Connected operation stopped safely • no fallback used • Retry is available";
            }
            finally
            {
                // Runs on every path after BeginChatTurn, so history is synced again even after
                // the success path already did so.
                SyncHistoryFromActive(); RefreshConversationList();
                EndChatTurn();
                RefreshSemanticProductState();
                RefreshCapabilityAndGuardExperience();
            }
        }
        /// <summary>
        /// Created on first use from the state store and then cached in the field for every later
        /// reader.
        /// </summary>
        ConnectedProviderRegistry ConnectedProviders => _connectedProviderRegistry ??= new ConnectedProviderRegistry(_stateStore);
        void AppendConnectedProviderStudio(StackPanel host)
        {
            host.Children.Add(SectionHeader("CONNECTED PROVIDERS", "Optional cloud/provider presets remain separate from SYRINEX identity. Configuration is not qualification, and LOCAL ONLY never permits a network request."));
            var notice = NewCard();
            var noticeStack = new StackPanel();
            noticeStack.Children.Add(Label(SyrinexDeploymentPolicy.CustomerProfileLabel(_deploymentPolicy), 18, true));
            noticeStack.Children.Add(Body(SyrinexDeploymentPolicy.PrivacyBoundary(_deploymentPolicy)));
            noticeStack.Children.Add(Body("Private local intelligence is the default. Connected providers remain optional and become usable only after explicit configuration, qualification and user enablement."));
            notice.Child = noticeStack;
            host.Children.Add(notice);
            host.Children.Add(ConnectedModeCard());
            // Whether a preset stages directly or redirects to Connections depends on
            // IsProviderModelPlaceholder for the model id passed here.
            host.Children.Add(ConnectedPresetCard("DeepSeek", "https://api.deepseek.com/", "deepseek-flash", "SYRINEX_DEEPSEEK_API_KEY", () => ConnectedProviderPresets.DeepSeek("SYRINEX_DEEPSEEK_API_KEY", "deepseek-flash")));
            host.Children.Add(ConnectedPresetCard("Gemini", "https://generativelanguage.googleapis.com/v1beta/openai/", "configure-model-id", "SYRINEX_GEMINI_API_KEY", () => ConnectedProviderPresets.Gemini("SYRINEX_GEMINI_API_KEY", "configure-model-id")));
            host.Children.Add(ConnectedPresetCard("OpenAI", "https://api.openai.com/v1/", "configure-model-id", "SYRINEX_OPENAI_API_KEY", () => ConnectedProviderPresets.OpenAI("SYRINEX_OPENAI_API_KEY", "configure-model-id")));
            // The registry section and its header appear only when at least one provider is
            // stored.
            if (ConnectedProviders.Items.Count == 0) return;
            host.Children.Add(SectionHeader("STAGED CONNECTED REGISTRY", "Staged providers remain unroutable until physical qualification. Secrets are resolved from opaque references only when an authorized call is made."));
            foreach (var provider in ConnectedProviders.Items)
            {
                var card = NewCard();
                var stack = new StackPanel();
                stack.Children.Add(Label($"{provider.DisplayName} • {provider.State.ToString().ToUpperInvariant()}", 17, true));
                stack.Children.Add(Mono(provider.Id));
                stack.Children.Add(Body($"Model {provider.ModelId} • {provider.Endpoint}"));
                stack.Children.Add(Body("Credential reference: " + (provider.CredentialReference ?? "not configured")));
                stack.Children.Add(Body(provider.ClaimBoundary));
                // Receipt import is offered only for Staged, Configured and Failed providers;
                // Qualified and Enabled cards have no button.
                if (provider.State is ConnectedProviderLifecycleState.Staged or ConnectedProviderLifecycleState.Configured or ConnectedProviderLifecycleState.Failed)
                {
                    var importButton = new Button { Content = "Import qualification receipt", MinWidth = 180, Margin = new Thickness(0,10,8,0) };
                    // A foreach variable is new on each iteration, so each button imports for its
                    // own card's provider.
                    importButton.Click += (_, _) => ImportConnectedQualificationReceipt(provider);
                    stack.Children.Add(importButton);
                }
                card.Child = stack;
                host.Children.Add(card);
            }
        }
        Border ConnectedPresetCard(string displayName, string endpoint, string modelId, string credentialReference, Func<ConnectedProviderConfiguration> build)
        {
            var card = NewCard();
            var stack = new StackPanel();
            stack.Children.Add(Label(displayName + " PRESET", 17, true));
            stack.Children.Add(Body(endpoint));
            // The same placeholder test sets the model text, the button caption and the click
            // behaviour, so the three stay consistent.
            stack.Children.Add(Body(IsProviderModelPlaceholder(modelId) ? "Model: choose in Connections" : "Model: " + modelId));
            stack.Children.Add(Body("Credential reference: " + credentialReference));
            stack.Children.Add(Body("Staging does not connect, qualify, enable, test or send data."));
            var button = new Button { Content = IsProviderModelPlaceholder(modelId) ? "Configure in Connections" : "Stage preset", MinWidth = 120, Margin = new Thickness(0,10,8,0) };
            button.Click += (_, _) =>
            {
                if (IsProviderModelPlaceholder(modelId))
                {
                    ShowSection(ProductSection.Connections);
                    Status.Text = displayName + " requires an explicit model selection before configuration.";
                    return;
                }
                try
                {
                    // The preset is built only on click, so an exception from construction or
                    // Upsert shows in Status and leaves the registry unchanged by this card.
                    var configuration = build();
                    // Upsert only stages the provider; it stays unroutable until a receipt is
                    // imported and it is enabled.
                    ConnectedProviders.Upsert(configuration);
                    Status.Text = configuration.DisplayName + " staged • not qualified or enabled";
                    PublishActivity(ActivityKind.Security, ActivitySeverity.Info, "Provider preset staged", configuration.DisplayName + " configured only; not qualified, enabled or routed.");
                    RefreshIntelligenceAndConnections();
                    RefreshCapabilityAndGuardExperience();
                }
                catch (Exception ex) { Status.Text = OutputSecurityRedactor.Redact(ex.Message); }
            };
            stack.Children.Add(button);
            card.Child = stack;
            return card;
        }
        /// <summary>
        /// Offers one button per operating mode; each button enforces its own policy and
        /// qualification checks on click.
        /// </summary>
        Border ConnectedModeCard()
        {
            var card = NewCard();
            var stack = new StackPanel();
            stack.Children.Add(Label("OPERATING MODE • " + SyrinexProductPolicy.CustomerLabel(_operatingMode), 18, true));
            stack.Children.Add(Body("Private is the fail-closed default. Connected modes are optional and require a qualified provider plus explicit authority before any external request."));
            var buttons = new WrapPanel { Margin = new Thickness(0,10,0,0) };
            buttons.Children.Add(ModeButton("Private on this PC", SyrinexOperatingMode.Private));
            buttons.Children.Add(ModeButton("Connected private", SyrinexOperatingMode.ConnectedPrivate));
            buttons.Children.Add(ModeButton("Cloud assist", SyrinexOperatingMode.CloudAssist));
            stack.Children.Add(buttons);
            card.Child = stack;
            return card;
        }
        Button ModeButton(string label, SyrinexOperatingMode requested)
        {
            // Availability is read from the Production policy when the button is built, and the
            // click demands it again before anything changes.
            var available = SyrinexProductPolicy.IsModeAvailable(SyrinexProductPolicy.Production, requested);
            var button = new Button { Content = label, MinWidth = 125, Margin = new Thickness(0,0,8,8), IsEnabled = available,
                ToolTip = available ? "Available in the SYRINEX private-first production policy." : "This operating mode is disabled by product policy." };
            button.Click += (_, _) =>
            {
                try { SyrinexProductPolicy.DemandModeAllowed(SyrinexProductPolicy.Production, requested); }
                catch (UnauthorizedAccessException)
                {
                    Status.Text = "This operating mode is disabled by SYRINEX product policy.";
                    PublishActivity(ActivityKind.Security, ActivitySeverity.Warning, "Operating mode refused", "Product policy refused the requested mode.");
                    return;
                }
                // Any non-private mode needs at least one Qualified or Enabled provider. A refusal
                // changes no state and only logs a warning.
                if (requested != SyrinexOperatingMode.Private && !ConnectedProviders.Items.Any(x => x.State is ConnectedProviderLifecycleState.Qualified or ConnectedProviderLifecycleState.Enabled))
                {
                    Status.Text = "Connected mode remains unavailable until a provider is qualified.";
                    PublishActivity(ActivityKind.Security, ActivitySeverity.Warning, "Connected mode blocked", "No qualified connected provider is available.");
                    return;
                }
                _operatingMode = requested;
                // Both mode fields are set together because the send handler blocks on either one.
                _connectedMode = SyrinexProductPolicy.ToConnectedMode(requested);
                // Switching to Private also selects the local llamacpp route provider, so the
                // route selector does not keep an external provider.
                if (requested == SyrinexOperatingMode.Private) SelectRouteProvider("provider.llamacpp", false);
                // Preferences are saved before the refreshes, so they read the saved mode.
                PersistFullProductPreferences();
                RefreshRouteSelector();
                Status.Text = "Operating mode: " + SyrinexProductPolicy.CustomerLabel(_operatingMode);
                PublishActivity(ActivityKind.Security, ActivitySeverity.Success, "Operating mode changed", "Mode set to " + SyrinexProductPolicy.CustomerLabel(_operatingMode) + ".");
                RefreshIntelligenceAndConnections();
                RefreshCapabilityAndGuardExperience();
                RefreshAll();
            };
            return button;
        }
        void AppendConnectedPrivacyState(StackPanel host)
        {
            var card = NewCard();
            var stack = new StackPanel();
            stack.Children.Add(Label("DEPLOYMENT PRIVACY", 16, true));
            stack.Children.Add(Label(SyrinexDeploymentPolicy.CustomerProfileLabel(_deploymentPolicy), 20, true));
            stack.Children.Add(Body("Operating mode: " + SyrinexProductPolicy.CustomerLabel(_operatingMode)));
            // The description follows the operating mode alone, independent of the deployment
            // profile shown above it.
            stack.Children.Add(Body(_operatingMode switch
            {
                SyrinexOperatingMode.Private => "External-provider routing is blocked. Local models, files, projects, knowledge and local agents remain available.",
                SyrinexOperatingMode.ConnectedPrivate => "Qualified external-provider routing may be used only for explicitly connected tasks. No silent fallback is permitted.",
                SyrinexOperatingMode.CloudAssist => "Qualified cloud intelligence may be used for explicitly authorized tasks. Provider/model use remains visible in evidence.",
                _ => "Unknown mode."
            }));
            // The "qualified" figure counts both Qualified and Enabled providers, while "staged"
            // counts every registry entry in any state.
            var qualified = ConnectedProviders.Items.Count(x => x.State is ConnectedProviderLifecycleState.Qualified or ConnectedProviderLifecycleState.Enabled);
            var total = ConnectedProviders.Items.Count;
            stack.Children.Add(Body($"Connected providers: {qualified} qualified / {total} staged."));
            // This line reflects only the deployment profile's extension flag, not whether any
            // provider is qualified.
            stack.Children.Add(Body(_deploymentPolicy.ConnectedExtensionsEnabled
                ? "Connected extensions are available by choice; private operation remains fully supported."
                : "Connected extensions are disabled by the active deployment profile and are not required for private operation."));
            card.Child = stack;
            host.Children.Add(card);
        }
    }
}
