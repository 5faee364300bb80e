namespace LanveLin.App;

/// <summary>
/// Very small snapshot of the preserved workspace state
/// (project presence + knowledge base size).
/// </summary>
public sealed record PreservedWorkspaceSummary(
    bool HasProject,
    string ProjectName,
    string ProjectRoot,
    int KnowledgeDocuments,
    int KnowledgeLines)
{
    /// <summary>
    /// KnowledgeLines is ignored; only a project or documents count as kept.
    /// </summary>
    public bool HasAnything => HasProject || KnowledgeDocuments > 0;
}
