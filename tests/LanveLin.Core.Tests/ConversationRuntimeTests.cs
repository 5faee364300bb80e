using Xunit;

namespace LanveLin.Core.Tests;

public sealed class ConversationRuntimeTests
{
    private static LlamaCppProviderGateway Gateway(string modelId = ModelRegistryV2.ChatModelId, ModelRegistryV2? models = null) =>
        new(modelId, models ?? new ModelRegistryV2(), new ProviderRegistry()) { StartupTimeout = TimeSpan.FromSeconds(20) };

    [Fact]
    public async Task ChatTurnPlansCommitsStreamsAndRecordsTheAnswer()
    {
        string folder = StandIn.TempFolder();
        var repository = new ConversationRepository(new StateStore(folder));
        var engine = new ConversationEngine(repository, null);
        Citation[] citations = [new("notes.md", 3, "Atlas ships in May."), new("plan.md", 7, "Delta slips.")];
        var evidence = citations.Select((c, i) => new ContextEvidence((i + 1).ToString(), c.Document, c.Line, c.Snippet)).ToArray();
        ContextPlan plan = engine.Plan("When does Atlas ship?", evidence, 24000, "Answer briefly.");
        engine.CommitUser("When does Atlas ship?");
        await using var gateway = Gateway();
        int port = StandIn.FreePort();
        await gateway.EnsureReadyAsync(StandIn.Executable, StandIn.ModelFile(folder), port, CancellationToken.None);
        Assert.Equal(GatewayRuntimeState.Ready, gateway.State);

        var deltas = new List<string>();
        string answer = await gateway.GenerateAsync(port, plan, citations, deltas.Add, CancellationToken.None);
        engine.CommitAssistant(answer);

        Assert.True(deltas.Count > 1);
        Assert.Equal(answer, string.Concat(deltas));
        Assert.Contains("When does Atlas ship?", answer);
        Assert.Contains("[1], [2]", answer);
        // The same plan without a delta callback is answered in one response.
        Assert.Equal(answer, await gateway.GenerateAsync(port, plan, citations, null, CancellationToken.None));
        Assert.Equal(2, gateway.Performance.Generations);
        Assert.True(gateway.Performance.CompletionTokens > 0);
        Assert.Equal(GatewayRuntimeState.Ready, gateway.State);
        ConversationRecord active = new ConversationRepository(new StateStore(folder)).Active!;
        Assert.Equal(["user", "assistant"], active.Entries.Select(x => x.Role));
        Assert.Equal(answer, active.Entries[1].Text);
        Assert.Equal(active.Id, engine.EnsureActive().Id);
    }

    [Fact]
    public async Task RuntimeStartsStopsRestartsAndFailsWithCodes()
    {
        string folder = StandIn.TempFolder();
        string model = StandIn.ModelFile(folder);
        int port = StandIn.FreePort();
        await using var gateway = Gateway();
        var plan = new ContextEngine().Build("Probe.", "Reply with SYRINEX_MODEL_RUNTIME_OK.", [], [], 4096);

        await gateway.EnsureReadyAsync(StandIn.Executable, model, port, CancellationToken.None);
        await gateway.StopAsync();
        Assert.Equal(GatewayRuntimeState.Unavailable, gateway.State);
        var notReady = await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.GenerateAsync(port, plan, [], null, CancellationToken.None));
        Assert.Equal("LLAMA_RUNTIME_NOT_READY", notReady.Message);
        // A restart gets a new session key, and the runtime answers again.
        await gateway.EnsureReadyAsync(StandIn.Executable, model, port, CancellationToken.None);
        Assert.Contains("SYRINEX_MODEL_RUNTIME_OK", await gateway.GenerateAsync(port, plan, [], null, CancellationToken.None));

        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.EnsureReadyAsync(Path.Combine(folder, "absent"), model, port, CancellationToken.None));
        Assert.Equal("LLAMA_RUNTIME_MISSING", missing.Message);
        Assert.Equal(GatewayRuntimeState.Unavailable, gateway.State);

        if (OperatingSystem.IsWindows()) return;
        // A program that runs but never serves health.
        string silent = Path.Combine(folder, "silent-server");
        File.WriteAllText(silent, "#!/bin/sh\nsleep 30\n");
        File.SetUnixFileMode(silent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using var slow = new LlamaCppProviderGateway(ModelRegistryV2.ChatModelId, new ModelRegistryV2(), new ProviderRegistry()) { StartupTimeout = TimeSpan.FromSeconds(1) };
        var unhealthy = await Assert.ThrowsAsync<TimeoutException>(() => slow.EnsureReadyAsync(silent, model, StandIn.FreePort(), CancellationToken.None));
        Assert.Equal("LLAMA_RUNTIME_UNHEALTHY", unhealthy.Message);
        Assert.Equal(GatewayRuntimeState.Faulted, slow.State);
    }

    [Fact]
    public async Task GatewayServesOnlyItsAdmittedRegisteredModelAndCancelsStartup()
    {
        string folder = StandIn.TempFolder();
        string model = StandIn.ModelFile(folder);
        var registry = new ModelRegistryV2();
        var descriptor = registry.Get(ModelRegistryV2.ChatModelId)! with { Id = "model.user.0123456789abcdef" };
        registry.Register(descriptor with { Admission = ModelAdmissionState.Registered });
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Gateway(descriptor.Id, registry).EnsureReadyAsync(StandIn.Executable, model, StandIn.FreePort(), CancellationToken.None));
        Assert.Equal("GATEWAY_MODEL_NOT_ADMITTED", refused.Message);
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => Gateway("model.absent").EnsureReadyAsync(StandIn.Executable, model, StandIn.FreePort(), CancellationToken.None));
        Assert.Equal("GATEWAY_MODEL_NOT_REGISTERED", unknown.Message);

        // The runtime probe's imported copy is barred from routing but still runs in its own gateway.
        registry.Register(descriptor with { Admission = ModelAdmissionState.DownloadedImported, RoutingEligible = false });
        await using var probe = Gateway(descriptor.Id, registry);
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => probe.EnsureReadyAsync(StandIn.Executable, model, StandIn.FreePort(), cancel.Token));
        Assert.Equal(GatewayRuntimeState.Unavailable, probe.State);
        await probe.EnsureReadyAsync(StandIn.Executable, model, StandIn.FreePort(), CancellationToken.None);
        Assert.Equal(GatewayRuntimeState.Ready, probe.State);
    }

    [Fact]
    public async Task EmbeddingRuntimeEmbedsTextFromTheSameServer()
    {
        string folder = StandIn.TempFolder();
        await using var runtime = new LlamaCppEmbeddingRuntime { StartupTimeout = TimeSpan.FromSeconds(20) };
        await runtime.EnsureReadyAsync(StandIn.Executable, StandIn.ModelFile(folder), StandIn.FreePort(), CancellationToken.None);
        Assert.True(runtime.IsRunning);

        float[] first = await runtime.EmbedAsync("Atlas ships in May", CancellationToken.None);
        float[] again = await runtime.EmbedAsync("atlas SHIPS in may", CancellationToken.None);
        float[] other = await runtime.EmbedAsync("Delta slips", CancellationToken.None);
        Assert.Equal(first, again);
        Assert.NotEqual(first, other);
        Assert.Equal(1.0, Math.Sqrt(first.Sum(x => (double)x * x)), 3);

        await runtime.StopAsync();
        Assert.False(runtime.IsRunning);
        Assert.Equal(GatewayRuntimeState.Unavailable, runtime.State);
    }

    private sealed class EmptyAnswerGateway : IRuntimeProviderGateway
    {
        public string ProviderId => ProviderRegistry.LlamaCppProviderId;
        public string RuntimeIdentity => ProviderRegistry.LlamaCppRuntimePin;
        public GatewayRuntimeState State => GatewayRuntimeState.Ready;
        public Task EnsureReadyAsync(string runtimeExecutable, string modelPath, int port, CancellationToken ct) => Task.CompletedTask;
        public Task<string> GenerateAsync(int port, ContextPlan plan, IReadOnlyList<Citation> citations, Action<string>? onDelta, CancellationToken ct) => Task.FromResult(" ");
        public Task StopAsync() => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task FailedOrEmptyTurnsKeepTheUserTurnWithoutAnAnswer()
    {
        string folder = StandIn.TempFolder();
        var repository = new ConversationRepository(new StateStore(folder));
        var retrieval = new FixedWorkspaceRetrievalProvider([new Citation("notes.md", 3, "Atlas ships in May.")]);
        await using var gateway = Gateway();
        var service = new WorkspaceGenerationService(repository, retrieval, gateway);
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateAsync(Path.Combine(folder, "absent"), StandIn.ModelFile(folder), StandIn.FreePort(), "When?", _ => { }, CancellationToken.None));
        Assert.Equal("LLAMA_RUNTIME_MISSING", failed.Message);
        Assert.Equal(GatewayRuntimeState.Unavailable, gateway.State);

        var empty = new WorkspaceGenerationService(repository, retrieval, new EmptyAnswerGateway());
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => empty.GenerateAsync("runtime", "model", 8080, "And now?", _ => { }, CancellationToken.None));
        Assert.Equal("GENERATION_EMPTY_RESPONSE", refused.Message);
        Assert.Equal([("user", "When?"), ("user", "And now?")], repository.Active!.Entries.Select(x => (x.Role, x.Text)));
    }

    [Fact]
    public void ConversationsAreCreatedRenamedSearchedSelectedAndReloaded()
    {
        var store = new StateStore(StandIn.TempFolder());
        var repository = new ConversationRepository(store);
        ConversationRecord first = repository.New();
        repository.SaveEntries(first.Id, [new("user", "Budget for Atlas"), new("assistant", "About 40k.")]);
        ConversationRecord second = repository.New();
        repository.Rename(second.Id, "  Delta   planning ");
        Assert.Equal(second.Id, repository.Active!.Id);

        Assert.Equal([first.Id], repository.Search("atlas").Select(x => x.Id));
        Assert.Equal([second.Id], repository.Search("DELTA").Select(x => x.Id));
        Assert.Equal(2, repository.Search(" ").Count);
        Assert.Throws<InvalidDataException>(() => repository.Rename(first.Id, "   "));
        Assert.Throws<KeyNotFoundException>(() => repository.Select("conv-absent"));
        repository.Select(first.Id);

        var reloaded = new ConversationRepository(store);
        Assert.Equal(first.Id, reloaded.Active!.Id);
        Assert.Equal("About 40k.", reloaded.Active.Entries[1].Text);
        Assert.Equal("Delta planning", reloaded.Items.Single(x => x.Id == second.Id).Title);

        var history = new ChatHistory();
        for (int i = 0; i < 45; i++) history.Add("user", "turn " + i);
        Assert.Equal(40, history.Items.Count);
        Assert.Equal("turn 5", history.Items[0].Text);
    }

    [Fact]
    public void FollowUpsLeaveInOrderPerConversationAndCanBeRemoved()
    {
        var queue = new FollowUpQueue<int>();
        var a1 = queue.Enqueue("conv-a", "first", 1);
        var b1 = queue.Enqueue("conv-b", "other", 9);
        var a2 = queue.Enqueue("conv-a", "second", 2);
        var a3 = queue.Enqueue("conv-a", "third", 3);

        Assert.True(queue.Remove("conv-a", a2.Id));
        Assert.False(queue.Remove("conv-b", a3.Id));
        Assert.Equal(a1, queue.Peek("conv-a"));
        Assert.Equal(a1, queue.Dequeue("conv-a"));
        Assert.Equal(a3, queue.Dequeue("conv-a"));
        Assert.Null(queue.Dequeue("conv-a"));
        Assert.Equal([b1], queue.ItemsFor("conv-b"));
        queue.ClearConversation("conv-b");
        Assert.Empty(queue.ItemsFor("conv-b"));

        Assert.Throws<InvalidDataException>(() => queue.Enqueue("conv-a", "  ", 0));
        for (int i = 0; i < FollowUpQueue<int>.MaxPerConversation; i++) queue.Enqueue("conv-c", "p" + i, i);
        Assert.Equal("FOLLOW_UP_QUEUE_FULL", Assert.Throws<InvalidOperationException>(() => queue.Enqueue("conv-c", "more", 0)).Message);
    }

    [Fact]
    public void ContextPlansKeepNewestHistoryWithinBudgetAndCitationsStayBound()
    {
        ChatEntry[] history = [new("user", new string('a', 300)), new("assistant", new string('b', 300)), new("user", "latest question")];
        Citation[] citations = [new("notes.md", 3, "Atlas ships in May.")];
        ContextEvidence[] evidence = [new("1", "notes.md", 3, "Atlas ships in May.")];
        ContextPlan plan = new ContextEngine().Build("System.", "Now?", history, evidence, 350);
        Assert.Equal(["latest question"], plan.History.Select(x => x.Text));
        Assert.Contains("[1] notes.md:3 Atlas ships in May.", plan.DeterministicText);
        Assert.EndsWith("USER:\nNow?", plan.DeterministicText);
        Assert.Throws<InvalidDataException>(() => new ContextEngine().Build(new string('s', 500), "Now?", [], evidence, 400));

        Assert.Equal("See [1].", CitationProjectionAuthority.Project("See [1][4].", plan, citations));
        Assert.Throws<InvalidDataException>(() => CitationProjectionAuthority.Validate(plan, []));
        Assert.Throws<InvalidDataException>(() => CitationProjectionAuthority.Validate(plan, [citations[0] with { Line = 4 }]));
    }
}
