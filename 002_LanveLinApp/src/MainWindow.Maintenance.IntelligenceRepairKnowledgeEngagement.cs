/*
 * Runs several main-window actions: a guarded read-only Git status read, the intelligence studio
 * panel, registration of a user-picked GGUF file by its SHA-256 identity, local AI readiness and
 * health reporting, a local AI repair pass, and first-run onboarding. User-initiated actions that
 * touch guarded resources open an authority record with BeginExplicitUserAction and close it with
 * CompleteExplicitUserAction and an outcome string. Long work runs between BeginOperation and
 * EndOperation, using the _active token. The cached _packagedRuntimeClosureValid flag is shared by
 * readiness capture and repair: repair always recomputes it, and readiness capture reuses it
 * unless asked to refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LanveLin.Core;
using Microsoft.Win32;
namespace LanveLin.App;
public partial class MainWindow
{
	/// <summary>
	/// Reads Git status for the connected project under an explicit authority grant and shows the
	/// output in ProjectPreview. The completed flag stops an action that was already recorded as
	/// SUCCESS from being recorded again as CANCELLED or FAILED if a later step throws. A null
	/// action means the authority request itself threw, so no completion is recorded.
	/// </summary>
	private async void GitStatusGuardedProduct_Click(object sender, RoutedEventArgs e)
	{
		if (_project is null) { Status.Text = "Connect a project first"; return; }
		(AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset UsedAtUtc)? action = null;
		var completed = false;
		try
		{
			var root = _project.Guard.Root;
			action = BeginExplicitUserAction(AuthorityOperation.ReadGitMetadata, "git-project", root, root, "Read bounded Git status for the connected project.");
			BeginOperation("Reading Git status…");
			ProjectPreview.Text = await _project.GitReadAsync("status", _active!.Token);
			CompleteExplicitUserAction(action.Value, "SUCCESS");
			completed = true;
			Status.Text = "Read-only Git status complete";
		}
		catch (OperationCanceledException)
		{
			if (!completed && action is not null) CompleteExplicitUserAction(action.Value, "CANCELLED");
			Status.Text = "Git inspection denied or cancelled";
		}
		catch (Exception ex)
		{
			if (!completed && action is not null) CompleteExplicitUserAction(action.Value, "FAILED");
			ProjectPreview.Text = DiagnosticRedactor.Redact(ex.Message); Status.Text = "Git inspection refused";
		}
		finally { if (_active is not null) EndOperation(); else RefreshAll(); }
	}
	/// <summary>
	/// Builds the studio only once; the flag makes repeated calls do nothing. After that, the panel
	/// is rebuilt each time ModelsView becomes visible, so it reflects the current projection.
	/// </summary>
	private void ConfigureIntelligenceStudio()
	{
		if (_intelligenceStudioConfigured) return;
		_intelligenceStudioConfigured = true;
		_intelligenceStudio = new IntelligenceStudioLifecycle(_intelligencePlatform);
		_intelligenceStudioHost = new StackPanel();
		ModelsView.Content = _intelligenceStudioHost;
		ModelsView.IsVisibleChanged += (_, _) => { if (ModelsView.IsVisible) RenderIntelligenceStudio(); };
		RenderIntelligenceStudio();
	}
	/// <summary>
	/// Clears the host and rebuilds every section from a fresh projection in this order: health,
	/// actions, hub, local models, routing, research candidates, runtimes. Nothing is updated in
	/// place, so any call gives a full redraw.
	/// </summary>
	private void RenderIntelligenceStudio()
	{
		if (_intelligenceStudioHost is null) return;
		var projection = CurrentIntelligenceProjection();
		var host = _intelligenceStudioHost;
		host.Children.Clear();
		host.Children.Add(SectionHeader("INTELLIGENCE", "SYRINEX routes by capability. Private local intelligence is the default; connected providers remain optional and user-controlled."));
		AppendLocalAiHealth(host);
		var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
		actions.Children.Add(StudioButton("Set up Qwen", ModelsProduct_Click));
		actions.Children.Add(StudioButton("Register local GGUF", RegisterLocalGguf_Click));
		actions.Children.Add(StudioButton("Save registry", (_, _) => SaveIntelligencePlatform()));
		actions.Children.Add(StudioButton("Connections", (_, _) => ShowSection(ProductSection.Integrations)));
		actions.Children.Add(StudioButton("Refresh", (_, _) => RefreshIntelligenceAndConnections()));
		host.Children.Add(actions);
		AppendFinalIntelligenceHub(host);
		host.Children.Add(SectionHeader("LOCAL MODELS", "Local model identities are shown separately from the runtime that executes them and the provider contract that exposes them."));
		foreach (var model in projection.LocalModels)
		{
			var card = NewCard(); var stack = new StackPanel();
			var top = new Grid(); top.ColumnDefinitions.Add(new ColumnDefinition()); top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			// State colour: READY maps to success, HELD maps to orange, and any other state maps
			// to secondary text.
			top.Children.Add(Label(model.DisplayName, 17, true)); var state = Label(model.State, 11, true); state.SetResourceReference(TextBlock.ForegroundProperty, model.State == "READY" ? "Theme.Success" : model.State == "HELD" ? "Theme.Orange" : "Theme.TextSecondary"); Grid.SetColumn(state, 1); top.Children.Add(state);
			stack.Children.Add(top); stack.Children.Add(Mono(model.Id));
			// Capabilities are sorted so the card text is the same from one render to the next.
			stack.Children.Add(Body(model.Role + " • capabilities " + string.Join(", ", model.Capabilities.OrderBy(static x => x))));
			stack.Children.Add(Body("Provider: " + model.ProviderId));
			stack.Children.Add(Body(model.Detail)); card.Child = stack; host.Children.Add(card);
		}
		host.Children.Add(SectionHeader("ROUTING", "Hard constraints filter candidates first. SYRINEX then makes a deterministic eligible-route decision; no silent cloud fallback is permitted."));
		var route = projection.DefaultGeneralRoute;
		var routeCard = NewCard(); var routeStack = new StackPanel();
		routeStack.Children.Add(Label("GENERAL REASONING • LOCAL ONLY", 17, true));
		// A model is named only when the route is allowed and has a candidate. Otherwise the
		// route's Reason text is shown instead.
		routeStack.Children.Add(Body(route.Allowed && route.Candidate is not null ? $"Selected {route.Candidate.ModelId} via {route.Candidate.RuntimeId} / {route.Candidate.ProviderId}." : "No eligible local general-reasoning route: " + route.Reason));
		// Booleans are lower-cased, so these lines read "true" or "false".
		routeStack.Children.Add(Body("Connected routing enabled by deployment: " + projection.ConnectedRoutingEnabled.ToString().ToLowerInvariant()));
		routeStack.Children.Add(Body("ProjectGuard required for selected route: " + route.ProjectGuardRequired.ToString().ToLowerInvariant()));
		routeCard.Child = routeStack; host.Children.Add(routeCard);
		host.Children.Add(SectionHeader("RESEARCH CANDIDATES", "Candidates remain research metadata until exact artifact identity and physical qualification are established."));
		foreach (var candidate in projection.ResearchCandidates)
		{
			var card = NewCard(); var stack = new StackPanel();
			stack.Children.Add(Label(candidate.DisplayName + " • " + candidate.State, 17, true));
			stack.Children.Add(Mono(candidate.Id));
			stack.Children.Add(Body("Capabilities: " + string.Join(", ", candidate.Capabilities.OrderBy(static x => x))));
			stack.Children.Add(Body(candidate.Detail)); card.Child = stack; host.Children.Add(card);
		}
		host.Children.Add(SectionHeader("LOCAL ENGINE", "Runtime state is identity-bound and separate from model admission. Normal chat does not expose an arbitrary runtime switch."));
		foreach (var runtime in projection.Runtimes)
		{
			var card = NewCard(); var stack = new StackPanel();
			stack.Children.Add(Label(runtime.DisplayName + " • " + runtime.State, 17, true));
			stack.Children.Add(Mono(runtime.Id));
			stack.Children.Add(Body("Backend " + runtime.Backend + " • provider " + runtime.ProviderId));
			stack.Children.Add(Body(RuntimePerformanceSummary(_gateway.Performance)));
			stack.Children.Add(Body(runtime.Detail)); card.Child = stack; host.Children.Add(card);
		}
	}
	private Button StudioButton(string text, RoutedEventHandler handler) { var button = new Button { Content = text, MinWidth = 130, Margin = new Thickness(0, 0, 8, 8) }; button.Click += handler; return button; }
	private void SaveIntelligencePlatform() { _intelligencePlatform.Save(); Status.Text = "Intelligence registry saved locally"; }
	/// <summary>
	/// Hashes a user-selected .gguf file and registers it as an unqualified model profile, then
	/// saves the registry and redraws the studio. The full path is resolved first, so the authority
	/// request and the file validation see the same path.
	/// </summary>
	private void RegisterLocalGguf_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog { Filter = "GGUF model|*.gguf", Title = "Register a local GGUF model profile", Multiselect = false, CheckFileExists = true };
		if (dialog.ShowDialog() != true) return;
		var selectedPath = Path.GetFullPath(dialog.FileName);
		try
		{
			var action = BeginExplicitUserAction(AuthorityOperation.ConsumeExternalArtifact, "model-profile-source", selectedPath, selectedPath, "Inspect the local GGUF selected by the user and register its immutable artifact identity. This does not qualify or enable it.");
			try
			{
				// User initiated metadata/hash inspection only. It does not execute, promote, expose secrets, or mutate the artifact.
				var fileInfo = ProjectGuard.ValidateRegularFile(selectedPath, 64L * 1024L * 1024L * 1024L, ".gguf");
				string hash; using (var stream = fileInfo.OpenRead()) hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
				// The id uses the first 16 hex digits of the lowercase SHA-256, for example
				// "model.user." followed by 16 hex characters. The descriptor starts in the
				// Registered state, with chat capability, an 8192 context value and the llama.cpp
				// provider.
				var descriptor = new ModelDescriptorV2("model.user." + hash[..16], Path.GetFileNameWithoutExtension(fileInfo.Name), "User supplied", "GGUF", "local", fileInfo.Name, hash, "USER_SUPPLIED", ModelCapability.Chat, 8192, "provider.llamacpp", new HardwareRequirement(0, 0, ["cpu"]), ModelAdmissionState.Registered, false, false, "Registered immutable local artifact identity only; verification, hardware admission and physical inference are still required.");
				_intelligenceStudio!.RegisterModel(descriptor); _intelligencePlatform.Save();
				CompleteExplicitUserAction(action, "REGISTERED_UNQUALIFIED");
				Status.Text = "GGUF registered as unverified — qualification still required"; RenderIntelligenceStudio();
			}
			catch { CompleteExplicitUserAction(action, "FAILED"); throw; }
		}
		catch (Exception ex) { Status.Text = "Model registration refused: " + OutputSecurityRedactor.Redact(ex.Message); }
	}
	/// <summary>
	/// Builds the readiness snapshot from file-existence checks, cached flags, the gateway state,
	/// the semantic retrieval status and the index document count.
	/// </summary>
	private LocalAiReadinessSnapshot CaptureLocalAiReadiness(bool refreshRuntimeClosure = false)
	{
		// All inputs are local, bounded observations. Do not pass framework exception text,
		// path text or provider bodies into this model.
		var hasAdmission = File.Exists(Path.Combine(_stateStore.Root, "model-v2.json"));
		var resolved = _model is not null && File.Exists(_model);
		var hasEmbeddingAdmission = File.Exists(Path.Combine(_stateStore.Root, "embedding-model-v2.json"));
		var embeddingResolved = _embeddingModel is not null && File.Exists(_embeddingModel);
		var packagedRuntime = File.Exists(Path.Combine(AppContext.BaseDirectory, "runtime", "llama-server.exe"));
		// Closure verification is cached. It is forced false when the server executable is
		// missing, and it is recomputed only on request or when no result has been stored yet.
		if (!packagedRuntime) _packagedRuntimeClosureValid = false;
		else if (refreshRuntimeClosure || _packagedRuntimeClosureValid is null) _packagedRuntimeClosureValid = VerifyPackagedRuntimeClosure();
		return LocalAiReadinessContract.Evaluate(new LocalAiHealthInput(
			hasAdmission, resolved, resolved && _chatModelAdmissionReconciled, packagedRuntime,
			_packagedRuntimeClosureValid == true, _gateway.State, hasEmbeddingAdmission, embeddingResolved, embeddingResolved,
			SemanticRetrieval.SemanticStatus, _index.DocumentCount));
	}
	private LocalAiHealthSnapshot CaptureLocalAiHealth() => CaptureProductTruth().LocalAi.Health;
	/// <summary>
	/// Adds a health card with one row per component. A row gets a recovery button in its right
	/// column only when RecoveryButton returns one. A fixed verify/repair button closes the card.
	/// </summary>
	private void AppendLocalAiHealth(StackPanel host)
	{
		var health = CaptureLocalAiHealth();
		var card = NewCard(); var stack = new StackPanel();
		stack.Children.Add(Label("LOCAL AI • " + health.Overall.ToString().ToUpperInvariant(), 19, true));
		stack.Children.Add(Body(health.LocalChatUsable ? "Private local chat is ready." : "Local AI needs setup or repair before private chat can run."));
		foreach (var component in health.Components)
		{
			var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
			row.ColumnDefinitions.Add(new ColumnDefinition());
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			var text = new StackPanel();
			text.Children.Add(Label(component.DisplayName + " • " + component.State.ToString().ToUpperInvariant(), 14, true));
			text.Children.Add(Body(component.Detail));
			row.Children.Add(text);
			var action = RecoveryButton(component.Action);
			if (action is not null) { Grid.SetColumn(action, 1); row.Children.Add(action); }
			stack.Children.Add(row);
		}
		var repair = StudioButton("Verify / repair local AI", RepairLocalAiProduct_Click);
		repair.Margin = new Thickness(0, 14, 8, 0);
		stack.Children.Add(repair);
		card.Child = stack; host.Children.Add(card);
	}
	/// <summary>
	/// Maps a recovery action to the handler that performs it. For actions without a mapped
	/// handler, it returns null and no button is drawn.
	/// </summary>
	private Button? RecoveryButton(LocalAiRecoveryAction action)
	{
		var handler = action switch
		{
			LocalAiRecoveryAction.ConfigureChatModel => (RoutedEventHandler)ModelsProduct_Click,
			LocalAiRecoveryAction.ConfigureEmbeddingModel => ModelsEmbeddingProduct_Click,
			LocalAiRecoveryAction.RebuildKnowledge => BuildSemanticIndexProduct_Click,
			LocalAiRecoveryAction.RepairRuntime => RepairLocalAiProduct_Click,
			_ => null
		};
		if (handler is null) return null;
		var label = action switch { LocalAiRecoveryAction.ConfigureChatModel => "Set up", LocalAiRecoveryAction.ConfigureEmbeddingModel => "Set up", LocalAiRecoveryAction.RebuildKnowledge => "Rebuild", LocalAiRecoveryAction.RepairRuntime => "Repair", _ => "Open" };
		var button = new Button { Content = label, MinWidth = 90, MinHeight = 32, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		button.Click += handler; return button;
	}
	/// <summary>
	/// Ignored while another operation is active. Both runtimes are stopped first, so nothing is
	/// running while the package and models are checked. The finally block always ends the
	/// operation and refreshes, including after the early return.
	/// </summary>
	private async void RepairLocalAiProduct_Click(object sender, RoutedEventArgs e)
	{
		if (_active is not null) return;
		BeginOperation("Verifying local AI…");
		try
		{
			await _gateway.StopAsync(); await StopEmbeddingRuntimeAsync();
			var runtimeExists = File.Exists(Path.Combine(AppContext.BaseDirectory, "runtime", "llama-server.exe"));
			var runtimeClosure = VerifyPackagedRuntimeClosure();
			// Replaces the cached closure flag with this fresh result, so later readiness captures
			// use it without re-hashing.
			_packagedRuntimeClosureValid = runtimeExists && runtimeClosure;
			if (!runtimeExists || !runtimeClosure)
			{
				Status.Text = "Local runtime package integrity needs Windows application Repair or reinstall. User models, projects, conversations and Knowledge must be preserved.";
				PublishActivity(ActivityKind.Intelligence, ActivitySeverity.Attention, "Local AI repair required", "The packaged runtime is missing or failed closure verification; no unpinned runtime was downloaded.");
				// Stops at this point without downloading anything. The message asks for an
				// application repair or reinstall that keeps user data.
				return;
			}
			// Clears the reconciled flag before reconciling, so a stale true cannot survive a
			// failed reconciliation.
			_chatModelAdmissionReconciled = false;
			await ReconcileChatModelAdmissionAfterPrimaryLoadAsync();
			// Verifies the embedding model only if its file still exists. On a hash mismatch, it
			// drops the model, deletes its admission file, invalidates semantic retrieval and
			// records a recovery code.
			if (_embeddingModel is not null && File.Exists(_embeddingModel)
				&& !await new ModelVerifier().VerifyAsync(_embeddingModel, FrozenProfile.Embedding, _active!.Token))
			{
				_embeddingModel = null; _stateStore.Delete("embedding-model-v2.json"); InvalidateSemanticRetrieval();
				_recoveryCodes.Add("EMBEDDING_MODEL_REPAIR_HASH_MISMATCH");
			}
			var health = CaptureLocalAiHealth();
			Status.Text = health.LocalChatUsable ? "Local AI verified and ready." : "Local AI verification completed; setup attention remains.";
			PublishActivity(ActivityKind.Status, health.LocalChatUsable ? ActivitySeverity.Success : ActivitySeverity.Attention, "Local AI verification", "Local AI verification completed with state " + health.Overall.ToString().ToUpperInvariant() + ".");
		}
		catch (OperationCanceledException) { Status.Text = "Local AI verification cancelled."; }
		catch (Exception ex) { Status.Text = "Local AI verification stopped: " + OutputSecurityRedactor.Redact(ex.Message); PublishActivity(ActivityKind.Intelligence, ActivitySeverity.Error, "Local AI verification failed", OutputSecurityRedactor.Redact(ex.Message)); }
		finally { EndOperation(); RefreshSemanticProductState(); RefreshIntelligenceAndConnections(); RefreshAll(); }
	}
	/// <summary>
	/// Checks runtime.closure.sha256 against the runtime folder. Each non-blank line must be 64 hex
	/// digits, two spaces, then a bare file name, and the listed files must hash to those values.
	/// The listed set must include llama-server.exe and runtime.manifest.json, and must equal the
	/// folder's top-level files (excluding the closure file itself).
	/// </summary>
	private bool VerifyPackagedRuntimeClosure()
	{
		var runtimeDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "runtime"));
		var closure = Path.Combine(runtimeDirectory, "runtime.closure.sha256");
		if (!File.Exists(closure)) return false;
		try
		{
			var rows = File.ReadAllLines(closure);
			// The 2 to 128 bound counts raw lines, including blank ones that the loop skips.
			if (rows.Length < 2 || rows.Length > 128) return false;
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var row in rows)
			{
				var text = row.Trim();
				if (text.Length == 0) continue;
				var separator = text.IndexOf("  ", StringComparison.Ordinal);
				// For a line of 64 hex digits followed by "  llama-server.exe", the first double
				// space is at index 64. Any other position rejects the whole file.
				if (separator != 64) return false;
				var expected = text[..64].ToLowerInvariant();
				if (expected.Any(c => !Uri.IsHexDigit(c))) return false;
				var relative = text[(separator + 2)..].Trim();
				// Rejects names containing a directory part or a colon, and rejects duplicates.
				// The duplicate check ignores case, matching Windows file names.
				if (string.IsNullOrWhiteSpace(relative) || Path.GetFileName(relative) != relative || relative.Contains(':') || !seen.Add(relative)) return false;
				var full = Path.GetFullPath(Path.Combine(runtimeDirectory, relative));
				// The combined path must stay strictly inside the runtime folder and must exist.
				if (!full.StartsWith(runtimeDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return false;
				using var stream = File.OpenRead(full);
				var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
				if (!string.Equals(expected, actual, StringComparison.Ordinal)) return false;
			}
			if (!seen.Contains("llama-server.exe") || !seen.Contains("runtime.manifest.json")) return false;
			var actualFiles = Directory.GetFiles(runtimeDirectory, "*", SearchOption.TopDirectoryOnly)
				.Select(Path.GetFileName).Where(static name => !string.Equals(name, "runtime.closure.sha256", StringComparison.OrdinalIgnoreCase))
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			// An extra unlisted file, or a listed file that is absent from the folder, fails the
			// check. Subdirectories are not examined.
			return actualFiles.SetEquals(seen);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
	}
	/// <summary>
	/// Shows onboarding unless a loaded state is marked completed. The load diagnostic code is
	/// recorded either way.
	/// </summary>
	private void RunOnboardingIfNeeded()
	{
		var loaded = _stateStore.Load<OnboardingState>("onboarding-v2.json", "onboarding", OnboardingStateValidator.Validate);
		_recoveryCodes.Add("ONBOARDING_" + loaded.DiagnosticCode);
		if (loaded.Value?.Completed == true) return;
		var health = CaptureProductTruth();
		var localReady = health.LocalAiUsable;
		var hardware = new HardwareCapabilityProfiler().Capture();
		// Knowledge counts as present if a pending project state exists or the pending knowledge
		// state holds at least one document.
		var hasKnowledge = _pendingProjectState is not null || (_pendingKnowledgeState?.Documents?.Count ?? 0) > 0;
		var previousProfile = LoadLocalProfile();
		var dialog = new OnboardingDialog(hardware, hasKnowledge, localReady, previousProfile) { Owner = this }; dialog.ShowDialog();
		// Keeps the previous startup behaviour and fixes the language to "en". Only the name and
		// monogram come from the dialog.
		var profile = LocalProfileStateValidator.Normalize(dialog.ProfileDisplayName, dialog.ProfileAvatarMonogram, "en", previousProfile.StartupBehavior);
		SaveLocalProfile(profile);
		// Outcome priority: a model-setup request wins, then local readiness, then pending setup.
		var outcome = dialog.RequestedModelSetup ? "MODEL_SETUP_REQUESTED" : localReady ? "READY_ENTERED" : "CONTINUED_WITH_SETUP_PENDING";
		// Saved as completed (version 1) whatever the dialog returned, so onboarding does not
		// appear again on the next start.
		var state = new OnboardingState(1, true, outcome, DateTimeOffset.UtcNow);
		_stateStore.Save("onboarding-v2.json", "onboarding", state, OnboardingStateValidator.Validate);
		_recoveryCodes.Add("ONBOARDING_COMPLETED");
		if (dialog.RequestedModelSetup) ShowSection(ProductSection.Profiles);
	}
}
