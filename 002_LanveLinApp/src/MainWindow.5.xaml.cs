/*
 * Handles the main window's startup restore of a saved workspace, switching between sections, the
 * conversation lifecycle, bracketing of cancellable operations, and refreshing status text.
 * InspectPreservedWorkspaceState loads saved knowledge and project state into the pending fields
 * and records diagnostic codes. ReconcilePreservedWorkspaceWithUser then reads those pending
 * fields, asks the user through a dialog, and either imports them or starts an empty session. Most
 * actions share _history, Transcript, _conversations, _activeConversationId, _active and
 * _recoveryCodes, and end with RefreshAll so that prompt availability and summaries match the new
 * state.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LanveLin.Core;

namespace LanveLin.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the visible transcript from the active conversation's history. When that history is
    /// empty, a readiness placeholder is shown so the transcript never stays blank.
    /// </summary>
    private void ReloadTranscriptFromActive()
    {
        // This must run first because the loop below reads _history, which it updates from the
        // active conversation.
        SyncHistoryFromActive();
        Transcript.Items.Clear();
        foreach (var entry in _history.Items)
            Transcript.Items.Add(TranscriptPresentationItem.FromHistory(entry.Role, entry.Text));
        if (Transcript.Items.Count == 0)
            Transcript.Items.Add(LocalConversationPlaceholder(CaptureLocalAiReadiness()));
    }private void InspectPreservedWorkspaceState()
    {
        // Each load returns a diagnostic code that is recorded whatever the outcome. Its Value may
        // be null, which is why every later use goes through null checks.
        var knowledge = _stateStore.Load<KnowledgeState>("knowledge-v2.json", "knowledge", StateValidators.Knowledge);
        var project = _stateStore.Load<ProjectState>("project-v2.json", "project", StateValidators.Project);
        _recoveryCodes.Add("KNOWLEDGE_RECONCILE_" + knowledge.DiagnosticCode);
        _recoveryCodes.Add("PROJECT_RECONCILE_" + project.DiagnosticCode);
        _pendingKnowledgeState = knowledge.Value;
        // A saved project stays pending only if its root folder still exists. A project whose
        // folder is gone is dropped here and flagged as ROOT_MISSING just below.
        _pendingProjectState = project.Value is not null && Directory.Exists(project.Value.RootPath) ? project.Value : null;
        if (project.Value is not null && _pendingProjectState is null)
            _recoveryCodes.Add("PROJECT_RECONCILE_ROOT_MISSING");
        var preservedConversationSelection = _conversations.Items.Count > 0;
        // This is true if there is a usable project, at least one knowledge document, or any saved
        // conversation. With a null knowledge state or null Documents, the lifted comparison with
        // 0 yields false.
        _sessionActivation.ObservePreservedState((_pendingProjectState is not null || _pendingKnowledgeState?.Documents?.Count > 0) || preservedConversationSelection);
    }

    /// <summary>
    /// Builds a summary of the pending state and lets the user decide. It returns true only when
    /// the user chose to continue the preserved workspace, even if nothing could actually be
    /// activated.
    /// </summary>
    private bool ReconcilePreservedWorkspaceWithUser()
    {
        // Trimming the trailing separator first makes "C:\src\app\" give the name "app". Without
        // it, GetFileName would return an empty string.
        var projectName = _pendingProjectState is null ? null : Path.GetFileName(Path.TrimEndingDirectorySeparator(_pendingProjectState.RootPath));
        // The totals cover every pending document. For example, two documents of 120 and 30 lines
        // give a count of 2 and a line total of 150.
        var summary = new PreservedWorkspaceSummary(
            _pendingProjectState is not null,
            projectName,
            _pendingProjectState?.RootPath,
            _pendingKnowledgeState?.Documents?.Count ?? 0,
            _pendingKnowledgeState?.Documents?.Sum(x => x.LineCount) ?? 0);
        // With nothing to offer, not even a saved conversation, no dialog is shown and the session
        // starts empty; returning false tells the caller no preserved workspace was activated.
        if (!summary.HasAnything && _conversations.Items.Count == 0)
        {
            _sessionActivation.StartEmpty();
            _project = null;
            _index.Clear();
            _recoveryCodes.Add("WORKSPACE_RECONCILE_EMPTY");
            return false;
        }
        var dialog = new WorkspaceReconciliationDialog(summary) { Owner = this };
        // The dialog is modal and its return value is discarded; only Choice matters. Any Choice
        // other than ContinuePreserved takes the empty-session path further down.
        _ = dialog.ShowDialog();
        if (dialog.Choice == WorkspaceReconciliationChoice.ContinuePreserved)
        {
            // This is captured before the restore steps so that ContinuePreserved and the status
            // text report the conversations that were present.
            var preservedConversationSelection = _conversations.Items.Count > 0;
            _recoveryCodes.Add("WORKSPACE_RECONCILE_CHOICE_CONTINUE");
            // Clearing first means the import starts from an empty index, whatever the startup
            // code put there.
            _index.Clear();
            if (_pendingKnowledgeState is not null)
            {
                // If the import throws, the index is cleared again so a partial import is not
                // kept, and the refusal is recorded instead.
                try { _index.Import(_pendingKnowledgeState); }
                catch { _index.Clear(); _recoveryCodes.Add("KNOWLEDGE_RESTORE_REFUSED"); }
            }
            RefreshKnowledgeList();
            // This reset means that afterwards _project is non-null only if
            // RestorePreservedProject actually connected the project.
            _project = null;
            if (_pendingProjectState is not null)
                RestorePreservedProject(_pendingProjectState);
            // This passes what really became active, not what the summary offered, so a failed
            // import or restore is reported as absent.
            _sessionActivation.ContinuePreserved(_project is not null, _index.DocumentCount > 0, preservedConversationSelection);
            _recoveryCodes.Add("WORKSPACE_RECONCILE_CONTINUED");
            // The second message covers the case where the user chose Continue but the import was
            // refused, the project restore failed, and there were no conversations.
            Status.Text = (_project is not null || _index.DocumentCount > 0 || preservedConversationSelection)
                ? "Preserved workspace activated by explicit user choice"
                : "Continue Workspace completed, but no preserved resource could be activated.";
            return true;
        }
        // The empty-session path resets in-memory state and the project and knowledge views.
        // Nothing here writes or removes the saved state files, which matches the status message
        // below.
        _recoveryCodes.Add("WORKSPACE_RECONCILE_CHOICE_EMPTY");
        _sessionActivation.StartEmpty();
        _project = null;
        _index.Clear();
        ProjectTree.ItemsSource = null;
        ProjectPreview.Clear();
        ProjectDetail.Text = "No project connected for this session";
        RefreshKnowledgeList();
        _recoveryCodes.Add("WORKSPACE_RECONCILE_SESSION_EMPTY");
        Status.Text = "Started with an empty workspace for this session • preserved data was not deleted";
        return false;
    }

    /// <summary>
    /// Wraps reconnecting a saved root in an explicit user-authority action. The action is begun
    /// before connecting and completed with an outcome code: restored, cancelled or failed.
    /// </summary>
    private void RestorePreservedProject(ProjectState state)
    {
        var fullRoot = Path.GetFullPath(state.RootPath);
        (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset ExpiresAt)? action = null;
        var completed = false;
        try
        {
            action = BeginExplicitUserAction(
                AuthorityOperation.ProjectRoot,
                "project-root-restore",
                fullRoot,
                fullRoot,
                "Activate the preserved project selected by the user during workspace reconciliation.");
            // persist is false because the project file already names this root. This also skips
            // ActivateExplicitProject, since ContinuePreserved reports the project afterwards.
            ConnectProject(fullRoot, false);
            // The flag is set before completing the action so that, if completion itself throws,
            // the catch blocks do not complete the same action a second time with a failure code.
            completed = true;
            CompleteExplicitUserAction(action.Value, "RESTORED_BY_USER_CHOICE");
        }
        catch (OperationCanceledException)
        {
            // action is still null when BeginExplicitUserAction itself threw; in that case there
            // is nothing to complete.
            if (!completed && action is { } cancelled)
                CompleteExplicitUserAction(cancelled, "CANCELLED");
            _project = null;
            _recoveryCodes.Add("PROJECT_RESTORE_CANCELLED");
        }
        catch
        {
            if (!completed && action is { } failed)
                CompleteExplicitUserAction(failed, "FAILED");
            _project = null;
            _recoveryCodes.Add("PROJECT_RESTORE_REFUSED");
        }
    }

    /// <summary>
    /// Ignores clicks from anything other than a Button whose Tag is a string naming a
    /// ProductSection. A valid navigation also collapses the sidebar.
    /// </summary>
    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || !Enum.TryParse<ProductSection>(tag, out var section))
            return;
        _sidebarCollapsed = true;
        ApplySidebarVisual(true);
        ShowSection(section);
    }

    /// <summary>
    /// Shows the view matching the section and collapses all the others.
    /// </summary>
    private void ShowSection(ProductSection section)
    {
        HomeView.Visibility = section == ProductSection.Home ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceView.Visibility = section == ProductSection.Chat ? Visibility.Visible : Visibility.Collapsed;
        ConversationsView.Visibility = section == ProductSection.Conversations ? Visibility.Visible : Visibility.Collapsed;
        ProjectsView.Visibility = section == ProductSection.Projects ? Visibility.Visible : Visibility.Collapsed;
        KnowledgeView.Visibility = section == ProductSection.Knowledge ? Visibility.Visible : Visibility.Collapsed;
        ModelsView.Visibility = section == ProductSection.Models ? Visibility.Visible : Visibility.Collapsed;
        ConnectionsView.Visibility = section == ProductSection.Connections ? Visibility.Visible : Visibility.Collapsed;
        AgentsView.Visibility = section == ProductSection.Agents ? Visibility.Visible : Visibility.Collapsed;
        ActivityView.Visibility = section == ProductSection.Activity ? Visibility.Visible : Visibility.Collapsed;
        PrivacyView.Visibility = section == ProductSection.Privacy ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsView.Visibility = section == ProductSection.Diagnostics ? Visibility.Visible : Visibility.Collapsed;
        SettingsView.Visibility = section == ProductSection.Settings ? Visibility.Visible : Visibility.Collapsed;
        // Sections without a custom title use their enum name, so Settings shows as "Settings".
        PageTitle.Text = section switch
        {
            ProductSection.Home => "Home",
            ProductSection.Chat => "Chat",
            ProductSection.Models => "Intelligence",
            ProductSection.Connections => "Connected",
            ProductSection.Agents => "Work",
            ProductSection.Activity => "Activity",
            ProductSection.Privacy => "Privacy & Evidence",
            ProductSection.Knowledge => "Knowledge",
            _ => section.ToString()
        };
        // Layout and context are recomputed after the visibility change because they depend on
        // which section is now visible.
        ApplyHomeHeroTreatment();
        ApplyResponsiveLayout();
        UpdateAgentWorkPresence(section);
        ApplyPageContextStatus(section);
        // Focus is given only when the prompt is enabled. Activity and Diagnostics refresh their
        // content each time they are shown.
        if (section == ProductSection.Chat && Prompt.IsEnabled)
            Prompt.Focus();
        if (section == ProductSection.Activity)
            RefreshActivityExperience();
        if (section == ProductSection.Diagnostics)
            RefreshGlassDiagnostics();
    }private void PersistConversation()
    {
        // A conversation is created the first time something is persisted with no active id, so
        // saving never targets a null id.
        _activeConversationId ??= _conversations.New().Id;
        // Store true Chat history for this workspace, not the transient thinking/guard surface.
        _conversations.SaveEntries(_activeConversationId, _history.Items);
        RefreshConversationList();
    }private void ConnectProject(string root, bool persist)
    {
        // This replaces any previously connected workspace. Persist is true for a direct user
        // connection; the restore path passes false.
        _project = new ProjectWorkspace(root);
        ShowProjectSnapshot(_project);
        if (persist)
        {
            _sessionActivation.ActivateExplicitProject();
            _stateStore.Save("project-v2.json", "project", new ProjectState(root), StateValidators.Project);
        }
        Status.Text = "Project connected read-only";
        PublishActivity(ActivityKind.Project, ActivitySeverity.Task, "Project connected", "A governed local project was connected read-only.");
    }
    private void ShowProjectSnapshot(ProjectWorkspace project)
    {
        var snapshot = project.Snapshot();
        // Directories get an arrow prefix and files get two spaces, so relative paths line up in
        // the tree.
        ProjectTree.ItemsSource = snapshot.Items.Select(x => (x.IsDirectory ? "▸ " : "  ") + x.RelativePath).ToArray();
        ProjectDetail.Text = $"{snapshot.RootName} • {snapshot.Items.Count} bounded entries • Git: {(snapshot.IsGitRepository ? "detected" : "not detected")}";
    }
    /// <summary>
    /// Saves the whole exported index each time, checked by the same knowledge validator used when
    /// loading.
    /// </summary>
    private void PersistKnowledge() => _stateStore.Save("knowledge-v2.json", "knowledge", _index.Export(), StateValidators.Knowledge);

    /// <summary>
    /// Assumes every document Id has at least ten characters; the range slice shows only the first
    /// ten.
    /// </summary>
    private void RefreshKnowledgeList() => KnowledgeList.ItemsSource = _index.Documents
        .Select(x => $"{x.DisplayName} • {x.LineCount} lines • {x.SourceKind} • {x.Id[..10]}")
        .ToArray();

    /// <summary>
    /// Context intake is cleared and the session marked before the history is wiped. The new record
    /// then becomes the active conversation.
    /// </summary>
    private void NewConversation_Click(object sender, RoutedEventArgs e)
    {
        ClearContextIntakeForConversationChange();
        _sessionActivation.ActivateNewConversation();
        _history.Clear();
        Transcript.Items.Clear();
        var record = _conversations.New();
        _activeConversationId = record.Id;
        Transcript.Items.Add(LocalConversationPlaceholder(CaptureLocalAiReadiness()));
        RefreshConversationList();
        RefreshAll();
    }

    /// <summary>
    /// Does nothing when no conversation is active or when the title is blank after trimming.
    /// </summary>
    private void RenameConversation_Click(object sender, RoutedEventArgs e)
    {
        if (_activeConversationId is null) return;
        var title = ConversationTitle.Text.Trim();
        if (title.Length == 0) return;
        _conversations.Rename(_activeConversationId, title);
        RefreshConversationList();
        Status.Text = "Conversation renamed";
        PublishActivity(ActivityKind.Conversation, ActivitySeverity.Task, "Conversation renamed", "The active local conversation title was updated.");
    }

    /// <summary>
    /// Passes the search box text as the query. Only a null query lists every conversation.
    /// </summary>
    private void SearchConversation_Click(object sender, RoutedEventArgs e) => RefreshConversationList(ConversationSearch.Text);

    private void ConversationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection or reselecting the already-active conversation does nothing, so
        // the transcript is not reloaded needlessly.
        if (ConversationList.SelectedItem is not ConversationRecord record || record.Id == _activeConversationId) return;
        ClearContextIntakeForConversationChange();
        _sessionActivation.ActivateExplicitConversationRestore();
        _activeConversationId = record.Id;
        _conversations.Select(record.Id);
        ReloadTranscriptFromActive();
        ConversationTitle.Text = record.Title;
        RefreshAll();
    }    private void RefreshConversationList(string? query = null)
    {
        var items = query is null ? _conversations.Items : _conversations.Search(query);
        ConversationList.ItemsSource = items;
        ConversationList.DisplayMemberPath = "Title";
        ConversationTitle.Text = _conversations.Active?.Title ?? "New conversation";
        RefreshFollowUpQueueUi();
    }

    /// <summary>
    /// Requests cancellation of the running operation, if any. The button stays visible but
    /// disabled until EndOperation clears _active.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_active is null) return;
        _active.Cancel();
        CancelButton.IsEnabled = false;
        Status.Text = "Stopping active operation…";
    }

    /// <summary>
    /// BeginOperation and EndOperation bracket long-running work. Cancel_Click acts on the _active
    /// object that exists between them, and RefreshAll reads it to decide whether the prompt is
    /// available.
    /// </summary>
    private void BeginOperation(string status)
    {
        _active = new();
        CancelButton.IsEnabled = true;
        CancelButton.Visibility = Visibility.Visible;
        Status.Text = status;
        PublishActivity(ActivityKind.Operation, ActivitySeverity.Info, "Operation started", status);
        RefreshAll();
    }

    private void EndOperation()
    {
        // Disposing and nulling _active lets RefreshAll re-enable the prompt once no operation is
        // running.
        _active?.Dispose();
        _active = null;
        CancelButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Collapsed;
        RefreshAll();
    }

    private void RefreshDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        RefreshGlassDiagnostics();
    }private static TranscriptPresentationItem LocalConversationPlaceholder(LocalAiReadinessSnapshot readiness) =>
        TranscriptPresentationItem.Assistant(
            readiness.LocalChatUsable
                ? "New session conversation ready."
                : readiness.BlockingAction == LocalAiRecoveryAction.RepairRuntime
                    ? "Local runtime repair is required before chat can begin. Open Intelligence to verify or repair it."
                    : readiness.BlockingAction == LocalAiRecoveryAction.InstallVerifiedModel
                        ? "A verified local chat model is required. Open Intelligence to continue."
                        : "Local intelligence needs attention before chat can begin. Open Intelligence.",
            "LOCAL");

    /// <summary>
    /// Refreshes only a lone assistant placeholder in a transcript with no history, so a real reply
    /// is never overwritten. The phrase list also matches wordings that
    /// LocalConversationPlaceholder does not produce.
    /// </summary>
    private void RefreshConversationReadinessPlaceholder(LocalAiReadinessSnapshot readiness)
    {
        if (_history.Items.Count != 0 || Transcript.Items.Count != 1)
            return;
        if (Transcript.Items[0] is not TranscriptPresentationItem item ||
            !item.Role.Equals("assistant", StringComparison.OrdinalIgnoreCase) ||
            (!item.Body.Contains("model setup", StringComparison.OrdinalIgnoreCase) &&
             !item.Body.Contains("local chat model", StringComparison.OrdinalIgnoreCase) &&
             !item.Body.Contains("verified local model", StringComparison.OrdinalIgnoreCase) &&
             !item.Body.Contains("New session conversation ready", StringComparison.Ordinal) &&
             !item.Body.Contains("Conversation ready", StringComparison.Ordinal) &&
             !item.Body.Contains("Local runtime repair", StringComparison.Ordinal) &&
             !item.Body.Contains("Local intelligence needs attention", StringComparison.OrdinalIgnoreCase)))
            return;
        Transcript.Items[0] = LocalConversationPlaceholder(readiness);
    }    private void RefreshAll()
    {
        // A single snapshot is taken so that every label below agrees on readiness and route.
        var truth = CaptureProductTruth();
        var readiness = truth.LocalAi;
        var routeUsable = truth.RouteUsable;
        var routeLabel = truth.RouteLabel;RefreshConversationReadinessPlaceholder(readiness);
        // Input is allowed when the route is usable and either no operation is running or the
        // running one is a chat turn. In that case a send queues a follow-up, as the tooltip and
        // button text show.
        var canAsk = routeUsable && (_active is null || ChatTurnActive);
        Prompt.IsEnabled = canAsk;
        Prompt.ToolTip = routeUsable
            ? ChatTurnActive
                ? $"Queue a follow-up • {SyrinexProductPolicy.CustomerLabel(_operatingMode)} • {routeLabel}"
                : $"Ask SYRINEX • {SyrinexProductPolicy.CustomerLabel(_operatingMode)} • {routeLabel}"
            : _operatingMode == SyrinexOperatingMode.Private
                ? "Set up or repair local intelligence before Chat can begin."
                : "Set up local intelligence or qualify and enable an AI provider.";
        SendButton.IsEnabled = canAsk;
        SendButton.Content = !routeUsable ? "Set up AI" : ChatTurnActive ? "Queue" : "Send";WorkspaceSummary.Text = $"Mode: {SyrinexProductPolicy.CustomerLabel(_operatingMode)}  •  Route: {routeLabel}  •  Knowledge: {_index.DocumentCount} source(s)  •  Project: {(_project is null ? "none" : "connected")}";
        // These elements are checked for null before their text is set.
        if (HomeReadiness is not null)
            HomeReadiness.Text = routeUsable
                ? $"{routeLabel} is ready • {_index.DocumentCount} Knowledge source(s) • {(_project is null ? "no project open" : "project open")}"
                : _operatingMode == SyrinexOperatingMode.Private
                    ? "SYRINEX needs local intelligence setup or repair before Chat can begin."
                    : "SYRINEX needs a usable local route or an enabled qualified cloud provider before Chat can begin.";
        if (HomePrivacySummary is not null)
            HomePrivacySummary.Text = _operatingMode switch
            {
                SyrinexOperatingMode.Private => "PRIVATE • external AI routing is blocked • files, projects and Knowledge stay on this PC",
                SyrinexOperatingMode.ConnectedPrivate => "CONNECTED PRIVATE • cloud is opt-in per selected route • protected context requires ProjectGuard egress approval",
                SyrinexOperatingMode.CloudAssist => "CLOUD ASSIST • enabled providers are available • provider/model identity and protected-context authority stay visible",
                _ => "Privacy mode unavailable"
            };
        GuardSummary.Text = _project is null
            ? "No active project scope • " + SyrinexProductPolicy.CustomerLabel(_operatingMode) + " • ProjectGuard fail-closed."
            : "One bounded project root active • writes require reviewed change-set approval • " + SyrinexProductPolicy.CustomerLabel(_operatingMode) + ".";FooterStatus.Text = $"SYRINEX-AI • {SyrinexProductPolicy.CustomerLabel(_operatingMode)} • {routeLabel} • Local intelligence {LocalIntelligenceCustomerLabel(truth).ToLowerInvariant()} • Guard fail-closed • Evidence before claim";

        RefreshRouteSelector();
        RefreshAigExperience();
    }

    /// <summary>
    /// The _shutdown flag makes closing run its cleanup only once. Gateway disposal waits up to
    /// four seconds and any error is ignored so the window can still close.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_shutdown) return;
        _shutdown = true;
        _active?.Cancel();
        try { _gateway.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(4)); } catch { }
    }    private int AddUserTranscript(string body) => Transcript.Items.Add(TranscriptPresentationItem.User(body));
    private int AddAssistantTranscript(string body, string? detail = null) => Transcript.Items.Add(TranscriptPresentationItem.Assistant(body, detail));
    private void ReplaceAssistantTranscript(int index, string body, string? detail = null) =>
        Transcript.Items[index] = TranscriptPresentationItem.Assistant(body, detail);
}
