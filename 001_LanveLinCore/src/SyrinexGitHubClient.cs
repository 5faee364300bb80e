/*
 * Signs a user in to GitHub with the OAuth device flow, then lists repositories, clones and opens
 * pull requests with the stored token. StartDeviceFlowAsync gets the codes and
 * CompleteDeviceFlowAsync polls until approval, checks the token by reading the user, and stores
 * it in the vault. Later calls read the token from the vault through TokenAsync and throw when it
 * is absent. Login endpoints use the registration's web base and REST calls its API base, and any
 * 401 on a REST call removes the stored token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LanveLin.Core;

/// <summary>
/// The GitHub App SYRINEX signs in through. The base addresses are a setting: GitHub's public ones by default,
/// the GitHub stand-in in runs and tests. The user's token is kept in the credential vault under TokenReference.
/// </summary>
public sealed record SyrinexGitHubRegistration(string ClientId)
{
    public Uri WebBaseUri { get; init; } = new("https://github.com/");
    public Uri ApiBaseUri { get; init; } = new("https://api.github.com/");
    /// <summary>
    /// One vault entry per client id: client id abc stores under github.user.abc.
    /// </summary>
    public string TokenReference => "github.user." + ClientId;
}

/// <summary>Device-flow sign-in, repository listing and pull requests for the signed-in GitHub user.</summary>
public sealed class SyrinexGitHubClient(HttpClient http, ConnectedProviderCredentialVault vault)
{
    /// <summary>
    /// The grant type the token endpoint expects when it is polled with a device code.
    /// </summary>
    private const string DeviceGrant = "urn:ietf:params:oauth:grant-type:device_code";

    public async Task<SyrinexGitHubDeviceCode> StartDeviceFlowAsync(SyrinexGitHubRegistration registration, CancellationToken ct)
    {
        // Posted as a form to the web base, not the API base.
        using var json = await PostFormAsync(registration, "login/device/code", new() { ["client_id"] = registration.ClientId }, ct);
        var root = json.RootElement;
        // A missing field makes GetProperty throw, and the method returns no partial code.
        return new(root.GetProperty("device_code").GetString()!, root.GetProperty("user_code").GetString()!,
            new Uri(root.GetProperty("verification_uri").GetString()!), root.GetProperty("expires_in").GetInt32(), root.GetProperty("interval").GetInt32());
    }

    /// <summary>Polls at the given interval until the user approves the code; the token goes to the vault, never to the caller.</summary>
    public async Task<SyrinexGitHubUserSession> CompleteDeviceFlowAsync(SyrinexGitHubRegistration registration, SyrinexGitHubDeviceCode code, CancellationToken ct)
    {
        // The server's interval is used, floored at one second: an interval of 0 or less polls
        // every second.
        var interval = TimeSpan.FromSeconds(Math.Max(1, code.IntervalSeconds));
        var deadline = DateTimeOffset.UtcNow.AddSeconds(code.ExpiresInSeconds);
        while (true)
        {
            // The deadline is checked before each wait, so the last poll can start up to one
            // interval after the code has expired.
            if (DateTimeOffset.UtcNow >= deadline) throw new TimeoutException("GITHUB_DEVICE_CODE_EXPIRED");
            // Waiting comes first, so even the first poll is one interval after the call;
            // cancellation ends the wait with an exception.
            await Task.Delay(interval, ct);
            using var json = await PostFormAsync(registration, "login/oauth/access_token",
                new() { ["client_id"] = registration.ClientId, ["device_code"] = code.DeviceCode, ["grant_type"] = DeviceGrant }, ct);
            var root = json.RootElement;
            // Error answers that come with a success status reach this switch; no error property
            // means a token was issued, and control falls through below.
            switch (root.TryGetProperty("error", out var error) ? error.GetString() : null)
            {
                case "authorization_pending": continue;
                // Slowing down is permanent for this sign-in: a 5 second interval becomes 10, then
                // 15 after a second request to slow down.
                case "slow_down": interval += TimeSpan.FromSeconds(5); continue;
                case "access_denied": throw new UnauthorizedAccessException("GITHUB_SIGN_IN_DENIED");
                case "expired_token": throw new TimeoutException("GITHUB_DEVICE_CODE_EXPIRED");
                // Any other error text ends the sign-in.
                case not null: throw new InvalidOperationException("GITHUB_SIGN_IN_FAILED");
            }
            var token = root.GetProperty("access_token").GetString() ?? throw new InvalidDataException("GITHUB_SIGN_IN_FAILED");
            // Expiry is recorded only when the token answer includes expires_in.
            DateTimeOffset? expires = root.TryGetProperty("expires_in", out var seconds) ? DateTimeOffset.UtcNow.AddSeconds(seconds.GetInt32()) : null;
            // The token is stored only after this user lookup succeeds, so a token that cannot
            // read the user never reaches the vault.
            using var user = await SendAsync(registration, HttpMethod.Get, "user", null, token, ct);
            await vault.StoreAsync(registration.TokenReference, token, ct);
            // The returned session carries the login, the numeric id, the expiry and the vault
            // reference, but not the token.
            return new(user.RootElement.GetProperty("login").GetString()!, user.RootElement.GetProperty("id").GetInt64(), expires, registration.TokenReference);
        }
    }

    public async Task<IReadOnlyList<SyrinexGitHubRepository>> ListRepositoriesAsync(SyrinexGitHubRegistration registration, CancellationToken ct)
    {
        // A single request of up to 100 repositories; no further pages are fetched.
        using var json = await SendAsync(registration, HttpMethod.Get, "user/repos?per_page=100", null, await TokenAsync(registration, ct), ct);
        return json.RootElement.EnumerateArray().Select(x => new SyrinexGitHubRepository(x.GetProperty("id").GetInt64(), x.GetProperty("full_name").GetString()!,
            x.GetProperty("private").GetBoolean(), new Uri(x.GetProperty("html_url").GetString()!), x.GetProperty("default_branch").GetString()!)).ToArray();
    }

    /// <summary>Clones a listed repository into a new folder of the storage's Projects folder, as the signed-in user.</summary>
    public async Task<string> CloneAsync(SyrinexGitHubRegistration registration, SyrinexGitHubRepository repository, string projectsRoot, CancellationToken ct) =>
        await SyrinexGitService.CloneAsync(repository.HtmlUrl.AbsoluteUri.TrimEnd('/') + ".git", projectsRoot, await TokenAsync(registration, ct), ct);

    /// <summary>Opens a pull request from head into base and returns its web address.</summary>
    public async Task<Uri> CreatePullRequestAsync(SyrinexGitHubRegistration registration, string owner, string repository, string title, string head, string baseBranch, string body, CancellationToken ct)
    {
        // Owner and repository are escaped so a slash or space in either cannot change the request
        // path.
        var path = $"repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repository)}/pulls";
        // The verbatim @base names the JSON field "base", which is a C# keyword.
        using var json = await SendAsync(registration, HttpMethod.Post, path, new { title, head, @base = baseBranch, body }, await TokenAsync(registration, ct), ct);
        return new Uri(json.RootElement.GetProperty("html_url").GetString()!);
    }

    /// <summary>
    /// A missing vault entry throws the same sign-in-required error as a 401 from GitHub.
    /// </summary>
    private async Task<string> TokenAsync(SyrinexGitHubRegistration registration, CancellationToken ct) =>
        await vault.ReadAsync(registration.TokenReference, ct) ?? throw new UnauthorizedAccessException("GITHUB_SIGN_IN_REQUIRED");

    private async Task<JsonDocument> PostFormAsync(SyrinexGitHubRegistration registration, string path, Dictionary<string, string> form, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(registration.WebBaseUri, path)) { Content = new FormUrlEncodedContent(form) };
        // Asks for JSON so the response parses with JsonDocument like the API answers.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return await ReadAsync(request, ct);
    }

    private async Task<JsonDocument> SendAsync(SyrinexGitHubRegistration registration, HttpMethod method, string path, object? body, string token, CancellationToken ct)
    {
        // Requests without a body send no content at all.
        using var request = new HttpRequestMessage(method, new Uri(registration.ApiBaseUri, path)) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Pins the REST API version header on every API call.
        request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
        try { return await ReadAsync(request, ct); }
        catch (UnauthorizedAccessException)
        {
            // GitHub refused the stored token: it is removed, so the next call signs in again.
            await vault.DeleteAsync(registration.TokenReference, CancellationToken.None);
            throw;
        }
    }

    private async Task<JsonDocument> ReadAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // GitHub refuses requests without a User-Agent.
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("SYRINEX", "1.0"));
        using var response = await http.SendAsync(request, ct);
        // Only 401 becomes UnauthorizedAccessException, which SendAsync uses to drop the stored
        // token; form posts do not drop it.
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("GITHUB_SIGN_IN_REQUIRED");
        // Other failures name the status, for example 404 gives GITHUB_REQUEST_FAILED_404.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("GITHUB_REQUEST_FAILED_" + (int)response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    }
}
