/*
 * Shows an ExperienceState in a WPF user control. Apply stores the state, turns each of its fields
 * into label text and starts or stops a pulsing ring according to MayAnimateRuntime. A separate
 * overlay layer shows a title and body, moves keyboard focus to its dismiss button, and gives
 * focus back to the control when it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using LanveLin.Core;

namespace LanveLin.App;

/// <summary>
/// Presents shared experience state.
/// </summary>
public partial class ExperienceHost : UserControl
{
    private ExperienceState? _state;

    public ExperienceHost()
    {
        InitializeComponent();
    }

    public ExperienceState? State => _state;

    public void Apply(ExperienceState state)
    {
        // A null state throws before any label changes, so the previous display stays as it was.
        _state = state ?? throw new ArgumentNullException(nameof(state));
        SessionStateText.Text = state.Session.ToString().ToUpperInvariant();
        ExperienceSummaryText.Text = state.Summary;
        RuntimeStateText.Text = "Runtime " + state.Runtime.ToString().ToLowerInvariant();
        // Any status other than Active shows IDLE; the same two-way mapping applies to Project,
        // Evidence and Recovery below.
        OperationStateText.Text = state.Operation == ExperienceStatus.Active ? "ACTIVE" : "IDLE";
        AuthorityStateText.Text = "ProjectGuard authority: " + state.Authority.ToString().ToLowerInvariant();
        ModelStateText.Text = state.Model.ToString();
        ProviderStateText.Text = state.Provider.ToString();
        ProjectStateText.Text = state.Project == ExperienceStatus.Ready ? "Connected" : "Not connected";
        KnowledgeStateText.Text = state.Knowledge.ToString();
        EvidenceStateText.Text = state.Evidence == ExperienceStatus.Ready ? "Available" : "None";
        RecoveryStateText.Text = state.Recovery == ExperienceStatus.Recovery ? "Recovery active" : "Clear";
        // Statuses not listed fall back to the generic title.
        WorkspaceTitleText.Text = state.Session switch
        {
            ExperienceStatus.Empty => "Empty local workspace",
            ExperienceStatus.Ready => "Active local workspace",
            ExperienceStatus.Resolving => "Resolve local session",
            _ => "Local workspace"
        };
        ApplyRuntimeMotion(state.MayAnimateRuntime);
    }

    public void ShowOverlay(string title, string body)
    {
        // A blank or whitespace title falls back to the fixed app title; a null body becomes empty
        // text.
        OverlayTitleText.Text = string.IsNullOrWhiteSpace(title) ? "SYRINEX-AI" : title.Trim();
        OverlayBodyText.Text = body?.Trim() ?? string.Empty;
        OverlayLayer.Visibility = Visibility.Visible;
        OverlayDismissButton.Focus();
    }

    public void HideOverlay()
    {
        OverlayLayer.Visibility = Visibility.Collapsed;
        Focus();
    }

    private void OverlayDismissButton_Click(object sender, RoutedEventArgs e)
    {
        HideOverlay();
    }

    private void ApplyRuntimeMotion(bool active)
    {
        // Passing null removes any running animation, so pulses from earlier Apply calls do not
        // stack and the local Opacity set next can take effect.
        RuntimePulseRing.BeginAnimation(OpacityProperty, null);
        RuntimePulseRing.Opacity = active ? 0.50 : 0.28;
        if (!active)
        {
            return;
        }

        // One cycle runs 850 ms up from 0.28 to 0.82 and 850 ms back, about 1.7 s, and repeats
        // until the next Apply clears it.
        var pulse = new DoubleAnimation
        {
            From = 0.28,
            To = 0.82,
            Duration = TimeSpan.FromMilliseconds(850),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };
        RuntimePulseRing.BeginAnimation(OpacityProperty, pulse);
    }
}
