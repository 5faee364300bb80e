using System.IO;
using System.Text;

namespace LanveLin.Core;

/// <summary>Exact lexical evidence from the connected project's indexable files, read through its guard at each request.</summary>
public sealed class ProjectWorkspaceRetrievalProvider : IWorkspaceRetrievalProvider
{
    private readonly ProjectWorkspace _project;
    private readonly int _maxFiles;

    public ProjectWorkspaceRetrievalProvider(ProjectWorkspace project, int maxFiles)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _maxFiles = Math.Clamp(maxFiles, 1, 500);
    }

    public string Mode => "project-exact";

    public Task<IReadOnlyList<Citation>> RetrieveAsync(string query, int limit, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(query)) return Task.FromResult<IReadOnlyList<Citation>>([]);
        var index = new KnowledgeIndex();
        foreach (string relative in _project.IndexableFiles(_maxFiles))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var file = ProjectGuard.ValidateRegularFile(_project.Guard.ResolveInside(relative, GuardCapability.ReadFiles), KnowledgeIndex.MaxFileBytes, ProjectGuard.KnowledgeExtensions.ToArray());
                // Citations name the project-relative path, so evidence from two files of one name stays apart.
                index.Add(KnowledgeIndex.CreateDocument(relative.Replace('\\', '/'), "project", File.ReadAllText(file.FullName, Encoding.UTF8)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // A file the guard refuses, or one that vanished, gives no evidence.
            }
        }
        return Task.FromResult(index.Search(query, Math.Clamp(limit, 1, 10)));
    }
}

/// <summary>Evidence only from the sources given explicitly; with none, a request is answered without workspace evidence.</summary>
public sealed class ExplicitContextOnlyRetrievalProvider : IWorkspaceRetrievalProvider
{
    private readonly KnowledgeIndex _index = new();

    public ExplicitContextOnlyRetrievalProvider(IReadOnlyList<KnowledgeDocumentState> documents)
    {
        _index.Import(new KnowledgeState(documents ?? throw new ArgumentNullException(nameof(documents))));
    }

    public string Mode => "explicit-context";

    public Task<IReadOnlyList<Citation>> RetrieveAsync(string query, int limit, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_index.Search(query, Math.Clamp(limit, 1, 10)));
    }
}
