/*
 * Tests KnowledgeIndex import, content deduplication, lexical search, and the save/load round trip
 * through StateStore, along with the validator that refuses malformed knowledge state. Further
 * tests index a connected project through ProjectWorkspace and its guard, and map document, model
 * and index facts to a product state with KnowledgeHealthEvaluator. The last test stages
 * per-request context in RequestContextIntake, wraps retrieval with it, and captures and restores
 * its sources. Each test writes under its own temporary directory, which Dispose deletes
 * recursively.
 */
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class KnowledgeTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh directory and Dispose
    /// removes it with all its contents.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("knowledge-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates any missing parent folders first, so nested names such as project/src/Pump.cs can be
    /// written. Returns the full path for AddFile or staging.
    /// </summary>
    private string Write(string name, string text)
    {
        string path = Path.Combine(_root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ImportedFilesAreSearchedPersistedAndCleared()
    {
        var index = new KnowledgeIndex();
        index.AddFile(Write("notes.md", "# Notes\nThe pump pressure limit is 40 bar.\nUnrelated line"), "manual");
        index.AddFile(Write("copy.txt", "# Notes\nThe pump pressure limit is 40 bar.\nUnrelated line"), "manual");
        index.AddFile(Write("valves.txt", "Valve pressure checks run weekly."), "manual");
        // tool.exe exists on disk but is refused by its extension, and FILE_EXTENSION_REFUSED
        // comes back as the exception message.
        Assert.Equal("FILE_EXTENSION_REFUSED", Assert.Throws<InvalidDataException>(() => index.AddFile(Write("tool.exe", "MZ"), "manual")).Message);

        // The copy holds the same content, so it is not a second document.
        Assert.Equal(2, index.DocumentCount);
        // Count is 4 while DocumentCount is 2. notes.md has three lines and valves.txt has one,
        // which fits one entry per line of each distinct document.
        Assert.Equal(4, index.Count);
        // Every document id is at least 10 characters long.
        Assert.All(index.Documents, x => Assert.True(x.Id.Length >= 10));
        var hits = index.Search("pump pressure limit", 5);
        Assert.Equal(new Citation("notes.md", 2, "The pump pressure limit is 40 bar."), hits[0]);
        Assert.Equal("valves.txt", hits[1].Document);

        var store = new StateStore(Path.Combine(_root, "state"));
        // Export, save, clear and import form a round trip: after Import, the same query returns
        // the identical citation list.
        store.Save("knowledge-v2.json", "knowledge", index.Export(), StateValidators.Knowledge);
        index.Clear();
        Assert.Empty(index.Search("pump", 5));
        var loaded = store.Load("knowledge-v2.json", "knowledge", StateValidators.Knowledge);
        Assert.Equal(StateLoadStatus.Loaded, loaded.Status);
        index.Import(loaded.Value!);
        Assert.Equal(hits, index.Search("pump pressure limit", 5));
    }

    [Fact]
    public void InvalidKnowledgeStateIsRefused()
    {
        // The id "short" fails validation while a 64-character id passes, so the validator checks
        // the id's form.
        var document = new KnowledgeDocumentState("short", "a.md", "manual", ["text"]);
        Assert.Equal("KNOWLEDGE_STATE_INVALID", StateValidators.Knowledge(new KnowledgeState([document])));
        var valid = document with { Id = new string('a', 64) };
        Assert.Null(StateValidators.Knowledge(new KnowledgeState([valid])));
        var index = new KnowledgeIndex();
        // Two documents with the same id but different display names make Import throw, so
        // imported ids must be unique.
        Assert.Throws<InvalidDataException>(() => index.Import(new KnowledgeState([valid, valid with { DisplayName = "b.md" }])));
    }

    [Fact]
    public async Task ConnectedProjectIsIndexedAndSearchedThroughTheGuard()
    {
        Write("project/src/Pump.cs", "class Pump { int LimitBar = 40; }");
        Write("project/docs/readme.md", "Pump limit documentation");
        Write("project/bin/app.dll", "binary");
        var project = new ProjectWorkspace(Path.Combine(_root, "project"));
        var index = new KnowledgeIndex();
        // Only paths returned by IndexableFiles are added, each one resolved through
        // Guard.ResolveInside. bin/app.dll is left out, so the .cs and .md files make the two
        // documents.
        foreach (var relative in project.IndexableFiles(500)) index.AddFile(project.Guard.ResolveInside(relative), "project");
        Assert.Equal(2, index.DocumentCount);

        // Pump.cs contains both "Pump" and "LimitBar" and ranks ahead of readme.md, which matches
        // only "pump". Document names are given relative to the project root.
        var hits = await new ProjectWorkspaceRetrievalProvider(project, 240).RetrieveAsync("pump LimitBar", 5, CancellationToken.None);
        Assert.Equal(["src/Pump.cs", "docs/readme.md"], hits.Select(x => x.Document));
        // ExplicitContextOnlyRetrievalProvider returns nothing when it is given no documents. When
        // it is given readme.md alone, it returns only that document for a query that both files
        // match.
        Assert.Empty(await new ExplicitContextOnlyRetrievalProvider([]).RetrieveAsync("pump", 5, CancellationToken.None));
        var explicitOnly = new ExplicitContextOnlyRetrievalProvider(index.Documents.Where(x => x.DisplayName == "readme.md").ToArray());
        Assert.Equal("readme.md", Assert.Single(await explicitOnly.RetrieveAsync("pump", 5, CancellationToken.None)).Document);
    }

    [Fact]
    public void HealthFollowsDocumentsModelAndSemanticIndex()
    {
        // Builds the evaluator input from the document count, model registration, artifact
        // presence and semantic status, and keeps only the resulting state.
        KnowledgeProductState State(int documents, bool registered, bool artifact, KnowledgeIndexStatus semantic) =>
            KnowledgeHealthEvaluator.Evaluate(new(documents, registered, artifact, semantic)).State;
        // With zero documents the state is Empty even when everything else is ready. Without a
        // registered model or its artifact, it is LexicalOnly. With both present, the semantic
        // status picks Indexing, Hybrid or StaleRebuildRequired.
        Assert.Equal(KnowledgeProductState.Empty, State(0, true, true, KnowledgeIndexStatus.Ready));
        Assert.Equal(KnowledgeProductState.LexicalOnly, State(2, false, false, KnowledgeIndexStatus.Ready));
        Assert.Equal(KnowledgeProductState.LexicalOnly, State(2, true, false, KnowledgeIndexStatus.Ready));
        Assert.Equal(KnowledgeProductState.Indexing, State(2, true, true, KnowledgeIndexStatus.Indexing));
        Assert.Equal(KnowledgeProductState.Hybrid, State(2, true, true, KnowledgeIndexStatus.Ready));
        Assert.Equal(KnowledgeProductState.StaleRebuildRequired, State(2, true, true, KnowledgeIndexStatus.Stale));
    }

    [Fact]
    public async Task RequestContextIsStagedInspectedWrappedAndCleared()
    {
        var knowledge = new KnowledgeIndex();
        knowledge.AddFile(Write("kb.md", "Knowledge says the pump runs at 40 bar."), "manual");
        var intake = new RequestContextIntake();
        var file = intake.StageTextFile(Write("spec.txt", "Header\nThe valve opens at 12 bar."), ContextIntakeKind.File, "context-local", "Selected local file");
        intake.StageKnowledge(knowledge.Documents[0]);
        var image = intake.StageUnavailableVisual(Write("shot.png", "png"), ContextIntakeKind.Image, "Selected image");

        var item = intake.Get(file.Item.Id).Item;
        // 33 bytes is "Header\nThe valve opens at 12 bar." written as UTF-8: 6 + 1 + 26.
        Assert.Equal(("spec.txt", ContextIntakeState.Ready, 33L), (item.DisplayName, item.State, item.Bytes));
        // The file's own bytes, as sha256sum gives them.
        Assert.Equal("c033f1158280cd03964b75d1b4c10393faa9e0cf9afd4848cd94efc4d9e378d5", item.ContentSha256);
        // The staged image needs vision that is not available, so EnsureReadyForGeneration throws
        // until Remove takes the image out.
        Assert.True(image.Item.RequiresVision && !image.Item.VisionAvailable);
        Assert.Throws<InvalidOperationException>(intake.EnsureReadyForGeneration);
        Assert.True(intake.Remove(image.Item.Id));
        intake.EnsureReadyForGeneration();

        // Staged sources come first (the spec's unmatched text by its first line), then the base evidence.
        var wrapped = intake.WrapRetrieval(new LexicalWorkspaceRetrievalProvider(knowledge));
        var hits = await wrapped.RetrieveAsync("pump", 5, CancellationToken.None);
        Assert.Equal([("spec.txt", 1), ("kb.md", 1)], hits.Select(x => (x.Document, x.Line)));
        // Two staged sources remain once the image is removed, and two results come back for
        // "valve" even though only spec.txt contains that word.
        Assert.Equal(2, (await intake.ExternalRequestRetrieval().RetrieveAsync("valve", 5, CancellationToken.None)).Count);

        // CaptureSources takes a snapshot so that ReplaceSources can restore the cleared intake to
        // an equal state. A captured source whose Content is null is refused.
        var captured = intake.CaptureSources();
        intake.Clear();
        Assert.Equal(0, intake.Count);
        intake.ReplaceSources(captured);
        Assert.Equal(captured, intake.Sources);
        Assert.Throws<InvalidDataException>(() => intake.ReplaceSources([captured[0] with { Content = null }]));
    }
}
