/*
 * Ties the main window's look to runtime state and puts local AI sends behind explicit user
 * authority. A visual profile is built from appearance, window width, high contrast, the visible
 * view and gateway state, then applied to the root margin, the orb host and the runtime state
 * ring. Each governed action runs in order: create a request, require a RequiresExplicitApproval
 * decision, reuse a cached session grant or ask the user, approve, consume, and finally record a
 * receipt into the evidence repository. The send handler starts the process and network actions
 * together, streams the answer into the transcript, and closes both receipts as SUCCESS, CANCELLED
 * or FAILED. Session grants are shared across calls through _productSessionGrantIds, keyed by the
 * policy's session key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using LanveLin.Core;

namespace LanveLin.App;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing until the window is loaded. The shell counts as active when any one of six
    /// views is visible. Recovery is flagged when any recovery code contains RECOVER or QUARANT,
    /// ignoring case.
    /// </summary>
    private void ApplyWave8PhysicalExperience()
    {
        if (!IsLoaded) return;
        bool active = HomeView.Visibility == Visibility.Visible || ModelsView.Visibility == Visibility.Visible || ConnectionsView.Visibility == Visibility.Visible || AgentsView.Visibility == Visibility.Visible || ActivityView.Visibility == Visibility.Visible || PrivacyView.Visibility == Visibility.Visible;
        bool recovery = _recoveryCodes.Any(x => x.Contains("RECOVER",StringComparison.OrdinalIgnoreCase) || x.Contains("QUARANT",StringComparison.OrdinalIgnoreCase));
        // Ready, Starting, Streaming and Stopping all set the first fact, while Loading and
        // Faulted each set their own flag. For example, a Streaming gateway gives (true, false,
        // false, recovery).
        AigVisualProfile profile=AigExperienceContract.Project(_appearance,ActualWidth,SystemParameters.HighContrast,active,new AigVisualFacts(_gateway.State==GatewayRuntimeState.Ready||_gateway.State==GatewayRuntimeState.Starting||_gateway.State==GatewayRuntimeState.Streaming||_gateway.State==GatewayRuntimeState.Stopping,_gateway.State==GatewayRuntimeState.Loading,_gateway.State==GatewayRuntimeState.Faulted,recovery));
        // Immersive mode gives a margin of 12, Balanced gives 10, and every other mode gives 6.
        RootGrid.Margin=profile.Mode==AigExperienceMode.Immersive?new Thickness(12):profile.Mode==AigExperienceMode.Balanced?new Thickness(10):new Thickness(6);
        CoreOrbHost.Opacity=profile.SurfaceOpacity;
        // A null effect removes any earlier shadow when the profile turns shadows off. Immersive
        // mode blurs by 18 and other modes by 10.
        CoreOrbHost.Effect=profile.ShadowsEnabled?new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=profile.Mode==AigExperienceMode.Immersive?18:10,ShadowDepth=0,Opacity=.18,Color=System.Windows.Media.Colors.Black}:null;
        ApplyWave8StateRing(profile);
    }
    /// <summary>
    /// Returns gray when the key is missing or the resource is not a brush, so the ring always gets
    /// a stroke.
    /// </summary>
    private System.Windows.Media.Brush ResourceBrush(string key){return TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;}
    private void ApplyWave8StateRing(AigVisualProfile profile)
    {
        // Running animations are cleared first, because a WPF animation overrides local values and
        // the static opacity and thickness set below would otherwise not show.
        ShellRuntimeRing.BeginAnimation(UIElement.OpacityProperty,null);
        ShellRuntimeRing.BeginAnimation(System.Windows.Shapes.Shape.StrokeThicknessProperty,null);
        // Any StateRing value outside the four named states falls back to the border brush.
        ShellRuntimeRing.Stroke=profile.StateRing switch{ "ERROR"=>ResourceBrush("Theme.Danger"),"RECOVERY"=>ResourceBrush("Theme.Orange"),"ACTIVE"=>ResourceBrush("Theme.Accent"),"READY"=>ResourceBrush("Theme.Success"),_=>ResourceBrush("Theme.Border")};
        // ACTIVE, ERROR and RECOVERY draw a 3-pixel ring; READY, IDLE and any other value draw 2
        // pixels.
        ShellRuntimeRing.StrokeThickness=profile.StateRing is "ACTIVE" or "ERROR" or "RECOVERY"?3:2;
        // IDLE is dimmed to 0.30; every other state uses 0.72.
        ShellRuntimeRing.Opacity=profile.StateRing=="IDLE"?.30:.72;
        // Without pulse permission the ring keeps the static opacity set above.
        if(!profile.RuntimePulseAllowed)return;
        // The pulse fades from 0.38 to 0.96 and back, forever: 720 ms each way in Immersive mode
        // (a 1440 ms cycle) and 1050 ms otherwise (a 2100 ms cycle).
        var pulse=new System.Windows.Media.Animation.DoubleAnimation(.38,.96,TimeSpan.FromMilliseconds(profile.Mode==AigExperienceMode.Immersive?720:1050))
        {AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever};
        ShellRuntimeRing.BeginAnimation(UIElement.OpacityProperty,pulse,System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }
    /// <summary>
    /// Created on first use from the state store and then reused.
    /// </summary>
    private EvidenceRepository ProductEvidence => _productEvidence ??= new EvidenceRepository(_stateStore);

    /// <summary>
    /// The request id is "req-" plus 32 hex digits from a new Guid. The resource id is a hash of
    /// the value, so the raw value is not part of the id.
    /// </summary>
    private AuthorityRequest CreateExplicitUserRequest(AuthorityOperation operation,string resourceKind,string resourceValue,string scope,string reason)
        => new("req-" + Guid.NewGuid().ToString("N"), _productUser, operation, new AuthorityResource(StableResourceId(resourceKind, resourceValue), resourceKind, scope), scope, reason);

    /// <summary>
    /// Only a RequiresExplicitApproval decision can proceed. Any other code throws
    /// UnauthorizedAccessException, so no governed action continues without going through approval.
    /// </summary>
    private AuthorityDecision RequireApprovalDecision(AuthorityRequest request)
    {
        AuthorityDecision decision = _productAuthority.Evaluate(request);
        if (decision.Code != AuthorityDecisionCode.RequiresExplicitApproval)
            throw new UnauthorizedAccessException("USER_ACTION_NOT_ADMISSIBLE");
        return decision;
    }

    /// <summary>
    /// Returns a cached session grant only if it still matches the request exactly: same kind, not
    /// revoked, not expired, and the same subject, operation, resource and scope.
    /// </summary>
    private bool TryGetReusableSessionGrant(AuthorityRequest request,out AuthorityGrant grant)
    {
        grant=null;
        if(!ProjectGuardConsumerPolicy.IsSessionEligible(request))return false;
        string key=ProjectGuardConsumerPolicy.SessionKey(request);
        if(!_productSessionGrantIds.TryGetValue(key,out string grantId))return false;
        AuthorityGrant candidate=_productAuthority.Grants.FirstOrDefault(x=>string.Equals(x.GrantId,grantId,StringComparison.Ordinal));
        if(candidate==null||candidate.Kind!=GrantKind.ReusableForSession||candidate.Revoked||
            (candidate.ExpiresUtc.HasValue&&candidate.ExpiresUtc.Value<=DateTimeOffset.UtcNow)||
            candidate.SubjectId!=request.Subject.Id||candidate.Operation!=request.Operation||
            candidate.ResourceId!=request.Resource.Id||
            !string.Equals(candidate.Scope,request.RequestedScope,StringComparison.Ordinal))
        {
            // A stale mapping is dropped so the next call goes back to asking the user.
            _productSessionGrantIds.Remove(key);
            return false;
        }
        grant=candidate;
        return true;
    }

    /// <summary>
    /// When a session key already maps to a different grant, the old grant is revoked before the
    /// new id replaces it. A failed revoke is ignored so the new grant is still cached.
    /// </summary>
    private void CacheSessionGrant(AuthorityRequest request,AuthorityGrant grant)
    {
        string key=ProjectGuardConsumerPolicy.SessionKey(request);
        if(_productSessionGrantIds.TryGetValue(key,out string oldGrantId)&&
            !string.Equals(oldGrantId,grant.GrantId,StringComparison.Ordinal))
        {
            try{_productAuthority.Revoke(oldGrantId);}catch{}
        }
        _productSessionGrantIds[key]=grant.GrantId;
    }

    /// <summary>
    /// Returns the request, decision, consumed grant and start time, which
    /// CompleteExplicitUserAction needs later to write the receipt.
    /// </summary>
    private (AuthorityRequest Request,AuthorityDecision Decision,AuthorityGrant Grant,DateTimeOffset At) BeginExplicitUserAction(AuthorityOperation operation,string resourceKind,string resourceValue,string scope,string reason)
    {
        AuthorityRequest request = CreateExplicitUserRequest(operation, resourceKind, resourceValue, scope, reason);
        AuthorityDecision decision = RequireApprovalDecision(request);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Operations that need no visible approval get a silent single-use grant at the end of the
        // method.
        if(ProjectGuardApprovalUx.RequiresVisibleApproval(operation))
        {
            if(TryGetReusableSessionGrant(request,out AuthorityGrant cached))
            {
                // A cached session grant is consumed again on each use instead of prompting.
                AuthorityGrant cachedGrant=_productAuthority.Consume(request,cached.GrantId);
                return (request,decision,cachedGrant,now);
            }
            ProjectGuardConsentChoice choice=ProjectGuardApprovalUx.Confirm(this,request);
            if(choice==ProjectGuardConsentChoice.Deny)
            {
                // A denial is recorded with a null grant before throwing. The caller recognises
                // PROJECTGUARD_USER_DENIED in the exception message.
                ProductEvidence.Append(_productAuthority.Record(request,decision,null,"DENIED_BY_USER",now));
                throw new OperationCanceledException("PROJECTGUARD_USER_DENIED");
            }
            // Only AllowForSession yields a reusable grant; any other non-deny choice yields a
            // single-use grant.
            GrantKind grantKind=choice==ProjectGuardConsentChoice.AllowForSession
                ?GrantKind.ReusableForSession
                :GrantKind.SingleUse;
            AuthorityGrant grant=_productAuthority.Approve(
                request,decision,_productUser,grantKind);
            if(grantKind==GrantKind.ReusableForSession)
                CacheSessionGrant(request,grant);
            AuthorityGrant consumed = _productAuthority.Consume(request, grant.GrantId);
            return (request, decision, consumed, now);
        }
        AuthorityGrant silentGrant = _productAuthority.Approve(request, decision, _productUser, GrantKind.SingleUse);
        AuthorityGrant silentConsumed = _productAuthority.Consume(request, silentGrant.GrantId);
        return (request, decision, silentConsumed, now);
    }

    /// <summary>
    /// Same flow as BeginExplicitUserAction, but one consent covers both the process start and the
    /// loopback network use that a local AI turn needs.
    /// </summary>
    private (
        (
            AuthorityRequest Request,
            AuthorityDecision Decision,
            AuthorityGrant Grant,
            DateTimeOffset At
        ) ProcessAction,
        (
            AuthorityRequest Request,
            AuthorityDecision Decision,
            AuthorityGrant Grant,
            DateTimeOffset At
        ) NetworkAction
    ) BeginLocalAiRuntimeSessionActions()
    {
        // The resource value is a fixed string, and the scope is that string prefixed with
        // "runtime:".
        AuthorityRequest processRequest = CreateExplicitUserRequest(
            AuthorityOperation.StartProcess,
            "runtime",
            "4f37f519722aa3242eecb7649466b4a4a2d6d6da",
            "runtime:4f37f519722aa3242eecb7649466b4a4a2d6d6da",
            "Start the pinned local inference runtime for this explicit user request.");
        AuthorityRequest networkRequest = CreateExplicitUserRequest(
            AuthorityOperation.UseLocalhostNetwork,
            "loopback",
            _port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "loopback:127.0.0.1:" + _port,
            "Use the authenticated loopback runtime endpoint for this explicit user request.");
        // Both decisions are checked before any dialog, so an inadmissible request aborts before
        // anything is approved or consumed.
        AuthorityDecision processDecision = RequireApprovalDecision(processRequest);
        AuthorityDecision networkDecision = RequireApprovalDecision(networkRequest);
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // Both grants must be cached. Because of short-circuiting, the network lookup is skipped
        // when the process lookup fails. If only the process grant is cached, the dialog runs, and
        // CacheSessionGrant later replaces and revokes that cached grant.
        if(TryGetReusableSessionGrant(processRequest,out AuthorityGrant processCached) &&
            TryGetReusableSessionGrant(networkRequest,out AuthorityGrant networkCached))
        {
            AuthorityGrant processConsumed=_productAuthority.Consume(processRequest,processCached.GrantId);
            AuthorityGrant networkConsumed=_productAuthority.Consume(networkRequest,networkCached.GrantId);
            return ((processRequest,processDecision,processConsumed,now),(networkRequest,networkDecision,networkConsumed,now));
        }
        ProjectGuardConsentChoice choice=ProjectGuardApprovalUx.ConfirmLocalAiSession(
            this,processRequest,networkRequest);
        if(choice==ProjectGuardConsentChoice.Deny)
        {
            ProductEvidence.Append(_productAuthority.Record(processRequest,processDecision,null,"DENIED_BY_USER",now));
            ProductEvidence.Append(_productAuthority.Record(networkRequest,networkDecision,null,"DENIED_BY_USER",now));
            throw new OperationCanceledException("PROJECTGUARD_USER_DENIED");
        }
        // The single choice applies the same grant kind to both requests.
        GrantKind grantKind=choice==ProjectGuardConsentChoice.AllowForSession
            ?GrantKind.ReusableForSession
            :GrantKind.SingleUse;
        AuthorityGrant processGrant=_productAuthority.Approve(
            processRequest,processDecision,_productUser,grantKind);
        AuthorityGrant networkGrant=_productAuthority.Approve(
            networkRequest,networkDecision,_productUser,grantKind);
        if(grantKind==GrantKind.ReusableForSession)
        {
            CacheSessionGrant(processRequest,processGrant);
            CacheSessionGrant(networkRequest,networkGrant);
        }
        AuthorityGrant processConsumedFinal=_productAuthority.Consume(processRequest,processGrant.GrantId);
        AuthorityGrant networkConsumedFinal=_productAuthority.Consume(networkRequest,networkGrant.GrantId);
        return ((processRequest,processDecision,processConsumedFinal,now),(networkRequest,networkDecision,networkConsumedFinal,now));
    }

    /// <summary>
    /// FAILED in the outcome gives Error severity, CANCEL or DENIED gives Warning, and anything
    /// else, such as SUCCESS, gives Success. Matching ignores case.
    /// </summary>
    private void CompleteExplicitUserAction((AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset At) action, string outcome)
    {
        AuthorityReceipt receipt = _productAuthority.Record(action.Request, action.Decision, action.Grant, outcome, action.At);
        ProductEvidence.Append(receipt);
        PublishActivity(ActivityKind.ProjectGuardReceipt, outcome.Contains("FAILED", StringComparison.OrdinalIgnoreCase) ? ActivitySeverity.Error : outcome.Contains("CANCEL", StringComparison.OrdinalIgnoreCase) || outcome.Contains("DENIED", StringComparison.OrdinalIgnoreCase) ? ActivitySeverity.Warning : ActivitySeverity.Success, "ProjectGuard receipt", $"{receipt.Operation} • {receipt.Outcome}", receipt.ReceiptId);
    }

    private static string StableResourceId(string kind, string value)
    {
        // Takes the SHA-256 of the UTF-8 value in lowercase hex and keeps the first 32 characters
        // (128 bits). For example, kind "loopback" gives "loopback:" followed by 32 hex
        // characters.
        string digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        return kind + ":" + digest[..32];
    }

    /// <summary>
    /// A null route sends on the default local model.
    /// </summary>
    private void SendProduct_Click(object sender, RoutedEventArgs e) => SendProduct_Click(sender, e, null);

    /// <summary>
    /// Sends a local turn: on the pinned Qwen model, or on the runtime-proven managed model that the
    /// route names, in a gateway of its own on the same loopback port.
    /// </summary>
    private async void SendProduct_Click(object sender, RoutedEventArgs e, SyrinexRoutePlan? route)
    {
        string prompt = Prompt.Text.Trim();
        // The managed model is matched to the route by id, ignoring case. It is null when there is
        // no route, no hub, or no match.
        SyrinexManagedModel? managed = route is null ? null : _finalIntelligenceHub?.ManagedModels.FirstOrDefault(x => x.ModelId.Equals(route.ModelId, StringComparison.OrdinalIgnoreCase));
        // A send is ignored when the prompt is blank, a turn is already running, or, on the Qwen
        // route, no model is selected or local AI is reported unusable.
        if (prompt.Length == 0 || _active != null || managed is null && (_model == null || !CaptureProductTruth().LocalAiUsable))
            return;
        if (!EnsureContextIntakeReadyForSend())
            return;
        // The project-based work modes need an open project before anything is changed on screen.
        if (_currentWorkMode is SyrinexWorkMode.WorkOnProject or SyrinexWorkMode.ChangeWithPlan && _project is null)
        {
            Status.Text = "Open a Project before using this Work Mode.";
            return;
        }
        LlamaCppProviderGateway? managedGateway = null;
        // The default model path is used unless a managed model supplies its own gateway and path.
        string modelPath = _model!;
        if (managed is not null) (managedGateway, modelPath) = _finalIntelligenceHub!.ChatRuntime(managed.ModelId);
        string label = managed is null ? "LOCAL • QWEN3" : "LOCAL • " + managed.DisplayName;
        // The generation service is built around the managed gateway, or around null for the
        // default route.
        WorkspaceGenerationService generation = ProductWorkspaceGenerationForCurrentContext(managedGateway);
        _retryPrompt = null;
        RetryButton.Visibility = Visibility.Collapsed;
        BeginChatTurn("Preparing governed local response…");
        AddUserTranscript(prompt);
        Prompt.Clear();
        RefreshAll();
        (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset At)? processAction = null;
        (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset At)? networkAction = null;
        // These flags stop a receipt that has already been written as SUCCESS from being written
        // again as CANCELLED or FAILED if a later step throws.
        bool processDone = false;
        bool networkDone = false;
        // An empty assistant entry is added first, and its index is updated in place as text
        // streams in.
        int transcriptIndex = AddAssistantTranscript(string.Empty, label);
        System.Text.StringBuilder streamed = new();
        try
        {
            // Authority is requested inside the try block. A denial therefore lands in the
            // cancellation handler with both actions still null, so no extra receipts are written.
            var actions = BeginLocalAiRuntimeSessionActions();
            processAction = actions.ProcessAction;
            networkAction = actions.NetworkAction;
            string runtimePath = Path.Combine(AppContext.BaseDirectory, "runtime", "llama-server.exe");
            // The managed model's server takes the loopback port that the Qwen runtime holds.
            if (managedGateway is not null) await _gateway.StopAsync();
            Status.Text = "Starting pinned local provider…";
            var result = await generation.GenerateAsync(
                runtimePath,
                modelPath,
                _port,
                prompt,
                delta => Dispatcher.Invoke(() =>
                {
                    streamed.Append(delta);
                    ReplaceAssistantTranscript(transcriptIndex, streamed.ToString(), label);
                    Transcript.ScrollIntoView(Transcript.Items[transcriptIndex]!);
                }),
                _active.Token,
                CurrentWorkModeInstruction());
            // The final answer replaces the streamed text.
            ReplaceAssistantTranscript(transcriptIndex, result.Answer, label);
            BindCompletedWorkModeOutput(result.Answer,"provider.llamacpp",managed?.ModelId ?? "model.chat.qwen3-8b");
            _retryPrompt = null;
            RetryButton.Visibility = Visibility.Collapsed;
            // The network receipt is completed before the process receipt.
            if (networkAction != null)
            {
                CompleteExplicitUserAction(networkAction.Value, "SUCCESS");
                networkDone = true;
            }
            if (processAction != null)
            {
                CompleteExplicitUserAction(processAction.Value, "SUCCESS");
                processDone = true;
            }
            SyncHistoryFromActive();
            RefreshConversationList(null);
            Status.Text = $"Ready • {result.Citations.Count} grounded citation(s) considered • retrieval {generation.RetrievalMode}";
            ClearContextIntakeAfterSuccessfulSend();
        }
        catch (OperationCanceledException cancel)
        {
            // Only actions without a SUCCESS receipt are closed as CANCELLED.
            if (!networkDone && networkAction != null)
                CompleteExplicitUserAction(networkAction.Value, "CANCELLED");
            if (!processDone && processAction != null)
                CompleteExplicitUserAction(processAction.Value, "CANCELLED");
            // A user denial is told apart from an ordinary cancellation by its message text.
            string code = cancel.Message.Contains("PROJECTGUARD_USER_DENIED", StringComparison.Ordinal)
                ? "AUTHORITY-DENIED"
                : "CANCELLED";
            string message = $"[{code}] Response stopped safely. You can retry when ready.";
            // The prompt is kept so the retry button can resend it.
            _retryPrompt = prompt;
            RetryButton.Visibility = Visibility.Visible;
            PersistStoppedTurn(prompt, message);
            ReloadTranscriptFromActive();
            Status.Text = code == "AUTHORITY-DENIED"
                ? "Action denied by user authority"
                : "Operation cancelled safely";
        }
        catch (Exception ex)
        {
            if (!networkDone && networkAction != null)
                CompleteExplicitUserAction(networkAction.Value, "FAILED");
            if (!processDone && processAction != null)
                CompleteExplicitUserAction(processAction.Value, "FAILED");
            // A TimeoutException is labelled TIMEOUT; every other exception is labelled FAILED.
            string code = ex is TimeoutException ? "TIMEOUT" : "FAILED";
            // The exception message is passed through the redactor before it is stored in the
            // transcript.
            string message = "[" + code + "] Response could not complete. Retry is safe. Details: " + DiagnosticRedactor.Redact(ex.Message);
            _retryPrompt = prompt;
            RetryButton.Visibility = Visibility.Visible;
            PersistStoppedTurn(prompt, message);
            ReloadTranscriptFromActive();
            Status.Text = "Operation stopped safely";
        }
        finally
        {
            // Runs on every path: history is synced, the managed gateway is disposed, and the turn
            // ends.
            SyncHistoryFromActive();
            RefreshConversationList(null);
            if (managedGateway is not null) await managedGateway.DisposeAsync();
            EndChatTurn();
            RefreshSemanticProductState();
        }
    }

    /// <summary>
    /// Appends a stopped turn's reply to the stored conversation, after every earlier entry and the
    /// user's prompt, which the generation service has already stored unless the turn stopped
    /// before it.
    /// </summary>
    private void PersistStoppedTurn(string prompt, string reply)
    {
        ConversationEngine conversation = new(_conversations, null);
        // The prompt is committed again only when the last stored entry is not a user entry with
        // exactly this text, which avoids a duplicate prompt.
        if (conversation.EnsureActive().Entries.LastOrDefault() is not { Role: "user" } last || last.Text != prompt)
            conversation.CommitUser(prompt);
        conversation.CommitAssistant(reply);
    }

    /// <summary>
    /// Ignored while a turn is running or when there is no stored prompt. Otherwise it restores the
    /// prompt and sends through the normal routing path.
    /// </summary>
    private void RetryProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_active != null || string.IsNullOrWhiteSpace(_retryPrompt))
            return;
        string prompt = _retryPrompt!;
        _retryPrompt = null;
        RetryButton.Visibility = Visibility.Collapsed;
        Prompt.Text = prompt;
        RouteSendOrSetup_Click(SendButton, new RoutedEventArgs());
    }
}
