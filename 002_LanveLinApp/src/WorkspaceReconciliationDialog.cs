/*
 * Shows a summary of the preserved project and Knowledge in a window built entirely in code, and
 * records the user's answer in Choice for the caller to read after it closes. Start empty gives
 * StartEmpty with DialogResult false, and Continue workspace gives ContinuePreserved with true.
 * Escape activates the first through IsCancel, and Enter activates the second through IsDefault.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanveLin.Core;

namespace LanveLin.App;

/// <summary>
/// Asks once at start whether the preserved project and Knowledge are activated for this session.
/// Closing the window without a choice leaves StartEmpty.
/// </summary>
public sealed class WorkspaceReconciliationDialog : Window
{
    public WorkspaceReconciliationChoice Choice { get; private set; } = WorkspaceReconciliationChoice.StartEmpty;

    public WorkspaceReconciliationDialog(PreservedWorkspaceSummary summary)
    {
        Title = "Continue your workspace?";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        // Centring on the owner relies on the caller setting Owner before showing the dialog.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(4, 17, 31));
        Foreground = new SolidColorBrush(Color.FromRgb(234, 247, 255));

        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock { Text = "SYRINEX-AI kept your workspace from the last session.", FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock
        {
            Text = (summary.HasProject ? $"Project: {summary.ProjectName} ({summary.ProjectRoot})" : "No project") + "\n" +
                $"Knowledge: {summary.KnowledgeDocuments} source(s), {summary.KnowledgeLines} lines\n\n" +
                "Nothing is activated without your choice. Starting empty does not delete the preserved data.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 18)
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var empty = new Button { Content = "Start empty", MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var resume = new Button { Content = "Continue workspace", MinWidth = 150, IsDefault = true };
        // Setting DialogResult closes a dialog opened with ShowDialog and becomes that call's
        // return value.
        empty.Click += (_, _) => { Choice = WorkspaceReconciliationChoice.StartEmpty; DialogResult = false; };
        resume.Click += (_, _) => { Choice = WorkspaceReconciliationChoice.ContinuePreserved; DialogResult = true; };
        actions.Children.Add(empty);
        actions.Children.Add(resume);
        root.Children.Add(actions);
        Content = root;
    }
}
