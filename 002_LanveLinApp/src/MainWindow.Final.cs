/*
 * Adds the window's final-product members: status labels, opening external https pages, local Git
 * commits, review and apply of proposed change sets, GitHub sign-in and clone, and the
 * connected-provider and managed-model sections. The Git, clone, import and qualify actions share
 * one shape. Each refuses while _active is set and opens an explicit user action, whose denial
 * arrives as OperationCanceledException. Each then calls BeginOperation before reading _active's
 * token, and finally closes the action as SUCCESS, CANCELLED or FAILED and calls EndOperation. A
 * proposed change set is held in _pendingChangeSet and shown in a panel in the Projects view, and
 * nothing is written until the user applies it. Exception text shown in Status is passed through
 * OutputSecurityRedactor first.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LanveLin.Core;

namespace LanveLin.App;

/// <summary>
/// Final-product members the views call: truth labels, the provider gateway, Git and GitHub,
/// change-set review, the connected and managed-model sections.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// State-store file for the saved GitHub App registration; load and save both pair it with the
    /// kind "github-registration".
    /// </summary>
    private const string GitHubRegistrationFile = "github-registration-v1.json";
    /// <summary>
    /// The change set awaiting review; null when none is pending, and kept after a denied or failed
    /// apply so the user can try again.
    /// </summary>
    private CodingChangeSet? _pendingChangeSet;
    /// <summary>
    /// Created once by ConfigureProjectKnowledgeWorkbench; while it is null, rendering a change set
    /// is skipped and applying one returns at once.
    /// </summary>
    private StackPanel? _projectChangeSetPanel;

    /// <summary>
    /// A new gateway is built on each call over the shared setup HttpClient.
    /// </summary>
    private ConnectedProviderGateway ProviderGateway(ConnectedProviderConfiguration provider) => new(_providerSetupHttpClient);

    /// <summary>
    /// Describes what leaves the machine on a connected route: the route plan's provider and model,
    /// the prompt, and the item of every source currently in context intake.
    /// </summary>
    private ExternalDataEgressManifest BuildExternalEgressManifest(string prompt, SyrinexRoutePlan route) =>
        ExternalDataEgressManifest.Create(route.ProviderId, route.ModelId, prompt, _contextIntake.Sources.Select(x => x.Item).ToArray());

    /// <summary>
    /// Before any generation only the startup time is shown, when known. Afterwards, 3 generations
    /// with 256 tokens at 42.17 tok/s and a 180.4 ms first delta give "3 generation(s) • last 256
    /// tokens at 42.2 tok/s • first delta 180 ms". Invariant culture keeps the decimal point fixed,
    /// and a missing first delta prints 0 ms.
    /// </summary>
    private static string RuntimePerformanceSummary(RuntimePerformance performance) => performance.Generations == 0
        ? "no generation yet" + (performance.Startup is { } startup ? $" • startup {startup.TotalSeconds:0.0} s" : string.Empty)
        : string.Create(CultureInfo.InvariantCulture, $"{performance.Generations} generation(s) • last {performance.CompletionTokens} tokens at {performance.TokensPerSecond:0.0} tok/s • first delta {performance.FirstDelta?.TotalMilliseconds ?? 0:0} ms");

    /// <summary>
    /// Each label is computed from current window state at the moment of the call; nothing is
    /// cached.
    /// </summary>
    private SyrinexFinalProductTruthSnapshot CaptureFinalProductTruth()
    {
        // Only providers in the Enabled lifecycle state are counted.
        var enabled = ConnectedProviders.Items.Count(x => x.State == ConnectedProviderLifecycleState.Enabled);
        // The project label looks only for a .git folder directly in the project root, so a
        // project inside a subfolder of a repository reads NO GIT; the updates label is fixed.
        return new SyrinexFinalProductTruthSnapshot(
            _finalStorage?.IsConfigured == true ? "STORAGE READY" : "STORAGE NOT CONFIGURED",
            "LOCAL AI " + LocalIntelligenceCustomerLabel(CaptureProductTruth()),
            enabled == 0 ? "NO CONNECTED PROVIDER" : $"{enabled} CONNECTED",
            _project is null ? "NO PROJECT" : Directory.Exists(Path.Combine(_project.Guard.Root, ".git")) ? "GIT REPOSITORY" : "NO GIT",
            _agentWorkPresence is null ? "IDLE" : AgentWorkPresenceLabel,
            _finalSessionArtifacts.Count == 0 ? "NO ARTIFACTS" : $"{_finalSessionArtifacts.Count} ARTIFACT(S)",
            "MANUAL UPDATES");
    }

    /// <summary>Opens an https address in the user's browser as an approved network action.</summary>
    private void OpenExternalUriWithAuthority(Uri url, string reason)
    {
        // Any scheme but https is refused before the user action is begun.
        if (url.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("EXTERNAL_URI_NOT_HTTPS");
        // The target is the full address and the scope is "network:" plus the host. This call sits
        // outside the try, so a denial reaches the caller unchanged.
        var action = BeginExplicitUserAction(AuthorityOperation.ConnectionsNetwork, "external-uri", url.AbsoluteUri, "network:" + url.Host, reason);
        try
        {
            // UseShellExecute hands the address to the shell, which opens it with the default
            // browser.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            CompleteExplicitUserAction(action, "SUCCESS");
        }
        catch
        {
            // The action is closed as FAILED and the exception rethrown, so the caller still sees
            // why the start failed.
            CompleteExplicitUserAction(action, "FAILED");
            throw;
        }
    }

    /// <summary>Only a local commit on the current branch is offered; branch and push stay unset.</summary>
    private async Task MutateProjectGitAsync(SyrinexGitMutationKind kind, string? branch, string message, bool push, string author, string email)
    {
        // Branch must be null and push false; a request naming either gets the same refusal as a
        // missing project or a running operation.
        if (_project is null || _active is not null || branch is not null || push)
        {
            Status.Text = "Open a Project and finish the active operation before committing.";
            return;
        }
        var root = _project.Guard.Root;
        (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset At) action;
        // The author's name goes into the approval reason. A denial returns before BeginOperation,
        // so there is no operation state to undo.
        try { action = BeginExplicitUserAction(AuthorityOperation.GitCommit, "project-git-commit", root, root, "Commit the staged changes of the active Project as " + author + "."); }
        catch (OperationCanceledException) { Status.Text = "Commit denied"; return; }
        // The Git call below reads _active!.Token, relying on BeginOperation to have set _active.
        BeginOperation("Committing staged changes…");
        try
        {
            // The service is bound to the project root captured above, so switching projects
            // mid-call does not change the target.
            await new SyrinexGitService(root).MutateAsync(kind, message, author, email, _active!.Token);
            CompleteExplicitUserAction(action, "SUCCESS");
            Status.Text = "Staged changes committed";
            PublishActivity(ActivityKind.Project, ActivitySeverity.Success, "Commit created", "Staged changes were committed in the active Project.");
        }
        catch (OperationCanceledException) { CompleteExplicitUserAction(action, "CANCELLED"); Status.Text = "Commit cancelled"; }
        catch (Exception ex) { CompleteExplicitUserAction(action, "FAILED"); Status.Text = "Commit failed: " + OutputSecurityRedactor.Redact(ex.Message); }
        finally { EndOperation(); }
    }

    /// <summary>
    /// Runs once: it returns when the panel already exists, and does nothing when ProjectsView is
    /// not a DockPanel.
    /// </summary>
    private void ConfigureProjectKnowledgeWorkbench()
    {
        if (_projectChangeSetPanel is not null || ProjectsView is not DockPanel projects) return;
        _projectChangeSetPanel = new StackPanel { Visibility = Visibility.Collapsed };
        DockPanel.SetDock(_projectChangeSetPanel, Dock.Bottom);
        // Inserted at index 0 so the DockPanel's existing last child stays the one that fills the
        // remaining space.
        projects.Children.Insert(0, _projectChangeSetPanel);
    }

    /// <summary>The change set is kept for the user to review in Projects; nothing is written.</summary>
    private void SetPendingProjectChangeSet(CodingChangeSet changeSet)
    {
        // Stored before the panel check, so a new set replaces any earlier one even when nothing
        // can be shown.
        _pendingChangeSet = changeSet;
        if (_projectChangeSetPanel is null) return;
        // Clearing first makes a new set replace the earlier rendering instead of stacking below
        // it.
        _projectChangeSetPanel.Children.Clear();
        _projectChangeSetPanel.Visibility = Visibility.Visible;
        _projectChangeSetPanel.Children.Add(Label($"CHANGE SET FOR REVIEW • {changeSet.Files.Count} file(s) • {changeSet.ProviderId} / {changeSet.ModelId}", 14, true));
        foreach (var file in changeSet.Files)
        {
            _projectChangeSetPanel.Children.Add(Mono(file.RelativePath));
            // Read-only and capped at 180 units high with its own scroll bar, so a large file
            // cannot stretch the panel.
            _projectChangeSetPanel.Children.Add(new TextBox { Text = file.ProposedContent, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        _projectChangeSetPanel.Children.Add(StudioButton("Apply change set", (_, _) => ApplyPendingProjectChangeSet()));
        // Discarding drops the set and hides the panel without touching any file.
        _projectChangeSetPanel.Children.Add(StudioButton("Discard change set", (_, _) => { _pendingChangeSet = null; _projectChangeSetPanel.Children.Clear(); _projectChangeSetPanel.Visibility = Visibility.Collapsed; }));
    }

    /// <summary>
    /// Writes the reviewed change set into the project it was made for, each file under its own
    /// ProjectGuard approval and receipt; a denial or failure stops the apply and keeps the set.
    /// </summary>
    private void ApplyPendingProjectChangeSet()
    {
        // Returns silently with no pending set, while another operation runs, or before the panel
        // exists.
        if (_pendingChangeSet is not { } changeSet || _active is not null || _projectChangeSetPanel is null) return;
        // Roots are compared case-insensitively, so the same folder in different letter case still
        // matches; any other open project stops the apply.
        if (_project is null || !string.Equals(_project.Guard.Root, changeSet.ProjectRoot, StringComparison.OrdinalIgnoreCase))
        {
            Status.Text = "Open the Project this change set was made for before applying it.";
            return;
        }
        // Files are written one at a time in list order. When the apply stops partway, the files
        // already written stay written and the whole set stays pending.
        foreach (var file in changeSet.Files)
        {
            (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset At)? action = null;
            try
            {
                // If resolving the path throws, action is still null and no action is closed.
                var target = _project.Guard.ResolveInside(file.RelativePath);
                // Replace is requested when the file already exists and Create otherwise, so the
                // approval shows whether content will be overwritten.
                action = BeginExplicitUserAction(File.Exists(target) ? AuthorityOperation.Replace : AuthorityOperation.Create, "project-change-file", target, _project.Guard.Root,
                    "Write the reviewed proposed content of " + file.RelativePath + " into the active Project.");
                // Parent folders are created first so a file in a new subfolder can be written.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllText(target, file.ProposedContent);
                CompleteExplicitUserAction(action.Value, "SUCCESS");
            }
            catch (OperationCanceledException) { Status.Text = "Change set apply denied at " + file.RelativePath + "; the set stays for review."; return; }
            catch (Exception ex)
            {
                // Only an action that was actually begun is closed as FAILED.
                if (action is not null) CompleteExplicitUserAction(action.Value, "FAILED");
                Status.Text = "Change set apply stopped at " + file.RelativePath + ": " + OutputSecurityRedactor.Redact(ex.Message);
                return;
            }
        }
        // Reached only when every file was written: the set is cleared and the panel hidden.
        _pendingChangeSet = null; _projectChangeSetPanel.Children.Clear(); _projectChangeSetPanel.Visibility = Visibility.Collapsed;
        ShowProjectSnapshot(_project);
        Status.Text = $"Change set applied • {changeSet.Files.Count} file(s) written";
        PublishActivity(ActivityKind.Project, ActivitySeverity.Success, "Change set applied", $"{changeSet.Files.Count} reviewed file(s) were written into the Project.");
    }

    /// <summary>Opens the section the profile's startup behaviour names.</summary>
    private void ConfigureFinalProductBlockB()
    {
        // Chat opens only when the profile resumes the last workspace and a conversation is
        // active; otherwise the current section stays.
        if (LoadLocalProfile().StartupBehavior == LocalStartupBehavior.ResumeLastWorkspace && _activeConversationId is not null)
            ShowSection(ProductSection.Chat);
    }

    /// <summary>
    /// The GitHub App SYRINEX signs in through is a setting: asked for once, then kept with its
    /// base addresses in the state folder.
    /// </summary>
    private SyrinexGitHubRegistration? EnsureGitHubProductRegistration()
    {
        // The same validator is used on load and save, so a stored registration without a client
        // ID is rejected.
        Func<SyrinexGitHubRegistration, string?> validator = x => string.IsNullOrWhiteSpace(x.ClientId) ? "GITHUB_REGISTRATION_INVALID" : null;
        var stored = _stateStore.Load(GitHubRegistrationFile, "github-registration", validator);
        // A valid stored registration is returned without prompting again.
        if (stored.Value is not null) return stored.Value;
        var clientId = PromptForText("GitHub", "Client ID of the SYRINEX GitHub App", string.Empty);
        // Empty or whitespace input cancels, and nothing is saved.
        if (string.IsNullOrWhiteSpace(clientId)) return null;
        var registration = new SyrinexGitHubRegistration(clientId);
        _stateStore.Save(GitHubRegistrationFile, "github-registration", registration, validator);
        return registration;
    }

    private async Task SignInToGitHubAsync(SyrinexGitHubRegistration config, CancellationToken ct)
    {
        // A token already in the vault under the registration's reference skips the device flow
        // entirely.
        if (await _providerCredentialVault.ExistsAsync(config.TokenReference, ct)) return;
        var code = await _finalGitHub!.StartDeviceFlowAsync(config, ct);
        // The code is shown in a modal box before the browser opens, so the user has it at hand on
        // the verification page.
        MessageBox.Show(this, $"Enter the code {code.UserCode} at {code.VerificationUri} to sign SYRINEX in to GitHub.", "GitHub sign-in", MessageBoxButton.OK, MessageBoxImage.Information);
        // Opening the page is an approved network action of its own, separate from the caller's.
        OpenExternalUriWithAuthority(code.VerificationUri, "Open the GitHub device sign-in page for the code SYRINEX showed.");
        var session = await _finalGitHub.CompleteDeviceFlowAsync(config, code, ct);
        PublishActivity(ActivityKind.Connection, ActivitySeverity.Success, "GitHub signed in", "Signed in as " + session.Login + ".");
    }

    /// <summary>
    /// An event handler, hence async void. Every exception after BeginOperation is caught, so none
    /// escapes the handler from that point.
    /// </summary>
    private async void CloneGitHubProject_Click(object sender, RoutedEventArgs e)
    {
        // Configured storage is required because the clone lands in its Projects folder.
        if (_finalGitHub is null || _finalStorage?.IsConfigured != true || _active is not null)
        {
            Status.Text = "Choose SYRINEX storage in Settings and finish the active operation first.";
            return;
        }
        var config = EnsureGitHubProductRegistration();
        if (config is null) return;
        (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset At) network;
        // One network approval covers signing in, listing and cloning.
        try { network = BeginExplicitUserAction(AuthorityOperation.ConnectionsNetwork, "github-clone-network", "github.com", "network:github.com", "Sign in to GitHub, list your repositories and clone the one you choose."); }
        catch (OperationCanceledException) { Status.Text = "GitHub access denied"; return; }
        BeginOperation("Connecting to GitHub…");
        try
        {
            await SignInToGitHubAsync(config, _active!.Token);
            var repository = ChooseGitHubRepository(await _finalGitHub.ListRepositoriesAsync(config, _active.Token));
            // Picking no repository closes the action as CANCELLED; finally still ends the
            // operation.
            if (repository is null) { CompleteExplicitUserAction(network, "CANCELLED"); return; }
            var path = await _finalGitHub.CloneAsync(config, repository, _finalStorage!.Layout.Projects, _active.Token);
            CompleteExplicitUserAction(network, "SUCCESS");
            // The cloned path is then opened as the active project.
            ConnectProject(path, true);
        }
        catch (OperationCanceledException) { CompleteExplicitUserAction(network, "CANCELLED"); Status.Text = "GitHub clone cancelled"; }
        catch (Exception ex) { CompleteExplicitUserAction(network, "FAILED"); Status.Text = "GitHub clone failed: " + OutputSecurityRedactor.Redact(ex.Message); }
        finally { EndOperation(); }
    }

    /// <summary>The roles each connected provider has proved, the image route, then the provider studio.</summary>
    private void AppendFinalConnectedExperience(StackPanel host)
    {
        var card = NewCard();
        var stack = new StackPanel();
        stack.Children.Add(Label("QUALIFIED CONNECTED CAPABILITIES", 16, true));
        // A missing capability source is treated as an empty list, which shows the notice below.
        var capabilities = _finalConnectedCapabilities?.Items ?? [];
        if (capabilities.Count == 0) stack.Children.Add(Body("No connected provider has passed a capability fixture yet."));
        foreach (var capability in capabilities)
            stack.Children.Add(Body($"{capability.ProviderId} / {capability.ModelId} • {string.Join(", ", capability.Roles)}"));
        var image = _finalImageRoutes?.Load();
        // A null image route reads NOT QUALIFIED.
        stack.Children.Add(StateLine("Image route", image is null ? "NOT QUALIFIED" : image.ProviderId + " / " + image.ImageModelId));
        card.Child = stack;
        host.Children.Add(card);
        AppendConnectedProviderStudio(host);
    }

    /// <summary>Managed local models: import a GGUF, then qualify it through the runtime and role probes.</summary>
    private void AppendFinalIntelligenceHub(StackPanel host)
    {
        // Without the hub the whole section is left out.
        if (_finalIntelligenceHub is null) return;
        host.Children.Add(SectionHeader("MANAGED LOCAL MODELS", "Import another local GGUF model. It becomes a route only after the pinned runtime loads it and it passes every role fixture."));
        foreach (var model in _finalIntelligenceHub.ManagedModels)
        {
            var card = NewCard();
            var stack = new StackPanel();
            stack.Children.Add(Label(model.DisplayName + " • " + model.Stage.ToString().ToUpperInvariant(), 16, true));
            stack.Children.Add(Mono(model.ModelId));
            stack.Children.Add(Body(model.Detail));
            // Every model not at RuntimeProven gets a Qualify button bound to its own model ID.
            if (model.Stage != SyrinexManagedModelStage.RuntimeProven)
                stack.Children.Add(StudioButton("Qualify", async (_, _) => await QualifyManagedModelAsync(model.ModelId)));
            card.Child = stack;
            host.Children.Add(card);
        }
        host.Children.Add(StudioButton("Import managed GGUF", async (_, _) => await ImportManagedModelAsync()));
    }

    private async Task ImportManagedModelAsync()
    {
        // Returns silently while an operation runs or when the hub is absent.
        if (_active is not null || _finalIntelligenceHub is null) return;
        var dialog = new OpenFileDialog { Filter = "GGUF model|*.gguf", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        var name = PromptForText("Import managed model", "Display name", Path.GetFileNameWithoutExtension(dialog.FileName));
        if (string.IsNullOrWhiteSpace(name)) return;
        // Every import gets the same profile: the chosen name, a fixed licence text, chat
        // capability and three fixed roles.
        var profile = new ManagedImportProfile(name, "User supplied", ModelCapability.Chat,
            [SyrinexCapabilityRole.ResearchInterpretation, SyrinexCapabilityRole.ExecutableCodingPatch, SyrinexCapabilityRole.CodeReview]);
        // The full path makes the approval and the import name the same file.
        var source = Path.GetFullPath(dialog.FileName);
        (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset At) action;
        // The target is the chosen file and the scope is the model root; a denial returns before
        // any copy starts.
        try { action = BeginExplicitUserAction(AuthorityOperation.ModelArtifactWrite, "managed-model-import", source, SafeStore.ModelRoot, "Copy the selected GGUF model into the SYRINEX model store and verify the copy."); }
        catch (OperationCanceledException) { Status.Text = "Model import denied"; return; }
        BeginOperation("Importing managed model…");
        try
        {
            var imported = await _finalIntelligenceHub.ImportAsync(source, profile.DisplayName, profile.License, profile.Capabilities, profile.Roles, _active!.Token);
            CompleteExplicitUserAction(action, "SUCCESS");
            Status.Text = imported.DisplayName + " imported • qualify it before use";
        }
        catch (OperationCanceledException) { CompleteExplicitUserAction(action, "CANCELLED"); Status.Text = "Model import cancelled"; }
        catch (Exception ex) { CompleteExplicitUserAction(action, "FAILED"); Status.Text = "Model import refused: " + OutputSecurityRedactor.Redact(ex.Message); }
        finally { EndOperation(); RenderIntelligenceStudio(); }
    }

    private async Task QualifyManagedModelAsync(string modelId)
    {
        if (_active is not null || _finalIntelligenceHub is null) return;
        (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset At)? process = null, network = null;
        try { (process, network) = BeginLocalAiRuntimeSessionActions(); }
        catch (OperationCanceledException) { Status.Text = "Model qualification denied"; return; }
        BeginOperation("Qualifying managed model…");
        // Starts as FAILED, so any exception that is not a cancellation is recorded as a failure
        // in finally.
        var outcome = "FAILED";
        try
        {
            // The runtime executable is expected in a runtime folder beside the application.
            var exe = Path.Combine(AppContext.BaseDirectory, "runtime", "llama-server.exe");
            // The probes start their own server on the chat runtime's port, so a chat runtime left
            // running by an earlier turn is stopped first.
            await _gateway.StopAsync();
            // Both probes share the same executable and port.
            var model = await _finalIntelligenceHub.QualifyAsync(modelId, new ManagedModelRuntimeProbe(exe, _port), new ManagedModelRoleProbe(exe, _port), _active!.Token);
            outcome = "SUCCESS";
            Status.Text = model.DisplayName + " • " + model.Stage.ToString().ToUpperInvariant();
        }
        catch (OperationCanceledException) { outcome = "CANCELLED"; Status.Text = "Model qualification cancelled"; }
        catch (Exception ex) { Status.Text = "Model qualification failed: " + OutputSecurityRedactor.Redact(ex.Message); }
        finally
        {
            // Both actions are closed with the same outcome.
            CompleteExplicitUserAction(network!.Value, outcome);
            CompleteExplicitUserAction(process!.Value, outcome);
            EndOperation();
            RenderIntelligenceStudio();
            // Runs in finally so the studio and route selector are redrawn whatever the outcome.
            RefreshRouteSelector();
        }
    }
}
