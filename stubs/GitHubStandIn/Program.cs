// Stand-in for GitHub (github.com device-flow sign-in and the api.github.com REST routes that
// SyrinexGitHubClient calls). It is not GitHub: a plain local server on 127.0.0.1 that keeps
// device codes, tokens, repositories and pull requests in memory, every answer computed from the
// requests. Usage: GitHubStandIn --port N. It serves both base addresses at http://127.0.0.1:N/.
// The user's approval step is POST /login/device with user_code and login (the page a person
// would use at the verification address).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length == 2 && args[0] == "--port" ? int.Parse(args[1]) : 8765;
var prefix = $"http://127.0.0.1:{port}/";
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("LISTENING " + prefix);

var deviceCodes = new Dictionary<string, (string ClientId, string UserCode, string? Login)>();
var tokens = new Dictionary<string, string>();
var users = new Dictionary<string, long>();
var repositories = new Dictionary<string, (long Id, bool Private, List<JsonObject> Pulls)>(StringComparer.OrdinalIgnoreCase);

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var body = await new StreamReader(request.InputStream).ReadToEndAsync();
    var path = request.Url!.AbsolutePath.TrimEnd('/');
    var (status, answer) = Handle(request.HttpMethod, path, body, request.Headers["Authorization"]);
    var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

(int, JsonNode) Handle(string method, string path, string body, string? authorization)
{
    var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2))
        .ToDictionary(x => WebUtility.UrlDecode(x[0]), x => x.Length > 1 ? WebUtility.UrlDecode(x[1]) : "");
    string Form(string key) => form.TryGetValue(key, out var value) ? value : "";
    switch (method, path)
    {
        case ("POST", "/login/device/code"):
            if (Form("client_id").Length == 0) return (400, Error("client_id is required"));
            var deviceCode = Random(20);
            var userCode = Random(2)[..4].ToUpperInvariant() + "-" + Random(2)[..4].ToUpperInvariant();
            deviceCodes[deviceCode] = (Form("client_id"), userCode, null);
            // GitHub asks device-flow clients to poll every five seconds, while this stub gives an
            // interval of 1. Although expires_in says 900, a device code here never expires, so
            // expired_token is never returned.
            return (200, new JsonObject { ["device_code"] = deviceCode, ["user_code"] = userCode, ["verification_uri"] = prefix + "login/device", ["expires_in"] = 900, ["interval"] = 1 });
        case ("POST", "/login/device"):
            var pending = deviceCodes.FirstOrDefault(x => x.Value.UserCode == Form("user_code"));
            if (pending.Key is null || Form("login").Length == 0) return (404, Error("Not Found"));
            deviceCodes[pending.Key] = pending.Value with { Login = Form("login") };
            return (200, new JsonObject { ["approved"] = true });
        case ("POST", "/login/oauth/access_token"):
            if (Form("grant_type") != "urn:ietf:params:oauth:grant-type:device_code") return (200, OAuthError("unsupported_grant_type"));
            if (!deviceCodes.TryGetValue(Form("device_code"), out var entry)) return (200, OAuthError("incorrect_device_code"));
            if (entry.ClientId != Form("client_id")) return (200, OAuthError("incorrect_client_credentials"));
            if (entry.Login is null) return (200, OAuthError("authorization_pending"));
            deviceCodes.Remove(Form("device_code"));
            var token = "ghu_" + Random(18);
            tokens[token] = entry.Login;
            if (!users.ContainsKey(entry.Login)) users[entry.Login] = users.Count + 1001;
            // This stub always answers JSON, whereas GitHub returns the token as a form-encoded
            // body unless the request's Accept header asks for JSON.
            return (200, new JsonObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 28800, ["scope"] = "" });
    }
    var bearer = authorization?.Split(' ', 2) is [var scheme, var value] && scheme is "Bearer" or "token" ? value : null;
    if (bearer is null || !tokens.TryGetValue(bearer, out var login)) return (401, Error("Bad credentials"));
    var request = body.Length > 0 ? JsonNode.Parse(body) as JsonObject ?? [] : [];
    string Field(string key) => request[key]?.GetValue<string>() ?? "";
    switch (method, path.Split('/'))
    {
        case ("GET", ["", "user"]):
            return (200, new JsonObject { ["login"] = login, ["id"] = users[login] });
        case ("GET", ["", "user", "repos"]):
            return (200, new JsonArray(repositories.Where(x => x.Key.StartsWith(login + "/", StringComparison.OrdinalIgnoreCase)).Select(x => (JsonNode)Repository(x.Key)).ToArray()));
        case ("POST", ["", "user", "repos"]):
            var fullName = login + "/" + Field("name");
            if (Field("name").Length == 0 || repositories.ContainsKey(fullName)) return (422, Error("Validation Failed"));
            repositories[fullName] = (repositories.Count + 5001, request["private"]?.GetValue<bool>() ?? false, []);
            return (201, Repository(fullName));
        case ("POST", ["", "repos", var owner, var name, "pulls"]):
            if (!repositories.TryGetValue(owner + "/" + name, out var repository)) return (404, Error("Not Found"));
            // Head and base are only checked for being non-empty and different, because no
            // branches exist here; GitHub rejects a pull request whose head or base branch is
            // missing.
            if (Field("title").Length == 0 || Field("head").Length == 0 || Field("base").Length == 0 || Field("head") == Field("base"))
                return (422, Error("Validation Failed"));
            var number = repository.Pulls.Count + 1;
            var pull = new JsonObject { ["number"] = number, ["html_url"] = $"{prefix}{owner}/{name}/pull/{number}", ["state"] = "open", ["title"] = Field("title"), ["body"] = Field("body"), ["head"] = new JsonObject { ["ref"] = Field("head") }, ["base"] = new JsonObject { ["ref"] = Field("base") }, ["user"] = new JsonObject { ["login"] = login } };
            repository.Pulls.Add(pull);
            return (201, pull.DeepClone());
    }
    return (404, Error("Not Found"));
}

JsonObject Repository(string fullName) => new()
{
    ["id"] = repositories[fullName].Id, ["full_name"] = fullName, ["private"] = repositories[fullName].Private,
    ["html_url"] = prefix + fullName, ["default_branch"] = "main"
};
static JsonObject Error(string message) => new() { ["message"] = message };
static JsonObject OAuthError(string code) => new() { ["error"] = code };
static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
