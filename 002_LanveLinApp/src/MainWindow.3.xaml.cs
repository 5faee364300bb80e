/*
 * Window event handlers that admit a local chat model, connect and preview a project folder, read
 * Git status, import knowledge files, route prompt keys, recheck a persisted model, and build the
 * product status snapshot. Each file or folder access these handlers begin is opened with
 * BeginExplicitUserAction and closed by CompleteExplicitUserAction with an outcome string such as
 * SUCCESS, FAILED or CANCELLED. Model admission and reconciliation share _model, the
 * "model-v2.json" record in _stateStore, the "model.chat.qwen3-8b" component entry and
 * _recoveryCodes. Cancellable work runs between BeginOperation and EndOperation and uses the
 * _active token. Most handlers finish with RefreshAll so the window reflects the new state.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LanveLin.Core;

namespace LanveLin.App;

public partial class MainWindow : Window
{
    // Product-lane model admission: verifies the explicitly selected artifact, copies it into the user store
    // verify-then-publish, and persists admission state.
    private async void ModelsProduct_Click(object sender, RoutedEventArgs e)
    {
        // Returns while another tracked operation holds _active, so a second admission cannot
        // start over a running one. Both early returns here and after the dialog happen before
        // BeginOperation, so no EndOperation is owed.
        if (_active is not null) return;
        var open = new OpenFileDialog
        {
            Filter = "Qwen3-8B Q4_K_M GGUF|*.gguf",
            Title = "Select the downloaded Qwen3-8B Q4_K_M GGUF",
            Multiselect = false,
            CheckFileExists = true
        };
        if (open.ShowDialog() != true) return;
        // The normalised full path is both what the authority request records and what admission
        // and import read.
        var source = Path.GetFullPath(open.FileName);
        BeginOperation("Verifying model identity, hardware eligibility and provider compatibility…");
        SetupProgress.Visibility = Visibility.Visible;
        SetupProgress.IsIndeterminate = true;
        // Nullable so the catch blocks can tell whether BeginExplicitUserAction returned; if it
        // threw, there is no action to close.
        var readAction = default((AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset Receipt)?);
        // Marks two things at once: the read action has been closed with SUCCESS, and the store
        // may now be touched. The outer catch blocks use it to avoid closing the read action twice
        // and to decide whether to unregister the model.
        var readDone = false;
        try
        {
            readAction = BeginExplicitUserAction(AuthorityOperation.Read, "model-source", source, source,
                "Verify the exact model artifact explicitly selected by the user.");
            var registry = new ModelRegistryV2();
            var providers = new ProviderRegistry();
            var hardware = new HardwareProfiler().Capture();
            // The receipt's Outcome decides the path: Refused and Held throw below, and only an
            // admitted artifact reaches the import.
            var receipt = await new ModelAdmissionService(registry, providers).AdmitAsync(
                "model.chat.qwen3-8b", source, hardware, _active!.Token);
            // A refused model and a held model both end up in the general catch below. Before
            // readDone nothing in the store was touched, so any earlier admission is kept.
            if (receipt.Outcome == ModelAdmissionOutcome.Refused) throw new InvalidDataException(receipt.ReasonCode);
            // Held and Refused throw different exception types, but both reach the same general
            // catch, which shows "Model held or refused" with the reason code as the message.
            if (receipt.Outcome == ModelAdmissionOutcome.Held) throw new InvalidOperationException(receipt.ReasonCode);
            CompleteExplicitUserAction(readAction.Value, "SUCCESS");
            readDone = true;
            Directory.CreateDirectory(SafeStore.ModelRoot);
            // The stored name comes from FrozenProfile.Chat, not from the user's file name, so
            // every import lands on the same target and a second import replaces the first.
            var target = Path.Combine(SafeStore.ModelRoot, FrozenProfile.Chat.Name);
            // The operation is Replace when a stored copy already exists at the target, otherwise
            // Create, so the authority record shows whether a previous model is overwritten.
            var writeAction = BeginExplicitUserAction(File.Exists(target) ? AuthorityOperation.Replace
                : AuthorityOperation.Create, "model-store", target, SafeStore.ModelRoot,
                "Import the verified model into the SYRINEX-AI user-owned model store.");
            // Set after SUCCESS so a failure in the later steps (runtime stop, state save) does
            // not close the write action a second time as FAILED.
            var writeDone = false;
            try
            {
                // Copies the verified source into ModelRoot under the frozen profile; FinalPath
                // and Bytes from the result feed _model and the persisted registration below.
                var imported = await new ModelImportTransaction().ImportVerifiedAsync(
                    source, SafeStore.ModelRoot, FrozenProfile.Chat, _active!.Token);
                CompleteExplicitUserAction(writeAction, "SUCCESS");
                writeDone = true;
                // Runtime-neutral artifact change: stop only the product generation runtime.
                // Chat/provider lifecycles are deliberately untouched.
                await ProductWorkspaceGeneration.StopAsync();
                // _model now points at the stored copy in ModelRoot, not at the user's selected
                // file.
                _model = imported.FinalPath;
                // The record stores the profile name, hash, byte count and time; reconciliation
                // later rebuilds the model path by combining ModelRoot with the record's FileName.
                _stateStore.Save("model-v2.json", "model", new ModelRegistrationV2(
                    "model.chat.qwen3-8b", FrozenProfile.Chat.Name, FrozenProfile.Chat.Sha256, imported.Bytes, DateTimeOffset.UtcNow),
                    StateValidators.Model);
                // The with expression copies the existing component entry and changes only State
                // and Detail.
                _components.Set(_components.Get("model.chat.qwen3-8b") with
                {
                    State = ComponentState.Ready,
                    Detail = "Identity, hardware and provider admission passed; transactional stored copy independently reverified."
                });
                Status.Text = "Qwen model admitted — AI Workspace is ready";
                SetupDetail.Text = "Verified SHA-256, hardware eligibility and pinned provider compatibility. The format-preserving imported copy and final " +
                    "target were independently reverified.";
                ReloadTranscriptFromActive();
                // Returning inside the try still runs the outer finally, which hides the progress
                // bar, ends the operation and refreshes.
                return;
            }
            catch (OperationCanceledException)
            {
                // Closes the write action only if it was not already closed with SUCCESS, then
                // rethrows so the outer handler sets the status text.
                if (!writeDone) CompleteExplicitUserAction(writeAction, "CANCELLED");
                throw;
            }
            catch
            {
                if (!writeDone) CompleteExplicitUserAction(writeAction, "FAILED");
                throw;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation never unregisters: even when it arrives after the import began, an
            // earlier model-v2.json record and _model stay as they were. The read action is closed
            // only if admission had not finished.
            if (!readDone && readAction is not null) CompleteExplicitUserAction(readAction.Value, "CANCELLED");
            Status.Text = "Model admission cancelled";
            SetupDetail.Text = "No model was admitted.";
        }
        catch (Exception exception)
        {
            // For example, a Refused receipt throws before readDone is set, so the read action is
            // closed as FAILED here and the store is left untouched.
            if (!readDone && readAction is not null) CompleteExplicitUserAction(readAction.Value, "FAILED");
            // Only a failure once the store import began unregisters the model, including one
            // after a successful import: the stored copy stays in ModelRoot, but it is no longer
            // registered.
            if (readDone) { _model = null; _stateStore.Delete("model-v2.json"); }
            Status.Text = "Model held or refused";
            // For a held or refused model, the message shown is the receipt's ReasonCode, passed
            // through the redactor.
            SetupDetail.Text = DiagnosticRedactor.Redact(exception.Message);
        }
        finally
        {
            // The finally block runs on every path, including the successful return, so the
            // progress bar and the operation state are always reset.
            SetupProgress.IsIndeterminate = false;
            SetupProgress.Visibility = Visibility.Collapsed;
            EndOperation();
            RefreshAll();
        }
    }

    private void ConnectProjectProduct_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Connect a local project folder", Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        // The normalised folder path is what the authority request records and what ConnectProject
        // receives.
        var rootPath = Path.GetFullPath(dialog.FolderName);
        var action = BeginExplicitUserAction(AuthorityOperation.Read, "project-root", rootPath, rootPath,
            "Connect and inspect the project folder explicitly selected by the user.");
        // SUCCESS is recorded only after ConnectProject returns; if it throws, the action is
        // closed as FAILED and the redacted message is shown.
        try { ConnectProject(rootPath, true); CompleteExplicitUserAction(action, "SUCCESS"); }
        catch (Exception exception)
        {
            CompleteExplicitUserAction(action, "FAILED");
            Status.Text = $"Project refused: {DiagnosticRedactor.Redact(exception.Message)}";
        }
        // Refreshes on both the success and the failure path.
        RefreshAll();
    }

    private void ProjectTreeProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Tree items are plain strings; a selection that is not a string, or one made with no
        // connected project, is ignored.
        if (_project is null || ProjectTree.SelectedItem is not string raw) return;
        // Strips any leading mix of spaces and ▸ markers, so "  ▸ src/a.cs" becomes "src/a.cs",
        // which is then passed as the path to ResolveInside and Preview.
        var line = raw.TrimStart(' ', '▸');
        try
        {
            // Resolution runs before any authority action, so when ResolveInside throws, no action
            // is begun and only the redacted message appears in the preview pane.
            var candidate = _project.Guard.ResolveInside(line, GuardCapability.Read);
            var action = BeginExplicitUserAction(AuthorityOperation.Read, "project-file", candidate, candidate,
                "Preview the project file explicitly selected by the user.");
            try
            {
                // The 64000 limit is passed to Preview, which bounds the preview it returns.
                ProjectPreview.Text = _project.Preview(line, 64000);
                CompleteExplicitUserAction(action, "SUCCESS");
            }
            catch
            {
                // Records FAILED, then rethrows so the outer catch shows the message in the
                // preview pane.
                CompleteExplicitUserAction(action, "FAILED");
                throw;
            }
        }
        catch (Exception exception) { ProjectPreview.Text = DiagnosticRedactor.Redact(exception.Message); }
    }

    private async void GitStatusProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) { Status.Text = "Connect a project first"; return; }
        var projectRoot = _project.Guard.Root;
        // The action is begun before BeginOperation; the Git read then uses the _active token, so
        // Escape in the prompt, which calls _active.Cancel, is expected to end it through the
        // cancellation branch.
        var action = BeginExplicitUserAction(AuthorityOperation.ProjectGitInspect, "git-project", projectRoot, projectRoot,
            "Read bounded Git status for the connected project.");
        BeginOperation("Reading Git status…");
        try
        {
            // The redacted error, or the Git output, replaces whatever the preview pane held.
            ProjectPreview.Text = await _project.GitReadAsync("status", _active!.Token);
            CompleteExplicitUserAction(action, "SUCCESS");
            Status.Text = "Read-only Git status complete";
        }
        catch (OperationCanceledException)
        {
            CompleteExplicitUserAction(action, "CANCELLED");
            Status.Text = "Git inspection cancelled";
        }
        catch (Exception exception)
        {
            CompleteExplicitUserAction(action, "FAILED");
            ProjectPreview.Text = DiagnosticRedactor.Redact(exception.Message);
            Status.Text = "Git inspection stopped";
        }
        finally { EndOperation(); }
    }

    // Product-lane project indexing: admit each bounded text file within the connected project root into the
    // knowledge index; an ineligible file is refused and counted without aborting the batch.
    private void IndexProjectProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) { Status.Text = "Connect a project first"; return; }
        var admitted = 0; var refused = 0;
        // Each file gets its own authority action, so one failure is counted as refused and the
        // loop goes on to the next file.
        foreach (var relative in _project.IndexableFiles(500))
        {
            try
            {
                // A path that fails to resolve counts as refused without any authority action
                // being begun.
                var candidate = _project.Guard.ResolveInside(relative, GuardCapability.Read);
                var action = BeginExplicitUserAction(AuthorityOperation.Read, "project-index-source", candidate, candidate,
                    "Admit this bounded project text source into SYRINEX-AI knowledge.");
                try { _index.AddFile(candidate, "project"); CompleteExplicitUserAction(action, "SUCCESS"); admitted++; }
                catch { CompleteExplicitUserAction(action, "FAILED"); refused++; }
            }
            catch { refused++; }
        }
        // Imported project files are explicit user knowledge for later turns.
        if (admitted > 0) _sessionActivation.ActivateExplicitKnowledge();
        // Persisting, invalidating semantic retrieval and refreshing run even when nothing was
        // admitted, so the saved index and the views always match _index after a run.
        PersistKnowledge();
        InvalidateSemanticRetrieval();
        RefreshKnowledgeList();
        RefreshSemanticProductState();
        Status.Text = $"Project knowledge: {admitted} admitted, {refused} refused • semantic index requires rebuild after source changes";
        RefreshAll();
    }

    private void KnowledgeProduct_Click(object sender, RoutedEventArgs e)
    {
        // Explicit bounded manual admission only — never a crawl. Each selected text/markdown/csv/json file is
        // admitted through KnowledgeIndex.AddFile and persisted alongside project knowledge.
        var picker = new OpenFileDialog
        {
            Filter = "Supported local text|*.txt;*.md;*.csv;*.json",
            Multiselect = true
        };
        if (picker.ShowDialog() != true) return;
        var admitted = 0; var refused = 0;
        // Files are processed one by one; a failure on one file only increments refused.
        foreach (var name in picker.FileNames)
        {
            // The normalised path is both the recorded resource and the file that AddFile reads.
            var path = Path.GetFullPath(name);
            try
            {
                var action = BeginExplicitUserAction(AuthorityOperation.Read, "knowledge-source", path, path,
                    "Admit the local knowledge source explicitly selected by the user.");
                // The "manual" tag passed to AddFile separates these sources from the "project"
                // ones added by indexing.
                try { _index.AddFile(path, "manual"); CompleteExplicitUserAction(action, "SUCCESS"); admitted++; }
                catch { CompleteExplicitUserAction(action, "FAILED"); refused++; }
            }
            catch { refused++; }
        }
        // Manual picker sources are explicit user knowledge too.
        if (admitted > 0) _sessionActivation.ActivateExplicitKnowledge();
        PersistKnowledge();
        InvalidateSemanticRetrieval();
        RefreshKnowledgeList();
        RefreshSemanticProductState();
        Status.Text = $"Knowledge import: {admitted} admitted, {refused} refused • semantic index requires rebuild after source changes";
        RefreshAll();
    }

    // Product-lane prompt composer: Enter (without Shift) goes to the single route/send handler; Escape
    // is the busy-state cancellation key, preserving multiline editing.
    private void PromptProduct_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape is consumed only while an operation is active; otherwise it is not Enter, so the
        // check below returns and leaves the key unhandled.
        if (e.Key == System.Windows.Input.Key.Escape && _active is not null)
        {
            _active.Cancel();
            e.Handled = true;
            return;
        }
        // Enter is ignored while SendButton is disabled, so the keyboard cannot start a send that
        // the button would not allow.
        if (e.Key != System.Windows.Input.Key.Enter || !SendButton.IsEnabled) return;
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        // Shift+Enter is left unhandled so the key reaches the text box for multiline editing.
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) return;
        // Calls the same handler as the button, with SendButton as the sender.
        RouteSendOrSetup_Click(SendButton, new RoutedEventArgs());
        // Marking the key handled stops the plain Enter from also reaching the text box after the
        // send.
        e.Handled = true;
    }

    private async Task ReconcileChatModelAdmissionAfterPrimaryLoadAsync()
    {
        // The flag is set before the first await, so this runs at most once even if it is called
        // again; a failed run is not retried.
        if (_chatModelAdmissionReconciled) return;
        _chatModelAdmissionReconciled = true;
        var persisted = _stateStore.Load("model-v2.json", "model", StateValidators.Model);
        // Records the load diagnostic whether or not a record was found.
        _recoveryCodes.Add($"CHAT_RECONCILE_{persisted.DiagnosticCode}");
        if (persisted.Value is null)
        {
            _model = null;
            RefreshAll();
            return;
        }
        var candidate = Path.Combine(SafeStore.ModelRoot, persisted.Value.FileName);
        // _model is cleared before revalidation, so the chat model is unusable until the admission
        // below passes.
        _model = null;
        RefreshAll();
        if (!File.Exists(candidate))
        {
            // A record whose stored file is gone is deleted, so the model must be selected again.
            _stateStore.Delete("model-v2.json");
            _components.Set(_components.Get("model.chat.qwen3-8b") with
            {
                State = ComponentState.Missing,
                Detail = "The registered model artifact is missing and must be selected again."
            });
            _recoveryCodes.Add("CHAT_MODEL_RECONCILE_MISSING");
            Status.Text = "Registered chat model is missing — select it again";
            RefreshAll();
            return;
        }
        var readAction = default((AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset Receipt)?);
        var readDone = false;
        try
        {
            readAction = BeginExplicitUserAction(AuthorityOperation.Read, "chat-model-store-restore", candidate, candidate,
                "Reverify and re-admit the persisted SYRINEX-AI chat model for the current hardware and provider state.");
            var registry = new ModelRegistryV2();
            var providers = new ProviderRegistry();
            // Current hardware means a fresh, read-only capture.
            var captured = new HardwareProfiler().Capture();
            var receipt = await new ModelAdmissionService(registry, providers).AdmitAsync(
                "model.chat.qwen3-8b", candidate, captured, CancellationToken.None);
            // Only Admitted restores _model; the persisted record is kept unchanged.
            if (receipt.Outcome == ModelAdmissionOutcome.Admitted)
            {
                CompleteExplicitUserAction(readAction.Value, "READMITTED");
                readDone = true;
                _model = candidate;
                _components.Set(_components.Get("model.chat.qwen3-8b") with
                {
                    State = ComponentState.Ready,
                    Detail = "Persisted model identity, current hardware eligibility and provider compatibility were revalidated."
                });
                _recoveryCodes.Add("CHAT_MODEL_RECONCILE_AVAILABLE");
                Status.Text = "Persisted Qwen model re-admitted for this hardware";
                return;
            }
            // Held keeps the record and leaves _model null, so the model stays registered but
            // unusable; outcome strings carry the reason code, such as "HELD_" plus the
            // ReasonCode.
            if (receipt.Outcome == ModelAdmissionOutcome.Held)
            {
                CompleteExplicitUserAction(readAction.Value, "HELD_" + receipt.ReasonCode);
                readDone = true;
                _components.Set(_components.Get("model.chat.qwen3-8b") with
                {
                    State = ComponentState.NeedsAttention,
                    Detail = "Persisted model is verified but held by current hardware or provider eligibility: " +
                        receipt.ReasonCode
                });
                _recoveryCodes.Add("CHAT_MODEL_RECONCILE_HELD_" + receipt.ReasonCode);
                Status.Text = "Persisted chat model is held on this hardware";
                return;
            }
            // Any other outcome is treated as a rejection: the record is deleted and the model
            // must be admitted again.
            CompleteExplicitUserAction(readAction.Value, "REJECTED_" + receipt.ReasonCode);
            readDone = true;
            _stateStore.Delete("model-v2.json");
            _components.Set(_components.Get("model.chat.qwen3-8b") with
            {
                State = ComponentState.NeedsAttention,
                Detail = "Persisted model identity failed revalidation and was not admitted."
            });
            _recoveryCodes.Add("CHAT_MODEL_RECONCILE_REJECTED_" + receipt.ReasonCode);
            Status.Text = "Persisted chat model failed identity revalidation";
        }
        catch (OperationCanceledException)
        {
            if (!readDone && readAction is not null) CompleteExplicitUserAction(readAction.Value, "CANCELLED");
            _model = null;
            _components.Set(_components.Get("model.chat.qwen3-8b") with
            {
                State = ComponentState.NeedsAttention,
                Detail = "Persisted model re-admission was cancelled or denied."
            });
            _recoveryCodes.Add("CHAT_MODEL_RECONCILE_CANCELLED");
            Status.Text = "Persisted chat model re-admission cancelled";
        }
        catch (Exception exception)
        {
            if (!readDone && readAction is not null) CompleteExplicitUserAction(readAction.Value, "FAILED");
            _model = null;
            _components.Set(_components.Get("model.chat.qwen3-8b") with
            {
                State = ComponentState.NeedsAttention,
                Detail = "Persisted model re-admission did not complete."
            });
            _recoveryCodes.Add("CHAT_MODEL_RECONCILE_FAILED");
            Status.Text = "Persisted chat model re-admission stopped: " + DiagnosticRedactor.Redact(exception.Message);
        }
        finally { RefreshAll(); }
    }

    private SyrinexProductTruthSnapshot CaptureProductTruth()
    {
        // Local readiness feeds both route branches and the projector input.
        var localAi = CaptureLocalAiReadiness(false);
        bool anyConnectedCandidate;
        string activeRouteDisplay;
        // Uses hub routing when both the hub and its connected capabilities exist; otherwise it
        // falls back to mode flags and the list of connected providers.
        if (_finalIntelligenceHub is not null && _finalConnectedCapabilities is not null)
        {
            var (contract, decision) = SelectCurrentRoute("truth-route", localAi.LocalChatUsable);
            anyConnectedCandidate = decision.Allowed && decision.Candidate is not null;
            // With no candidate, the decision reason maps to text. An external candidate shows
            // "provider / model"; the Qwen id shows "Qwen3 Local"; any other local candidate shows
            // its managed display name or, if that is unknown, its id, so "m.x" becomes "m.x •
            // Local".
            activeRouteDisplay = decision.Candidate is null
                ? decision.Reason switch
                {
                    "EXTERNAL_ROUTE_BLOCKED_IN_PRIVATE" => "External route blocked in PRIVATE",
                    "EXTERNAL_AUTO_ROUTE_NOT_AUTHORIZED" => "Choose a connected route explicitly",
                    "ROUTE_SELECTION_REQUIRED" => "Choose an AI route",
                    "PREFERRED_ROUTE_UNKNOWN" => "Selected route needs qualification",
                    _ => "No qualified route for " + contract.DisplayName
                }
                : decision.Candidate.External
                    ? decision.Candidate.ProviderId + " / " + decision.Candidate.ModelId
                    : (decision.Candidate.ModelId == "model.chat.qwen3-8b" ? "Qwen3 Local"
                        : (_finalIntelligenceHub.ManagedModels.FirstOrDefault(x => x.ModelId.Equals(decision.Candidate.ModelId, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? decision.Candidate.ModelId) + " • Local");
        }
        else
        {
            // Only Ready providers are listed; the list is used only in the explicit-selection
            // branch.
            var connected = ConnectedProviders.Items
                .Where(x => x.State == ConnectedProviderLifecycleState.Ready)
                .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // In the fallback path, offline, Auto and an unset or llamacpp selection all depend
            // only on local chat readiness.
            if (_operatingMode == SyrinexOperatingMode.Offline)
            {
                anyConnectedCandidate = localAi.LocalChatUsable;
                activeRouteDisplay = localAi.LocalChatUsable ? "Qwen3 Local" : "Local AI unavailable";
            }
            else if (_routeSelectionAuto)
            {
                anyConnectedCandidate = localAi.LocalChatUsable;
                activeRouteDisplay = localAi.LocalChatUsable ? "Auto • local" : "Auto • no qualified local route";
            }
            else if (_selectedRouteProviderId is null || _selectedRouteProviderId.Equals("provider.llamacpp", StringComparison.OrdinalIgnoreCase))
            {
                anyConnectedCandidate = localAi.LocalChatUsable;
                activeRouteDisplay = localAi.LocalChatUsable ? "Qwen3 Local" : "Local AI unavailable";
            }
            else
            {
                var selected = connected.FirstOrDefault(x => x.Id.Equals(_selectedRouteProviderId, StringComparison.OrdinalIgnoreCase));
                // A selected connected provider counts only once full recovery is complete and the
                // provider is among the Ready ones.
                anyConnectedCandidate = _fullProductRecoveryComplete && selected is not null;
                activeRouteDisplay = selected is null ? "Selected route needs attention" : selected.DisplayName + " / " + selected.ModelId;
            }
        }
        var sessionSnapshot = _sessionActivation.Snapshot;
        // Matches substrings case-insensitively. "CHAT_MODEL_RECONCILE_MISSING" contains none of
        // them, so reconcile codes flag a problem only when a reason code does.
        var hasRecoveryProblem = _recoveryCodes.Any(x => x.Contains("REFUSED", StringComparison.OrdinalIgnoreCase) ||
            x.Contains("RECOVER", StringComparison.OrdinalIgnoreCase) || x.Contains("QUARANT", StringComparison.OrdinalIgnoreCase));
        // A conversation counts when it was restored or when the in-memory history holds entries.
        var hasConversation = sessionSnapshot.ConversationRestored || _history.Items.Count > 0;
        return SyrinexProductTruthProjector.Project(new SyrinexProductTruthInput(sessionSnapshot,
            localAi,
            _operatingMode, activeRouteDisplay, anyConnectedCandidate, _project is not null, _index.DocumentCount,
            hasConversation, _active is not null, AgentBackgroundWorkCount, true,
            _productAuthority.Receipts.Count, hasRecoveryProblem));
    }

    /// <summary>
    /// Maps the three known local states to customer wording; any other state uses the projector's
    /// own label.
    /// </summary>
    private static string LocalIntelligenceCustomerLabel(SyrinexProductTruthSnapshot truth) => truth.LocalAiState switch
    {
        ProductTruthState.Ready => "READY",
        ProductTruthState.NotConfigured => "SETUP REQUIRED",
        ProductTruthState.NeedsAttention => "REPAIR REQUIRED",
        _ => SyrinexProductTruthProjector.Label(truth.LocalAiState)
    };
}
