/*
 * Maps what survives from an earlier session, project and knowledge counts, to a workspace
 * activation mode. Resolve applies DetermineInitialMode first, then uses the user's continue
 * choice.
 */
using System.IO;

namespace LanveLin.Core;

/// <summary>
/// A project counts only when its root still exists; KnowledgeLines is validated but does not
/// affect the mode.
/// </summary>
public sealed record WorkspacePreservedFacts(bool HasProject, bool ProjectRootExists, int KnowledgeDocuments, int KnowledgeLines)
{
    public bool HasUsableProject => HasProject && ProjectRootExists;
    public bool HasAnything => HasUsableProject || KnowledgeDocuments > 0;
}

/// <summary>Deterministically maps preserved project/knowledge facts to one activated workspace mode.</summary>
public static class WorkspaceReconciliationPolicy
{
    public static WorkspaceActivationMode DetermineInitialMode(WorkspacePreservedFacts facts)
    {
        if (facts.KnowledgeDocuments < 0 || facts.KnowledgeLines < 0)
        {
            throw new InvalidDataException("WORKSPACE_FACTS_INVALID");
        }
        // Example: HasProject true, root missing, zero documents gives Empty; one document gives
        // PromptRequired.
        return !facts.HasAnything
            ? WorkspaceActivationMode.Empty
            : WorkspaceActivationMode.PromptRequired;
    }

    /// <summary>
    /// Empty stays Empty whatever continueExisting says; otherwise the flag picks ContinueExisting
    /// or SessionEmpty.
    /// </summary>
    public static WorkspaceActivationMode Resolve(
        WorkspacePreservedFacts facts,
        bool continueExisting) => DetermineInitialMode(facts) switch
        {
            WorkspaceActivationMode.Empty => WorkspaceActivationMode.Empty,
            _ => continueExisting ? WorkspaceActivationMode.ContinueExisting : WorkspaceActivationMode.SessionEmpty
        };
}
