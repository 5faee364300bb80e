/*
 * Handles GitHub Pull Request creation for the open Project, the modal pickers and prompts built
 * in code, the profile and workspace-root settings card, first-run storage setup, and the
 * conversation workspace actions (copy, export, regenerate). The Pull Request flow inspects the
 * repository, validates and parses the remote, and prompts for a title and base branch. It then
 * begins two explicit user actions and runs sign-in and creation under the token that
 * BeginOperation publishes in _active, completing both actions with the same outcome. The settings
 * buttons and the first-run dialog all route through ConfigureFinalStorage, which normalizes the
 * root, wraps Configure in an explicit action and refreshes the views. _active marks a running
 * operation, and _finalProductionExperienceConfigured keeps the chrome setup to one pass.
 */
namespace LanveLin.App;

using System.Diagnostics;
using System.Text.Json;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.IO.Compression;
using System.Security.Cryptography;
using LanveLin.Core;
using ActivityKind = LanveLin.Core.ActivityKind;

public partial class MainWindow
{
    /// <summary>
    /// Every early return sits before any explicit user action is begun, so a refused precondition
    /// never leaves an action without a SUCCESS or FAILED completion.
    /// </summary>
    private async void CreateGitHubPullRequest_Click(object sender, RoutedEventArgs e)
    {
        // Refuses while _active is set because this handler later takes its cancellation token
        // from _active, which BeginOperation fills for this run.
        if (_project is null || _finalGitHub is null || _active is not null)
        {
            Status.Text = "Open a GitHub-backed Project first.";
            return;
        }
        var config = EnsureGitHubProductRegistration();
        if (config is null)
        {
            Status.Text = "GitHub product registration is required.";
            return;
        }
        // Inspects the repository at the Project guard root; the current branch is required
        // because it becomes the head of the Pull Request.
        var git = new SyrinexGitService(_project.Guard.Root);
        var identity = await git.InspectAsync(CancellationToken.None);
        if (!identity.IsRepository || identity.RemoteUrl is null || identity.Branch is null)
        {
            Status.Text = "A GitHub remote and named branch are required.";
            return;
        }
        Uri validatedRemote;
        string[] segments;
        try
        {
            // ValidateGitHubRemote signals a rejected remote by throwing, and the message is
            // redacted before it reaches the status bar.
            validatedRemote = SyrinexGitService.ValidateGitHubRemote(identity.RemoteUrl);
        }
        catch (Exception ex)
        {
            Status.Text = OutputSecurityRedactor.Redact(ex.Message);
            return;
        }
        // Example: path "/octo/tools.git" trims to "octo/tools.git" and splits into ["octo",
        // "tools.git"]; fewer than two segments cannot name an owner and repository, and extra
        // segments are ignored.
        segments = validatedRemote.AbsolutePath.Trim('/').Split('/');
        if (segments.Length < 2)
        {
            Status.Text = "GitHub remote identity is invalid.";
            return;
        }
        var owner = segments[0];
        // Case-insensitive suffix strip: "tools.GIT" drops its last four characters through [..^4]
        // and becomes "tools".
        var repository = segments[1].EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? segments[1][..^4]
            : segments[1];
        // A null result means the prompt was cancelled or closed, which aborts silently; a blank
        // but confirmed title still passes, because only null is checked.
        var title = PromptForText("Create Pull Request", "Title", "SYRINEX reviewed changes");
        if (title is null) return;
        var baseBranch = PromptForText("Create Pull Request", "Base branch", "main");
        if (baseBranch is null) return;

        // Two separate approvals are taken: Git authority scoped to owner/repository at the
        // Project root, and network authority for github.com. Both are begun before BeginOperation
        // and are completed together with one shared outcome.
        var gitAction = BeginExplicitUserAction(
            AuthorityOperation.GitCommit,
            "github-pull-request",
            owner + "/" + repository,
            _project.Guard.Root,
            $"Create a GitHub Pull Request from {identity.Branch} to {baseBranch} for the active Project.");
        var network = BeginExplicitUserAction(
            AuthorityOperation.ConnectionsNetwork,
            "github-pull-request-network",
            "github.com",
            "network:github.com",
            "Use the protected GitHub connection to create the explicitly approved Pull Request.");
        BeginOperation("Creating GitHub Pull Request…");
        try
        {
            // The _active token is used here because BeginOperation above set _active. The earlier
            // check only ensured no other operation was running. Without a stored token the
            // device sign-in runs first, under the network approval already taken.
            await SignInToGitHubAsync(config, _active.Token);
            // The head is the branch found by inspection, and the base comes from the prompt; the
            // returned URL is opened only after both actions are marked SUCCESS.
            var url = await _finalGitHub.CreatePullRequestAsync(
                config,
                owner,
                repository,
                title,
                identity.Branch,
                baseBranch,
                "Created from the governed SYRINEX Project workspace.",
                _active.Token);
            CompleteExplicitUserAction(gitAction, "SUCCESS");
            CompleteExplicitUserAction(network, "SUCCESS");
            Status.Text = "Pull Request created.";
            OpenExternalUriWithAuthority(url, "Open the Pull Request created by the user-approved SYRINEX GitHub action.");
        }
        catch (Exception ex)
        {
            // Any exception from sign-in or creation, including cancellation through the operation
            // token, marks both actions FAILED and shows a redacted message.
            CompleteExplicitUserAction(gitAction, "FAILED");
            CompleteExplicitUserAction(network, "FAILED");
            Status.Text = "Pull Request creation failed: " + OutputSecurityRedactor.Redact(ex.Message);
        }
        finally
        {
            // Runs on every path after BeginOperation, pairing with it whatever the outcome.
            EndOperation();
        }
    }

    /// <summary>
    /// Returns the chosen repository, or null when the list is empty (no dialog is shown then),
    /// when Cancel or Esc is used, or when the window is closed.
    /// </summary>
    private SyrinexGitHubRepository? ChooseGitHubRepository(
        IReadOnlyList<SyrinexGitHubRepository> repositories)
    {
        if (repositories.Count == 0)
        {
            Status.Text = "No GitHub repositories are accessible to the installed SYRINEX GitHub App.";
            return null;
        }
        // Copies the owner's brushes so the dialog matches the current theme; Owner with
        // CenterOwner keeps it centred over this window while ShowDialog blocks.
        var dialog = new Window
        {
            Owner = this,
            Title = "Clone GitHub Project",
            Width = 620,
            Height = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = Background,
            Foreground = Foreground
        };
        var panel = new DockPanel { Margin = new Thickness(20) };
        var list = new ListBox
        {
            ItemsSource = repositories,
            DisplayMemberPath = nameof(SyrinexGitHubRepository.FullName)
        };
        DockPanel.SetDock(list, Dock.Top);
        panel.Children.Add(list);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };
        var ok = new Button { Content = "Clone", IsDefault = true, MinWidth = 90 };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        // Captured by the Clone handler and stays null unless Clone is pressed with an item
        // selected.
        SyrinexGitHubRepository? result = null;
        ok.Click += (_, _) =>
        {
            // Clone with nothing selected does nothing, so the dialog stays open.
            if (list.SelectedItem is not SyrinexGitHubRepository selected) return;
            result = selected;
            // Setting DialogResult closes a window shown with ShowDialog and lets the method
            // return result.
            dialog.DialogResult = true;
        };
        cancel.Click += (_, _) => dialog.DialogResult = false;
        dialog.Content = panel;
        dialog.ShowDialog();
        return result;
    }

    /// <summary>
    /// Modal single-line prompt that returns the trimmed text on Continue (possibly empty) and null
    /// on Cancel, Esc or window close; IsCancel binds Esc and IsDefault binds Enter.
    /// </summary>
    private string? PromptForText(string title, string label, string initial)
    {
        var dialog = new Window
        {
            Owner = this,
            Title = title,
            Width = 520,
            Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = Background,
            Foreground = Foreground
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Body(label));
        var input = new TextBox { Text = initial, Margin = new Thickness(0, 8, 0, 12) };
        panel.Children.Add(input);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };
        var ok = new Button { Content = "Continue", IsDefault = true, MinWidth = 90 };
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        panel.Children.Add(actions);
        string? result = null;
        ok.Click += (_, _) => { result = input.Text.Trim(); dialog.DialogResult = true; };
        cancel.Click += (_, _) => dialog.DialogResult = false;
        dialog.Content = panel;
        dialog.ShowDialog();
        return result;
    }

    /// <summary>
    /// Rebuilds the settings card and assigns the _settings* controls as fields, replacing any
    /// controls from an earlier build of the card.
    /// </summary>
    private UIElement BuildFinalProfileAndStorageSettings(LocalProfileState legacy)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("PROFILE & STORAGE", 18, true));
        panel.Children.Add(Body("Your SYRINEX profile is local. Email is optional. The workspace root controls data placement only; every Project remains separately governed by ProjectGuard."));
        // Prefers the stored profile when a store exists; otherwise it normalizes the legacy
        // display name and monogram with no email.
        var final = _finalProfileStore?.LoadOrDefault(legacy)
            ?? SyrinexFinalProfilePolicy.Normalize(legacy.DisplayName, legacy.AvatarMonogram, null);
        _settingsDisplayName = new TextBox { Text = final.DisplayName, MaxLength = 80, Margin = new Thickness(0, 8, 0, 4) };
        _settingsAvatar = new TextBox { Text = final.AvatarMonogram, MaxLength = 4, Margin = new Thickness(0, 6, 0, 4) };
        _settingsEmail = new TextBox { Text = final.Email ?? string.Empty, MaxLength = 254, Margin = new Thickness(0, 6, 0, 4) };
        _settingsStartup = new ComboBox { Margin = new Thickness(0, 6, 0, 8) };
        _settingsStartup.Items.Add("Open Home");
        _settingsStartup.Items.Add("Resume last workspace");
        // The order of the Items.Add calls must match this mapping: ResumeLastWorkspace selects
        // index 1, and any other legacy value shows "Open Home" at index 0.
        _settingsStartup.SelectedIndex = legacy.StartupBehavior == LocalStartupBehavior.ResumeLastWorkspace ? 1 : 0;
        panel.Children.Add(Body("Display name"));
        panel.Children.Add(_settingsDisplayName);
        panel.Children.Add(Body("Avatar initials / monogram"));
        panel.Children.Add(_settingsAvatar);
        panel.Children.Add(Body("Email (optional, local profile only)"));
        panel.Children.Add(_settingsEmail);
        panel.Children.Add(Body("Startup behavior"));
        panel.Children.Add(_settingsStartup);
        panel.Children.Add(StudioButton("Save local profile", SaveLocalProfile_Click));

        panel.Children.Add(new Separator { Margin = new Thickness(0, 14, 0, 12) });
        panel.Children.Add(Label("SOVEREIGN WORKSPACE ROOT", 16, true));
        // Comparing with true treats a null _finalStorage as not configured.
        if (_finalStorage?.IsConfigured == true)
        {
            panel.Children.Add(StateLine("Workspace root", _finalStorage.Layout.WorkspaceRoot));
            panel.Children.Add(Body("Projects, Models, Knowledge, Outputs, Evidence, Sourcepoints, Backups and Logs are placed below this root. Protected credentials/application state remain under the Windows user profile."));
        }
        else
        {
            panel.Children.Add(StateLine("Workspace root", "NOT CONFIGURED"));
            panel.Children.Add(Body("Choose a local folder, another drive or an available network/NAS path. Choosing a storage root never authorizes agents or Projects across that root."));
        }
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(StudioButton("Choose location", ChooseFinalStorage_Click));
        actions.Children.Add(StudioButton("Use recommended", UseRecommendedFinalStorage_Click));
        panel.Children.Add(actions);
        return WrapSettingsCard(panel);
    }

    private void ChooseFinalStorage_Click(object sender, RoutedEventArgs e)
    {
        // Both storage buttons do nothing without a storage service; the actual work and its error
        // handling live in ConfigureFinalStorage.
        if (_finalStorage is null) return;
        var dialog = new OpenFolderDialog { Title = "Choose SYRINEX workspace root", Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        ConfigureFinalStorage(dialog.FolderName);
    }

    private void UseRecommendedFinalStorage_Click(object sender, RoutedEventArgs e)
    {
        if (_finalStorage is null) return;
        ConfigureFinalStorage(SyrinexStoragePolicy.DefaultWorkspaceRoot());
    }

    /// <summary>
    /// Normalizes once before the action begins, so the recorded target and path are the same
    /// string that Configure receives. The views refresh only on success; a failure marks the
    /// action FAILED and shows a redacted reason.
    /// </summary>
    private void ConfigureFinalStorage(string root)
    {
        if (_finalStorage is null) return;
        var normalized = SyrinexStoragePolicy.NormalizeRoot(root);
        var action = BeginExplicitUserAction(
            AuthorityOperation.ConfigurationWrite,
            "syrinex-workspace-root",
            normalized,
            normalized,
            "Create/verify the explicitly selected SYRINEX data root. This does not grant Project or agent authority to the root.");
        try
        {
            var layout = _finalStorage.Configure(normalized);
            CompleteExplicitUserAction(action, "SUCCESS");
            Status.Text = "SYRINEX workspace root ready • " + layout.WorkspaceRoot;
            PublishActivity(ActivityKind.Configuration, ActivitySeverity.Information, "Workspace storage configured", "SYRINEX sovereign workspace root updated.");
            // Rebuilding the settings card makes it show the new root instead of NOT CONFIGURED.
            RefreshSettingsExperience();
            RenderIntelligenceStudio();
        }
        catch (Exception ex)
        {
            CompleteExplicitUserAction(action, "FAILED");
            Status.Text = "Storage configuration refused: " + OutputSecurityRedactor.Redact(ex.Message);
        }
    }

    /// <summary>
    /// Shown only while storage is unconfigured, which includes a null _finalStorage. Choose and
    /// recommend close the dialog only after a successful configure; with no storage service, only
    /// Set up later or the window's close button can dismiss it.
    /// </summary>
    private void RunFinalProductFirstRunIfNeeded()
    {
        if (_finalStorage?.IsConfigured == true) return;
        // Computed once, so the path shown in the card is exactly the path the recommend button
        // configures.
        var recommended = SyrinexStoragePolicy.DefaultWorkspaceRoot();
        var dialog = new Window
        {
            Owner = this,
            Title = "SYRINEX-AI • Storage setup",
            Width = 660,
            Height = 390,
            MinWidth = 580,
            MinHeight = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = Background,
            Foreground = Foreground
        };
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(Label("CHOOSE WHERE YOUR SYRINEX DATA LIVES", 22, true));
        panel.Children.Add(Body("Projects, Models, Knowledge, Outputs, Evidence, Sourcepoints, Backups and Logs use this workspace root. Protected app state and credentials remain separate. Storage never grants Project/agent authority."));
        panel.Children.Add(new Border
        {
            Margin = new Thickness(0, 18, 0, 14),
            Padding = new Thickness(14),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("Theme.Border"),
            CornerRadius = new CornerRadius(12),
            Child = new TextBlock { Text = "Recommended\n" + recommended, TextWrapping = TextWrapping.Wrap }
        });
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var later = new Button { Content = "Set up later", MinWidth = 110 };
        var choose = new Button { Content = "Choose location", MinWidth = 130 };
        var recommend = new Button { Content = "Use recommended", MinWidth = 140, IsDefault = true };
        actions.Children.Add(later);
        actions.Children.Add(choose);
        actions.Children.Add(recommend);
        panel.Children.Add(actions);

        later.Click += (_, _) =>
        {
            // Only this button records the deferral code; closing the window through its title bar
            // records nothing.
            _recoveryCodes.Add("FINAL_STORAGE_SETUP_DEFERRED");
            dialog.DialogResult = false;
        };
        choose.Click += (_, _) =>
        {
            var folder = new OpenFolderDialog { Title = "Choose SYRINEX workspace root", Multiselect = false };
            if (folder.ShowDialog() != true) return;
            ConfigureFinalStorage(folder.FolderName);
            // Checked after the call because ConfigureFinalStorage catches its own failures
            // instead of throwing; on failure the dialog stays open with the refusal in the status
            // bar.
            if (_finalStorage?.IsConfigured == true) dialog.DialogResult = true;
        };
        recommend.Click += (_, _) =>
        {
            ConfigureFinalStorage(recommended);
            if (_finalStorage?.IsConfigured == true) dialog.DialogResult = true;
        };
        dialog.Content = panel;
        dialog.ShowDialog();
    }

    /// <summary>
    /// The with-expression builds a copy of the appearance with ReducedMotion flipped, applies and
    /// persists it, and then rebuilds the settings so the toggle shows the new state.
    /// </summary>
    private void ToggleReducedMotionFinal_Click(object sender, RoutedEventArgs e)
    {
        ApplyAppearance(_appearance with
        {
            ReducedMotion = !_appearance.ReducedMotion
        }, persist: true);
        RefreshSettingsExperience();
    }
    /// <summary>
    /// The flag is set before any setup call, so a re-entrant or repeated call returns at once and
    /// the visibility handlers below are attached only once.
    /// </summary>
    private void ConfigureFinalProductionExperience()
    {
        if (_finalProductionExperienceConfigured) return;
        _finalProductionExperienceConfigured = true;
        WorkspaceSummary.Visibility = Visibility.Collapsed;
        FooterStatus.Visibility = Visibility.Collapsed;
        ConfigureProductionDiagnosticsSurface();

        ConfigureProjectKnowledgeWorkbench();
        ConfigureUnifiedEvidenceDiagnostics();
        // Each listed view reapplies the chrome whenever its visibility changes, so switching
        // surfaces updates the layout; the direct call after the loop covers the surface already
        // showing.
        foreach (var surface in new FrameworkElement[] { HomeView, WorkspaceView, ConversationsView, ProjectsView,
            KnowledgeView, ModelsView, ConnectionsView, AgentsView, ActivityView, PrivacyView, DiagnosticsView, SettingsView })
            surface.IsVisibleChanged += (_, _) => ApplyContextualChromeForCurrentSurface();
        ApplyContextualChromeForCurrentSurface();
    }
    private void ApplyContextualChromeForCurrentSurface()
    {
        // Does nothing before the one-time setup has run or while the root grid has fewer than
        // five columns.
        if (!_finalProductionExperienceConfigured || RootGrid.ColumnDefinitions.Count < 5) return;
        ApplyResponsiveLayout();
        ApplyHomeHeroTreatment();
        ApplyWave8PhysicalExperience();
    }
    /// <summary>
    /// Inserts an Auto action row between the two existing rows: rows 0 and 1 become 0 and 2, with
    /// the new row at 1. Requiring exactly two rows makes a second call a no-op, since the grid
    /// then has three.
    /// </summary>
    private void ConfigureWorkspaceWorkProductSurface()
    {
        if (WorkspaceView.RowDefinitions.Count != 2) return;
        WorkspaceView.RowDefinitions.Insert(1, new RowDefinition { Height = GridLength.Auto });
        // Moves the first element found in old row 1, the transcript area, down to row 2 so that
        // it sits below the new actions.
        var transcript = WorkspaceView.Children.OfType<FrameworkElement>().FirstOrDefault(x => Grid.GetRow(x) == 1);
        if (transcript is not null) Grid.SetRow(transcript, 2);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) };
        actions.Children.Add(NewDiagnosticsAction("Copy last response",
            (_, _) => CopyLastAssistantResponse()));
        actions.Children.Add(NewDiagnosticsAction("Copy all",
            (_, _) => CopyWorkProduct("Conversation", ConversationPlainText())));
        actions.Children.Add(NewDiagnosticsAction("Export TXT",
            (_, _) => ExportWorkProduct("Conversation", ConversationPlainText(), "txt")));
        actions.Children.Add(NewDiagnosticsAction("Export MD",
            (_, _) => ExportWorkProduct("Conversation", ConversationPlainText(), "md")));
        actions.Children.Add(NewDiagnosticsAction("Export JSON",
            (_, _) => ExportWorkProduct("Conversation", ExportConversationJson(), "json")));
        actions.Children.Add(NewDiagnosticsAction("Regenerate last",
            RegenerateLastResponse_Click));
        Grid.SetRow(actions, 1);
        WorkspaceView.Children.Add(actions);
    }
    /// <summary>
    /// Produces one line per transcript item: presentation items become "Sender • Body", other
    /// items use ToString, and a null item becomes an empty line.
    /// </summary>
    private string ConversationPlainText()
    {
        return string.Join(Environment.NewLine, Transcript.Items.Cast<object>()
            .Select(x => x is TranscriptPresentationItem item ? item.Sender + " • " + item.Body : x?.ToString() ?? string.Empty));
    }
    /// <summary>
    /// Finds the latest entry whose role is "assistant" in any casing; with no active conversation
    /// or no such entry it copies an empty string.
    /// </summary>
    private void CopyLastAssistantResponse()
    {
        var latest = _conversations.Active?.Entries.LastOrDefault(x =>
            x.Role.Equals("assistant", StringComparison.OrdinalIgnoreCase))?.Text;
        CopyWorkProduct("Last response", latest ?? string.Empty);
    }
    /// <summary>
    /// Example: entries [user A, assistant B, user C, assistant D] give lastUser = 2, retained =
    /// [A, B] and prompt C. The conversation is cut back to before C, and C is sent again through
    /// the normal send path.
    /// </summary>
    private void RegenerateLastResponse_Click(object sender, RoutedEventArgs e)
    {
        if (_active is not null)
        {
            Status.Text = "Regenerate is unavailable while another operation is active";
            return;
        }
        var record = _conversations.Active;
        if (record is null || record.Entries.Count == 0)
        {
            Status.Text = "No conversation turn is available to regenerate";
            return;
        }
        var entries = record.Entries.ToList();
        var lastUser = entries.FindLastIndex(x =>
            x.Role.Equals("user", StringComparison.OrdinalIgnoreCase));
        if (lastUser < 0)
        {
            Status.Text = "No user prompt is available to regenerate";
            return;
        }
        var prompt = entries[lastUser].Text;
        var retained = entries.Take(lastUser).ToArray();
        // Saved before the resend, so stored entries and the transcript both lack the old prompt
        // and its reply.
        _conversations.SaveEntries(record.Id, retained);
        // Rebuilds the in-memory history from at most the last 40 retained entries, so it matches
        // the truncated conversation.
        _history.Clear();
        foreach (var entry in retained.TakeLast(40))
            _history.Add(entry.Role, entry.Text);
        ReloadTranscriptFromActive();
        Prompt.Text = prompt;
        Prompt.CaretIndex = Prompt.Text.Length;
        // Calls the send handler directly with the prompt box filled, as if Send had been clicked;
        // the _active check above keeps this from running during another operation.
        RouteSendOrSetup_Click(SendButton, new RoutedEventArgs());
    }

}
