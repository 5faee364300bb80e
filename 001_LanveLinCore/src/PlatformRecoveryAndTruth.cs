/*
 * Turns a session snapshot and a conversation flag into origin and activation states with matching
 * display labels. It also declares the input record that groups the values for a wider product
 * status summary.
 */
using System.Security.Cryptography;

namespace LanveLin.Core;

public sealed record ProductStateVocabulary(SessionOriginState SessionOrigin, WorkspaceActivationState WorkspaceActivation, string SessionLabel, string WorkspaceLabel);

public static class ProductionStateVocabulary
{
    public static ProductStateVocabulary Project(SessionActivationSnapshot session, bool conversationActive)
    {
        // Only these three workspace modes are accepted, and any other value throws, so the result
        // is one of Unresolved, CleanStart or ContinuedPreservedWorkspace.
        var origin = session.WorkspaceMode switch
        { SessionWorkspaceMode.Unresolved=>SessionOriginState.Unresolved, SessionWorkspaceMode.Empty=>SessionOriginState.CleanStart, SessionWorkspaceMode.Continued=>SessionOriginState.ContinuedPreservedWorkspace, _=>throw new InvalidDataException("SESSION_ORIGIN_INVALID") };
        // This counts how many of the three sources are active, so the switch below can tell none,
        // one or several apart.
        var count=(session.ProjectActive?1:0)+(session.KnowledgeActive?1:0)+(conversationActive?1:0);
        // With exactly one source active, project is checked first, then knowledge, then
        // conversation. Two or more sources give Mixed; for example, project plus conversation
        // gives a count of 2, Mixed and "MIXED ACTIVE CONTEXT".
        var activation = count switch { 0=>WorkspaceActivationState.None, 1=>session.ProjectActive?WorkspaceActivationState.Project:session.KnowledgeActive?WorkspaceActivationState.Knowledge:WorkspaceActivationState.Conversation, _=>WorkspaceActivationState.Mixed };
        // Every origin maps to a fixed upper-case label, and an undefined enum value throws.
        var sessionLabel = origin switch { SessionOriginState.Unresolved=>"SESSION ORIGIN UNRESOLVED", SessionOriginState.CleanStart=>"CLEAN START", SessionOriginState.ContinuedPreservedWorkspace=>"CONTINUED WORKSPACE", SessionOriginState.Recovered=>"RECOVERED SESSION", _=>throw new InvalidDataException("SESSION_ORIGIN_INVALID") };
        var workspaceLabel = activation switch { WorkspaceActivationState.None=>"NO ACTIVE WORKSPACE", WorkspaceActivationState.Conversation=>"CONVERSATION ACTIVE", WorkspaceActivationState.Project=>"PROJECT ACTIVE", WorkspaceActivationState.Knowledge=>"KNOWLEDGE ACTIVE", WorkspaceActivationState.Mixed=>"MIXED ACTIVE CONTEXT", _=>throw new InvalidDataException("WORKSPACE_ACTIVATION_INVALID") };
        return new ProductStateVocabulary(origin,activation,sessionLabel,workspaceLabel);
    }
}

public sealed record SyrinexProductTruthInput(SessionActivationSnapshot Session,LocalAiReadinessSnapshot LocalAi,SyrinexOperatingMode OperatingMode,string RouteLabel,bool RouteUsable,bool ProjectPresent,int KnowledgeDocuments,bool ConversationActive,bool OperationActive,int BackgroundWorkCount,bool AuthorityFailClosed,int EvidenceReceipts,bool RecoveryActive);
