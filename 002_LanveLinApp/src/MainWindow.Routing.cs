using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanveLin.Core;

namespace LanveLin.App;

/// <summary>
/// The send path: the work mode chosen in Chat, the route the capability router plans for it,
/// and the handler that sends locally, sends to a connected provider, queues or opens setup.
/// </summary>
public partial class MainWindow
{
    private static readonly SyrinexWorkMode[] WorkModes = [SyrinexWorkMode.Ask, SyrinexWorkMode.Research, SyrinexWorkMode.Write, SyrinexWorkMode.WorkOnProject, SyrinexWorkMode.ChangeWithPlan];

    private void ConfigureWorkModeSelector()
    {
        WorkModeSelector.ItemsSource = WorkModes.Select(SyrinexWorkModeCatalog.Get).ToArray();
        WorkModeSelector.DisplayMemberPath = nameof(SyrinexWorkModeContract.DisplayName);
        WorkModeSelector.SelectedIndex = Array.IndexOf(WorkModes, _currentWorkMode);
    }

    private void WorkModeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (WorkModeSelector.SelectedItem is not SyrinexWorkModeContract contract) return;
        _currentWorkMode = contract.Mode;
        // The first selection is made while the window is being built, before there is state to show.
        if (IsLoaded) RefreshAll();
    }

    private string CurrentWorkModeInstruction() => SyrinexWorkModeCatalog.Get(_currentWorkMode).Instruction;

    /// <summary>
    /// In Change with plan mode an answer for the connected project becomes a change set kept for
    /// review in Projects; other modes keep the answer as it is.
    /// </summary>
    private void BindCompletedWorkModeOutput(string answer, string providerId, string modelId)
    {
        if (_currentWorkMode != SyrinexWorkMode.ChangeWithPlan || _project is null) return;
        try { SetPendingProjectChangeSet(CodingChangeProposalParser.Parse(answer, _project, providerId, modelId)); }
        catch (Exception ex) { Status.Text = "No reviewable change set: " + OutputSecurityRedactor.Redact(ex.Message); }
    }

    /// <summary>
    /// Asks the capability router for the current work mode's route among the local candidates
    /// and the qualified connected ones; CaptureProductTruth and the send path share it.
    /// </summary>
    private (SyrinexWorkModeContract Contract, SyrinexCapabilityRouteDecision Decision) SelectCurrentRoute(string requestId, bool localChatUsable)
    {
        var contract = SyrinexWorkModeCatalog.Get(_currentWorkMode);
        var candidates = new List<SyrinexRouteCandidate>();
        // The local Qwen route only qualifies while local chat is actually usable.
        if (_finalIntelligenceHub is not null)
            candidates.AddRange(_finalIntelligenceHub.LocalRouteCandidates(id =>
                id.Equals("model.chat.qwen3-8b", StringComparison.OrdinalIgnoreCase) && localChatUsable));
        if (_finalConnectedCapabilities is not null)
            candidates.AddRange(_finalConnectedCapabilities.RouteCandidates(ConnectedProviders.Items));
        // In auto mode no route is preferred. Otherwise, unset selections fall back to the
        // llama.cpp provider and the Qwen model id.
        var preferredRouteId = _routeSelectionAuto ? null : candidates.FirstOrDefault(x =>
            x.Role == contract.Role && string.Equals(x.ProviderId, _selectedRouteProviderId ?? "provider.llamacpp", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.ModelId, _selectedRouteModelId ?? "model.chat.qwen3-8b", StringComparison.OrdinalIgnoreCase))?.Id;
        return (contract, SyrinexCapabilityRouter.Select(new SyrinexCapabilityRouteRequest(requestId, contract.Role, _operatingMode,
            preferredRouteId, _routeSelectionAuto, false, _operatingMode != SyrinexOperatingMode.Offline, HasStagedContext), candidates));
    }

    private SyrinexRoutePlan BuildCurrentRoutePlan(string prompt)
    {
        var decision = SelectCurrentRoute("send-" + Guid.NewGuid().ToString("N"), CaptureLocalAiReadiness(false).LocalChatUsable).Decision;
        if (!decision.Allowed || decision.Candidate is null) throw new InvalidOperationException(decision.Reason);
        return new SyrinexRoutePlan(decision.Candidate.ProviderId, decision.Candidate.ModelId, decision.Candidate.External, _operatingMode);
    }

    private void SelectRoute(string? providerId, string? modelId, bool auto)
    {
        _routeSelectionAuto = auto;
        _selectedRouteProviderId = auto ? null : providerId;
        _selectedRouteModelId = auto ? null : modelId;
        RefreshAll();
    }

    private void SelectRouteProvider(string providerId, bool auto) =>
        SelectRoute(providerId, providerId.Equals("provider.llamacpp", StringComparison.OrdinalIgnoreCase) ? "model.chat.qwen3-8b" : ConnectedProviders.Get(providerId).ModelId, auto);

    private void RouteSendOrSetup_Click(object sender, RoutedEventArgs e)
    {
        // While a chat turn runs, Send queues the prompt as a follow-up of that conversation.
        if (ChatTurnActive) { TryQueueCurrentFollowUp(); return; }
        if (_active is not null || Prompt.Text.Trim().Length == 0) return;
        if (!CaptureProductTruth().RouteUsable)
        {
            ShowSection(_operatingMode == SyrinexOperatingMode.Private ? ProductSection.Models : ProductSection.Connections);
            Status.Text = "Set up local intelligence or enable a qualified provider before Chat can begin.";
            return;
        }
        SyrinexRoutePlan route;
        try { route = BuildCurrentRoutePlan(Prompt.Text.Trim()); }
        catch (Exception ex) { Status.Text = "Route unavailable: " + OutputSecurityRedactor.Redact(ex.Message); return; }
        // A turn belongs to a conversation, so the first send of an empty session opens a new one.
        _activeConversationId ??= _conversations.New().Id;
        if (route.External) SendConnectedProduct_Click(sender, e, route);
        else SendProduct_Click(sender, e, route);
    }
}
