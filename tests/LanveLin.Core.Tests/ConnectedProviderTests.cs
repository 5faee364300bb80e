/*
 * Runs the connected-provider lifecycle against a local OpenAI-compatible process started once per
 * test class: configure, list models, qualify, enable, chat, disable and forget, plus failure and
 * validation paths. ConnectedStandIn starts the process, polls its health address and exposes the
 * /v1/ endpoint. Each test stores a key in a vault under a fixed reference and registers the
 * provider in its own StateStore, so tests share the server but not state.
 */
using System.Diagnostics;
using Xunit;

namespace LanveLin.Core.Tests;

/// <summary>A connected provider whose endpoint is the llama-server stand-in on 127.0.0.1, checking the key "test-key".</summary>
public sealed class ConnectedStandIn : IAsyncLifetime
{
    /// <summary>
    /// The server process; DisposeAsync kills it together with any child processes.
    /// </summary>
    private Process? _server;
    public Uri Endpoint { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        int port = StandIn.FreePort();
        // Starts the process on a free port, requiring the key "test-key"; standard output is
        // redirected but never read.
        _server = Process.Start(new ProcessStartInfo(StandIn.Executable) { ArgumentList = { "-m", StandIn.ModelFile(StandIn.TempFolder()), "--host", "127.0.0.1", "--port", port.ToString(), "--api-key", "test-key" }, RedirectStandardOutput = true })!;
        Endpoint = new Uri($"http://127.0.0.1:{port}/v1/");
        using var http = new HttpClient();
        // Polls health up to 100 times at 100 ms intervals, about ten seconds. Connection errors
        // while the server starts are ignored.
        for (int i = 0; i < 100; i++)
        {
            try { if ((await http.GetAsync($"http://127.0.0.1:{port}/health")).IsSuccessStatusCode) return; } catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        // If the server never answers, the class fixture fails and every test in the class fails
        // with it.
        throw new TimeoutException("stand-in did not start");
    }

    public Task DisposeAsync()
    {
        _server?.Kill(true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// xUnit passes the shared fixture through the primary constructor.
/// </summary>
public class ConnectedProviderTests(ConnectedStandIn server) : IClassFixture<ConnectedStandIn>
{
    /// <summary>
    /// The vault reference that ConfigureAsync stores the key under and that the provider
    /// configuration names.
    /// </summary>
    private const string Reference = "SYRINEX_STANDIN_API_KEY";
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own temporary store.
    /// </summary>
    private readonly StateStore _store = new(StandIn.TempFolder());
    private readonly ConnectedProviderGateway _gateway = new(new HttpClient());

    /// <summary>
    /// Stores the given key, then registers the provider for "model.gguf" with a 30-second timeout.
    /// Whether later calls succeed depends on that key.
    /// </summary>
    private async Task<(ConnectedProviderRegistry Registry, ConnectedProviderCredentialVault Vault, ConnectedProviderConfiguration Provider)> ConfigureAsync(string key)
    {
        var vault = new ConnectedProviderCredentialVault(Path.Combine(_store.Root, "credentials"));
        await vault.StoreAsync(Reference, key, CancellationToken.None);
        var registry = new ConnectedProviderRegistry(_store);
        var provider = registry.Configure("provider.standin", "Stand-in", ConnectedProviderKind.OpenAiCompatible, server.Endpoint, "model.gguf", Reference, 30, "Test provider.");
        return (registry, vault, provider);
    }

    [Fact]
    public async Task ConfigureDiscoverQualifyEnableChatDisableForget()
    {
        var (registry, vault, provider) = await ConfigureAsync("test-key");
        var resolver = new WindowsConnectedSecretResolver(vault);
        // Model listing works before qualification; it needs only the endpoint and the resolved
        // key.
        Assert.Equal(["model.gguf"], (await _gateway.ListModelsAsync(provider, resolver, CancellationToken.None)).Select(x => x.Id));
        var lifecycle = new ConnectedProviderLifecycleService(registry, vault);
        // Enabling is refused until the provider is qualified.
        Assert.Equal("CONNECTED_PROVIDER_NOT_QUALIFIED", (await Assert.ThrowsAsync<InvalidOperationException>(() => lifecycle.EnableAsync(provider.Id, CancellationToken.None))).Message);

        // Qualification makes a test call and returns a receipt; an OutputSha256 of 64 characters
        // is a hex SHA-256 digest.
        var receipt = await new ProviderQualificationService(registry, vault, _gateway).TestAndQualifyAsync(provider.Id, ConnectedMode.CloudConnected, true, CancellationToken.None);
        Assert.Equal(("QUALIFIED", "provider.standin", "model.gguf", 64), (receipt.Status, receipt.ProviderId, receipt.ModelId, receipt.OutputSha256.Length));
        await lifecycle.EnableAsync(provider.Id, CancellationToken.None);
        provider = new ConnectedProviderRegistry(_store).Get(provider.Id);
        // Re-reading through a new registry shows the ReadyForProduction state was persisted.
        Assert.Equal(ConnectedProviderLifecycleState.ReadyForProduction, provider.State);

        // A connected chat turn on the enabled route, streamed, with the staged evidence cited.
        var conversations = new ConversationRepository(_store);
        // Retrieval always returns one citation, so the answer must carry its marker "[1]".
        var generation = new ConnectedWorkspaceGenerationService(conversations, new FixedWorkspaceRetrievalProvider([new Citation("notes.md", 2, "Atlas is ORBIT-731.")], "approved"), _gateway, resolver);
        var deltas = new List<string>();
        var route = new SyrinexRoutePlan(provider.Id, provider.ModelId, true, SyrinexOperatingMode.CloudAssist);
        var result = await generation.GenerateAsync(route, provider, "What is Atlas?", deltas.Add, CancellationToken.None, SyrinexWorkModeCatalog.Get(SyrinexWorkMode.Research).Instruction);
        Assert.Contains("What is Atlas?", result.Answer);
        Assert.Contains("[1]", result.Answer);
        // The streamed deltas joined together equal the final answer.
        Assert.Equal(result.Answer, string.Concat(deltas));
        Assert.Equal(["user", "assistant"], conversations.Active!.Entries.Select(x => x.Role));
        Assert.True(result.Receipt.ExternalEgress);
        // The same route in Private mode refuses the external call.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => generation.GenerateAsync(route with { Mode = SyrinexOperatingMode.Private }, provider, "again", _ => { }, CancellationToken.None));

        // Disabling drops the provider back to Qualified.
        Assert.Equal(ConnectedProviderLifecycleState.Qualified, lifecycle.Disable(provider.Id).State);
        // Forgetting removes both the configuration and the stored credential, as the next three
        // lines check.
        await lifecycle.ForgetAsync(provider.Id, CancellationToken.None);
        Assert.Empty(new ConnectedProviderRegistry(_store).Items);
        Assert.False(await vault.ExistsAsync(Reference, CancellationToken.None));
        Assert.Equal("CONNECTED_PROVIDER_CREDENTIAL_MISSING", (await Assert.ThrowsAsync<InvalidOperationException>(() => resolver.ResolveAsync(Reference, CancellationToken.None))).Message);
    }

    [Fact]
    public async Task WrongKey_FailsTheProvider_AndCancellationStopsAStream()
    {
        var (registry, vault, provider) = await ConfigureAsync("wrong-key");
        var qualification = new ProviderQualificationService(registry, vault, _gateway);
        // The wrong key fails qualification, and the registry records the provider as Failed.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => qualification.TestAndQualifyAsync(provider.Id, ConnectedMode.CloudConnected, true, CancellationToken.None));
        Assert.Equal(ConnectedProviderLifecycleState.Failed, registry.Get(provider.Id).State);

        // Restores the right key so the stream itself can start.
        await vault.StoreAsync(Reference, "test-key", CancellationToken.None);
        using var stop = new CancellationTokenSource();
        var received = 0;
        // The callback cancels after the first delta, so exactly one delta arrives before
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _gateway.GenerateAsync(ConnectedMode.ConnectedPrivate, provider, "one two three four", new WindowsConnectedSecretResolver(vault), _ => { received++; stop.Cancel(); }, stop.Token));
        Assert.Equal(1, received);
        // A one-second timeout with a callback that blocks 1.1 seconds per delta ends in
        // TimeoutException, kept apart from cancellation by the caller.
        await Assert.ThrowsAsync<TimeoutException>(() => _gateway.GenerateAsync(ConnectedMode.ConnectedPrivate, provider with { TimeoutSeconds = 1 }, "slow", new WindowsConnectedSecretResolver(vault), _ => Thread.Sleep(1100), CancellationToken.None));
    }

    [Fact]
    public async Task A07Evidence_Qualifies_AndStartReconciliationReportsAMissingCredential()
    {
        var (registry, vault, provider) = await ConfigureAsync("test-key");
        // Evidence with every check true qualifies; turning off one check (streaming here) or
        // naming another provider is refused.
        var evidence = new ConnectedProviderQualificationEvidence(provider.Id, "a07-0123", true, true, true, true, true, true, true, DateTimeOffset.UtcNow);
        Assert.Throws<InvalidDataException>(() => registry.Qualify(provider.Id, evidence with { StreamingVerified = false }));
        Assert.Throws<InvalidDataException>(() => registry.Qualify(provider.Id, evidence with { ProviderId = "provider.other" }));
        Assert.Equal(ConnectedProviderLifecycleState.Qualified, registry.Qualify(provider.Id, evidence).State);
        await new ConnectedProviderLifecycleService(registry, vault).EnableAsync(provider.Id, CancellationToken.None);

        // With the credential present reconciliation reports nothing. After deletion it reports
        // one issue naming the provider, and the enabled provider falls back to Qualified.
        Assert.Empty((await FullProductRecovery.ReconcileProvidersAsync(registry, vault, CancellationToken.None)).ProviderIssues);
        await vault.DeleteAsync(Reference, CancellationToken.None);
        var issue = Assert.Single((await FullProductRecovery.ReconcileProvidersAsync(registry, vault, CancellationToken.None)).ProviderIssues);
        Assert.Equal(("CONNECTED_PROVIDER_CREDENTIAL_MISSING", provider.Id), (issue.Code, issue.ProviderId));
        Assert.Equal(ConnectedProviderLifecycleState.Qualified, registry.Get(provider.Id).State);
    }

    [Fact]
    public async Task Policy_RefusesUnsafeConfiguration_AndTheVaultBindsEachSecretToItsReference()
    {
        var (registry, vault, provider) = await ConfigureAsync("test-key");
        // A plain http endpoint on a non-loopback host is refused.
        Assert.Equal("CONNECTED_PROVIDER_ENDPOINT_INVALID", Assert.Throws<InvalidDataException>(() => registry.Upsert(provider with { Endpoint = new Uri("http://provider.example/v1/") })).Message);
        // Setting UserEnabled on the newly configured provider is refused as invalid enablement.
        Assert.Equal("CONNECTED_PROVIDER_ENABLEMENT_INVALID", Assert.Throws<InvalidDataException>(() => ConnectedProviderPolicy.Validate(provider with { UserEnabled = true })).Message);
        // A reference containing a parent-folder path is refused.
        Assert.Throws<InvalidDataException>(() => ConnectedProviderPolicy.Validate(provider with { CredentialReference = "../key" }));

        var folder = Path.Combine(_store.Root, "credentials");
        // The credential file does not hold the plaintext key. A copy saved under another
        // reference fails to resolve, because each secret is bound to its own reference.
        File.Copy(Path.Combine(folder, Reference + ".credential"), Path.Combine(folder, "OTHER_KEY.credential"));
        Assert.DoesNotContain("test-key", File.ReadAllText(Path.Combine(folder, Reference + ".credential")));
        await Assert.ThrowsAsync<InvalidDataException>(() => new WindowsConnectedSecretResolver(vault).ResolveAsync("OTHER_KEY", CancellationToken.None));
    }
}
