/*
 * Adds a diagnostics toolbar whose copy and export actions redact the text first, and keeps a
 * per-conversation queue of follow-up prompts. Each queued item stores its prompt, planned route
 * and captured context sources. When a chat turn ends, EndChatTurn calls ScheduleNextFollowUp,
 * which posts TryDispatchNextFollowUp to the dispatcher. That method checks the item can still
 * run, restores its context, dequeues it and calls the matching send handler with the stored
 * route. Agent templates run against the local runtime or a connected provider, and each authority
 * action they begin is completed as SUCCESS, CANCELLED or FAILED. Routing preferences are loaded
 * and saved through the state store with the same validator.
 */
using Microsoft.Win32;
using LanveLin.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using Dt = System.Windows.Threading.DispatcherTimer;
namespace LanveLin.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only works when the diagnostics view holds a Border wrapping a StackPanel; for any other
    /// shape it returns without changes, and _diagnosticsSelectableText stays null.
    /// </summary>
    private void ConfigureProductionDiagnosticsSurface()
    {
        if (DiagnosticsView.Content is not Border { Child: StackPanel surface }) return;
        var toolbar = new WrapPanel { Margin = new Thickness(0, 6, 0, 10) };
        // The copy, TXT and MD actions redact the visible diagnostics text at click time. JSON
        // builds its own envelope, which is redacted inside BuildDiagnosticsJson.
        toolbar.Children.Add(NewDiagnosticsAction("Copy report", (_, _) => CopyWorkProduct("Diagnostics report", OutputSecurityRedactor.Redact(DiagnosticsText.Text))));
        toolbar.Children.Add(NewDiagnosticsAction("Export TXT", (_, _) => ExportWorkProduct("Diagnostics report", OutputSecurityRedactor.Redact(DiagnosticsText.Text), "txt")));
        toolbar.Children.Add(NewDiagnosticsAction("Export MD", (_, _) => ExportWorkProduct("Diagnostics report", OutputSecurityRedactor.Redact(DiagnosticsText.Text), "md")));
        toolbar.Children.Add(NewDiagnosticsAction("Export JSON", (_, _) => ExportWorkProduct("Diagnostics report", BuildDiagnosticsJson(), "json")));
        toolbar.Children.Add(NewDiagnosticsAction("Refresh", (_, _) => RefreshProductionDiagnostics()));
        // The toolbar takes the slot of DiagnosticsText, pushing that element down. If
        // DiagnosticsText is not a child of the panel, the toolbar is appended at the end.
        var index = surface.Children.IndexOf(DiagnosticsText);
        if (index < 0) index = surface.Children.Count;
        surface.Children.Insert(index, toolbar);
        // A read-only TextBox mirrors the diagnostics so they can be selected and copied. It goes
        // right after the toolbar, and the original element is collapsed but still holds the
        // source text.
        _diagnosticsSelectableText = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas"), MinHeight = 380, Margin = new Thickness(0, 4, 0, 8) };
        surface.Children.Insert(index + 1, _diagnosticsSelectableText);
        DiagnosticsText.Visibility = Visibility.Collapsed;
        // The older refresh button is found by exact content equality with the string, so a
        // changed caption would leave it visible.
        var obsolete = surface.Children.OfType<Button>().FirstOrDefault(x => Equals(x.Content, "Refresh diagnostics"));
        if (obsolete is not null) obsolete.Visibility = Visibility.Collapsed;
        SyncProductionDiagnosticsText();
    }
    private Button NewDiagnosticsAction(string text, RoutedEventHandler handler)
    {
        var button = new Button { Content = text, MinWidth = 112, Margin = new Thickness(0, 0, 8, 8) };
        button.Click += handler;
        return button;
    }
    /// <summary>
    /// SyncProductionDiagnosticsText copies DiagnosticsText at the moment it runs. Anything
    /// RefreshUnifiedEvidenceDiagnostics writes into that text afterwards is not mirrored until the
    /// next sync.
    /// </summary>
    private void RefreshProductionDiagnostics() { RefreshGlassDiagnostics(); SyncProductionDiagnosticsText(); RefreshUnifiedEvidenceDiagnostics(); Status.Text = "Diagnostics refreshed"; }
    /// <summary>
    /// Does nothing when the surface setup bailed out and no mirror box exists.
    /// </summary>
    private void SyncProductionDiagnosticsText() { if (_diagnosticsSelectableText is not null) _diagnosticsSelectableText.Text = OutputSecurityRedactor.Redact(DiagnosticsText.Text); }
    /// <summary>
    /// The text field is redacted, then the whole serialized document is redacted again, so the
    /// redactor also sees the property names and the timestamp.
    /// </summary>
    private string BuildDiagnosticsJson() => OutputSecurityRedactor.Redact(JsonSerializer.Serialize(new { schemaVersion = 1, product = "SYRINEX-AI", createdUtc = DateTimeOffset.UtcNow, text = OutputSecurityRedactor.Redact(DiagnosticsText.Text) }, new JsonSerializerOptions { WriteIndented = true }));
    /// <summary>
    /// _activeChatConversationId pins the conversation a running turn belongs to, even if the user
    /// selects another conversation meanwhile.
    /// </summary>
    private bool ChatTurnActive => _activeChatConversationId is not null;
    private void BeginChatTurn(string status)
    {
        // A turn cannot begin without a selected conversation; this throws rather than starting an
        // unowned turn.
        if (_activeConversationId is null) throw new InvalidOperationException("FOLLOW_UP_ACTIVE_CONVERSATION_REQUIRED");
        _activeChatConversationId = _activeConversationId;
        BeginOperation(status);
    }
    private void EndChatTurn()
    {
        // The id is read and the field cleared before EndOperation, so ChatTurnActive is already
        // false when the next follow-up is scheduled for the finished conversation.
        var completedConversationId = _activeChatConversationId;
        _activeChatConversationId = null;
        EndOperation();
        if (completedConversationId is not null) ScheduleNextFollowUp(completedConversationId);
    }
    /// <summary>
    /// Returns false and leaves the prompt untouched on every refusal. An empty or whitespace-only
    /// prompt is refused silently, with no status message.
    /// </summary>
    private bool TryQueueCurrentFollowUp()
    {
        var prompt = Prompt.Text.Trim();
        if (prompt.Length == 0) return false;
        // During a turn, follow-ups target the running conversation; otherwise they target the
        // selected one.
        var conversationId = ChatTurnActive ? _activeChatConversationId : _activeConversationId;
        if (conversationId is null) { Status.Text = "Start or select a conversation before queuing a follow-up."; return false; }
        // For example, a turn running in conversation A while B is selected is refused, so a
        // queued item cannot silently attach to the wrong conversation.
        if (ChatTurnActive && !string.Equals(_activeConversationId, conversationId, StringComparison.Ordinal)) { Status.Text = "Return to the running conversation before adding a follow-up."; return false; }
        if (!EnsureContextIntakeReadyForSend()) return false;
        SyrinexRoutePlan route;
        try { route = BuildCurrentRoutePlan(prompt); }
        catch (Exception ex) { Status.Text = "Follow-up route unavailable: " + OutputSecurityRedactor.Redact(ex.Message); return false; }
        // Sources are captured before the intake is cleared, so the payload keeps its own snapshot
        // of the context.
        var sources = _contextIntake.CaptureSources();
        try { _followUpQueue.Enqueue(conversationId, prompt, new QueuedFollowUpPayload(route, sources)); }
        catch (Exception ex) { Status.Text = "Follow-up queue refused: " + OutputSecurityRedactor.Redact(ex.Message); return false; }
        // Inputs are cleared only after the enqueue succeeded; a refused request keeps its prompt
        // and context chips.
        Prompt.Clear();
        _contextIntake.Clear();
        RefreshContextChips();
        RefreshFollowUpQueueUi();
        PublishActivity(ActivityKind.Chat, ActivitySeverity.Trace, "Follow-up queued", $"A request was queued for the current conversation via {route.ProviderId} / {route.ModelId}.");
        Status.Text = "Follow-up queued • it will run in visible order when the current turn finishes.";
        return true;
    }
    private void RefreshFollowUpQueueUi()
    {
        if (FollowUpQueuePanel is null || FollowUpQueueHeader is null || FollowUpQueueItems is null) return;
        var conversationId = _activeConversationId;
        // Only items of the selected conversation are shown. With no conversation or no items, the
        // panel collapses and the header is blanked.
        var items = conversationId is null ? Array.Empty<FollowUpQueueItem<QueuedFollowUpPayload>>() : _followUpQueue.ItemsFor(conversationId).ToArray();
        FollowUpQueuePanel.Visibility = items.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        FollowUpQueueHeader.Text = items.Length == 0 ? string.Empty : $"FOLLOW-UPS • {items.Length} QUEUED";
        FollowUpQueueItems.ItemsSource = items.Select(item => {
            // Splitting with a null separator splits on whitespace, so "fix\n\n  bug" displays as
            // "fix bug".
            var prompt = string.Join(' ', item.Prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // Long prompts are shortened to 117 characters plus an ellipsis, 118 in all; a
            // 150-character prompt shows its first 117.
            if (prompt.Length > 120) prompt = prompt[..117] + "…";
            // Local routes are labelled with the fixed local model name instead of provider and
            // model ids.
            return new QueuedFollowUpView(item.Id, prompt, item.Payload.Route.External ? item.Payload.Route.ProviderId + " / " + item.Payload.Route.ModelId : "Qwen3 Local", item.Payload.ContextSources.Count == 0 ? "No attached context" : $"{item.Payload.ContextSources.Count} context item(s)", item.EnqueuedUtc);
        }).ToArray();
    }
    private void RemoveQueuedFollowUp_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the queue item id. Removal is scoped to the selected
        // conversation, and nothing changes if the id is not found there.
        if (sender is not Button { Tag: string itemId } || _activeConversationId is null) return;
        if (_followUpQueue.Remove(_activeConversationId, itemId)) { RefreshFollowUpQueueUi(); Status.Text = "Queued follow-up removed."; PublishActivity(ActivityKind.Chat, ActivitySeverity.Trace, "Follow-up removed", "A pending follow-up was removed before execution."); }
    }
    private void ScheduleNextFollowUp(string conversationId)
    {
        // The flag allows only one pending dispatch at a time, and nothing is posted when the
        // conversation has no queued item.
        if (_followUpDispatchScheduled || _followUpQueue.Peek(conversationId) is null) return;
        _followUpDispatchScheduled = true;
        // The flag is reset before dispatching so a later EndChatTurn can schedule again.
        // Background priority lets pending UI work run first.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => { _followUpDispatchScheduled = false; TryDispatchNextFollowUp(conversationId); });
    }
    private void TryDispatchNextFollowUp(string conversationId)
    {
        // While any operation is active, the item stays at the head of the queue untouched.
        if (_active is not null) return;
        // If the user has switched conversations, the item waits in its own queue and the panel is
        // refreshed for the selected one.
        if (!string.Equals(_activeConversationId, conversationId, StringComparison.Ordinal)) { RefreshFollowUpQueueUi(); return; }
        // Peek is used rather than Dequeue so that held items keep their place at the head.
        var queued = _followUpQueue.Peek(conversationId);
        if (queued is null) return;
        var route = queued.Payload.Route;
        if (route.External)
        {
            // An external route keeps the mode that was current at enqueue time, so a mode change
            // holds the item instead of sending under different rules.
            if (_operatingMode != route.Mode) { Status.Text = "Queued follow-up is held because the operating mode changed. Restore the original mode or remove the queued request."; return; }
            // The provider is resolved only as a readiness check; the result is discarded and any
            // failure holds the item.
            try { _ = ProviderForRoute(route); }
            catch (Exception ex) { Status.Text = "Queued follow-up is held: " + OutputSecurityRedactor.Redact(ex.Message); return; }
        }
        else if (!CaptureProductTruth().LocalAiUsable) { Status.Text = "Queued follow-up is held until Local AI is usable."; return; }
        // Context is restored before dequeuing, so a restore failure leaves the item queued at the
        // head.
        try { _contextIntake.ReplaceSources(queued.Payload.ContextSources); }
        catch (Exception ex) { RefreshFollowUpQueueUi(); Status.Text = "Queued follow-up context could not be restored: " + OutputSecurityRedactor.Redact(ex.Message); return; }
        var next = _followUpQueue.Dequeue(conversationId);
        // Dequeue must return the same item that was peeked; a different id breaks the
        // head-of-queue invariant and throws.
        if (next is null || !string.Equals(next.Id, queued.Id, StringComparison.Ordinal)) throw new InvalidOperationException("FOLLOW_UP_QUEUE_HEAD_DIVERGENCE");
        queued = next;
        Prompt.Text = queued.Prompt;
        Prompt.CaretIndex = Prompt.Text.Length;
        RefreshContextChips();
        RefreshFollowUpQueueUi();
        // The stored route is passed through, so the send uses the provider and model planned at
        // enqueue time.
        if (route.External) SendConnectedProduct_Click(SendButton, new RoutedEventArgs(), route);
        else SendProduct_Click(SendButton, new RoutedEventArgs(), route);
    }
    private void ClearFollowUpsForConversation(string conversationId)
    {
        _followUpQueue.ClearConversation(conversationId);
        RefreshFollowUpQueueUi();
    }
    /// <summary>
    /// Runs only when no other operation is active and the task input is not blank. The button's
    /// Tag selects the template from the catalog.
    /// </summary>
    private async void RunFullProductAgentTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string templateId }) return;
        if (_active is not null) { Status.Text = "Another operation is already active."; return; }
        var template = SyrinexAgentProductCatalog.Get(templateId);
        var input = _agentTemplateInput?.Text.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(input)) { Status.Text = "Enter a task for the selected SYRINEX assistant."; return; }
        SyrinexAgentJourneyPlan journey;
        // With auto routing, null lets the planner pick the route; otherwise the selected provider
        // is used, defaulting to provider.llamacpp.
        try { journey = SyrinexAgentJourneyPlanner.Plan(template, _operatingMode, _routeSelectionAuto ? null : _selectedRouteProviderId ?? "provider.llamacpp", CaptureProductTruth().LocalAiUsable, ConnectedProviders.Items, _project is not null, _index.DocumentCount > 0); }
        catch (Exception ex) { Status.Text = SyrinexAgentProductCatalog.Label(template.RequiresProject && _project is null ? AgentTemplateState.NotReady : template.RequiresKnowledge && _index.DocumentCount == 0 ? AgentTemplateState.NeedsKnowledge : AgentTemplateState.NeedsRuntime) + " • " + OutputSecurityRedactor.Redact(ex.Message); return; }
        BeginAgentOperation(template.DisplayName, "Running " + template.DisplayName + "…");
        (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset BeganUtc)? localProcess = null, localNetwork = null, externalAction = null;
        var localProcessDone = false; var localNetworkDone = false; var externalDone = false;
        try
        {
            var retrieval = AgentRetrieval(journey.ContextKind);
            // Semantic retrieval is prepared before retrieving, under the same cancellation token.
            if (journey.ContextKind == AgentJourneyContextKind.SelectedKnowledgeSemanticWhenReady) await PrepareSemanticRetrievalForGenerationAsync(_active.Token);
            // At most 8 hits are retrieved. They are numbered from "1" in invariant culture to
            // form the evidence.
            var hits = await retrieval.RetrieveAsync(input, 8, _active.Token);
            var evidence = hits.Select((citation, index) => new ContextEvidence((index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), citation.Document, citation.Line, citation.Snippet)).ToArray();
            var instructions = template.Instructions;
            // Change-set journeys append the parser's structured instruction so the output can be
            // parsed afterwards.
            if (journey.OutputKind == AgentJourneyOutputKind.ValidatedChangeSet) instructions += Environment.NewLine + CodingChangeProposalParser.StructuredInstruction();
            // The context plan has no chat history and a budget of 16000.
            var plan = new ContextEngine().Build(instructions, input, Array.Empty<ChatEntry>(), evidence, 16000);
            string output;
            if (!journey.Route.External)
            {
                if (_model is null || !CaptureProductTruth().LocalAiUsable) throw new InvalidOperationException("LOCAL_AI_NOT_READY");
                // One call begins the local process and network actions together; they are
                // completed network first, then process.
                var local = BeginLocalAiRuntimeSessionActions(); localProcess = local.Item1; localNetwork = local.Item2;
                var server = Path.Combine(AppContext.BaseDirectory, "runtime", "llama-server.exe");
                await _gateway.EnsureReadyAsync(server, _model, _port, _active.Token);
                output = await _gateway.GenerateAsync(_port, plan, hits, null, _active.Token);
                if (localNetwork is { } completedNetwork) { CompleteExplicitUserAction(completedNetwork, "SUCCESS"); localNetworkDone = true; }
                if (localProcess is { } completedProcess) { CompleteExplicitUserAction(completedProcess, "SUCCESS"); localProcessDone = true; }
            }
            else
            {
                var provider = ConnectedProviders.Get(journey.Route.ProviderId);
                if (provider.State != ConnectedProviderLifecycleState.EnabledVerified) throw new InvalidOperationException("SYRINEX_PROVIDER_NOT_ENABLED");
                // An egress manifest is built only when hits exist. Without hits, the action
                // states that no retrieved protected context is included.
                var egress = hits.Count > 0 ? ExternalDataEgressManifest.CreateFromCitations(provider.Id, provider.ModelId, plan.DeterministicText, hits) : null;
                externalAction = egress is null
                    ? BeginExplicitUserAction(AuthorityOperation.ConnectedModel, "external-provider", provider.Id, "provider:" + provider.Id, $"Run {template.DisplayName} with {provider.DisplayName} / {provider.ModelId}. No retrieved protected context is included.")
                    : BeginExplicitUserAction(AuthorityOperation.ConnectedModel, "external-egress", egress.ManifestSha256, "egress:" + egress.ManifestSha256, egress.HumanSummary());
                // The provider output is projected against the plan and the hits before use.
                output = CitationProjectionAuthority.Project((await ProviderGateway(provider).GenerateAsync(_connectedMode, provider, plan.DeterministicText, new WindowsConnectedSecretResolver(_providerCredentialVault), null, _active.Token)).Output, plan, hits);
                CompleteExplicitUserAction(externalAction.Value, "SUCCESS"); externalDone = true;
            }
            // Change-set output is parsed into a pending change set. The user sees only a count
            // and is told to review it before applying.
            if (journey.OutputKind == AgentJourneyOutputKind.ValidatedChangeSet)
            {
                if (_project is null) throw new InvalidOperationException("AGENT_JOURNEY_PROJECT_REQUIRED");
                var changeSetResult = CodingChangeProposalParser.Parse(output, _project, journey.Route.ProviderId, journey.Route.ModelId);
                SetPendingProjectChangeSet(changeSetResult);
                if (_agentTemplateOutput is not null) _agentTemplateOutput.Text = $"{template.DisplayName} • REVIEW REQUIRED{Environment.NewLine}{Environment.NewLine}Generated {changeSetResult.Files.Count} reviewed change proposal(s). Open Projects and inspect the change set before Apply.";
            }
            else if (_agentTemplateOutput is not null) _agentTemplateOutput.Text = $"{template.DisplayName} • {journey.Route.ProviderId} / {journey.Route.ModelId}{Environment.NewLine}{Environment.NewLine}{output}";
            Status.Text = template.DisplayName + " completed • " + journey.Route.ProviderId + " / " + journey.Route.ModelId;
            PublishActivity(ActivityKind.AgentRun, ActivitySeverity.Certified, template.DisplayName, $"Completed via {journey.Route.ProviderId} / {journey.Route.ModelId} • context {journey.ContextKind} • output {journey.OutputKind}.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation marks open actions CANCELLED and publishes no activity, unlike the
            // failure path below.
            if (!externalDone && externalAction is { } external) CompleteExplicitUserAction(external, "CANCELLED");
            if (!localNetworkDone && localNetwork is { } localNet) CompleteExplicitUserAction(localNet, "CANCELLED");
            if (!localProcessDone && localProcess is { } local) CompleteExplicitUserAction(local, "CANCELLED");
            Status.Text = template.DisplayName + " cancelled.";
        }
        catch (Exception ex)
        {
            // Failures mark open actions FAILED and publish a redacted error activity.
            // EndAgentOperation runs in every case.
            if (!externalDone && externalAction is { } external) CompleteExplicitUserAction(external, "FAILED");
            if (!localNetworkDone && localNetwork is { } localNet) CompleteExplicitUserAction(localNet, "FAILED");
            if (!localProcessDone && localProcess is { } local) CompleteExplicitUserAction(local, "FAILED");
            Status.Text = template.DisplayName + " stopped: " + OutputSecurityRedactor.Redact(ex.Message);
            PublishActivity(ActivityKind.AgentRun, ActivitySeverity.Error, template.DisplayName, OutputSecurityRedactor.Redact(ex.Message));
        }
        finally { EndAgentOperation(); }
    }
    /// <summary>
    /// A project journey with no open project throws, and so does any unlisted context kind.
    /// </summary>
    private IWorkspaceRetrievalProvider AgentRetrieval(AgentJourneyContextKind kind) => kind switch
    {
        AgentJourneyContextKind.NoWorkspaceEvidence => new ExplicitContextOnlyRetrievalProvider(Array.Empty<KnowledgeDocumentState>()),
        AgentJourneyContextKind.SelectedKnowledgeSemanticWhenReady => SemanticRetrieval,
        AgentJourneyContextKind.SelectedProjectExactEvidence => _project is not null ? new ProjectWorkspaceRetrievalProvider(_project, 240) : throw new InvalidOperationException("AGENT_JOURNEY_PROJECT_REQUIRED"),
        _ => throw new InvalidOperationException("AGENT_JOURNEY_CONTEXT_INVALID")
    };
    private void RestoreFullProductPreferences()
    {
        // If the loaded value is null, the defaults are used: Private mode, provider.llamacpp,
        // auto routing off. If normalisation throws, the same defaults apply and a recovery code
        // is recorded.
        var loaded = _stateStore.Load<SyrinexFullProductPreferences>(FullProductPreferencesFile, "full-product-preferences", FullProductRecovery.ValidatePreferences);
        SyrinexFullProductPreferences preferences;
        try { preferences = FullProductRecovery.NormalizePreferences(loaded.Value ?? new SyrinexFullProductPreferences(SyrinexOperatingMode.Private, "provider.llamacpp", false)); }
        catch { preferences = new SyrinexFullProductPreferences(SyrinexOperatingMode.Private, "provider.llamacpp", false); _recoveryCodes.Add("FULL_PRODUCT_PREFERENCES_REFUSED"); }
        _operatingMode = preferences.Mode;
        // The connected mode is always derived from the restored operating mode, never stored on
        // its own.
        _connectedMode = SyrinexProductPolicy.ToConnectedMode(_operatingMode);
        _routeSelectionAuto = preferences.AutoRouting;
        // A manual route is restored with its model, as SelectRouteProvider derives it, so that
        // RefreshRouteSelector selects it again.
        _selectedRouteProviderId = preferences.PreferredProviderId;
        // For example, provider.llamacpp restores model.chat.qwen3-8b. Another id is matched
        // case-insensitively against the connected providers, and an unknown id leaves the model
        // null.
        _selectedRouteModelId = preferences.PreferredProviderId is not { } providerId ? null
            : providerId.Equals("provider.llamacpp", StringComparison.OrdinalIgnoreCase) ? "model.chat.qwen3-8b"
            : ConnectedProviders.Items.FirstOrDefault(x => x.Id.Equals(providerId, StringComparison.OrdinalIgnoreCase))?.ModelId;
    }
    private void PersistFullProductPreferences()
    {
        // Auto routing saves a null provider. A manual route with nothing selected saves
        // provider.llamacpp, and the model is not saved but derived again on restore.
        var provider = _routeSelectionAuto ? null : _selectedRouteProviderId ?? "provider.llamacpp";
        // Preferences are normalised and checked by the same validator that the load path uses.
        var preferences = FullProductRecovery.NormalizePreferences(new SyrinexFullProductPreferences(_operatingMode, provider, _routeSelectionAuto));
        _stateStore.Save(FullProductPreferencesFile, "full-product-preferences", preferences, FullProductRecovery.ValidatePreferences);
    }
}
