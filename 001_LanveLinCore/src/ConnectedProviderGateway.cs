/*
 * Sends chat and model-listing requests to a configured connected provider and uses them to
 * qualify it. Every request passes through SendAsync, which re-validates the configuration,
 * refuses staged providers and attaches the resolved key. GenerateAsync either reads one JSON
 * reply or parses a server-sent event stream, bounding both output size and wall time.
 * ProviderQualificationService runs discovery, a plain completion, a streamed completion and a
 * cancelled stream in that order, then records the result through the registry.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanveLin.Core;

public sealed record ConnectedProviderModel(string Id);

/// <summary>OutputSha256 is the lowercase hex SHA-256 of the UTF-8 output.</summary>
public sealed record ConnectedGenerationResult(string Output, string ProviderId, string ModelId, bool Streamed, string OutputSha256);

/// <summary>
/// Calls a connected provider's OpenAI-compatible API at the endpoint in its configuration. The
/// key is resolved from the vault for each call and sent only as the bearer token. LocalOnly
/// refuses every call before anything is sent; the provider's timeout bounds each call.
/// </summary>
public sealed class ConnectedProviderGateway(HttpClient http)
{
    /// <summary>
    /// Applied to streamed text as it grows and to the final text in either mode.
    /// </summary>
    private const int MaxOutputCharacters = 200_000;

    public async Task<IReadOnlyList<ConnectedProviderModel>> ListModelsAsync(ConnectedProviderConfiguration provider, WindowsConnectedSecretResolver resolver, CancellationToken ct)
    {
        using var response = await SendAsync(provider, resolver, HttpMethod.Get, "models", null, false, ct);
        // These three statuses mean discovery is unsupported rather than failed, and the qualifier
        // counts that as the model being listed.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented) throw new NotSupportedException("CONNECTED_PROVIDER_MODEL_DISCOVERY_UNSUPPORTED");
        EnsureSuccess(response);
        var root = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        // Entries without a non-blank string id are dropped instead of failing the whole list.
        return (root?["data"] as JsonArray ?? throw new InvalidDataException("CONNECTED_PROVIDER_MODELS_INVALID"))
            .Select(x => x?["id"]?.GetValue<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => new ConnectedProviderModel(x!)).ToArray();
    }

    /// <summary>Streams when onDelta is given, passing each content delta as it arrives.</summary>
    public async Task<ConnectedGenerationResult> GenerateAsync(ConnectedMode mode, ConnectedProviderConfiguration provider, string prompt, WindowsConnectedSecretResolver resolver, Action<string>? onDelta, CancellationToken ct)
    {
        // Checked before the prompt and before SendAsync, so a LocalOnly generation never resolves
        // a key or sends anything.
        if (mode == ConnectedMode.LocalOnly) throw new UnauthorizedAccessException("CONNECTED_PROVIDER_BLOCKED_IN_LOCAL_ONLY");
        if (string.IsNullOrWhiteSpace(prompt)) throw new InvalidDataException("CONNECTED_PROMPT_INVALID");
        var streaming = onDelta is not null;
        var body = new JsonObject
        {
            ["model"] = provider.ModelId,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = prompt }),
            ["stream"] = streaming
        };
        // Links the caller's token with the provider's timeout, so the catch below can tell a
        // timeout from a caller cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(provider.TimeoutSeconds));
        try
        {
            // Streaming asks for headers only, so the body can be read line by line as it arrives.
            using var response = await SendAsync(provider, resolver, HttpMethod.Post, "chat/completions", body, streaming, timeout.Token);
            EnsureSuccess(response);
            var output = new StringBuilder();
            if (!streaming)
            {
                var root = JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
                output.Append(root?["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? throw new InvalidDataException("CONNECTED_PROVIDER_RESPONSE_INVALID"));
            }
            else
            {
                using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(timeout.Token), Encoding.UTF8);
                while (await reader.ReadLineAsync(timeout.Token) is { } line)
                {
                    // Server-sent events also carry blank separator lines and other field lines,
                    // and only data lines hold content.
                    if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                    // Strips the five-character data: prefix and the surrounding spaces.
                    var data = line[5..].Trim();
                    if (data == "[DONE]") break;
                    var delta = JsonNode.Parse(data)?["choices"]?[0]?["delta"]?["content"]?.GetValue<string>();
                    // Chunks without content, such as role-only or closing chunks, add nothing and
                    // are not passed on.
                    if (string.IsNullOrEmpty(delta)) continue;
                    output.Append(delta);
                    // Size is checked before the callback, so the caller never receives the delta
                    // that crosses the limit.
                    if (output.Length > MaxOutputCharacters) throw new InvalidDataException("CONNECTED_PROVIDER_RESPONSE_TOO_LARGE");
                    onDelta!(delta);
                    // Lets a cancellation made inside onDelta end the loop at once, even if the
                    // reader would not notice it.
                    timeout.Token.ThrowIfCancellationRequested();
                }
            }
            var text = output.ToString();
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("CONNECTED_PROVIDER_EMPTY_RESPONSE");
            if (text.Length > MaxOutputCharacters) throw new InvalidDataException("CONNECTED_PROVIDER_RESPONSE_TOO_LARGE");
            return new(text, provider.Id, provider.ModelId, streaming, Sha256(text));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException("CONNECTED_PROVIDER_TIMEOUT"); }
        catch (JsonException) { throw new InvalidDataException("CONNECTED_PROVIDER_RESPONSE_INVALID"); }
    }

    /// <summary>
    /// Produces lowercase hex, 64 characters for SHA-256. Qualification uses the first 32 in the
    /// evidence id.
    /// </summary>
    internal static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private async Task<HttpResponseMessage> SendAsync(ConnectedProviderConfiguration provider, WindowsConnectedSecretResolver resolver, HttpMethod method, string route, JsonObject? body, bool streaming, CancellationToken ct)
    {
        ConnectedProviderPolicy.Validate(provider);
        // Checked on every send, so discovery is refused for staged providers as well as
        // generation.
        if (provider.State == ConnectedProviderLifecycleState.Staged) throw new InvalidOperationException("CONNECTED_PROVIDER_NOT_CONFIGURED");
        using var request = new HttpRequestMessage(method, ConnectedProviderPolicy.RouteAddress(provider, route));
        // The key is resolved for each request and placed only in this header. A missing reference
        // or file throws before the request is sent.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await resolver.ResolveAsync(provider.CredentialReference, ct));
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return await http.SendAsync(request, streaming ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, ct);
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        // 401 and 403 become UnauthorizedAccessException. Any other non-success status becomes
        // HttpRequestException with a code such as CONNECTED_PROVIDER_HTTP_429.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("CONNECTED_PROVIDER_AUTHENTICATION_FAILED");
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("CONNECTED_PROVIDER_HTTP_" + (int)response.StatusCode, null, response.StatusCode);
    }
}

public sealed record ProviderQualificationReceipt(string Status, string ProviderId, string ModelId, string OutputSha256, ConnectedProviderQualificationEvidence Evidence);

/// <summary>
/// Tests a configured provider live: discovery, a plain completion that must echo a fixed token,
/// a streamed completion and a cancellation mid-stream. All passing qualifies the provider; a
/// completion without the rest leaves it Tested; a failed call marks it Failed.
/// </summary>
public sealed class ProviderQualificationService(ConnectedProviderRegistry registry, ConnectedProviderCredentialVault vault, ConnectedProviderGateway gateway)
{
    /// <summary>
    /// The fixture prompt and the token it expects. A reply passes only if it contains the token,
    /// ignoring case.
    /// </summary>
    private const string Token = "SYRINEX_CONNECTED_OK";
    private const string Fixture = "SYRINEX connected qualification. Reply with the single token " + Token + ".";

    public async Task<ProviderQualificationReceipt> TestAndQualifyAsync(string id, ConnectedMode mode, bool streaming, CancellationToken ct)
    {
        var provider = registry.Get(id);
        if (provider.State == ConnectedProviderLifecycleState.Staged) throw new InvalidOperationException("CONNECTED_PROVIDER_NOT_CONFIGURED");
        var resolver = new WindowsConnectedSecretResolver(vault);
        try
        {
            bool modelListed;
            // Model ids are compared exactly. A NotSupportedException from discovery counts as the
            // model being listed.
            try { modelListed = (await gateway.ListModelsAsync(provider, resolver, ct)).Any(x => x.Id == provider.ModelId); }
            catch (NotSupportedException) { modelListed = true; }
            var completion = await gateway.GenerateAsync(mode, provider, Fixture, resolver, null, ct);
            var completed = completion.Output.Contains(Token, StringComparison.OrdinalIgnoreCase);
            bool streamed = false, cancelled = false;
            // The stream tests run only when streaming was asked for and the plain completion
            // passed. Otherwise both flags stay false.
            if (streaming && completed)
            {
                var deltas = 0;
                streamed = (await gateway.GenerateAsync(mode, provider, Fixture, resolver, _ => deltas++, ct)).Output.Contains(Token, StringComparison.OrdinalIgnoreCase) && deltas > 0;
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Cancels on the first delta. Because stop.Token is the call's own token, the
                // gateway rethrows the cancellation as OperationCanceledException instead of a
                // timeout, and that sets cancelled. A call that finishes without throwing leaves
                // it false.
                try { await gateway.GenerateAsync(mode, provider, Fixture, resolver, _ => stop.Cancel(), stop.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { cancelled = true; }
            }
            // The evidence id is live- followed by the first 32 hex characters of the plain
            // completion's hash.
            var evidence = new ConnectedProviderQualificationEvidence(provider.Id, "live-" + completion.OutputSha256[..32], true, true, modelListed, completed, streamed, cancelled, true, DateTimeOffset.UtcNow);
            // An Enabled provider that does not pass keeps its state. Any other provider becomes
            // Tested when the plain completion passed and Failed otherwise.
            if (evidence.Passed)
                provider = registry.Qualify(provider.Id, evidence);
            else if (provider.State != ConnectedProviderLifecycleState.Enabled)
                provider = registry.SetState(provider.Id, completed ? ConnectedProviderLifecycleState.Tested : ConnectedProviderLifecycleState.Failed);
            return new(evidence.Passed ? "QUALIFIED" : completed ? "TESTED" : "FAILED", provider.Id, provider.ModelId, completion.OutputSha256, evidence);
        }
        catch (Exception ex) when (ex is HttpRequestException or UnauthorizedAccessException or InvalidDataException or TimeoutException && !ct.IsCancellationRequested)
        {
            // Reached only for the four listed exception types, and only when the caller did not
            // cancel. A LocalOnly refusal says nothing about the provider, so the state changes
            // only in other modes. The bare throw keeps the original stack.
            if (mode != ConnectedMode.LocalOnly) registry.SetState(provider.Id, ConnectedProviderLifecycleState.Failed);
            throw;
        }
    }
}
