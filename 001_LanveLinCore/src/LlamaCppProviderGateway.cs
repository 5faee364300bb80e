/*
 * Runs a local llama-server child process and talks to it over loopback HTTP, for chat generation
 * and for embeddings. LlamaServerHost owns the process, a random bearer key that is replaced on
 * every start, and a State that both wrappers read and write. EnsureReadyAsync must succeed before
 * Request will build any call, and Request also checks the port the server was started on.
 * LlamaCppProviderGateway checks the model and provider registries, starts the host in chat mode,
 * builds a chat-completions body from a ContextPlan, reads or streams the reply, records timings
 * in Performance, and passes the text through CitationProjectionAuthority.
 * LlamaCppEmbeddingRuntime starts the same host in embedding mode and returns one vector per call.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanveLin.Core;

/// <summary>Figures of the runtime's last start and generation; null until measured.</summary>
public sealed record RuntimePerformance(TimeSpan? Startup, TimeSpan? FirstDelta, TimeSpan? LastGeneration, int CompletionTokens, double TokensPerSecond, int Generations);

/// <summary>
/// One llama-server process on 127.0.0.1, started with a fresh API key each time (the authenticated
/// loopback session) and called with that key.
/// </summary>
internal sealed class LlamaServerHost : IAsyncDisposable
{
    /// <summary>
    /// There is no client-wide timeout, so a generation can stream for as long as it runs. Health
    /// probes set their own 2-second limit, and every other call is bounded only by the caller's
    /// token.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private Process? _process;
    /// <summary>
    /// A new value is generated on every start, so a key from an earlier process cannot call the
    /// current one.
    /// </summary>
    private string _key = string.Empty;
    /// <summary>
    /// StopAsync resets this to default, so Port reads 0 and the equality check in EnsureReadyAsync
    /// fails once the server is stopped.
    /// </summary>
    private (string Executable, string Model, int Port) _started;

    public GatewayRuntimeState State { get; set; } = GatewayRuntimeState.Unavailable;
    public TimeSpan? Startup { get; private set; }
    public int Port => _started.Port;
    public bool Alive => _process is { HasExited: false };

    public async Task EnsureReadyAsync(string executable, string modelPath, int port, bool embedding, TimeSpan timeout, CancellationToken ct)
    {
        // The running server is reused only when the executable, model and port all match. For
        // example, the same executable and model on another port causes a full restart.
        if (State == GatewayRuntimeState.Ready && Alive && _started == (executable, modelPath, port)) return;
        // Any previous process is stopped before the new arguments are validated, so a rejected
        // call leaves nothing running and State is Unavailable.
        await StopAsync();
        // Only ports 1024 to 65535 are accepted, which rules out privileged ports.
        if (port is < 1024 or > 65535) throw new InvalidDataException("LLAMA_RUNTIME_PORT_INVALID");
        if (!File.Exists(executable)) throw new InvalidOperationException("LLAMA_RUNTIME_MISSING");
        if (!File.Exists(modelPath)) throw new InvalidOperationException("LLAMA_RUNTIME_MODEL_MISSING");
        ct.ThrowIfCancellationRequested();
        // 32 random bytes give a 64-character hex key, which is passed as --api-key and sent back
        // as the bearer token.
        _key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each item as a separate argument, so model paths that contain spaces
        // need no quoting. The invariant culture keeps the port in plain digits.
        foreach (string argument in (string[])["-m", modelPath, "--host", "127.0.0.1", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture), "--api-key", _key]) info.ArgumentList.Add(argument);
        if (embedding) info.ArgumentList.Add("--embedding");
        State = GatewayRuntimeState.Starting;
        // A null return from Process.Start is reported as the same start failure that a
        // Win32Exception produces, which happens when the executable cannot be launched.
        try { _process = Process.Start(info) ?? throw new InvalidOperationException("LLAMA_RUNTIME_START_FAILED"); }
        catch (Win32Exception)
        {
            State = GatewayRuntimeState.Unavailable;
            throw new InvalidOperationException("LLAMA_RUNTIME_START_FAILED");
        }
        // The server's output is drained so a full pipe never blocks it.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // This must be set before the health loop, because HealthyAsync builds its URL from
        // _started.Port.
        _started = (executable, modelPath, port);
        State = GatewayRuntimeState.Loading;
        var clock = Stopwatch.StartNew();
        try
        {
            // The server is polled every 100 ms. Each probe can take up to 2 s, and the timeout is
            // checked only after a failed probe, so the real wait can run past the timeout by one
            // probe plus one delay.
            while (!await HealthyAsync(ct))
            {
                // If the process exits, this fails at once instead of waiting out the full
                // timeout.
                if (!Alive) throw new InvalidOperationException("LLAMA_RUNTIME_EXITED");
                if (clock.Elapsed > timeout) throw new TimeoutException("LLAMA_RUNTIME_UNHEALTHY");
                await Task.Delay(100, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation stops the process and leaves State as Unavailable rather than Faulted
            // before it rethrows.
            await StopAsync();
            throw;
        }
        catch
        {
            // Faulted is set after StopAsync because StopAsync itself sets Unavailable; the other
            // order would hide the fault.
            await StopAsync();
            State = GatewayRuntimeState.Faulted;
            throw;
        }
        // Startup measures only the wait for health after launch, not the file checks.
        Startup = clock.Elapsed;
        State = GatewayRuntimeState.Ready;
    }

    /// <summary>A request to the running server on the given port, with its session key.</summary>
    public HttpRequestMessage Request(int port, string path, JsonNode body)
    {
        // The call is refused unless the host is Ready, the process is alive, and the port is the
        // one it was started on.
        if (State != GatewayRuntimeState.Ready || !Alive || port != _started.Port)
        {
            // A Ready host whose process has died is downgraded to Faulted here, and the readiness
            // contract counts Faulted as a runtime that is not ready.
            if (State == GatewayRuntimeState.Ready && !Alive) State = GatewayRuntimeState.Faulted;
            throw new InvalidOperationException("LLAMA_RUNTIME_NOT_READY");
        }
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}{path}") { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        return request;
    }

    /// <summary>
    /// ResponseHeadersRead returns as soon as the headers arrive, so a streamed body can be read as
    /// it comes in. The caller disposes the response.
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

    public async Task StopAsync()
    {
        // The field is cleared first, so a second call finds null and only resets the state.
        Process? process = _process;
        _process = null;
        if (process is not null)
        {
            State = GatewayRuntimeState.Stopping;
            try
            {
                // Kill(true) ends the whole process tree, not only the server process.
                if (!process.HasExited) process.Kill(true);
                // The wait is capped at 5 s. The exception types caught below, including the cap's
                // TimeoutException, are swallowed, so the process is disposed and the state is
                // reset either way.
                await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or TimeoutException) { }
            process.Dispose();
        }
        _started = default;
        State = GatewayRuntimeState.Unavailable;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _http.Dispose();
    }

    private async Task<bool> HealthyAsync(CancellationToken ct)
    {
        // The probe token is linked to the caller's token, so the caller's cancellation still
        // propagates while each probe is capped at 2 s.
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probe.CancelAfter(TimeSpan.FromSeconds(2));
        // A refused connection and the probe's own timeout both count as "not healthy yet". Only
        // the caller's cancellation escapes.
        try
        {
            using HttpResponseMessage response = await _http.GetAsync($"http://127.0.0.1:{_started.Port}/health", probe.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested)) { return false; }
    }
}

/// <summary>
/// Chat generation through the pinned llama.cpp server. It serves only its own model, and only while
/// the registry holds it for this provider with an admitted artifact: routing eligibility decides
/// whether routes choose the model, not whether this gateway may run it.
/// </summary>
public sealed class LlamaCppProviderGateway : IRuntimeProviderGateway
{
    private readonly ModelRegistryV2 _models;
    private readonly ProviderRegistry _providers;
    /// <summary>
    /// Each gateway owns its own host and so its own server process.
    /// </summary>
    private readonly LlamaServerHost _host = new();

    public LlamaCppProviderGateway(string modelId, ModelRegistryV2 models, ProviderRegistry providers)
    {
        if (string.IsNullOrWhiteSpace(modelId)) throw new ArgumentException("GATEWAY_MODEL_ID_INVALID", nameof(modelId));
        ModelId = modelId;
        _models = models ?? throw new ArgumentNullException(nameof(models));
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
    }

    public string ProviderId => ProviderRegistry.LlamaCppProviderId;
    public string ModelId { get; }
    public string RuntimeIdentity => ProviderRegistry.LlamaCppRuntimePin;
    public GatewayRuntimeState State => _host.State;
    /// <summary>
    /// All figures start at zero or null. Startup is filled after a start, and the rest after each
    /// successful generation.
    /// </summary>
    public RuntimePerformance Performance { get; private set; } = new(null, null, null, 0, 0, 0);
    public TimeSpan StartupTimeout { get; init; } = TimeSpan.FromMinutes(3);

    public async Task EnsureReadyAsync(string runtimeExecutable, string modelPath, int port, CancellationToken ct)
    {
        ModelDescriptorV2 model = _models.Get(ModelId) ?? throw new InvalidOperationException("GATEWAY_MODEL_NOT_REGISTERED");
        // The model must be registered under the llama.cpp provider id, and that provider must be
        // pinned in the provider registry.
        if (!model.ProviderId.Equals(ProviderId, StringComparison.OrdinalIgnoreCase) || !_providers.Contains(model.ProviderId)) throw new InvalidOperationException("GATEWAY_PROVIDER_NOT_REGISTERED");
        // Only Registered is refused. DownloadedImported and ManagedReady, and their aliases
        // Download and Execute, all pass this check.
        if (model.Admission == ModelAdmissionState.Registered) throw new InvalidOperationException("GATEWAY_MODEL_NOT_ADMITTED");
        // The false argument starts the server in chat mode, without --embedding.
        await _host.EnsureReadyAsync(runtimeExecutable, modelPath, port, false, StartupTimeout, ct);
        Performance = Performance with { Startup = _host.Startup };
    }

    /// <summary>Streams when onDelta is given; returns the whole answer with unknown citation markers removed.</summary>
    public async Task<string> GenerateAsync(int port, ContextPlan plan, IReadOnlyList<Citation> citations, Action<string>? onDelta, CancellationToken ct)
    {
        // Citations are validated before any request is sent.
        CitationProjectionAuthority.Validate(plan, citations);
        // Each evidence item is added as a line such as "[1] notes.md:3 snippet". When there is no
        // evidence, the system text is left unchanged.
        string system = plan.System + (plan.Evidence.Count == 0 ? string.Empty : "\n\nEvidence:\n" + string.Concat(plan.Evidence.Select(x => $"[{x.Label}] {x.Document}:{x.Line} {x.Snippet}\n")));
        // Messages go in the order system, then history, then the current user turn.
        var messages = new JsonArray(new JsonObject { ["role"] = "system", ["content"] = system });
        foreach (ChatEntry entry in plan.History) messages.Add(new JsonObject { ["role"] = entry.Role, ["content"] = entry.Text });
        messages.Add(new JsonObject { ["role"] = "user", ["content"] = plan.User });
        bool stream = onDelta is not null;
        using HttpRequestMessage request = _host.Request(port, "/v1/chat/completions", new JsonObject { ["model"] = ModelId, ["messages"] = messages, ["stream"] = stream });
        // This must follow Request, because Request accepts only the Ready state.
        _host.State = GatewayRuntimeState.Streaming;
        var clock = Stopwatch.StartNew();
        TimeSpan? firstDelta = null;
        var answer = new StringBuilder();
        int tokens = 0;
        try
        {
            using HttpResponseMessage response = await _host.SendAsync(request, ct);
            // The status code is appended to the error, for example GATEWAY_GENERATION_FAILED_401.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("GATEWAY_GENERATION_FAILED_" + (int)response.StatusCode);
            if (!stream)
            {
                JsonNode body = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) ?? throw new InvalidDataException("GATEWAY_RESPONSE_INVALID");
                // A missing content field appends null, which adds nothing to the answer.
                answer.Append(body["choices"]?[0]?["message"]?["content"]?.GetValue<string>());
                tokens = body["usage"]?["completion_tokens"]?.GetValue<int>() ?? 0;
            }
            else
            {
                using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
                // The stream is read line by line as server-sent events, and lines that do not
                // start with "data: " are skipped.
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
                    if (line == "data: [DONE]") break;
                    // The 6-character "data: " prefix is removed before the JSON is parsed.
                    JsonNode chunk = JsonNode.Parse(line[6..]) ?? throw new InvalidDataException("GATEWAY_RESPONSE_INVALID");
                    // A chunk without usage keeps the previous count, so the last reported count
                    // is kept.
                    tokens = chunk["usage"]?["completion_tokens"]?.GetValue<int>() ?? tokens;
                    // Empty or missing deltas are skipped, so they neither set firstDelta nor
                    // reach onDelta.
                    if (chunk["choices"]?[0]?["delta"]?["content"]?.GetValue<string>() is not { Length: > 0 } delta) continue;
                    firstDelta ??= clock.Elapsed;
                    answer.Append(delta);
                    onDelta!(delta);
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Only JSON and format errors become GATEWAY_RESPONSE_INVALID. HTTP errors and
            // cancellation pass through unchanged.
            throw new InvalidDataException("GATEWAY_RESPONSE_INVALID");
        }
        finally
        {
            // The state leaves Streaming even on failure: Ready if the process survived, Faulted
            // if it did not.
            _host.State = _host.Alive ? GatewayRuntimeState.Ready : GatewayRuntimeState.Faulted;
        }
        // Performance is updated only when the generation succeeds.
        TimeSpan elapsed = clock.Elapsed;
        // A non-streamed reply has no first delta, so FirstDelta is set to the whole elapsed time.
        // As an example, 120 tokens in 4 s gives 30.0 tokens per second.
        Performance = Performance with
        {
            FirstDelta = firstDelta ?? elapsed,
            LastGeneration = elapsed,
            CompletionTokens = tokens,
            TokensPerSecond = elapsed.TotalSeconds > 0 ? Math.Round(tokens / elapsed.TotalSeconds, 1) : 0,
            Generations = Performance.Generations + 1
        };
        return CitationProjectionAuthority.Project(answer.ToString(), plan, citations);
    }

    public Task StopAsync() => _host.StopAsync();

    public ValueTask DisposeAsync() => _host.DisposeAsync();
}

/// <summary>The embedding model served by the same llama-server program, started in embedding mode.</summary>
public sealed class LlamaCppEmbeddingRuntime : IEmbeddingProvider, IAsyncDisposable
{
    private readonly LlamaServerHost _host = new();

    /// <summary>
    /// By default this uses the registry's embedding model id.
    /// </summary>
    public LlamaCppEmbeddingRuntime(string modelId = ModelRegistryV2.EmbeddingModelId)
    {
        ModelId = modelId;
    }

    public string ModelId { get; }
    public GatewayRuntimeState State => _host.State;
    /// <summary>
    /// The state must be Ready and the process must still be alive.
    /// </summary>
    public bool IsRunning => _host.State == GatewayRuntimeState.Ready && _host.Alive;
    public TimeSpan StartupTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The true argument adds --embedding. Unlike the chat gateway, no registry check is made here.
    /// </summary>
    public Task EnsureReadyAsync(string runtimeExecutable, string modelPath, int port, CancellationToken ct) =>
        _host.EnsureReadyAsync(runtimeExecutable, modelPath, port, true, StartupTimeout, ct);

    /// <summary>
    /// The host's own port is passed to Request, so the port check always matches. When the host is
    /// stopped, its state is not Ready and Request throws.
    /// </summary>
    public async Task<float[]> EmbedAsync(string text, CancellationToken ct)
    {
        using HttpRequestMessage request = _host.Request(_host.Port, "/v1/embeddings", new JsonObject { ["model"] = ModelId, ["input"] = text ?? string.Empty });
        using HttpResponseMessage response = await _host.SendAsync(request, ct);
        // The status code is appended to the error, for example EMBEDDING_REQUEST_FAILED_500.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("EMBEDDING_REQUEST_FAILED_" + (int)response.StatusCode);
        try
        {
            // Only the first data item's embedding is read. AsArray throws
            // InvalidOperationException on a non-array value, and the catch below turns that into
            // EMBEDDING_RESPONSE_INVALID.
            float[]? vector = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))?["data"]?[0]?["embedding"]?.AsArray().Select(x => x!.GetValue<float>()).ToArray();
            // A missing or empty vector is rejected.
            return vector is { Length: > 0 } ? vector : throw new InvalidDataException("EMBEDDING_RESPONSE_INVALID");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            throw new InvalidDataException("EMBEDDING_RESPONSE_INVALID");
        }
    }

    public Task StopAsync() => _host.StopAsync();

    public ValueTask DisposeAsync() => _host.DisposeAsync();
}
