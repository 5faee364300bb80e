/*
 * Holds shell behaviour shared by the views: sidebar and context rail layout, per-section status
 * text, the activity timeline, work-product copy and export, the diagnostics evidence panel and
 * agent work presence. Activity events are appended to a store. The Activity panel is built once,
 * then redrawn on refresh or after a publish while it is visible. Export asks the user for a file,
 * then writes it only inside an explicit user action that records SUCCESS or FAILED. Agent
 * presence is kept in memory and in a store, so the next start can report work that never ended.
 * Store failures become recovery codes instead of stopping the work.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LanveLin.Core;

namespace LanveLin.App;

/// <summary>
/// Shell chrome, the Activity view and work-product export that the views above call.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Both panels are created once, on first configure. Their refresh methods do nothing until
    /// then.
    /// </summary>
    private StackPanel? _activityPanel;
    private TextBlock? _unifiedEvidenceText;

    private void ApplySidebarVisual(bool collapsed)
    {
        // A collapsed sidebar keeps only the orb and the menu toggle; the section buttons return
        // when it is opened again.
        RootGrid.ColumnDefinitions[0].Width = new GridLength(collapsed ? 76 : 200);
        // Only navigation buttons whose Tag is a string are hidden, so other buttons such as the
        // menu toggle stay visible.
        if (NavigationOverlayHost.Child is StackPanel navigation)
            foreach (var button in navigation.Children.OfType<Button>().Where(x => x.Tag is string))
                button.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        _sidebarCollapsed = !_sidebarCollapsed;
        ApplySidebarVisual(_sidebarCollapsed);
    }

    private void ToggleContextRail_Click(object sender, RoutedEventArgs e)
    {
        _contextRailOverlayOpen = !_contextRailOverlayOpen;
        ApplyResponsiveLayout();
    }

    /// <summary>
    /// Column 4 is 260 wide when the window is wide or the rail was opened, and 0 otherwise. At 900
    /// pixels with the rail closed it is 0 and the toggle button shows.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        // Below 1100 pixels the context rail is shown only while the user has opened it.
        bool wide = ActualWidth <= 0 || ActualWidth >= 1100;
        RootGrid.ColumnDefinitions[4].Width = new GridLength(wide || _contextRailOverlayOpen ? 260 : 0);
        ContextRailToggleButton.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ApplyHomeHeroTreatment() =>
        PageTitle.FontSize = HomeView.Visibility == Visibility.Visible ? 30 : 22;

    private void ApplyPageContextStatus(ProductSection section)
    {
        // Only Chat, Projects, Knowledge and Privacy set section text. Other sections keep
        // whatever status is already shown.
        Status.Text = section switch
        {
            ProductSection.Chat => CaptureProductTruth() is { RouteUsable: true } truth ? "Ready • " + truth.RouteLabel : "Set up AI before Chat can begin",
            ProductSection.Projects => _project is null ? "No project connected" : "Project connected read-only",
            ProductSection.Knowledge => $"{_index.DocumentCount} Knowledge source(s) • {_index.Count} lines",
            ProductSection.Privacy => $"{_productAuthority.Receipts.Count} ProjectGuard receipt(s) this session",
            _ => Status.Text
        };
    }

    private void ApplyCustomerFacingCopy() => Title = "SYRINEX-AI • " + SyrinexProductPolicy.CustomerLabel(_operatingMode);

    private void ClearQueuedFollowUps_Click(object sender, RoutedEventArgs e)
    {
        // Without an active conversation there are no follow-ups to clear.
        if (_activeConversationId is null) return;
        ClearFollowUpsForConversation(_activeConversationId);
        Status.Text = "Queued follow-ups cleared";
    }

    private void ConfigureWorkProductUx() => ConfigureWorkspaceWorkProductSurface();

    private void PublishActivity(ActivityKind kind, ActivitySeverity severity, string title, string detail, string? evidenceReference = null)
    {
        // Each event gets a fresh random id and a UTC time. A failed append of the listed kinds is
        // kept as a recovery code, and the caller carries on.
        try { _activity.Append(new ActivityEvent("act-" + Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, kind, severity, title, detail, evidenceReference)); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { _recoveryCodes.Add("ACTIVITY_APPEND_FAILED"); }
        // The timeline is redrawn only while it is on screen.
        if (ActivityView.Visibility == Visibility.Visible) RefreshActivityExperience();
    }

    private void ConfigureActivityExperience()
    {
        // Returns after the first call, so the panel and any recovery code are added only once.
        if (_activityPanel is not null) return;
        _activityPanel = new StackPanel();
        ActivityView.Content = _activityPanel;
        // A clean load or a first start is no recovery; only a held or unreadable timeline is listed.
        if (_activity.RecoveryCode is { } code && code is not ("STATE_LOADED" or "STATE_MISSING")) _recoveryCodes.Add("ACTIVITY_" + code);
        RefreshActivityExperience();
    }

    private void RefreshActivityExperience()
    {
        if (_activityPanel is null) return;
        // Rebuilds the panel from scratch on each refresh and lists at most the first 100 events
        // from the store.
        _activityPanel.Children.Clear();
        _activityPanel.Children.Add(SectionHeader("ACTIVITY", "What SYRINEX did in this workspace, newest first. Details are redacted before they are stored."));
        // The clear handler empties the store, then redraws this panel.
        var clear = StudioButton("Clear activity", (_, _) => { _activity.Clear(); RefreshActivityExperience(); Status.Text = "Activity cleared"; });
        _activityPanel.Children.Add(clear);
        foreach (var item in _activity.Events.Take(100))
        {
            var card = NewCard();
            var stack = new StackPanel();
            stack.Children.Add(Label($"{item.Kind} • {item.Severity} • {item.Title}".ToUpperInvariant(), 13, true));
            // Event times are stored in UTC and shown in local time.
            stack.Children.Add(Body($"{item.TimeUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} • {item.Detail}"));
            card.Child = stack;
            _activityPanel.Children.Add(card);
        }
    }

    private void CopyWorkProduct(string title, string content)
    {
        Clipboard.SetText(content);
        Status.Text = title + " copied";
    }

    /// <summary>
    /// The user picks the target file; the write itself is a ProjectGuard action with its receipt.
    /// </summary>
    private void ExportWorkProduct(string title, string content, string extension)
    {
        // The suggested name lowercases the title and turns only spaces into hyphens, so "Research
        // Notes" with "md" gives "research-notes.md" and the filter "MD file|*.md".
        var dialog = new SaveFileDialog { Title = "Export " + title, FileName = title.Replace(' ', '-').ToLowerInvariant() + "." + extension, Filter = extension.ToUpperInvariant() + " file|*." + extension };
        // Cancelling the file dialog returns without any user action or write.
        if (dialog.ShowDialog(this) != true) return;
        // The full path serves as both the request target and its scope.
        var path = Path.GetFullPath(dialog.FileName);
        (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset At) action;
        try { action = BeginExplicitUserAction(AuthorityOperation.FileWrite, "work-product-export", path, path, "Write the " + title + " export to the file chosen by the user."); }
        catch (OperationCanceledException) { Status.Text = title + " export denied"; return; }
        try
        {
            // The file is written only after the action is granted, and an existing file at that
            // path is overwritten.
            File.WriteAllText(path, content);
            CompleteExplicitUserAction(action, "SUCCESS");
            Status.Text = title + " exported";
        }
        catch (Exception ex)
        {
            CompleteExplicitUserAction(action, "FAILED");
            Status.Text = "Export failed: " + OutputSecurityRedactor.Redact(ex.Message);
        }
    }

    /// <summary>
    /// With no active conversation the title is null and entries is an empty array. Each entry
    /// keeps only its role and text.
    /// </summary>
    private string ExportConversationJson() => JsonSerializer.Serialize(new
    {
        schemaVersion = 1,
        title = _conversations.Active?.Title,
        entries = (_conversations.Active?.Entries ?? []).Select(x => new { role = x.Role, text = x.Text })
    }, new JsonSerializerOptions { WriteIndented = true });

    private TextBlock StateLine(string label, string value)
    {
        var text = Body(label.ToUpperInvariant() + " • " + value);
        text.FontWeight = FontWeights.SemiBold;
        return text;
    }

    private Border WrapSettingsCard(UIElement content)
    {
        var card = NewCard();
        card.Child = content;
        return card;
    }

    private void ConfigureUnifiedEvidenceDiagnostics()
    {
        // Returns if the text already exists or the Diagnostics content is not a Border holding a
        // StackPanel, so the evidence block is added at most once.
        if (_unifiedEvidenceText is not null || DiagnosticsView.Content is not Border { Child: StackPanel surface }) return;
        _unifiedEvidenceText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Margin = new Thickness(0, 8, 0, 0) };
        surface.Children.Add(_unifiedEvidenceText);
        RefreshUnifiedEvidenceDiagnostics();
    }

    private void RefreshUnifiedEvidenceDiagnostics()
    {
        if (_unifiedEvidenceText is null) return;
        // Takes the eight most recently completed receipts, newest first.
        var receipts = _productAuthority.Receipts.OrderByDescending(x => x.CompletedUtc).Take(8)
            .Select(x => $"{x.CompletedUtc:HH:mm:ss} • {x.Operation} • {x.Outcome} • {x.EffectiveScope}");
        // The health text and receipt lines are redacted together before display.
        _unifiedEvidenceText.Text = OutputSecurityRedactor.Redact(RenderClassOneHealthText(CaptureClassOneHealth())
            + Environment.NewLine + Environment.NewLine + "RECENT EVIDENCE" + Environment.NewLine + string.Join(Environment.NewLine, receipts));
    }

    /// <summary>
    /// A blank model id, or one starting with "configure-" in any letter case, is a placeholder.
    /// For example, "configure-model" returns true.
    /// </summary>
    private static bool IsProviderModelPlaceholder(string modelId) =>
        string.IsNullOrWhiteSpace(modelId) || modelId.StartsWith("configure-", StringComparison.OrdinalIgnoreCase);

    private void BeginAgentOperation(string displayName, string status)
    {
        BeginOperation(status);
        // The persisted marker lets the next start report work that this process never finished.
        try { _agentWorkPresence = _agentWorkPresenceStore.Begin(displayName); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { _agentWorkPresence = new(displayName, AgentWorkPresenceState.Active, DateTimeOffset.UtcNow); _recoveryCodes.Add("AGENT_PRESENCE_SAVE_FAILED"); }
        RefreshCapabilityAndGuardExperience();
    }

    private void EndAgentOperation()
    {
        // Presence is cleared in memory before the store, so it reads as ended even if clearing
        // the store fails.
        _agentWorkPresence = null;
        try { _agentWorkPresenceStore.End(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _recoveryCodes.Add("AGENT_PRESENCE_CLEAR_FAILED"); }
        EndOperation();
        RefreshCapabilityAndGuardExperience();
    }

    /// <summary>Running work continues while another section is shown; it is then background work.</summary>
    private void UpdateAgentWorkPresence(ProductSection section)
    {
        if (_agentWorkPresence is null) return;
        var state = section == ProductSection.Agents ? AgentWorkPresenceState.Active : AgentWorkPresenceState.Background;
        // Returns when the state is unchanged, which avoids a store write on every section switch.
        if (_agentWorkPresence.State == state) return;
        _agentWorkPresence = _agentWorkPresence with { State = state };
        try { _agentWorkPresenceStore.Set(_agentWorkPresence); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { _recoveryCodes.Add("AGENT_PRESENCE_SAVE_FAILED"); }
    }

    private string AgentWorkPresenceLabel => _agentWorkPresence is null
        ? "NO ACTIVE WORK"
        : (_agentWorkPresence.State == AgentWorkPresenceState.Background ? "BACKGROUND • " : "ACTIVE • ") + _agentWorkPresence.DisplayName;

    /// <summary>
    /// Only one presence is tracked, so the count is 0 or 1.
    /// </summary>
    private int AgentBackgroundWorkCount => _agentWorkPresence?.State == AgentWorkPresenceState.Background ? 1 : 0;

    private void PublishStaleAgentPresenceReconciliation()
    {
        // A null result means no unfinished marker was found, so nothing is reported.
        var stale = _agentWorkPresenceStore.ReconcileStale();
        if (stale is null) return;
        _recoveryCodes.Add("AGENT_PRESENCE_INTERRUPTED");
        PublishActivity(ActivityKind.AgentRun, ActivitySeverity.Warning, "Work interrupted", stale.DisplayName + " did not finish before SYRINEX last closed. It was not resumed.");
    }
}
