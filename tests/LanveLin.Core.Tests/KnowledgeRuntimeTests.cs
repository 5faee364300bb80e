/*
 * Runs knowledge-grounded generation and semantic retrieval end to end against the executable from
 * StandIn. The first test drives WorkspaceGenerationService through a LlamaCppProviderGateway and
 * checks several things: prompt validation, cited evidence, the committed conversation, and what a
 * cancelled turn leaves behind. The second test builds embeddings through
 * SemanticRetrievalCoordinator and saves them with EmbeddingIndexStore. It then restores them into
 * a second coordinator and shows how a different model id or changed Knowledge makes the stored
 * index stale. Both tests use the Knowledge helper, which writes files into a temp folder and
 * indexes each one as a manual source.
 */
using Xunit;

namespace LanveLin.Core.Tests;

/// <summary>Knowledge jobs that run through the llama-server stand-in.</summary>
public sealed class KnowledgeRuntimeTests
{
    /// <summary>
    /// Writes each named text into the folder, then indexes it under the "manual" source label, and
    /// returns the filled index. The write comes first because AddFile is given a path on disk.
    /// </summary>
    private static KnowledgeIndex Knowledge(string folder, params (string Name, string Text)[] files)
    {
        var index = new KnowledgeIndex();
        foreach (var (name, text) in files)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
            index.AddFile(Path.Combine(folder, name), "manual");
        }
        return index;
    }

    [Fact]
    public async Task GroundedChatTurnCitesKnowledgeCommitsTheAnswerAndStopsOnCancel()
    {
        string folder = StandIn.TempFolder();
        var knowledge = Knowledge(folder, ("plan.md", "Atlas ships in May.\nUnrelated.\nDelta slips to June."));
        var repository = new ConversationRepository(new StateStore(folder));
        // The gateway is bound to ModelRegistryV2.ChatModelId, which is the id the receipt reports
        // later. StartupTimeout bounds how long the launch may take, and await using disposes the
        // gateway when the test ends.
        await using var gateway = new LlamaCppProviderGateway(ModelRegistryV2.ChatModelId, new ModelRegistryV2(), new ProviderRegistry()) { StartupTimeout = TimeSpan.FromSeconds(20) };
        var service = new WorkspaceGenerationService(repository, knowledge, gateway);
        string model = StandIn.ModelFile(folder);
        int port = StandIn.FreePort();

        // Local wrapper, so each call varies only the prompt, the delta sink and the token; the
        // executable, model file and port stay fixed.
        Task<WorkspaceGenerationResult> Generate(string prompt, Action<string> onDelta, CancellationToken ct) =>
            service.GenerateAsync(StandIn.Executable, model, port, prompt, onDelta, ct);
        // A whitespace-only prompt and a 32,001-character prompt are both refused, with the code
        // as the exception message. Nothing reaches the repository, as the Empty check then
        // confirms.
        Assert.Equal("GENERATION_PROMPT_INVALID", (await Assert.ThrowsAsync<InvalidDataException>(() => Generate("  ", _ => { }, CancellationToken.None))).Message);
        Assert.Equal("GENERATION_PROMPT_TOO_LARGE", (await Assert.ThrowsAsync<InvalidDataException>(() => Generate(new string('a', 32_001), _ => { }, CancellationToken.None))).Message);
        Assert.Empty(repository.Items);

        var deltas = new List<string>();
        var result = await Generate("When do Atlas and Delta ship?", deltas.Add, CancellationToken.None);
        Assert.Equal("lexical", service.RetrievalMode);
        Assert.Equal([("1", 1), ("2", 3)], result.Plan.Evidence.Select(x => (x.Label, x.Line)));
        // The streamed deltas, joined, must equal the final answer, so streaming neither drops nor
        // repeats text.
        Assert.Equal(result.Answer, string.Concat(deltas));
        Assert.Contains("[1]", result.Answer);
        Assert.Equal((2, repository.Active!.Id, ModelRegistryV2.ChatModelId), (result.Receipt.CitationCount, result.Receipt.ConversationId, result.Receipt.ModelId));
        // A new repository over the same folder reads what was written to disk, showing that the
        // user prompt and then the assistant answer were persisted.
        Assert.Equal(["user", "assistant"], new ConversationRepository(new StateStore(folder)).Active!.Entries.Select(x => x.Role));

        using var cancel = new CancellationTokenSource();
        // The delta callback cancels the token and throws on the first streamed chunk, so the
        // cancellation lands in the middle of the answer.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Generate("Atlas again?", _ => { cancel.Cancel(); cancel.Token.ThrowIfCancellationRequested(); }, cancel.Token));
        Assert.Equal(GatewayRuntimeState.Unavailable, gateway.State);
        // The last entry is still the user's, so the cancelled turn committed no assistant answer.
        Assert.Equal("user", repository.Active!.Entries[^1].Role);
    }

    [Fact]
    public async Task SemanticIndexIsBuiltPersistedRestoredAndGoesStale()
    {
        string folder = StandIn.TempFolder();
        var knowledge = Knowledge(folder, ("atlas.md", "Atlas ships in May with the new pump."), ("delta.md", "Delta slips to June.\n\nValve review pending."));
        await using var runtime = new LlamaCppEmbeddingRuntime { StartupTimeout = TimeSpan.FromSeconds(20) };
        await runtime.EnsureReadyAsync(StandIn.Executable, StandIn.ModelFile(folder), StandIn.FreePort(), CancellationToken.None);
        var store = new EmbeddingIndexStore(new StateStore(folder));
        var coordinator = new SemanticRetrievalCoordinator(knowledge);
        // Before any build, Synchronize leaves the coordinator in lexical mode with a Stale
        // semantic status. Persisting then throws because there are no vectors, and restoring
        // reports Missing.
        coordinator.Synchronize(knowledge.Export());
        Assert.Equal(("lexical", KnowledgeIndexStatus.Stale), (coordinator.Mode, coordinator.SemanticStatus));
        Assert.Throws<InvalidOperationException>(() => coordinator.PersistCachedIndex(store));
        Assert.Equal(EmbeddingIndexLoadStatus.Missing, coordinator.RestoreCachedIndex(store).Status);

        // Building embeddings switches the mode to hybrid-semantic. The dimension check asserts
        // only a positive vector size, whatever the runtime returns.
        await coordinator.BuildEmbeddingsAsync(runtime, CancellationToken.None);
        Assert.Equal(("hybrid-semantic", KnowledgeIndexStatus.Ready, true), (coordinator.Mode, coordinator.SemanticStatus, coordinator.SemanticReady));
        Assert.True(coordinator.EmbeddingDimensions > 0);
        var hybrid = await coordinator.RetrieveAsync("when does atlas ship", 5, CancellationToken.None);
        Assert.Equal(("atlas.md", 1), (hybrid[0].Document, hybrid[0].Line));
        coordinator.PersistCachedIndex(store);

        // A fresh coordinator (a restart) restores the vectors and serves them once the provider is attached.
        var restarted = new SemanticRetrievalCoordinator(knowledge);
        restarted.Synchronize(knowledge.Export());
        // The restored index counts as CachedIndexReady but not SemanticReady, and the mode stays
        // lexical until AttachProviderToCachedIndex supplies the runtime.
        var restored = restarted.RestoreCachedIndex(store);
        Assert.Equal((EmbeddingIndexLoadStatus.Loaded, "EMBEDDING_INDEX_LOADED"), (restored.Status, restored.DiagnosticCode));
        Assert.Equal((true, false, "lexical"), (restarted.CachedIndexReady, restarted.SemanticReady, restarted.Mode));
        restarted.AttachProviderToCachedIndex(runtime);
        Assert.Equal("hybrid-semantic", restarted.Mode);
        // The restored vectors return exactly the same citation list as the freshly built index.
        Assert.Equal(hybrid, await restarted.RetrieveAsync("when does atlas ship", 5, CancellationToken.None));

        // A coordinator made for another embedding model id sees the stored index as stale with
        // EMBEDDING_INDEX_MODEL_MISMATCH, and it refuses to attach the runtime.
        var otherModel = new SemanticRetrievalCoordinator(knowledge, "model.embedding.other");
        otherModel.Synchronize(knowledge.Export());
        Assert.Equal((EmbeddingIndexLoadStatus.Stale, "EMBEDDING_INDEX_MODEL_MISMATCH"), (otherModel.RestoreCachedIndex(store) is var r ? (r.Status, r.DiagnosticCode) : default));
        Assert.Throws<InvalidDataException>(() => otherModel.AttachProviderToCachedIndex(runtime));

        // Changed Knowledge: the cached vectors stop serving, lexical retrieval answers, and the stored index is stale.
        File.WriteAllText(Path.Combine(folder, "gamma.md"), "Gamma ships in July.");
        knowledge.AddFile(Path.Combine(folder, "gamma.md"), "manual");
        // Synchronize with the new export is the step that passes the added gamma.md to the
        // coordinator.
        restarted.Synchronize(knowledge.Export());
        Assert.Equal(("lexical", KnowledgeIndexStatus.Stale), (restarted.Mode, restarted.SemanticStatus));
        // Lexical retrieval finds the new file even though no vector covers it.
        Assert.Equal(new Citation("gamma.md", 1, "Gamma ships in July."), (await restarted.RetrieveAsync("gamma", 5, CancellationToken.None))[0]);
        Assert.Equal((EmbeddingIndexLoadStatus.Stale, "EMBEDDING_INDEX_KNOWLEDGE_CHANGED"), (restarted.RestoreCachedIndex(store) is var s ? (s.Status, s.DiagnosticCode) : default));
        // Once the stored index is deleted, restoring reports Missing instead of Stale.
        store.Delete();
        Assert.Equal(EmbeddingIndexLoadStatus.Missing, restarted.RestoreCachedIndex(store).Status);
    }
}
