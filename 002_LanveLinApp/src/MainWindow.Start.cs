/*
 * Creates the window's services once in the constructor, most of them over a single StateStore
 * rooted at SafeStore.Root, and runs the start sequence from OnSourceInitialized. The constructor
 * also picks two free loopback ports, hooks the Closing handler and restores preferences. The
 * semantic retrieval coordinator, embedding index store and embedding runtime are instead built on
 * first use. OnSourceInitialized inspects the preserved workspace and reconciles it with the user,
 * marks reconciliation complete, refreshes the knowledge and conversation lists, shows Home, runs
 * the first-run and onboarding steps, and then starts the post-load reconciliation without
 * awaiting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LanveLin.Core;

namespace LanveLin.App;

/// <summary>
/// The window's services and state, created once, and the start sequence that runs before the
/// window is first shown.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One store over SafeStore.Root is handed to most of the repositories and registries the
    /// constructor builds, so they all persist under the same root.
    /// </summary>
    private readonly StateStore _stateStore;
    private readonly ActivityTimelineRepository _activity;
    private readonly AgentWorkPresenceStore _agentWorkPresenceStore;
    private AgentWorkPresence? _agentWorkPresence;
    private readonly LlamaCppProviderGateway _gateway;
    /// <summary>
    /// Chosen once in the constructor by FreeLoopbackPort and fixed for the window's life;
    /// EmbeddingPort is chosen the same way right after it.
    /// </summary>
    private readonly int _port;
    private readonly KnowledgeIndex _index = new();
    private readonly ConversationRepository _conversations;
    private readonly ChatHistory _history = new();
    private readonly FollowUpQueue<QueuedFollowUpPayload> _followUpQueue = new();
    private readonly RequestContextIntake _contextIntake = new();
    private readonly ProductAuthority _productAuthority = new();
    /// <summary>
    /// The subject id is the text "user:" followed by the current OS account name, read once when
    /// the window is created.
    /// </summary>
    private readonly AuthoritySubject _productUser = new("user:" + Environment.UserName);
    private EvidenceRepository? _productEvidence;
    private readonly Dictionary<string, string> _productSessionGrantIds = new(StringComparer.Ordinal);
    private readonly ConnectedProviderCredentialVault _providerCredentialVault;
    private readonly HttpClient _providerSetupHttpClient = new();
    private ConnectedProviderRegistry? _connectedProviderRegistry;
    private readonly SyrinexConnectedCapabilityRegistry? _finalConnectedCapabilities;
    private readonly SyrinexImageRouteRegistry? _finalImageRoutes;
    private readonly SyrinexDeploymentPolicy _deploymentPolicy = new(true);
    private readonly ComponentRegistry _components = new();
    private readonly HardwareProfiler _hardwareProfiler = new();
    private readonly IntelligencePlatformRegistry _intelligencePlatform;
    private IntelligenceStudioLifecycle? _intelligenceStudio;
    private readonly SyrinexModelCandidateCatalog _candidateCatalog = new();
    private readonly SyrinexManagedModelHub? _finalIntelligenceHub;
    private readonly ActionRegistry _actionRegistry;
    private AgentWorkforceCoordinator? _workforce;
    private ExtensionLifecycleCoordinator? _extensionLifecycle;
    private readonly WorkforceRuntimeBinding _workforceRuntime;
    private readonly SessionActivationTracker _sessionActivation = new();
    private readonly SyrinexProfileStore? _finalProfileStore;
    private readonly SyrinexWorkspaceStorage? _finalStorage;
    private readonly SyrinexArtifactBuilder? _finalArtifacts;
    private readonly List<SyrinexArtifactReceipt> _finalSessionArtifacts = new();
    private readonly SyrinexGitHubClient? _finalGitHub;
    private SemanticRetrievalCoordinator? _semanticRetrieval;
    private EmbeddingIndexStore? _semanticIndexStore;
    private LlamaCppEmbeddingRuntime? _embeddingRuntime;
    /// <summary>
    /// These four start values come from field initializers, which run before the constructor body
    /// and so before RestoreFullProductPreferences is called.
    /// </summary>
    private AppearanceState _appearance = AppearanceState.Default;
    private SyrinexOperatingMode _operatingMode = SyrinexOperatingMode.Private;
    private ConnectedMode _connectedMode = ConnectedMode.LocalOnly;
    private SyrinexWorkMode _currentWorkMode = SyrinexWorkMode.Ask;
    private readonly List<string> _recoveryCodes = new();
    private CancellationTokenSource? _active;
    private ProjectWorkspace? _project;
    private ProjectState? _pendingProjectState;
    private KnowledgeState? _pendingKnowledgeState;
    private string? _model;
    private string? _embeddingModel;
    private string? _activeConversationId;
    private string? _activeChatConversationId;
    private string? _retryPrompt;
    private string? _selectedRouteProviderId;
    private string? _selectedRouteModelId;
    private string? _orbVisualState;
    private System.Windows.Threading.DispatcherTimer? _orbTimer;
    private bool? _packagedRuntimeClosureValid;
    private bool _routeSelectionAuto = true;
    /// <summary>
    /// Set to true in OnSourceInitialized once the start reconciliation has run, whether or not the
    /// user continued the preserved workspace.
    /// </summary>
    private bool _workspaceReconciliationCompleted;
    private bool _chatModelAdmissionReconciled;
    private bool _semanticStartupReconciled;
    private bool _fullProductRecoveryComplete;
    private bool _followUpDispatchScheduled;
    private bool _sendRouteBound;
    private bool _projectEvidencePending;
    private bool _shutdown;
    private bool _sidebarCollapsed;
    private bool _contextRailOverlayOpen;
    private bool _capabilityExperienceBuilt;
    private bool _connectionExperienceConfigured;
    private bool _intelligenceStudioConfigured;
    private bool _settingsExperienceConfigured;
    private bool _finalProductionExperienceConfigured;
    private StackPanel? _agentCapabilityPanel;
    private StackPanel? _guardCockpitPanel;
    private StackPanel? _connectionExperienceHost;
    private StackPanel? _intelligenceStudioHost;
    private StackPanel? _workforceHost;
    private TextBox? _diagnosticsSelectableText;
    private TextBox? _agentTemplateInput;
    private TextBox? _agentTemplateOutput;
    private TextBox? _agentIdInput;
    private TextBox? _agentNameInput;
    private TextBox? _agentInstructionsInput;
    private TextBox? _agentToolsInput;
    private TextBox? _agentAuthorityProfileInput;
    private TextBox? _agentMaxStepsInput;
    private TextBox? _agentMaxDurationInput;
    private CheckBox? _agentRequiresProjectInput;
    private CheckBox? _agentUsesKnowledgeInput;
    private TextBox? _workflowIdInput;
    private TextBox? _workflowAgentsInput;
    private CheckBox? _workflowApprovalInput;
    private TextBox? _workforceRunInput;
    private TextBox? _workforceTraceOutput;
    private TextBox? _settingsDisplayName;
    private TextBox? _settingsAvatar;
    private TextBox? _settingsEmail;
    private ComboBox? _settingsStartup;

    public MainWindow()
    {
        // Runs first so the elements declared in XAML exist before any later step of this
        // constructor uses the window.
        InitializeComponent();
        _stateStore = new StateStore(SafeStore.Root);
        _activity = new ActivityTimelineRepository(_stateStore);
        _agentWorkPresenceStore = new AgentWorkPresenceStore(_stateStore);
        _gateway = new LlamaCppProviderGateway("model.chat.qwen3-8b", new ModelRegistryV2(), new ProviderRegistry());
        // Both ports are picked here, before anything is started on them; each call asks the
        // system separately for a free loopback port.
        _port = FreeLoopbackPort();
        EmbeddingPort = FreeLoopbackPort();
        _conversations = new ConversationRepository(_stateStore);
        _providerCredentialVault = new ConnectedProviderCredentialVault(Path.Combine(SafeStore.Root, "credentials"));
        _finalConnectedCapabilities = new SyrinexConnectedCapabilityRegistry(_stateStore);
        _finalImageRoutes = new SyrinexImageRouteRegistry(_stateStore);
        _intelligencePlatform = new IntelligencePlatformRegistry(_stateStore);
        _finalIntelligenceHub = new SyrinexManagedModelHub(_stateStore, SafeStore.ModelRoot);
        _actionRegistry = new ActionRegistry(_stateStore);
        // The binding gets this window as Owner, and RunWorkforceModelNodeAsync forwards agent
        // runs to it.
        _workforceRuntime = new WorkforceRuntimeBinding { Owner = this };
        _finalProfileStore = new SyrinexProfileStore(_stateStore);
        _finalStorage = new SyrinexWorkspaceStorage(_stateStore);
        _finalArtifacts = new SyrinexArtifactBuilder(_finalStorage);
        // The GitHub client is given the same HttpClient and credential vault that provider setup
        // uses.
        _finalGitHub = new SyrinexGitHubClient(_providerSetupHttpClient, _providerCredentialVault);
        // Attached in the constructor so the handler is in place however early the window is
        // closed.
        Closing += EmbeddingProduct_Closing;
        // Preferences are restored before ConfigureWorkModeSelector runs; keep this order if the
        // selector reads restored state.
        RestoreFullProductPreferences();
        ConfigureWorkModeSelector();
    }

    /// <summary>
    /// The start dialogs need an owner window that exists, and must finish before the window's
    /// Loaded and ContentRendered work reads the workspace they decide.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Inspection precedes the reconciliation call below, and both run after
        // base.OnSourceInitialized, when a window handle exists to own the start dialogs.
        InspectPreservedWorkspaceState();
        // The active conversation's id and transcript are reloaded only when this returns true;
        // otherwise _activeConversationId keeps whatever value it already had.
        if (ReconcilePreservedWorkspaceWithUser())
        {
            _activeConversationId = _conversations.Active?.Id;
            ReloadTranscriptFromActive();
        }
        _workspaceReconciliationCompleted = true;
        // The lists refresh and Home is shown only after the workspace decision, so they are built
        // from the state the reconciliation step left.
        RefreshKnowledgeList();
        RefreshConversationList();
        ShowSection(ProductSection.Home);
        RunFinalProductFirstRunIfNeeded();
        RunOnboardingIfNeeded();
        // Started without awaiting, so OnSourceInitialized returns while this task continues.
        _ = ReconcileFullProductStateAfterLoadAsync();
    }

    private int EmbeddingPort { get; }

    /// <summary>
    /// Binding to port 0 lets the system pick a free port. The port is read back from LocalEndpoint
    /// (for example 54321) and released by Stop before it is returned, so the caller can bind it
    /// later.
    /// </summary>
    private static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private const string FullProductPreferencesFile = "full-product-preferences-v1.json";

    /// <summary>
    /// Built on first access through ??= and reused after that, as are the next two properties;
    /// this coordinator wraps the same KnowledgeIndex held in _index.
    /// </summary>
    private SemanticRetrievalCoordinator SemanticRetrieval => _semanticRetrieval ??= new SemanticRetrievalCoordinator(_index);

    private EmbeddingIndexStore SemanticIndexStore => _semanticIndexStore ??= new EmbeddingIndexStore(_stateStore);

    private LlamaCppEmbeddingRuntime EmbeddingRuntime => _embeddingRuntime ??= new LlamaCppEmbeddingRuntime();

    /// <summary>The generation service over the product's local runtime, for stopping it.</summary>
    private WorkspaceGenerationService ProductWorkspaceGeneration => new(_conversations, SemanticRetrieval, _gateway, null);

    private Task<AgentExecutionResult> RunWorkforceModelNodeAsync(AgentExecutionContext context, CancellationToken ct) =>
        _workforceRuntime.ExecuteAgentAsync(context, ct);

    private void SyncHistoryFromActive()
    {
        // The UI keeps the last 40 turns of the active conversation.
        _history.Clear();
        // Clears and then copies, so the history mirrors the active conversation. With 55 entries
        // only the 16th to the 55th are kept, with 12 entries all are copied, and with no active
        // conversation the history ends empty.
        foreach (var entry in (_conversations.Active?.Entries ?? []).TakeLast(40))
            _history.Add(entry.Role, entry.Text);
    }
}
