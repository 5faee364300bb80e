/*
 * Manages the optional embedding model and semantic index that sit beside lexical knowledge
 * retrieval, plus local-profile persistence and the rebuilt settings page. At window load a saved
 * model registration is read, the model file is re-verified against its frozen profile, and any
 * cached semantic vectors are restored. The model picker admits and imports a new artifact, and
 * the build button starts the local embedding runtime to compute and persist vectors. State is
 * shared through _embeddingModel, _index, _stateStore, the SemanticRetrieval coordinator and
 * _recoveryCodes, which gathers a diagnostic code from each step. Runtime, loopback and artifact
 * work sits between BeginExplicitUserAction and CompleteExplicitUserAction, closed as SUCCESS,
 * CANCELLED or FAILED, with done flags stopping a second close.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using LanveLin.Core;

namespace LanveLin.App;

public partial class MainWindow : Window

{
    /// <summary>
    /// Restores a previously registered embedding model at load; on any refusal the model stays
    /// unset and retrieval remains lexical.
    /// </summary>
    private async void EmbeddingProduct_Loaded(object sender, RoutedEventArgs e)
    {
        // The load result carries the value, a status and a diagnostic code; the validator decides
        // whether the stored JSON is accepted.
        var registered = _stateStore.Load<ModelRegistrationV2>(
            "embedding-model-v2.json", "embedding-model", ProductStateValidators.EmbeddingModel);
        // The diagnostic code is recorded whatever the outcome, so absent, held and loaded states
        // all leave a trace.
        _recoveryCodes.Add(registered.DiagnosticCode);
        if (registered.Value is null)
        {
            // Only a Held status shows a message; any other empty load just refreshes the status
            // display.
            if (registered.Status == StateLoadStatus.Held)
                SetupDetail.Text = "Previous embedding-model registration was refused safely.";
            RefreshSemanticProductState();
            return;
        }

        // The registered file name is resolved under the model root, so the registration names a
        // file, not a full path.
        var candidate = Path.Combine(SafeStore.ModelRoot, registered.Value.FileName);
        if (!File.Exists(candidate))
        {
            // The registration is dropped so later loads do not keep pointing at a file that is
            // gone.
            _stateStore.Delete("embedding-model-v2.json");
            _recoveryCodes.Add("EMBEDDING_MODEL_MISSING");
            RefreshSemanticProductState();
            return;
        }

        try
        {
            // A hash mismatch is turned into an exception so it takes the same catch path as every
            // other failure: model cleared and registration deleted.
            if (!await new ModelVerifier().VerifyAsync(candidate, FrozenProfile.Embedding, CancellationToken.None))
                throw new InvalidDataException("EMBEDDING_MODEL_HASH_MISMATCH");
            // The model path is assigned only after verification has succeeded.
            _embeddingModel = candidate;
            var restored = RestoreSemanticCache();
            var detail = restored.Status == EmbeddingIndexLoadStatus.Loaded
                ? "Frozen embedding artifact verified; semantic vectors restored and will activate through the governed local provider on the first grounded request."
                : "Frozen embedding artifact is verified; semantic index build is user-controlled.";
            // The component record is copied with a new state and detail; other fields stay as
            // they were.
            _components.Set(_components.Get("model.embedding.qwen3-0.6b") with
            {
                State = ComponentState.Ready,
                Detail = detail
            });
            if (restored.Status == EmbeddingIndexLoadStatus.Loaded)
                SetupDetail.Text = "Verified embedding model and restored the matching SYRINEX-AI-owned semantic index. The embedding runtime remains stopped until a grounded request needs it.";
        }
        catch
        {
            // Exceptions from RestoreSemanticCache that it does not catch itself also land here,
            // so even a verified model is unregistered when the restore throws unexpectedly.
            _embeddingModel = null;
            _stateStore.Delete("embedding-model-v2.json");
            _recoveryCodes.Add("EMBEDDING_MODEL_RESTORE_REFUSED");
        }
        RefreshSemanticProductState();
    }

    /// <summary>
    /// Brings the coordinator in line with the current knowledge export, then tries to load the
    /// persisted vectors for it. Invalid data, I/O and access errors become a Stale result with its
    /// own code; any other exception reaches the caller.
    /// </summary>
    private EmbeddingIndexLoadResult RestoreSemanticCache()
    {
        try
        {
            SemanticRetrieval.Synchronize(_index.Export());
            var restored = SemanticRetrieval.RestoreCachedIndex(SemanticIndexStore);
            _recoveryCodes.Add(restored.DiagnosticCode);
            return restored;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _recoveryCodes.Add("EMBEDDING_INDEX_RESTORE_FAILED");
            return new EmbeddingIndexLoadResult(
                EmbeddingIndexLoadStatus.Stale, null, "EMBEDDING_INDEX_RESTORE_FAILED");
        }
    }
    /// <summary>
    /// Called before generation to bring semantic retrieval online only when needed; every early
    /// return leaves the request on lexical retrieval alone.
    /// </summary>
    private async Task PrepareSemanticRetrievalForGenerationAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Without a model or with zero documents there is nothing to ground semantically, so no
        // runtime is started.
        if (_embeddingModel is null || _index.DocumentCount == 0) return;
        var coordinator = SemanticRetrieval;
        coordinator.Synchronize(_index.Export());
        // A cache that is not ready gets one restore attempt; anything but Loaded ends here
        // without starting the runtime.
        if (!coordinator.CachedIndexReady && RestoreSemanticCache().Status != EmbeddingIndexLoadStatus.Loaded) return;
        // When vectors are attached and the runtime is already running, no new grants are
        // requested.
        if (coordinator.SemanticReady && EmbeddingRuntime.IsRunning) return;
        (AuthorityRequest Request, AuthorityDecision Decision,
            AuthorityGrant Grant, DateTimeOffset IssuedAt)? processAction = null;
        (AuthorityRequest Request, AuthorityDecision Decision,
            AuthorityGrant Grant, DateTimeOffset IssuedAt)? networkAction = null;
        var processDone = false;
        var networkDone = false;
        try
        {
            // The process grant is opened before the network grant; both are nullable so the
            // catches close only what was actually opened, e.g. if the second Begin throws, only
            // the process grant is closed as FAILED.
            processAction = BeginExplicitUserAction(
                AuthorityOperation.LocalModelRuntime,
                "embedding-runtime-query",
                "4f37f519722aa3242eecb7649466b4a4a2d6d6da",
                "runtime:4f37f519722aa3242eecb7649466b4a4a2d6d6da",
                "Start the pinned local embedding runtime to ground this explicit user request against the restored semantic index.");
            networkAction = BeginExplicitUserAction(
                AuthorityOperation.LocalLoopbackModelEndpoint,
                "embedding-loopback-query",
                EmbeddingPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                $"loopback:127.0.0.1:{EmbeddingPort}",
                "Use the authenticated loopback embedding endpoint to ground this explicit user request.");
            var runtimePath = Path.Combine(AppContext.BaseDirectory, "runtime", "llama-server.exe");
            // The runtime is started with the verified model path on the configured loopback port,
            // honouring the caller's token.
            await EmbeddingRuntime.EnsureReadyAsync(runtimePath, _embeddingModel, EmbeddingPort, ct);
            coordinator.AttachProviderToCachedIndex(EmbeddingRuntime);
            // Grants are closed in reverse of the order they were opened, and each done flag is
            // set so a later catch does not close it again.
            if (networkAction is not null) { CompleteExplicitUserAction(networkAction.Value, "SUCCESS"); networkDone = true; }
            if (processAction is not null) { CompleteExplicitUserAction(processAction.Value, "SUCCESS"); processDone = true; }
        }
        catch (OperationCanceledException)
        {
            if (!networkDone && networkAction is not null) CompleteExplicitUserAction(networkAction.Value, "CANCELLED");
            if (!processDone && processAction is not null) CompleteExplicitUserAction(processAction.Value, "CANCELLED");
            // Cancellation is rethrown to the caller and the runtime is not stopped on this path;
            // other failures stop it below.
            throw;
        }
        catch
        {
            // Any other failure marks the still-open grants FAILED before shutdown is attempted.
            if (!networkDone && networkAction is not null) CompleteExplicitUserAction(networkAction.Value, "FAILED");
            if (!processDone && processAction is not null) CompleteExplicitUserAction(processAction.Value, "FAILED");
            try
            {
                await StopEmbeddingRuntimeAsync();
            }
            catch
            {
                // Shutdown is best-effort here.
            }

            // The failure is swallowed so generation can proceed without semantic grounding; only
            // this code records it.
            _recoveryCodes.Add("SEMANTIC_QUERY_PROVIDER_UNAVAILABLE");
        }
    }

    /// <summary>
    /// Lets the user pick a model file, admits it, imports a verified copy into the model store and
    /// records the registration; ignored while another operation is running.
    /// </summary>
    private async void ModelsEmbeddingProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_active is not null) return;
        var dialog = new OpenFileDialog
        {
            Filter = "Qwen3-Embedding-0.6B Q8_0 GGUF|*.gguf",
            Title = "Select the downloaded Qwen3-Embedding-0.6B Q8_0 GGUF",
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true) return;

        // The full path is used both as the grant target and as the admission source, so the grant
        // describes exactly the file that is read.
        var source = Path.GetFullPath(dialog.FileName);
        BeginOperation("Verifying frozen embedding model identity and admission…");
        SetupProgress.Visibility = Visibility.Visible;
        SetupProgress.IsIndeterminate = true;

        (AuthorityRequest Request, AuthorityDecision Decision,
            AuthorityGrant Grant, DateTimeOffset IssuedAt)? readAction = null;
        var readDone = false;
        try
        {
            readAction = BeginExplicitUserAction(
                AuthorityOperation.ModelArtifactRead,
                "embedding-model-source",
                source,
                source,
                "Verify the exact embedding model artifact explicitly selected by the user.");
            var registry = new ModelRegistryV2();
            var providers = new ProviderRegistry();
            var admission = new ModelAdmissionService(registry, providers, null);
            // Admission runs with the component id, the chosen file and a captured hardware
            // profile.
            var receipt = await admission.AdmitAsync(
                "model.embedding.qwen3-0.6b", source, new HardwareProfiler().Capture(), _active.Token);
            // Block and UserApprovalRequired become different exception types, but both reach the
            // outer general catch, which shows the redacted reason code; any other outcome
            // continues to the import.
            if (receipt.Outcome == ModelAdmissionOutcome.Block) throw new InvalidDataException(receipt.ReasonCode);
            if (receipt.Outcome == ModelAdmissionOutcome.UserApprovalRequired) throw new InvalidOperationException(receipt.ReasonCode);
            // The read grant is closed before the write grant is opened, so only one artifact
            // grant is open at a time.
            CompleteExplicitUserAction(readAction.Value, "SUCCESS");
            readDone = true;

            Directory.CreateDirectory(SafeStore.ModelRoot);
            var finalPath = Path.Combine(SafeStore.ModelRoot, FrozenProfile.Embedding.Name);
            // An existing file at the final path turns the import into a replace; e.g. importing
            // the same model a second time requests ModelArtifactReplace instead of
            // ModelArtifactWrite.
            var writeOperation = File.Exists(finalPath)
                ? AuthorityOperation.ModelArtifactReplace
                : AuthorityOperation.ModelArtifactWrite;
            var writeAction = BeginExplicitUserAction(
                writeOperation,
                "embedding-model-store",
                finalPath,
                SafeStore.ModelRoot,
                "Import the verified embedding model into the SYRINEX-AI user-owned model store.");
            // The inner try closes only the write grant and rethrows; by then readDone is true, so
            // the outer catches set the status without closing the read grant again.
            var writeDone = false;
            try
            {
                var imported = await new ModelImportTransaction().ImportVerifiedAsync(
                    source, SafeStore.ModelRoot, FrozenProfile.Embedding, _active.Token);
                CompleteExplicitUserAction(writeAction, "SUCCESS");
                writeDone = true;

                // Any running embedding runtime is stopped before the model path changes, so it is
                // not left serving the previous artifact.
                await StopEmbeddingRuntimeAsync();
                _embeddingModel = imported.FinalPath;
                // The registration stores id, name, expected hash, imported byte count and UTC
                // time, checked by the same validator the load path uses.
                _stateStore.Save<ModelRegistrationV2>(
                    "embedding-model-v2.json",
                    "embedding-model",
                    new ModelRegistrationV2(
                        "model.embedding.qwen3-0.6b",
                        FrozenProfile.Embedding.Name,
                        FrozenProfile.Embedding.Sha256,
                        imported.Bytes,
                        DateTimeOffset.UtcNow),
                    static registration => ProductStateValidators.EmbeddingModel(registration));
                // A cached index matching the current knowledge is picked up right away when one
                // exists; otherwise the detail asks for a build.
                var restored = RestoreSemanticCache();
                var detail = restored.Status == EmbeddingIndexLoadStatus.Loaded
                    ? " A matching persisted semantic index was restored."
                    : " Semantic index build is required.";
                _components.Set(_components.Get("model.embedding.qwen3-0.6b") with
                {
                    State = ComponentState.Ready,
                    Detail = "Frozen embedding artifact admitted through transactional copy/reverify." + detail
                });
                Status.Text = restored.Status == EmbeddingIndexLoadStatus.Loaded
                    ? "Embedding model admitted — persisted semantic index restored"
                    : "Embedding model admitted — build semantic index when knowledge is ready";
                SetupDetail.Text =
                    "Embedding identity, format-preserving imported copy and final target independently reverified." + detail;
            }
            catch (OperationCanceledException)
            {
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
            if (!readDone && readAction is not null) CompleteExplicitUserAction(readAction.Value, "CANCELLED");
            Status.Text = "Embedding model admission cancelled";
        }
        catch (Exception exception)
        {
            if (!readDone && readAction is not null) CompleteExplicitUserAction(readAction.Value, "FAILED");
            Status.Text = "Embedding model held or refused";
            SetupDetail.Text = DiagnosticRedactor.Redact(exception.Message);
        }
        finally
        {
            // Progress UI and the operation end on every path, including cancellation and refusal.
            SetupProgress.IsIndeterminate = false;
            SetupProgress.Visibility = Visibility.Collapsed;
            EndOperation();
            RefreshSemanticProductState();
        }
    }

    /// <summary>
    /// Builds semantic vectors for the current knowledge with the embedding runtime and persists
    /// them. It needs a registered model and at least one document, and is ignored while another
    /// operation runs.
    /// </summary>
    private async void BuildSemanticIndexProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_active is not null) return;
        if (_embeddingModel is null)
        {
            Status.Text = "Select and verify the frozen embedding model first";
            RefreshSemanticProductState();
            return;
        }
        if (_index.DocumentCount == 0)
        {
            Status.Text = "Import knowledge before building the semantic index";
            RefreshSemanticProductState();
            return;
        }

        BeginOperation("Building governed semantic index…");
        SetupProgress.Visibility = Visibility.Visible;
        SetupProgress.IsIndeterminate = true;
        (AuthorityRequest Request, AuthorityDecision Decision,
            AuthorityGrant Grant, DateTimeOffset IssuedAt)? processAction = null;
        (AuthorityRequest Request, AuthorityDecision Decision,
            AuthorityGrant Grant, DateTimeOffset IssuedAt)? networkAction = null;
        var processDone = false;
        var networkDone = false;
        try
        {
            processAction = BeginExplicitUserAction(
                AuthorityOperation.LocalModelRuntime,
                "embedding-runtime",
                "4f37f519722aa3242eecb7649466b4a4a2d6d6da",
                "runtime:4f37f519722aa3242eecb7649466b4a4a2d6d6da",
                "Start the pinned embedding runtime for an explicit semantic-index build.");
            networkAction = BeginExplicitUserAction(
                AuthorityOperation.LocalLoopbackModelEndpoint,
                "embedding-loopback",
                EmbeddingPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                $"loopback:127.0.0.1:{EmbeddingPort}",
                "Use the authenticated loopback embedding endpoint for this explicit semantic-index build.");
            var runtimePath = Path.Combine(AppContext.BaseDirectory, "runtime", "llama-server.exe");
            await EmbeddingRuntime.EnsureReadyAsync(runtimePath, _embeddingModel, EmbeddingPort, _active.Token);
            // The coordinator is synchronized first so vectors are computed for the documents in
            // the index right now.
            SemanticRetrieval.Synchronize(_index.Export());
            await SemanticRetrieval.BuildEmbeddingsAsync(EmbeddingRuntime, _active.Token);
            // The vectors are persisted only after the build finishes without an exception.
            SemanticRetrieval.PersistCachedIndex(SemanticIndexStore);
            if (networkAction is not null) { CompleteExplicitUserAction(networkAction.Value, "SUCCESS"); networkDone = true; }
            if (processAction is not null) { CompleteExplicitUserAction(processAction.Value, "SUCCESS"); processDone = true; }
            Status.Text = $"Semantic index ready and persisted • {SemanticRetrieval.EmbeddingDimensions} dimensions • retrieval {SemanticRetrieval.Mode}";
            SetupDetail.Text =
                "Knowledge chunks are bound to the frozen embedding model identity. " +
                "Persisted vectors are bound to the current knowledge fingerprint and can be safely restored after restart.";
        }
        catch (OperationCanceledException)
        {
            // Unlike the generation path, build failures and cancellations are reported in the UI
            // and not rethrown.
            if (!networkDone && networkAction is not null) { CompleteExplicitUserAction(networkAction.Value, "CANCELLED"); networkDone = true; }
            if (!processDone && processAction is not null) { CompleteExplicitUserAction(processAction.Value, "CANCELLED"); processDone = true; }
            Status.Text = "Semantic index build cancelled safely";
        }
        catch (Exception exception)
        {
            if (!networkDone && networkAction is not null) { CompleteExplicitUserAction(networkAction.Value, "FAILED"); networkDone = true; }
            if (!processDone && processAction is not null) { CompleteExplicitUserAction(processAction.Value, "FAILED"); processDone = true; }
            // Failure leaves lexical retrieval usable, which the status text states.
            Status.Text = "Semantic index unavailable — lexical retrieval remains active";
            SetupDetail.Text = DiagnosticRedactor.Redact(exception.Message);
        }
        finally
        {
            SetupProgress.IsIndeterminate = false;
            SetupProgress.Visibility = Visibility.Collapsed;
            EndOperation();
            RefreshSemanticProductState();
        }
    }

    /// <summary>
    /// Clears the in-memory index and its saved state first, so the following synchronize sees an
    /// empty export before the persisted vectors are deleted and the runtime stops.
    /// </summary>
    private async void ClearKnowledgeProduct_Click(object sender, RoutedEventArgs e)
    {
        _index.Clear();
        _stateStore.Delete("knowledge-v2.json");
        InvalidateSemanticRetrieval();
        await StopEmbeddingRuntimeAsync();
        RefreshKnowledgeList();
        Status.Text = "Knowledge and derived semantic index cleared; source files were not changed";
        RefreshSemanticProductState();
        RefreshAll();
    }

    /// <summary>
    /// Synchronizes the coordinator with the current export, then removes the persisted vectors; a
    /// failed delete is recorded as a code, not thrown.
    /// </summary>
    private void InvalidateSemanticRetrieval()
    {
        SemanticRetrieval.Synchronize(_index.Export());
        try
        {
            SemanticIndexStore.Delete();
        }
        catch
        {
            _recoveryCodes.Add("EMBEDDING_INDEX_DELETE_BLOCKED");
        }
    }

    /// <summary>
    /// Recomputes the knowledge status line from document count, registration file presence, model
    /// file presence and semantic status; the null checks skip controls that do not exist yet.
    /// </summary>
    private void RefreshSemanticProductState()
    {
        if (EmbeddingHashText is not null)
            EmbeddingHashText.Text = $"Expected SHA-256: {FrozenProfile.Embedding.Sha256}";
        if (SemanticKnowledgeStatus is not null)
        {
            // Registration counts as present when the file exists, whether or not its content is
            // valid.
            var registered = File.Exists(Path.Combine(_stateStore.Root, "embedding-model-v2.json"));
            var artifactReady = _embeddingModel is not null && File.Exists(_embeddingModel);
            // The backing field is read, so an absent coordinator is treated as Stale.
            var semanticState = _semanticRetrieval?.SemanticStatus ?? KnowledgeIndexStatus.Stale;
            var health = KnowledgeHealthEvaluator.Evaluate(new KnowledgeHealthInput(
                _index.DocumentCount,
                registered,
                artifactReady,
                semanticState));
            // Each known state gets fixed text, any other state shows its enum name, and the
            // evaluator's detail is appended.
            SemanticKnowledgeStatus.Text = health.State switch
            {
                KnowledgeProductState.Empty => "Ready • add Knowledge when you need grounded answers",
                KnowledgeProductState.LexicalOnly => "Lexical ready • semantic setup optional",
                KnowledgeProductState.Indexing => "Indexing • lexical retrieval remains ready",
                KnowledgeProductState.Hybrid => "Hybrid semantic + lexical retrieval ready",
                KnowledgeProductState.StaleRebuildRequired => "Lexical ready • semantic rebuild recommended",
                _ => health.State.ToString()
            } + " • " + health.Detail;
        }
    }
    /// <summary>
    /// Stops the runtime when one exists and swallows errors; the field is kept, so the same
    /// instance can be started again.
    /// </summary>
    private async Task StopEmbeddingRuntimeAsync()
    {
        if (_embeddingRuntime is null) return;
        try { await _embeddingRuntime.StopAsync(); }
        catch
        {
            // Explicit shutdown is best-effort.
        }
    }

    /// <summary>
    /// Disposes the runtime when the window closes. As an async void handler it returns at the
    /// first incomplete await, so closing does not wait for disposal.
    /// </summary>
    private async void EmbeddingProduct_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_embeddingRuntime is null) return;
        try
        {
            await _embeddingRuntime.DisposeAsync();
        }
        catch
        {
            // Disposal on exit is best-effort.
        }
        // The field is cleared after disposal so later stop calls do nothing.
        _embeddingRuntime = null;
    }
 
    /// <summary>
    /// Restores semantic vectors once after the primary state has loaded; the flag is set before
    /// any work, so repeated calls, even after an exception, do nothing.
    /// </summary>
    private void ReconcileSemanticCacheAfterPrimaryLoad()
    {
        if (_semanticStartupReconciled) return;
        _semanticStartupReconciled = true;
        if (_embeddingModel is null || _index.DocumentCount == 0)
        {
            RefreshSemanticProductState();
            return;
        }
 
        var restored = RestoreSemanticCache();
        if (restored.Status == EmbeddingIndexLoadStatus.Loaded)
        {
            _components.Set(_components.Get("model.embedding.qwen3-0.6b") with
            {
                State = ComponentState.Ready,
                Detail = "Frozen embedding artifact verified; matching SYRINEX-AI-owned semantic vectors restored after primary state recovery."
            });
        }
        RefreshSemanticProductState();
    }

    /// <summary>
    /// Loads the local profile, recording its diagnostic code with a LOCAL_PROFILE_ prefix; an
    /// absent or refused profile yields the validator's default.
    /// </summary>
    private LocalProfileState LoadLocalProfile()
    {
        var loaded = _stateStore.Load<LocalProfileState>(
            "local-profile-v1.json", "local-profile", LocalProfileStateValidator.Validate);
        _recoveryCodes.Add("LOCAL_PROFILE_" + loaded.DiagnosticCode);
        return loaded.Value ?? LocalProfileStateValidator.Default;
    }

    /// <summary>
    /// Validates before saving and throws with the validator's message, so an invalid profile never
    /// reaches the store.
    /// </summary>
    private void SaveLocalProfile(LocalProfileState profile)
    {
        var error = LocalProfileStateValidator.Validate(profile);
        if (error is not null) throw new InvalidDataException(error);
        _stateStore.Save<LocalProfileState>(
            "local-profile-v1.json",
            "local-profile",
            profile,
            LocalProfileStateValidator.Validate);
    }

    /// <summary>
    /// Wires the settings refresh once: the page is rebuilt each time the settings view becomes
    /// visible, and once right now.
    /// </summary>
    private void ConfigureSettingsExperience()
    {
        if (_settingsExperienceConfigured) return;
        _settingsExperienceConfigured = true;
        SettingsView.IsVisibleChanged += (_, _) =>
        {
            if (SettingsView.IsVisible) RefreshSettingsExperience();
        };
        RefreshSettingsExperience();
    }

    /// <summary>
    /// Rebuilds every settings section from scratch, re-reading the profile each time; the version
    /// is "unknown" when the assembly reports none.
    /// </summary>
    private void RefreshSettingsExperience()
    {
        if (!_settingsExperienceConfigured || SettingsExperienceHost is null) return;
        var host = SettingsExperienceHost;
        host.Children.Clear();
        var profile = LoadLocalProfile();
        var updatePolicy = SyrinexUpdatePolicy.Capture(
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown");
        // The captured update policy is validated before any section uses it.
        SyrinexUpdatePolicy.Validate(updatePolicy);
        host.Children.Add(SectionHeader(
            "SETTINGS",
            "Local profile, sovereign storage, Intelligence, Connected services, Projects, privacy, accessibility, updates and diagnostics. SYRINEX remains fully usable without a cloud account."));
        // Sections are added in the fixed order shown, which is the order they appear on the page.
        host.Children.Add(BuildFinalProfileAndStorageSettings(profile));
        host.Children.Add(BuildAppearanceSettings());
        host.Children.Add(BuildIntelligenceSettings());
        host.Children.Add(BuildConnectionsSettings());
        host.Children.Add(BuildProjectsDataSettings());
        host.Children.Add(BuildToolsMcpSettings());
        host.Children.Add(BuildPrivacySettings());
        host.Children.Add(BuildUpdateSettings(updatePolicy));
        host.Children.Add(BuildAboutSettings(updatePolicy));
    }
}
