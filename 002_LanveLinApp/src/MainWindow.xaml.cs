/*
 * Wires the main window's shell once content has rendered. It hooks up keyboard, route, orb and
 * view-visibility handlers, swaps the send handler, awaits chat model admission and then refreshes
 * diagnostics. The route selector is rebuilt from the operating mode, runtime-proven managed
 * models and production-ready connected providers, and keeps the current choice when it can. A
 * background dispatcher timer re-reads product state every 350 ms to colour and spin the status
 * ring. Glass brushes and the backdrop follow the appearance mode, and one redacted text block
 * reports runtime, retrieval, registry and guard state.
 */
using LanveLin.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace LanveLin.App
{
    public partial class MainWindow : Window {
        async System.Threading.Tasks.Task ReconcileFullProductStateAfterLoadAsync()
        {
            // The flag stays false while the awaited reconciliation runs, and the finally block
            // sets it to true whether reconciliation succeeds or throws.
            _fullProductRecoveryComplete = false;
            try
            {
                // Passing CancellationToken.None means nothing here can cancel the reconciliation
                // once it starts.
                var recovery = await LanveLin.Core.FullProductRecovery.ReconcileProvidersAsync(ConnectedProviders, _providerCredentialVault, System.Threading.CancellationToken.None);
                foreach (var issue in recovery.ProviderIssues)
                {
                    // Each issue is recorded as "code:providerId". The diagnostics report shows
                    // these codes with duplicates removed, so a repeated issue appears only once
                    // there.
                    _recoveryCodes.Add(issue.Code + ":" + issue.ProviderId);
                    PublishActivity(ActivityKind.Capability, ActivitySeverity.Warning, "Provider needs attention", issue.ProviderId + " • " + issue.Detail, null);
                }
                // Rebuilds the route list and connection views so they reflect the provider states
                // after reconciliation.
                RefreshRouteSelector(); RefreshIntelligenceAndConnections();
            }
            catch (Exception error) { _recoveryCodes.Add("FULL_PRODUCT_PROVIDER_RECONCILIATION_FAILED"); Status.Text = "Provider state needs attention: " + OutputSecurityRedactor.Redact(error.Message); }
            finally { _fullProductRecoveryComplete = true; RefreshAll(); }
        }
        void ConfigureFullProductShell()
        {
            PreviewKeyDown += FullProductWindow_PreviewKeyDown;
            RefreshRouteSelector(); ConfigureSyrinexOrb();
            // Each time the overlay becomes visible it is raised to z-index 30, so it is drawn
            // above sibling panels with lower z-indexes.
            NavigationOverlayHost.IsVisibleChanged += (_, _) => { if (NavigationOverlayHost.IsVisible) Panel.SetZIndex(NavigationOverlayHost, 30); };
        }
        /// <summary>
        /// Each Escape press does one thing: it collapses an expanded sidebar first. Only when the
        /// sidebar is already collapsed does it close the context rail overlay and return focus to
        /// its toggle button.
        /// </summary>
        void FullProductWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            if (!_sidebarCollapsed) { _sidebarCollapsed = true; ApplySidebarVisual(true); e.Handled = true; return; }
            // Escape is marked handled only when something was closed; otherwise it passes on to
            // other handlers.
            if (_contextRailOverlayOpen) { _contextRailOverlayOpen = false; ApplyResponsiveLayout(); ContextRailToggleButton.Focus(); e.Handled = true; }
        }
        /// <summary>
        /// Rebuilds the choices from scratch on every call. Because the RouteChoice objects are new
        /// each time, the old selection is found again by comparing values, not references.
        /// </summary>
        void RefreshRouteSelector()
        {
            if (RouteSelector is null) return;
            var previous = RouteSelector.SelectedItem as RouteChoice;
            var choices = new List<RouteChoice>();
            if (_operatingMode != SyrinexOperatingMode.LocalOnly) choices.Add(new("Auto • local only unless an external route is explicitly selected", null, null, true));
            // The Qwen3 local entry is always added, so the list is never empty and the last
            // fallback below always finds a match.
            choices.Add(new("Qwen3 Local", "provider.llamacpp", "model.chat.qwen3-8b", false));
            // Only managed models at the RuntimeProven stage are offered, sorted by display name
            // without regard to case.
            if (_finalIntelligenceHub is not null) choices.AddRange(_finalIntelligenceHub.ManagedModels.Where(x => x.Stage == SyrinexManagedModelStage.RuntimeProven).OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).Select(x => new RouteChoice(x.DisplayName + " • Local", x.ProviderId, x.ModelId, false)));
            // Only providers in the ReadyForProduction state are offered, so a provider in any
            // other state drops out of the list on the next refresh.
            if (_operatingMode != SyrinexOperatingMode.LocalOnly) choices.AddRange(ConnectedProviders.Items.Where(x => x.State == ConnectedProviderLifecycleState.ReadyForProduction).OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).Select(x => new RouteChoice(x.DisplayName + " • " + x.ModelId, x.Id, x.ModelId, false)));
            RouteSelector.ItemsSource = choices;
            RouteChoice? match = null;
            // Selection falls back in this order: the on-screen choice before the refresh, then
            // the stored route fields, then Auto, then Qwen3 local. Auto flag, provider and model
            // must all match, ignoring case. For example, after switching to LocalOnly with Auto
            // selected, no Auto entry exists, so neither the previous nor the stored Auto route
            // matches and Qwen3 local is selected.
            if (previous is not null) match = choices.FirstOrDefault(x => x.Auto == previous.Auto && string.Equals(x.ProviderId, previous.ProviderId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.ModelId, previous.ModelId, StringComparison.OrdinalIgnoreCase));
            match ??= choices.FirstOrDefault(x => x.Auto == _routeSelectionAuto && string.Equals(x.ProviderId, _selectedRouteProviderId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.ModelId, _selectedRouteModelId, StringComparison.OrdinalIgnoreCase));
            match ??= choices.FirstOrDefault(x => x.Auto); match ??= choices.FirstOrDefault(x => string.Equals(x.ProviderId, "provider.llamacpp", StringComparison.OrdinalIgnoreCase) && string.Equals(x.ModelId, "model.chat.qwen3-8b", StringComparison.OrdinalIgnoreCase));
            RouteSelector.SelectedItem = match;
        }
        void RouteSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as set during the rollback below, is ignored.
            if (RouteSelector.SelectedItem is not RouteChoice choice) return;
            // The current route is captured before SelectRoute changes it, so a failure in either
            // SelectRoute or saving the preferences can restore it.
            var (auto, providerId, modelId) = (_routeSelectionAuto, _selectedRouteProviderId, _selectedRouteModelId);
            try { SelectRoute(choice.ProviderId, choice.ModelId, choice.Auto); PersistFullProductPreferences(); Status.Text = choice.Auto ? "Routing: Auto • local only unless an external route is explicitly selected" : "Routing: " + choice.Label; }
            // A refused choice gives back the route it replaced: with the selection cleared, the
            // refresh selects that route from the route fields instead of the refused choice, and
            // is not handled here again.
            catch (Exception error)
            {
                // The error text is redacted before it is shown in the status bar.
                Status.Text = "Route selection refused: " + OutputSecurityRedactor.Redact(error.Message);
                (_routeSelectionAuto, _selectedRouteProviderId, _selectedRouteModelId) = (auto, providerId, modelId);
                RouteSelector.SelectionChanged -= RouteSelector_SelectionChanged;
                // The handler is reattached in finally, so the selector stays live even if the
                // refresh throws.
                try { RouteSelector.SelectedItem = null; RefreshRouteSelector(); }
                finally { RouteSelector.SelectionChanged += RouteSelector_SelectionChanged; }
            }
        }
        void ConfigureSyrinexOrb()
        {
            // Later calls return early, so only one timer and one Tick subscription are ever
            // created.
            if (_orbTimer is not null) return;
            // Centring the transform origin makes the ring spin around its own middle, not its
            // top-left corner.
            ShellRuntimeRing.RenderTransformOrigin = new Point(.5, .5); ShellRuntimeRing.RenderTransform = new RotateTransform();
            // Background priority lets the ticks run behind input and rendering work.
            _orbTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(350) };
            // The first update runs at once so the ring shows its state before the first 350 ms
            // tick.
            _orbTimer.Tick += (_, _) => UpdateSyrinexOrbPresentation(); _orbTimer.Start(); UpdateSyrinexOrbPresentation();
        }
        void UpdateSyrinexOrbPresentation()
        {
            if (CoreOrbHost is null || ShellRuntimeRing is null) return;
            var truth = CaptureProductTruth();
            // Precedence: an unavailable gateway gives ERROR. An active request gives WORKING
            // while generating and THINKING otherwise. With nothing active, the result is READY if
            // the route is usable and IDLE if not.
            var state = _gateway.State == GatewayRuntimeState.Unavailable ? "ERROR" : _active is not null ? _gateway.State == GatewayRuntimeState.Generating ? "WORKING" : "THINKING" : truth.RouteUsable ? "READY" : "IDLE";
            // An unchanged state skips the work, unless reduced motion is on and the ring is still
            // turned. For example, with WORKING spinning and reduced motion then enabled, the next
            // tick sees a non-zero angle, clears the animation, sets the angle to 0 and returns at
            // the motion check.
            if (string.Equals(_orbVisualState, state, StringComparison.Ordinal) && (!_appearance.ReducedMotion || !(ShellRuntimeRing.RenderTransform is RotateTransform rotation0 && rotation0.Angle != 0))) return;
            _orbVisualState = state; CoreOrbHost.ToolTip = "SYRINEX • " + state;
            // A resource reference rather than a copied brush, so a theme change recolours the
            // ring without this method running again.
            ShellRuntimeRing.SetResourceReference(Shape.StrokeProperty, state switch { "ERROR" => "Theme.Danger", "READY" => "Theme.Success", "WORKING" => "Theme.Accent", "THINKING" => "Theme.Orange", _ => "Theme.Border" });
            var rotation = ShellRuntimeRing.RenderTransform as RotateTransform ?? new RotateTransform(); ShellRuntimeRing.RenderTransform = rotation;
            // Clearing the animation and resetting the angle means every state change starts any
            // new spin from 0.
            rotation.BeginAnimation(RotateTransform.AngleProperty, null); rotation.Angle = 0;
            if (_appearance.ReducedMotion || state is not ("WORKING" or "THINKING")) return;
            // WORKING turns once every 1.35 s and THINKING every 2.4 s; both repeat until the next
            // state change clears them.
            var animation = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(state == "WORKING" ? 1.35 : 2.4)) { RepeatBehavior = RepeatBehavior.Forever };
            rotation.BeginAnimation(RotateTransform.AngleProperty, animation);
        }
        /// <summary>
        /// Every configure call runs before the first await, so the shell is fully wired before
        /// chat model admission starts. Because the method is async void, an exception after an
        /// await is raised on the dispatcher, not returned to the caller.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e); RestoreAppearancePreference(); ConfigureFullProductShell(); BuildAigCockpit(); ConfigureWorkProductUx(); ApplyCustomerFacingCopy(); ConfigureFinalProductionExperience(); ConfigureFinalProductBlockB(); ConfigureIntelligenceStudio(); ConfigureConnectionExperience(); ConfigureSettingsExperience(); ConfigureActivityExperience(); PublishStaleAgentPresenceReconciliation();
            // The refresh is queued at ContextIdle, so it runs after the view's layout and
            // rendering work instead of inside the visibility change.
            DiagnosticsView.IsVisibleChanged += (_, _) => { if (DiagnosticsView.IsVisible) Dispatcher.BeginInvoke(RefreshProductionDiagnostics, System.Windows.Threading.DispatcherPriority.ContextIdle); };
            AgentsView.IsVisibleChanged += (_, _) => { if (AgentsView.IsVisible) Dispatcher.BeginInvoke(RefreshCapabilityAndGuardExperience, System.Windows.Threading.DispatcherPriority.ContextIdle); };
            PrivacyView.IsVisibleChanged += (_, _) => { if (PrivacyView.IsVisible) Dispatcher.BeginInvoke(RefreshCapabilityAndGuardExperience, System.Windows.Threading.DispatcherPriority.ContextIdle); };
            // The guard makes the swap from the plain send handler to the route-or-setup handler
            // happen only once, so the click never gets two subscriptions.
            if (!_sendRouteBound) { SendButton.Click -= SendProduct_Click; SendButton.Click += RouteSendOrSetup_Click; _sendRouteBound = true; }
            // The semantic cache is reconciled only after admission has been awaited, and only
            // when workspace reconciliation has already completed.
            BuildCapabilityAndGuardExperience(); await ReconcileChatModelAdmissionAfterPrimaryLoadAsync(); if (_workspaceReconciliationCompleted) ReconcileSemanticCacheAfterPrimaryLoad(); RefreshGlassDiagnostics(); RefreshCapabilityAndGuardExperience();
            RefreshAigExperience(); ApplyContextualChromeForCurrentSurface();
        }
        void RefreshGlassDiagnostics()
        {
            var tools = _actionRegistry.Tools; var agents = _actionRegistry.Agents; var adapters = _actionRegistry.Adapters;
            // An entry counts as available only when it is both Active and Qualified; the totals
            // include every entry.
            var tq = tools.Count(x => x.State == RegistryState.Active && x.Qualified); var aq = agents.Count(x => x.State == RegistryState.Active && x.Qualified); var dq = adapters.Count(x => x.State == RegistryState.Active && x.Qualified);
            var hardware = _hardwareProfiler.Capture(); var truth = CaptureProductTruth(); var health = truth.LocalAi.Health;
            // Bytes are shown as GiB with one decimal, for example 17179869184 becomes "16.0";
            // zero or a negative value shows "unknown".
            var ram = hardware.TotalRamBytes <= 0 ? "unknown" : (Math.Round(hardware.TotalRamBytes / (1024.0 * 1024 * 1024), 1)).ToString("0.0");
            // With no embedding runtime the state shows "stopped".
            var semantic = SemanticRetrieval; var cacheState = semantic.CachedIndexReady ? "restored/ready" : "not ready"; var providerState = semantic.SemanticReady ? "attached" : "detached"; var embedderState = _embeddingRuntime?.State.ToString().ToLowerInvariant() ?? "stopped";
            var latestReceipt = _productAuthority.Receipts.LastOrDefault();
            // The newest receipt is taken as the last one in the list, and its scope is redacted
            // before display.
            var guardState = latestReceipt is null ? "none" : $"{latestReceipt.Operation} / {latestReceipt.Outcome} / {OutputSecurityRedactor.Redact(latestReceipt.EffectiveScope)}";
            var session = truth.Session;
            // The report App.OnUnhandledException wrote, already redacted.
            var lastErrorReport = System.IO.Path.Combine(SafeStore.Root, "last-error.txt");
            // The whole report is read and trimmed; when the file is absent the line shows "none".
            var lastError = System.IO.File.Exists(lastErrorReport) ? System.IO.File.ReadAllText(lastErrorReport).Trim() : "none";
            var stateLabels = ProductionStateVocabulary.Project(session, _activeConversationId is not null);
            // The joined report is redacted again as a whole before it is shown.
            DiagnosticsText.Text = LanveLin.Core.OutputSecurityRedactor.Redact(string.Join(Environment.NewLine, new[]
            {
                "SYRINEX-AI — Local Intelligence Workspace",
                $"Session origin: {stateLabels.SessionLabel} • workspace activation: {stateLabels.WorkspaceLabel} • project active {session.ProjectActive} • knowledge active {session.KnowledgeActive} • preserved pending {session.PreservedStatePending}",
                "Provider: " + _gateway.ProviderId, "Runtime pin: " + _gateway.RuntimeIdentity, "Runtime state: " + _gateway.State.ToString().ToLowerInvariant(), "Runtime transport: authenticated loopback session", "Runtime performance: " + RuntimePerformanceSummary(_gateway.Performance),
                "Local intelligence: " + LocalIntelligenceCustomerLabel(truth) + " • route " + truth.RouteLabel,
                "Embedding model: " + (_embeddingModel is null ? "setup required" : "SHA-256 verified"),
                $"Semantic retrieval: {semantic.SemanticStatus.ToString().ToLowerInvariant()} • mode {semantic.Mode} • cache {cacheState} • provider {providerState} • dimensions {(semantic.EmbeddingDimensions == 0 ? "not built" : semantic.EmbeddingDimensions.ToString(System.Globalization.CultureInfo.InvariantCulture))}",
                "Embedding runtime: " + embedderState,
                $"Hardware: {hardware.Architecture} • {hardware.LogicalProcessors} logical processors • {ram} GiB RAM • CPU backend", $"Product policy: SYRINEX PRIVATE-FIRST HYBRID • mode {SyrinexProductPolicy.CustomerLabel(_operatingMode)} • enabled external providers {ConnectedProviders.Items.Count(x => x.State == ConnectedProviderLifecycleState.ReadyForProduction)}",
                $"Knowledge: {_index.DocumentCount} documents / {_index.Count} lines", $"History: {_history.Items.Count}/40", "Project: " + (_project is null ? "not connected" : "connected read-only"), "Workspace reconciliation: " + (_workspaceReconciliationCompleted ? "complete" : "pending"), $"Appearance: {_appearance.Theme} • effects {_appearance.EffectsMode} • reduced motion {_appearance.ReducedMotion}",
                $"ProjectGuard receipts: {_productAuthority.Receipts.Count} • last {guardState}", $"Tools: {tq}/{tools.Count} qualified available", $"Agents: {aq}/{agents.Count} qualified available", $"Adapters: {dq}/{adapters.Count} qualified available",
                "State recovery: " + string.Join(",",_recoveryCodes.Distinct()), "Last stopped operation: " + lastError, "Data root: " + DisplayStateRoot(_stateStore.Root), "Local AI health: " + health.Overall.ToString().ToUpperInvariant() + " • " + string.Join(" | ", health.Components.Select(x => $"{x.DisplayName}={x.State.ToString().ToUpperInvariant()}")),
                "Claims: bounded by qualification evidence" }));
            SyncProductionDiagnosticsText();
        }
        void ApplyGlassMaterialSystem(bool dark, LanveLin.Core.AppearanceState state)
        {
            // System high contrast overrides whatever mode the appearance state resolves to.
            var mode = SystemParameters.HighContrast ? AigExperienceMode.HighContrast : AigExperienceContract.ResolveMode(state);
            var strongBackdrop = mode is AigExperienceMode.ReducedTransparency or AigExperienceMode.HighContrast;
            var translucent = mode == AigExperienceMode.ClassicTranslucent;
            // Strong-backdrop modes make surfaces fully opaque at 255. Classic translucent uses
            // the lowest alphas, for example 210 (about 82% opaque) for the surface, against 230
            // (about 90%) in the remaining modes.
            byte surfaceAlpha = strongBackdrop ? (byte)255 : translucent ? (byte)210 : (byte)230;
            byte altAlpha = strongBackdrop ? (byte)255 : translucent ? (byte)194 : (byte)222;
            byte elevatedAlpha = strongBackdrop ? (byte)255 : translucent ? (byte)227 : (byte)242;
            SetGlassBrush("Theme.Surface", dark ? Color.FromArgb(surfaceAlpha, 10, 33, 52) : Color.FromArgb(surfaceAlpha, 255, 255, 255));
            SetGlassBrush("Theme.SurfaceAlt", dark ? Color.FromArgb(altAlpha, 14, 42, 64) : Color.FromArgb(altAlpha, 234, 245, 253));
            SetGlassBrush("Theme.SurfaceElevated", dark ? Color.FromArgb(elevatedAlpha, 18, 52, 77) : Color.FromArgb(elevatedAlpha, 249, 252, 255));
            SetGlassBrush("Theme.Input", dark ? Color.FromArgb(elevatedAlpha, 8, 27, 43) : Color.FromArgb(elevatedAlpha, 255, 255, 255));
            SetGlassBrush("Theme.AccentSoft", dark ? Color.FromArgb(strongBackdrop ? (byte)255 : (byte)200, 15, 58, 86) : Color.FromArgb(strongBackdrop ? (byte)255 : (byte)216, 221, 242, 255));
            // The sidebar keeps a near-opaque alpha of 250 or 248 in every mode.
            SetGlassBrush("Theme.Sidebar", dark ? Color.FromArgb(250, 3, 16, 28) : Color.FromArgb(248, 8, 41, 67));
            RootGrid.Background = BuildAuroraBackdrop(dark, mode);
        }
        private static Brush BuildAuroraBackdrop(bool dark, AigExperienceMode mode)
        {
            // High contrast and reduced transparency get a flat solid colour, with no gradient.
            if (mode is AigExperienceMode.HighContrast or AigExperienceMode.ReducedTransparency) return new SolidColorBrush(dark ? Color.FromRgb(4, 17, 31) : Color.FromRgb(244, 249, 254));
            Color baseColor = dark ? Color.FromRgb(2, 11, 22) : Color.FromRgb(245, 250, 255);
            Color cyan = dark ? Color.FromRgb(8, 43, 66) : Color.FromRgb(230, 245, 255);
            Color violet = dark ? Color.FromRgb(22, 27, 56) : Color.FromRgb(245, 236, 255);
            Color green = dark ? Color.FromRgb(5, 18, 34) : Color.FromRgb(249, 252, 255);
            var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            gradient.GradientStops.Add(new GradientStop(baseColor, 0D));
            // The gradient runs diagonally from top-left to bottom-right. Classic translucent
            // moves the two middle stops earlier (.34 and .72 instead of .45 and .78), so the
            // violet band covers more of the window.
            gradient.GradientStops.Add(new GradientStop(cyan, mode == AigExperienceMode.ClassicTranslucent ? .34 : .45));
            gradient.GradientStops.Add(new GradientStop(violet, mode == AigExperienceMode.ClassicTranslucent ? .72 : .78));
            gradient.GradientStops.Add(new GradientStop(green, 1D));
            // Freezing makes the brush read-only and lets it be shared across threads; the next
            // appearance change builds a new one.
            gradient.Freeze();
            return gradient;
        }
        void SetGlassBrush(string key, Color color)
        {
            // An unfrozen brush is recoloured in place. A frozen brush cannot be changed, so it is
            // replaced with a new one under the same key.
            if (Resources[key] is SolidColorBrush brush && !brush.IsFrozen) brush.Color = color;
            else Resources[key] = new SolidColorBrush(color);
        }
        /// <summary>
        /// Cancellation and other failures get separate status messages, and both paths refresh the
        /// whole window afterwards. The error text is redacted before display.
        /// </summary>
        private void ConnectProjectGuardedProduct_Click(object sender, RoutedEventArgs e) { try { ConnectProjectProduct_Click(sender, e); } catch (OperationCanceledException) { Status.Text = "Project connection denied or cancelled"; RefreshAll(); } catch (Exception error) { Status.Text = "Project connection refused: " + DiagnosticRedactor.Redact(error.Message); RefreshAll(); } }
    }
}
