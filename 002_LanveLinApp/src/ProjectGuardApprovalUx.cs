/*
 * Shows modal approval prompts for guarded operations and turns a button press into a
 * ProjectGuardConsentChoice. RequiresVisibleApproval classifies the operations. Confirm rejects
 * any operation that needs no prompt, builds the text through ProjectGuardConsumerPolicy.Describe
 * and hands it to ShowConsent. ConfirmLocalAiSession merges a runtime launch and a loopback
 * connect into one prompt that also offers a session-wide allow. ShowConsent builds the window in
 * code, blocks in ShowDialog, and returns Denied unless an allow button was pressed.
 */
using LanveLin.Core;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace LanveLin.App;

internal static class ProjectGuardApprovalUx
{
    /// <summary>
    /// Application exit and start skip the prompt, and every other named operation requires it. Any
    /// enum value not named here throws InvalidDataException, so an operation must be classified
    /// here before Confirm can handle it.
    /// </summary>
    public static bool RequiresVisibleApproval(AuthorityOperation operation) => operation switch
    {
        AuthorityOperation.AppExit or AuthorityOperation.ApplicationStart => false,
        AuthorityOperation.PurposeInitialize or AuthorityOperation.ProjectInitialize
            or AuthorityOperation.ProjectImport or AuthorityOperation.ProjectExport or AuthorityOperation.ProjectReplace
            or AuthorityOperation.ProjectDelete
            or AuthorityOperation.LocalStateCreate or AuthorityOperation.LocalStateCommit or AuthorityOperation.LocalStateDelete
            or AuthorityOperation.EvidenceCreate or AuthorityOperation.EvidenceRead
            or AuthorityOperation.KnowledgePackageRead or AuthorityOperation.KnowledgePackageWrite
            or AuthorityOperation.ModelFileRead or AuthorityOperation.ModelCacheWrite or AuthorityOperation.ModelDownload
            or AuthorityOperation.ModelActivate or AuthorityOperation.ModelRuntimeLaunch or AuthorityOperation.ModelLoopbackConnect
            or AuthorityOperation.Read
            or AuthorityOperation.ModelArtifactReplace
            or AuthorityOperation.ProjectGitInspect
            or AuthorityOperation.GitCommit
            or AuthorityOperation.NetworkEgress
            or AuthorityOperation.ConfigurationWrite
            or AuthorityOperation.DocumentImport or AuthorityOperation.DocumentExport or AuthorityOperation.DocumentDelete => true,
        _ => throw new InvalidDataException("PROJECTGUARD_OPERATION_UNCLASSIFIED")
    };

    public static ProjectGuardConsentChoice Confirm(Window owner, AuthorityRequest request)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(request);
        // Calling Confirm for AppExit or ApplicationStart throws instead of showing a prompt.
        // Unclassified operations have already thrown from RequiresVisibleApproval.
        if (!RequiresVisibleApproval(request.Operation))
        {
            throw new InvalidOperationException("PROJECTGUARD_VISIBLE_APPROVAL_NOT_REQUIRED");
        }
        return ShowConsent(owner, ProjectGuardConsumerPolicy.Describe(request));
    }

    public static ProjectGuardConsentChoice ConfirmLocalAiSession(
        Window owner, AuthorityRequest processRequest, AuthorityRequest loopbackRequest)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(processRequest);
        ArgumentNullException.ThrowIfNull(loopbackRequest);
        // Both requests must pass the policy's session check and be exactly the runtime-launch and
        // loopback-connect pair, in that argument order. Swapped arguments fail the check.
        if (!ProjectGuardConsumerPolicy.IsSessionEligible(processRequest)
            || !ProjectGuardConsumerPolicy.IsSessionEligible(loopbackRequest)
            || processRequest.Operation != AuthorityOperation.ModelRuntimeLaunch
            || loopbackRequest.Operation != AuthorityOperation.ModelLoopbackConnect)
        {
            throw new InvalidDataException("PROJECTGUARD_LOCAL_AI_SESSION_REQUEST_INVALID");
        }
        // The technical details of both requests are joined with a blank line between them, so the
        // expander shows the launch details first, then the loopback details.
        var details = string.Join(
            Environment.NewLine + Environment.NewLine,
            ProjectGuardConsumerPolicy.Describe(processRequest).TechnicalDetails,
            ProjectGuardConsumerPolicy.Describe(loopbackRequest).TechnicalDetails);
        // SessionEligible is set to true here, which adds the Allow for session button and makes
        // it the default. The single choice returned applies to both requests.
        return ShowConsent(owner, new ProjectGuardConsumerPrompt(
            "Use SYRINEX local AI?",
            "SYRINEX needs to use its local AI engine on this computer.",
            "This starts the pinned local runtime and communicates with it only through the authenticated loopback endpoint on this device. No external AI provider is contacted by these two local actions.",
            details,
            SessionEligible: true));
    }

    private static ProjectGuardConsentChoice ShowConsent(Window owner, ProjectGuardConsumerPrompt prompt)
    {
        // choice starts as Denied, so any close that bypasses the allow buttons, such as the
        // title-bar close button, returns Denied. The click handlers write this captured local
        // before ShowDialog returns.
        var choice = ProjectGuardConsentChoice.Denied;
        // The prompt copies the owner's brushes so it matches the calling window. SizeToContent
        // lets the height follow the text, kept between 280 and 720.
        var dialog = new Window
        {
            Owner = owner,
            Title = "SYRINEX ProjectGuard",
            Width = 560,
            SizeToContent = SizeToContent.Height,
            MinHeight = 280,
            MaxHeight = 720,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = owner.Background,
            Foreground = owner.Foreground
        };
        var content = new StackPanel { Margin = new Thickness(22) };
        content.Children.Add(new TextBlock
        {
            Text = prompt.Title,
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = prompt.Summary,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = prompt.Detail,
            Opacity = 0.82,
            Margin = new Thickness(0, 0, 0, 14),
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new Expander
        {
            Header = "Technical details",
            IsExpanded = false,
            Margin = new Thickness(0, 0, 0, 18),
            Content = new TextBlock
            {
                Text = prompt.TechnicalDetails,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8)
            }
        });
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // IsCancel makes the Escape key press this button, so Escape also yields Denied.
        var cancel = new Button { Content = "Cancel", MinWidth = 96, IsCancel = true };
        cancel.Click += (_, _) =>
        {
            choice = ProjectGuardConsentChoice.Denied;
            dialog.DialogResult = false;
        };
        actions.Children.Add(cancel);
        var allowOnce = new Button { Content = "Allow once", MinWidth = 112 };
        // Setting DialogResult on the modal window closes it, which ends the ShowDialog call
        // below.
        allowOnce.Click += (_, _) =>
        {
            choice = ProjectGuardConsentChoice.AllowOnce;
            dialog.DialogResult = true;
        };
        actions.Children.Add(allowOnce);
        // Enter triggers the session button when it is offered and Allow once otherwise. Cancel is
        // never the default button.
        if (prompt.SessionEligible)
        {
            var allowSession = new Button
            {
                Content = "Allow for session",
                MinWidth = 132,
                IsDefault = true
            };
            allowSession.Click += (_, _) =>
            {
                choice = ProjectGuardConsentChoice.AllowSession;
                dialog.DialogResult = true;
            };
            actions.Children.Add(allowSession);
        }
        else
        {
            allowOnce.IsDefault = true;
        }
        content.Children.Add(actions);
        dialog.Content = content;
        // This blocks until a handler sets DialogResult or the window is closed. Only then is
        // choice returned.
        dialog.ShowDialog();
        return choice;
    }
}
