/*
 * Projects the app's live product state into the main window: it fills the shell status labels and
 * builds the Work and Privacy panels as stacks of themed cards. RefreshAigExperience takes
 * product-truth snapshots and turns them into the shell text and visibility.
 * BuildCapabilityAndGuardExperience attaches two panels once, and
 * RefreshCapabilityAndGuardExperience clears and rebuilds both of them whenever the state changes.
 * Extension cards save or disable a configuration through the shared _extensionLifecycle
 * coordinator, then trigger those rebuilds. Every card and text block is made by the small helpers
 * at the end, which bind colours by resource reference.
 */
using System;
using System.IO;
using System.Linq;
using LanveLin.Core;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace LanveLin.App;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes every shell label from one pair of snapshots. Each label in a pass therefore
    /// agrees with the others, even if the underlying state moves on during the pass.
    /// </summary>
    private void RefreshAigExperience()
    {
        // Runs before the snapshots are captured, so they are taken after whatever it configures.
        ConfigureFinalProductionExperience();
        SyrinexProductTruthSnapshot truth = CaptureProductTruth();
        SyrinexFinalProductTruthSnapshot finalTruth = CaptureFinalProductTruth();
        LocalAiReadinessSnapshot local = truth.LocalAi;
        bool modelReady = local.ModelReady;
        // A null _semanticRetrieval counts as not ready rather than failing.
        bool semanticReady = _semanticRetrieval?.SemanticReady ?? false;
        bool recoveryActive = truth.RecoveryState == ProductTruthState.Recovering;
        int evidenceCount = truth.EvidenceReceipts;
        SessionActivationSnapshot sessionSnapshot = truth.Session;
        // A conversation counts as restored if the session says so or if history already holds any
        // item. A fresh chat with one message therefore also reads as restored.
        bool conversationRestored = sessionSnapshot.ConversationRestored || _history.Items.Count > 0;
        // Restartable is always passed as true here. RunActive is true exactly while an active run
        // object is held in _active.
        var experience = ExperienceStateProjector.Project(new(
            sessionSnapshot,
            ModelReady: modelReady,
            LocalRoute: truth.RouteUsable,
            LocalRuntimeReady: local.RuntimeReady,
            UpdateState: _gateway.State,
            KnowledgeCount: _index.DocumentCount,
            SemanticReady: semanticReady,
            ConversationRestored: conversationRestored,
            Restartable: true,
            EvidenceCount: evidenceCount,
            RunActive: _active is not null,
            RecoveryActive: recoveryActive));
        ShellExperienceHost.Apply(experience);
        // SessionLabel from this projection is reused both in the session label and at the start
        // of WorkspaceSummary.
        var projectProductState = ProductionStateVocabulary.Project(sessionSnapshot, conversationRestored);
        ShellSessionState.Text = $"{projectProductState.SessionLabel} • {finalTruth.StorageLabel}";
        ShellModelState.Text = finalTruth.IntelligenceLabel;
        ShellProviderState.Text = $"{truth.RouteLabel} • {finalTruth.ConnectedLabel}";
        ShellProjectState.Text = $"{SyrinexProductTruthProjector.Label(truth.ProjectState)} • {finalTruth.GitLabel}";
        ShellKnowledgeState.Text = SyrinexProductTruthProjector.Label(truth.KnowledgeState);
        ShellAgentState.Text = AgentWorkPresenceLabel;
        ShellAuthorityState.Text = SyrinexProductTruthProjector.Label(truth.AuthorityState);
        // With 0 receipts only the artifact label is shown. With 3 receipts the text becomes "3
        // RECEIPT(S) • " followed by the artifact label.
        ShellEvidenceState.Text = evidenceCount == 0
            ? finalTruth.ArtifactLabel
            : $"{evidenceCount} RECEIPT(S) • {finalTruth.ArtifactLabel}";
        // Recovery takes precedence, and the update label is hidden while recovery is active.
        ShellRecoveryState.Text = recoveryActive ? "RECOVERY ACTIVE" : finalTruth.UpdateLabel;
        ShellExperienceSummary.Text = $"{truth.WorkspaceLabel} • {finalTruth.IntelligenceLabel} • ROUTE {truth.RouteLabel}";
        ShellRuntimeState.Text = finalTruth.StorageLabel + " • " + finalTruth.WorkLabel;
        // The operation host below is visible only while the projected operation is Busy. This
        // text is therefore seen only then.
        ShellOperationState.Text = truth.BackgroundWorkCount > 0 ? "AGENT BACKGROUND" : "ACTIVE";
        ShellOperationStateHost.Visibility = experience.Operation == ExperienceStatus.Busy
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The Cancel button follows the same Busy rule, so it appears and disappears together with
        // the operation indicator.
        CancelButton.Visibility = experience.Operation == ExperienceStatus.Busy
            ? Visibility.Visible
            : Visibility.Collapsed;
        ApplyWave8PhysicalExperience();
        // The resolved appearance mode enum is printed in upper case as the EXPERIENCE tag of the
        // summary.
        string previewMode = AigExperienceContract.ResolveMode(_appearance).ToString().ToUpperInvariant();
        WorkspaceSummary.Text = $"{projectProductState.SessionLabel} • {truth.WorkspaceLabel} • {finalTruth.StorageLabel} • {finalTruth.IntelligenceLabel} • ROUTE {truth.RouteLabel} • {finalTruth.GitLabel} • {finalTruth.ConnectedLabel} • WORK {finalTruth.WorkLabel} • {finalTruth.ArtifactLabel} • GUARD {SyrinexProductTruthProjector.Label(truth.AuthorityState)} • EXPERIENCE {previewMode}";
        FooterStatus.Text = $"Live product state • {finalTruth.StorageLabel.ToLowerInvariant()} • route {truth.RouteLabel} • work {finalTruth.WorkLabel.ToLowerInvariant()} • guard {SyrinexProductTruthProjector.Label(truth.AuthorityState).ToLowerInvariant()} • claims bounded by evidence";
        // Diagnostics text is only re-synced while its view is visible. A hidden diagnostics view
        // keeps whatever text it last received.
        if (DiagnosticsView.Visibility == Visibility.Visible)
        {
            SyncProductionDiagnosticsText();
        }

        // Applied last, after all labels and visibilities for this pass are set.
        ApplyContextualChromeForCurrentSurface();
    }

    /// <summary>
    /// Adds a card summarising all grants and receipts from _productAuthority to the bottom of the
    /// Privacy panel.
    /// </summary>
    private void AppendWave5AuthorityCockpit(StackPanel host)
    {
        _extensionLifecycle ??= new ExtensionLifecycleCoordinator(_stateStore);
        AuthorityCockpitSnapshot cockpit = ProjectGuardCockpitProjection.Project(_productAuthority);
        var card = NewCard();
        var stack = new StackPanel();
        stack.Children.Add(Label("AUTHORITY COCKPIT", 18, true));
        stack.Children.Add(Body($"Protection {cockpit.ProtectionState} • grants {cockpit.Grants.Count} • receipts {cockpit.Receipts.Count} • denied/failed {cockpit.DeniedOrFailedCount}"));
        // Only the last 8 grants in collection order are listed, while the header counts cover all
        // of them.
        foreach (AuthorityCockpitGrantView grant in cockpit.Grants.TakeLast(8))
        {
            // A RemainingUses of int.MaxValue is shown as "session" instead of the number. The
            // cast to object lets both branches of the conditional share one type. Scopes are
            // redacted before display.
            stack.Children.Add(Body($"{grant.Operation} • {grant.State} • uses {(grant.RemainingUses == int.MaxValue ? "session" : (object)grant.RemainingUses)} • {OutputSecurityRedactor.Redact(grant.Scope)}"));
        }

        var export = new Button { Content = "Export authority evidence JSON", Margin = new Thickness(0, 10, 8, 0), MinWidth = 190 };
        // The JSON is produced inside the click handler. The export therefore reflects authority
        // state at click time, not when the card was built.
        export.Click += (_, _) => ExportWorkProduct("ProjectGuard authority evidence", ProjectGuardCockpitProjection.ExportJson(_productAuthority), "json");
        stack.Children.Add(export);
        card.Child = stack;
        host.Children.Add(card);
    }

    /// <summary>
    /// Creates the coordinator on first use, then adds one configuration card per item in its
    /// Items.
    /// </summary>
    private void AppendWave5ExtensionStudio(StackPanel host)
    {
        _extensionLifecycle ??= new ExtensionLifecycleCoordinator(_stateStore);
        host.Children.Add(SectionHeader("EXTENSION STUDIO", "Configure governed MCP, Ollama and OpenAI-compatible endpoints. Configuration never means qualification or enablement."));
        foreach (ExtensionConfiguration extension in _extensionLifecycle.Items)
        {
            host.Children.Add(ExtensionConfigurationCard(extension));
        }
    }

    /// <summary>
    /// Builds an editable card for one extension. The click handlers close over this extension
    /// value and the two text boxes, so saving reads whatever the user typed into them.
    /// </summary>
    private Border ExtensionConfigurationCard(ExtensionConfiguration extension)
    {
        Border card = NewCard();
        var stack = new StackPanel();
        stack.Children.Add(Label(extension.DisplayName + " • " + extension.State.ToString().ToUpperInvariant(), 17, true));
        stack.Children.Add(Mono(extension.Id));
        stack.Children.Add(Body(extension.ClaimBoundary));
        var endpoint = new TextBox { Text = extension.Endpoint.ToString(), Margin = new Thickness(0, 8, 0, 4) };
        // Automation names distinguish the otherwise identical text boxes of different extensions
        // for screen readers and UI automation.
        AutomationProperties.SetName(endpoint, extension.DisplayName + " endpoint");
        var credential = new TextBox { Text = extension.CredentialReference ?? string.Empty, Margin = new Thickness(0, 4, 0, 4), ToolTip = "Opaque credential reference only. Secrets are not stored here." };
        AutomationProperties.SetName(credential, extension.DisplayName + " credential reference");
        stack.Children.Add(endpoint);
        stack.Children.Add(credential);
        var row = new WrapPanel();
        var configure = new Button { Content = "Save configuration", MinWidth = 135 };
        configure.Click += (_, _) =>
        {
            try
            {
                // The trimmed text must parse as an absolute URI; a relative value such as "/api"
                // fails here. The throw goes to the catch below, so nothing is saved and Status
                // shows the message.
                if (!Uri.TryCreate(endpoint.Text.Trim(), UriKind.Absolute, out Uri? target)) throw new InvalidDataException("Endpoint must be an absolute HTTP/HTTPS URI.");
                // A blank or whitespace-only box stores a null reference rather than an empty
                // string.
                string? reference = string.IsNullOrWhiteSpace(credential.Text) ? null : credential.Text.Trim();
                // Id, display name, Kind and LoopbackOnly are carried over unchanged from the
                // existing configuration. Only the endpoint and credential reference come from the
                // user.
                ExtensionConfiguration updated = _extensionLifecycle.Configure(extension.Id, extension.DisplayName, extension.Kind, target, extension.LoopbackOnly, reference, "Configured by user; physical protocol qualification and authority remain pending.");
                Status.Text = updated.DisplayName + " configured • not qualified or enabled";
                // The Work and Privacy panels and the Settings page that holds this card are rebuilt
                // from _extensionLifecycle, so the card reflects the new state; this also replaces
                // the card that raised this click.
                RefreshCapabilityAndGuardExperience();
                RefreshSettingsExperience();
            }
            catch (Exception ex)
            {
                // Any failure, including the URI check above, is redacted before being shown in
                // Status.
                Status.Text = OutputSecurityRedactor.Redact(ex.Message);
            }
        };
        row.Children.Add(configure);
        // The danger brush is looked up once when the card is built.
        var disable = new Button { Content = "Disable", MinWidth = 90, Background = FindResource("Theme.Danger") as Brush };
        disable.Click += (_, _) =>
        {
            // Disabling uses the same refresh pair as saving, so the rebuilt cards show the new
            // state.
            try { _extensionLifecycle.Disable(extension.Id); Status.Text = extension.DisplayName + " disabled"; RefreshCapabilityAndGuardExperience(); RefreshSettingsExperience(); }
            catch (Exception ex) { Status.Text = OutputSecurityRedactor.Redact(ex.Message); }
        };
        row.Children.Add(disable);
        stack.Children.Add(row);
        stack.Children.Add(Body("Qualification/Test and Enable remain unavailable until SYRINEX-AI has physical endpoint/protocol evidence and explicit ProjectGuard authority. No silent install, pull, credential use, network enablement or process start occurs here."));
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// The flag makes this idempotent: the two panels are created and attached to AgentsView and
    /// PrivacyView only once, then rendered for the first time.
    /// </summary>
    private void BuildCapabilityAndGuardExperience()
    {
        if (_capabilityExperienceBuilt) return;
        _capabilityExperienceBuilt = true;
        _agentCapabilityPanel = new StackPanel();
        AgentsView.Content = _agentCapabilityPanel;
        _guardCockpitPanel = new StackPanel();
        PrivacyView.Content = _guardCockpitPanel;
        RefreshCapabilityAndGuardExperience();
    }

    private void RefreshCapabilityAndGuardExperience()
    {
        // Returns without effect until the panels exist. Extension-card actions that run before
        // the Work and Privacy views were built therefore only refresh Settings.
        if (!_capabilityExperienceBuilt || _agentCapabilityPanel is null || _guardCockpitPanel is null) return;
        RenderCapabilityCenter(_agentCapabilityPanel);
        RenderGuardCockpit(_guardCockpitPanel);
    }

    /// <summary>
    /// Clears the host and rebuilds every card from current state, so repeated calls never
    /// duplicate content. The workforce coordinator is created on first render.
    /// </summary>
    private void RenderCapabilityCenter(StackPanel host)
    {
        host.Children.Clear();
        _workforce ??= new AgentWorkforceCoordinator(_stateStore);
        host.Children.Add(SectionHeader(
            "WORK",
            "Work shows genuine governed multi-step execution. Ask, Research, Project, Build and Write are Work Modes in Chat; prompt presets are not presented as Agents."));

        var modes = NewCard();
        var modeStack = new StackPanel();
        modeStack.Children.Add(Label("WORK MODES LIVE IN CHAT", 16, true));
        modeStack.Children.Add(Body("Ask • Research • Project • Build • Write. Choose a Work Mode in Chat, then SYRINEX selects only a qualified capability route that satisfies privacy, context and authority constraints."));
        modeStack.Children.Add(StudioButton("Open Chat", (_, _) => ShowSection(ProductSection.Chat)));
        modes.Child = modeStack;
        host.Children.Add(modes);

        var current = NewCard();
        var currentStack = new StackPanel();
        currentStack.Children.Add(Label("CURRENT WORK", 16, true));
        // No presence record means no work is shown as running, whatever _active holds.
        if (_agentWorkPresence is null)
        {
            currentStack.Children.Add(StateLine("State", "IDLE"));
            currentStack.Children.Add(Body("No governed multi-step work is active in this process."));
        }
        else
        {
            currentStack.Children.Add(StateLine("State", _agentWorkPresence.State == AgentWorkPresenceState.Background ? "BACKGROUND" : "ACTIVE"));
            currentStack.Children.Add(StateLine("Work", _agentWorkPresence.DisplayName));
            currentStack.Children.Add(Body("This execution is process-bound. If SYRINEX closes unexpectedly, the persisted presence marker is reconciled to interrupted on restart rather than resurrected as phantom work."));
            // The stop button needs both a presence record and an active run. Presence alone, for
            // example background work, shows no stop control.
            if (_active is not null) currentStack.Children.Add(StudioButton("Stop active work", Cancel_Click));
        }
        current.Child = currentStack;
        host.Children.Add(current);

        var runs = NewCard();
        var runStack = new StackPanel();
        runStack.Children.Add(Label("RECENT MULTI-STEP RUNS", 16, true));
        // Takes the 8 runs with the latest CompletedUtc, newest first.
        var recentRuns = _workforce.Runs
            .OrderByDescending(x => x.CompletedUtc)
            .Take(8)
            .ToArray();
        // An empty run history gets a placeholder line instead of an empty card.
        if (recentRuns.Length == 0)
        {
            runStack.Children.Add(Body("No completed multi-step Work runs are recorded yet."));
        }
        else
        {
            foreach (var run in recentRuns)
            {
                runStack.Children.Add(Body($"{run.CompletedUtc:yyyy-MM-dd HH:mm:ss} • {run.WorkflowId} • {run.State.ToString().ToUpperInvariant()} • {OutputSecurityRedactor.Redact(run.Outcome)}"));
            }
        }
        runs.Child = runStack;
        host.Children.Add(runs);

        var boundary = NewCard();
        var boundaryStack = new StackPanel();
        boundaryStack.Children.Add(Label("AUTHORITY BOUNDARY", 16, true));
        boundaryStack.Children.Add(Body("Work never receives ambient filesystem, process, Git, network or provider authority. Protected actions remain explicit ProjectGuard/Authority operations and produce evidence."));
        boundaryStack.Children.Add(StateLine("Project", _project is null ? "NO ACTIVE PROJECT" : "BOUNDED PROJECT ACTIVE"));
        // Takes a fresh product-truth snapshot just for this line, independent of the shell
        // refresh.
        boundaryStack.Children.Add(StateLine("Route", CaptureProductTruth().RouteUsable ? "QUALIFIED ROUTE AVAILABLE" : "NO USABLE ROUTE"));
        boundary.Child = boundaryStack;
        host.Children.Add(boundary);
        AppendAgentTemplateExperience(host);
        AppendWave6WorkforceStudio(host);
        // Walks the three registries in the order Tool, Agent, Adapter, adding one card per entry.
        // The entry id serves as both the title name and the monospace id.
        foreach (var (kind, entries) in new[] { ("Tool", _actionRegistry.Tools), ("Agent", _actionRegistry.Agents), ("Adapter", _actionRegistry.Adapters) })
            foreach (var entry in entries)
                host.Children.Add(CapabilityCard(kind, entry.Id, entry.Id, entry.State, entry.Qualified, "Runs only with explicit ProjectGuard authority.", "Needs qualification evidence before use."));
    }

    /// <summary>
    /// Rebuilds the Privacy panel from scratch: fixed state cards first, then the 8 newest
    /// authority receipts, then the authority cockpit card.
    /// </summary>
    private void RenderGuardCockpit(StackPanel host)
    {
        host.Children.Clear();
        host.Children.Add(SectionHeader("PRIVACY & PROJECTGUARD", "SYRINEX authority is fail-closed. Side effects require explicit bounded approval and produce evidence receipts."));
        // The project root path is redacted before it appears in the scope card.
        string projectScope = _project is null ? "No active project scope" : DiagnosticRedactor.Redact(_project.Guard.Root);
        host.Children.Add(StateCard("PROTECTION STATE", "FAIL-CLOSED", "No bypass switch is exposed."));
        host.Children.Add(StateCard("CURRENT PROJECT SCOPE", projectScope,
            _project is null ? "Connect a project to establish a bounded read-only root." : "Project access is read-only by default; side effects require one-shot authority."));
        host.Children.Add(StateCard("PROCESS / LOOPBACK", "ASK WHEN REQUIRED",
            "Starting the local runtime and using its authenticated loopback endpoint require explicit approval for the user request."));
        host.Children.Add(StateCard("EXTERNAL NETWORK", "NOT ENABLED BY DEFAULT",
            "Optional external providers/adapters remain unavailable until separately configured and authorized."));
        AppendConnectedPrivacyState(host);

        // Sorted by CompletedUtc descending and capped at 8, so the newest receipts appear first.
        AuthorityReceipt[] receipts = _productAuthority.Receipts.OrderByDescending(x => x.CompletedUtc).Take(8).ToArray();
        Border recent = NewCard();
        var stack = new StackPanel();
        stack.Children.Add(Label("RECENT AUTHORITY EVIDENCE", 16, true));
        if (receipts.Length == 0)
        {
            stack.Children.Add(Body("No authority receipts in this session yet. When SYRINEX-AI requests a governed action, the outcome will appear here."));
        }
        else
        {
            foreach (AuthorityReceipt receipt in receipts)
            {
                // The outcome is upper-cased once so the displayed text and the brush lookup use
                // the same string.
                string outcome = receipt.Outcome.ToUpperInvariant();
                // Three columns: 150 units for the operation, 110 for the outcome, and the
                // remaining width for the wrapped scope text.
                var row = new Grid { Margin = new Thickness(0, 9, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                TextBlock operation = Label(receipt.Operation.ToString(), 13, true);
                TextBlock state = Label(outcome, 12, true);
                state.Foreground = OutcomeBrush(outcome);
                TextBlock scope = Body(DiagnosticRedactor.Redact(receipt.EffectiveScope));
                Grid.SetColumn(state, 1);
                Grid.SetColumn(scope, 2);
                row.Children.Add(operation);
                row.Children.Add(state);
                row.Children.Add(scope);
                stack.Children.Add(row);
            }
        }
        recent.Child = stack;
        host.Children.Add(recent);
        AppendWave5AuthorityCockpit(host);
    }

    /// <summary>
    /// The title row puts the name in the stretching first column and the status in an auto-sized
    /// column, so long names wrap without pushing the status off the card.
    /// </summary>
    private Border CapabilityCard(string kind, string name, string id, RegistryState state, bool qualified, string boundary, string prerequisite)
    {
        Border card = NewCard();
        var stack = new StackPanel();
        var title = new Grid();
        title.ColumnDefinitions.Add(new ColumnDefinition());
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock left = Label(kind + " • " + name, 17, true);
        TextBlock status = Label(CapabilityStateText(state, qualified), 12, true);
        // Green only when the entry is both Available and qualified; any other combination uses
        // the orange resource.
        status.SetResourceReference(TextBlock.ForegroundProperty, state == RegistryState.Available && qualified ? "Theme.Success" : "Theme.Orange");
        Grid.SetColumn(status, 1);
        title.Children.Add(left);
        title.Children.Add(status);
        stack.Children.Add(title);
        stack.Children.Add(Mono(id));
        stack.Children.Add(Body(boundary));
        stack.Children.Add(Body(prerequisite));
        card.Child = stack;
        return card;
    }

    private Border StateCard(string heading, string state, string detail)
    {
        Border card = NewCard();
        var stack = new StackPanel();
        stack.Children.Add(Label(heading, 12, true));
        TextBlock value = Label(state, 19, true);
        value.Margin = new Thickness(0, 5, 0, 4);
        stack.Children.Add(value);
        stack.Children.Add(Body(detail));
        card.Child = stack;
        return card;
    }

    private Border SectionHeader(string heading, string detail)
    {
        Border card = NewCard();
        var stack = new StackPanel();
        TextBlock title = Label(heading, 24, true);
        title.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Accent");
        stack.Children.Add(title);
        stack.Children.Add(Body(detail));
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Brushes are bound by resource reference rather than assigned. Existing cards therefore
    /// repaint when the theme resources change, without a rebuild.
    /// </summary>
    private Border NewCard()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 14)
        };
        border.SetResourceReference(Border.BackgroundProperty, "Theme.Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "Theme.Border");
        return border;
    }

    /// <summary>
    /// Text wraps, so long headings grow in height instead of clipping.
    /// </summary>
    private TextBlock Label(string value, double size, bool heavy)
    {
        var text = new TextBlock { Text = value, FontSize = size, FontWeight = heavy ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Theme.TextPrimary");
        return text;
    }

    private TextBlock Body(string value)
    {
        var text = new TextBlock { Text = value, Margin = new Thickness(0, 7, 0, 0), TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Theme.TextSecondary");
        return text;
    }

    /// <summary>
    /// Monospace 11-point text without wrapping, used for ids.
    /// </summary>
    private TextBlock Mono(string value)
    {
        var text = new TextBlock { Text = value, Margin = new Thickness(0, 5, 0, 2), FontFamily = new FontFamily("Consolas"), FontSize = 11 };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Theme.TextSecondary");
        return text;
    }

    /// <summary>
    /// Available and qualified gives AVAILABLE. Any other case falls to the switch: Held and Absent
    /// get their own text, and everything else, including Available but unqualified, reads NOT
    /// QUALIFIED.
    /// </summary>
    private static string CapabilityStateText(RegistryState state, bool qualified)
        => state == RegistryState.Available && qualified
            ? "AVAILABLE"
            : state switch { RegistryState.Held => "HELD", RegistryState.Absent => "NOT AVAILABLE IN THIS BASELINE", _ => "NOT QUALIFIED" };
}
