namespace LanveLin.Core;

public enum SessionWorkspaceMode { Unresolved, Empty, Continued }

public enum SessionOriginState { Unresolved, CleanStart, ContinuedPreservedWorkspace, Recovered }

public enum WorkspaceActivationState { None, Conversation, Project, Knowledge, Mixed }

/// <summary>The user's answer to the preserved-workspace prompt; closing the prompt keeps the default, an empty session.</summary>
public enum WorkspaceReconciliationChoice { StartEmpty, ContinuePreserved }

/// <summary>The shell's pages; Intelligence and Profiles open the models page, Integrations the connections page.</summary>
public enum ProductSection
{
    Home, Chat, Conversations, Projects, Knowledge, Models, Connections, Agents, Activity, Privacy, Diagnostics, Settings,
    Intelligence = Models, Profiles = Models, Integrations = Connections
}

public sealed record SessionActivationSnapshot(SessionWorkspaceMode WorkspaceMode, bool ProjectActive, bool KnowledgeActive, bool ConversationRestored, bool PreservedStatePending);

/// <summary>
/// What this session has activated. Preserved state is never activated on its own: the session stays
/// unresolved until the user starts empty or continues, and later activations are explicit user actions.
/// </summary>
public sealed class SessionActivationTracker
{
    private WorkspaceActivationMode? _mode;
    private bool _project, _knowledge, _conversation;

    public SessionActivationSnapshot Snapshot => new(
        _mode switch
        {
            null or WorkspaceActivationMode.PromptRequired => SessionWorkspaceMode.Unresolved,
            WorkspaceActivationMode.ContinueExisting => SessionWorkspaceMode.Continued,
            _ => SessionWorkspaceMode.Empty
        },
        _project, _knowledge, _conversation, _mode == WorkspaceActivationMode.PromptRequired);

    public void ObservePreservedState(bool preserved) =>
        _mode = preserved ? WorkspaceActivationMode.PromptRequired : WorkspaceActivationMode.Empty;

    public void StartEmpty()
    {
        _mode = _mode == WorkspaceActivationMode.PromptRequired ? WorkspaceActivationMode.SessionEmpty : WorkspaceActivationMode.Empty;
        _project = _knowledge = _conversation = false;
    }

    /// <summary>The session continues only when a project or knowledge was really activated; otherwise it is empty.</summary>
    public void ContinuePreserved(bool project, bool knowledge, bool conversation)
    {
        _mode = WorkspaceReconciliationPolicy.Resolve(new WorkspacePreservedFacts(project, project, knowledge ? 1 : 0, 0), continueExisting: true);
        (_project, _knowledge, _conversation) = (project, knowledge, conversation);
    }

    public void ActivateExplicitKnowledge() => _knowledge = true;

    public void ActivateExplicitProject() => _project = true;

    public void ActivateNewConversation() => _conversation = false;

    public void ActivateExplicitConversationRestore() => _conversation = true;
}
