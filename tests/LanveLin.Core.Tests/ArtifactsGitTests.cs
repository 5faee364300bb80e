/*
 * Drives three features against real files and processes. SyrinexArtifactBuilder writes documents,
 * spreadsheets and generated images into the configured workspace's Outputs folder.
 * SyrinexGitService commits, inspects and clones through the git command line, and
 * SyrinexGitHubClient handles device sign-in, repository listing and pull requests against a local
 * server. CodingChangeProposalParser turns model output into a change set confined to a project.
 * Secrets go through ConnectedProviderCredentialVault by reference, and each test's temporary root
 * is deleted on Dispose.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class ArtifactsGitTests : IDisposable
{
    /// <summary>
    /// One HttpClient shared by all tests. It is handed to the clients under test and also used
    /// directly to act as the user in the device flow.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly string _root = Directory.CreateTempSubdirectory("lanvelin-art-").FullName;
    private readonly CancellationToken _ct = CancellationToken.None;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Artifacts_are_new_files_in_Outputs_and_need_configured_storage()
    {
        // Storage exists before any workspace is configured, so the first build must refuse.
        var storage = new SyrinexWorkspaceStorage(new StateStore(Path.Combine(_root, "state")));
        var builder = new SyrinexArtifactBuilder(storage);
        var document = new SyrinexArtifactRequest(SyrinexArtifactKind.Document, "Plan: v1", "The answer.", null, "Plan: v1");
        Assert.Equal("ARTIFACT_STORAGE_NOT_CONFIGURED", (await Assert.ThrowsAsync<InvalidOperationException>(() => builder.BuildAsync(document, null))).Message);

        // Configure returns the workspace's folders; only Outputs is used here.
        var outputs = storage.Configure(Path.Combine(_root, "workspace")).Outputs;
        var first = await builder.BuildAsync(document, null);
        var second = await builder.BuildAsync(document with { Content = "Second answer." }, null);
        // The colon in the title becomes an underscore in the file name, while the heading inside
        // the file keeps it.
        Assert.Equal((SyrinexArtifactKind.Document, "Plan_ v1.md", Path.Combine(outputs, "Plan_ v1.md")), (first.Kind, first.FileName, first.FullPath));
        // The same title again does not overwrite; " (2)" is inserted before the extension.
        Assert.Equal("Plan_ v1 (2).md", second.FileName);
        // The document is a Markdown heading, a blank line, the content and a trailing newline,
        // all using the platform newline.
        Assert.Equal("# Plan: v1" + Environment.NewLine + Environment.NewLine + "The answer." + Environment.NewLine, File.ReadAllText(first.FullPath));

        IReadOnlyList<IReadOnlyList<string>> rows = [["Title", "Content"], ["Plan", "The answer."]];
        var sheet = await builder.BuildAsync(new SyrinexArtifactRequest(SyrinexArtifactKind.Spreadsheet, "Plan", "The answer.", rows, "Plan"), null);
        // Opens the written workbook and reads row 2, column 2, which holds the content cell of
        // the second row passed in.
        using (var workbook = new ClosedXML.Excel.XLWorkbook(sheet.FullPath))
            Assert.Equal("The answer.", workbook.Worksheet(1).Cell(2, 2).GetString());
        // Without an image provider a generated image is refused.
        Assert.Equal("ARTIFACT_IMAGE_PROVIDER_REQUIRED", (await Assert.ThrowsAsync<InvalidOperationException>(() => builder.BuildAsync(document with { Kind = SyrinexArtifactKind.GeneratedImage }, null))).Message);
        // Three files exist: two documents and the spreadsheet. The refused image added none.
        Assert.Equal(3, Directory.GetFiles(outputs).Length);
    }

    [Fact]
    public async Task GeneratedImage_is_made_through_the_qualified_image_route_with_the_vault_key()
    {
        int port = StandIn.FreePort();
        // The server on the free port requires the key "sk-image". The vault stores that value
        // under "images-key", the reference the provider configuration names.
        using var server = new Server("LlamaServerStandIn", "-m", StandIn.ModelFile(_root), "--host", "127.0.0.1", "--port", port.ToString(), "--api-key", "sk-image");
        var vault = new ConnectedProviderCredentialVault(Path.Combine(_root, "vault"));
        await vault.StoreAsync("images-key", "sk-image", _ct);
        var provider = new ConnectedProviderConfiguration("provider.images", "Images", ConnectedProviderKind.OpenAiCompatible, new Uri($"http://127.0.0.1:{port}/v1"),
            "chat-model", "images-key", ConnectedProviderLifecycleState.Enabled, 30, "test route", true);
        var routes = new SyrinexImageRouteRegistry(new StateStore(Path.Combine(_root, "state")));
        // Saves an image-model qualification for this provider; IsValidFor then checks it against
        // the provider configuration.
        routes.Save(new SyrinexImageRouteQualification(provider.Id, "image-model", "qualified in test", DateTimeOffset.UtcNow));
        var route = routes.Load()!;
        Assert.True(routes.IsValidFor(route, provider));
        var storage = new SyrinexWorkspaceStorage(new StateStore(Path.Combine(_root, "state")));
        var outputs = storage.Configure(Path.Combine(_root, "workspace")).Outputs;
        var request = new SyrinexArtifactRequest(SyrinexArtifactKind.GeneratedImage, "Sketch", "A red square.", null, "Sketch");
        var resolver = new WindowsConnectedSecretResolver(vault);

        // The last argument true permits generation; the file is the title plus ".png" under
        // Outputs.
        var receipt = await new SyrinexArtifactBuilder(storage).BuildAsync(request, new OpenAiImageArtifactProvider(provider, route.ImageModelId, resolver, Http, true));
        Assert.Equal(Path.Combine(outputs, "Sketch.png"), receipt.FullPath);
        Assert.Equal(0x89, File.ReadAllBytes(receipt.FullPath)[0]);

        // The same provider built with false is refused with UnauthorizedAccessException.
        Assert.Equal("IMAGE_GENERATION_NOT_APPROVED", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new SyrinexArtifactBuilder(storage).BuildAsync(request, new OpenAiImageArtifactProvider(provider, route.ImageModelId, resolver, Http, false)))).Message);
        // Replacing the stored key makes the server answer 401, which surfaces as
        // HttpRequestException carrying that status in its code.
        await vault.StoreAsync("images-key", "sk-wrong", _ct);
        Assert.Equal("IMAGE_PROVIDER_HTTP_401", (await Assert.ThrowsAsync<HttpRequestException>(() => new SyrinexArtifactBuilder(storage).BuildAsync(request, new OpenAiImageArtifactProvider(provider, route.ImageModelId, resolver, Http, true)))).Message);
        // Neither refused attempt left a file, so only the first image is in Outputs.
        Assert.Single(Directory.GetFiles(outputs));
    }

    [Fact]
    public async Task Git_commits_staged_changes_with_the_author_inspects_and_clones_into_Projects()
    {
        string repo = Path.Combine(_root, "repo");
        Directory.CreateDirectory(repo);
        // A repository on branch main with a GitHub https remote, so InspectAsync has both to
        // report.
        Git(repo, "init", "-q", "-b", "main");
        Git(repo, "remote", "add", "origin", "https://github.com/octo/app.git");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "one");
        Git(repo, "add", "a.txt");
        var git = new SyrinexGitService(repo);
        // Commits what is staged with the given message, author name and email. The log line read
        // back shows the author was applied.
        await git.MutateAsync(SyrinexGitMutationKind.Commit, "First change", "Ada Lovelace", "ada@example.test", _ct);
        Assert.Equal("Ada Lovelace <ada@example.test> First change", Git(repo, "log", "-1", "--format=%an <%ae> %s"));
        // InspectAsync reports whether the folder is a repository, plus its origin remote and
        // current branch.
        Assert.Equal(new SyrinexGitIdentity(true, "https://github.com/octo/app.git", "main"), await git.InspectAsync(_ct));
        // Nothing staged any more: git refuses, and so does the service.
        Assert.Equal("GIT_COMMIT_FAILED", (await Assert.ThrowsAsync<InvalidOperationException>(() => git.MutateAsync(SyrinexGitMutationKind.Commit, "Again", "Ada", "ada@example.test", _ct))).Message);

        string projects = Path.Combine(_root, "Projects");
        // Clones into a folder under projects named after the source folder; projects is not
        // created beforehand.
        string clone = await SyrinexGitService.CloneAsync(repo, projects, null, _ct);
        Assert.Equal(Path.Combine(projects, "repo"), clone);
        Assert.Equal("one", File.ReadAllText(Path.Combine(clone, "a.txt")));
        // A second clone into the same target is refused with IOException instead of overwriting.
        Assert.Equal("GIT_CLONE_TARGET_EXISTS", (await Assert.ThrowsAsync<IOException>(() => SyrinexGitService.CloneAsync(repo, projects, null, _ct))).Message);
    }

    [Fact]
    public async Task Git_refuses_a_folder_that_is_no_repository_and_empty_authors()
    {
        // The temp folder may sit inside some other repository: only the root's own .git counts.
        var git = new SyrinexGitService(_root);
        // Before git init the root is not a repository, so inspection says so and a commit is
        // refused.
        Assert.False((await git.InspectAsync(_ct)).IsRepository);
        Assert.Equal("GIT_REPOSITORY_REQUIRED", (await Assert.ThrowsAsync<InvalidOperationException>(() => git.MutateAsync(SyrinexGitMutationKind.Commit, "m", "a", "a@b", _ct))).Message);
        Git(_root, "init", "-q");
        // After init, a whitespace-only email is refused as invalid input.
        Assert.Equal("GIT_COMMIT_INPUT_INVALID", (await Assert.ThrowsAsync<InvalidDataException>(() => git.MutateAsync(SyrinexGitMutationKind.Commit, "m", "a", " ", _ct))).Message);
    }

    [Theory]
    [InlineData("https://github.com/octo/app.git", null)]
    [InlineData("git@github.com:octo/app.git", "GITHUB_REMOTE_NOT_HTTPS")]
    [InlineData("https://gitlab.com/octo/app.git", "GITHUB_REMOTE_NOT_GITHUB")]
    [InlineData("https://ghp_secret@github.com/octo/app.git", "GITHUB_REMOTE_CREDENTIALS_REFUSED")]
    [InlineData("https://github.com/octo", "GITHUB_REMOTE_IDENTITY_INVALID")]
    public void ValidateGitHubRemote_accepts_only_https_github_repositories(string remote, string? code)
    {
        // Accepted remotes come back as a Uri with host github.com. The refused cases are the SSH
        // form, another host, embedded credentials, and a path with no repository name.
        if (code is null) Assert.Equal("github.com", SyrinexGitService.ValidateGitHubRemote(remote).Host);
        else Assert.Equal(code, Assert.Throws<InvalidDataException>(() => SyrinexGitService.ValidateGitHubRemote(remote)).Message);
    }

    [Fact]
    public void ChangeProposal_parses_into_a_change_set_inside_the_project()
    {
        var project = new ProjectWorkspace(_root);
        // The instruction sent to the model names the "files" array the parser reads.
        Assert.Contains("\"files\"", CodingChangeProposalParser.StructuredInstruction());
        // The JSON is found inside a fenced block within prose. "./b.md" becomes "b.md", and
        // "src/a.cs" uses the platform separator, both relative to the project root.
        var set = CodingChangeProposalParser.Parse("Here it is:\n```json\n{\"files\":[{\"path\":\"src/a.cs\",\"content\":\"class A {}\"},{\"path\":\"./b.md\",\"content\":\"# B\"}]}\n```",
            project, "provider.llamacpp", "model.chat");
        Assert.Equal(new[] { Path.Combine("src", "a.cs"), "b.md" }, set.Files.Select(x => x.RelativePath));
        Assert.Equal(("class A {}", "provider.llamacpp", "model.chat"), (set.Files[0].ProposedContent, set.ProviderId, set.ModelId));
    }

    [Theory]
    [InlineData("{\"files\":[{\"path\":\"../escape.txt\",\"content\":\"x\"}]}", "PROJECT_PATH_OUTSIDE_ROOT")]
    [InlineData("I changed nothing.", "CHANGE_PROPOSAL_MALFORMED")]
    [InlineData("{\"files\":[{\"path\":\"a.txt\"}]}", "CHANGE_PROPOSAL_MALFORMED")]
    [InlineData("{\"files\":[{\"path\":\"a.txt\",\"content\":\"1\"},{\"path\":\"A.txt\",\"content\":\"2\"}]}", "CHANGE_PROPOSAL_DUPLICATE_PATH")]
    [InlineData("{\"files\":[]}", "CHANGE_PROPOSAL_EMPTY")]
    public void ChangeProposal_refuses_escaping_and_malformed_proposals(string output, string code)
    {
        // Record.Exception returns null when nothing throws, so a parse that wrongly succeeds
        // fails the comparison. The cases cover an escaping path, no JSON, missing content, paths
        // differing only in case, and an empty list.
        var error = Record.Exception(() => CodingChangeProposalParser.Parse(output, new ProjectWorkspace(_root), "p", "m"));
        Assert.Equal(code, error?.Message);
    }

    [Fact]
    public async Task GitHub_device_sign_in_lists_repositories_and_opens_a_pull_request()
    {
        int port = StandIn.FreePort();
        // The server answers the GitHub endpoints used here, and the registration points both web
        // and API base addresses at it.
        using var server = new Server("GitHubStandIn", "--port", port.ToString());
        var address = new Uri($"http://127.0.0.1:{port}/");
        var registration = new SyrinexGitHubRegistration("Iv1.test") { WebBaseUri = address, ApiBaseUri = address };
        var vault = new ConnectedProviderCredentialVault(Path.Combine(_root, "vault"));
        var client = new SyrinexGitHubClient(Http, vault);
        // No token is in the vault yet, so listing refuses.
        Assert.Equal("GITHUB_SIGN_IN_REQUIRED", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.ListRepositoriesAsync(registration, _ct))).Message);

        var code = await client.StartDeviceFlowAsync(registration, _ct);
        // Not awaited yet: completion polls until the user enters the code, so it must be running
        // while the POST below approves it.
        var signIn = client.CompleteDeviceFlowAsync(registration, code, _ct);
        // The user enters the code at the verification address while the client polls.
        await Task.Delay(1500);
        (await Http.PostAsync(code.VerificationUri, new FormUrlEncodedContent(new Dictionary<string, string> { ["user_code"] = code.UserCode, ["login"] = "octo" }))).EnsureSuccessStatusCode();
        // Finishes after the approval; the session gives the login and the vault reference under
        // which the token was stored.
        var session = await signIn;
        Assert.Equal(("octo", registration.TokenReference), (session.Login, session.TokenReference));

        // Creates a repository directly with the stored token, so the listing has one entry;
        // "@private" escapes the keyword to produce the JSON field "private".
        using var create = new HttpRequestMessage(HttpMethod.Post, new Uri(address, "user/repos")) { Content = JsonContent.Create(new { name = "app", @private = true }) };
        create.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await new WindowsConnectedSecretResolver(vault).ResolveAsync(session.TokenReference, _ct));
        (await Http.SendAsync(create)).EnsureSuccessStatusCode();
        var repository = Assert.Single(await client.ListRepositoriesAsync(registration, _ct));
        Assert.Equal(("octo/app", true), (repository.FullName, repository.Private));

        // Returns the pull request's web address; the first pull request on the repository is
        // number 1.
        var url = await client.CreatePullRequestAsync(registration, "octo", "app", "Reviewed change", "feature", "main", "body", _ct);
        Assert.Equal(new Uri(address, "octo/app/pull/1"), url);
        // A missing repository gives 404, surfaced with the status in the message.
        Assert.Equal("GITHUB_REQUEST_FAILED_404", (await Assert.ThrowsAsync<HttpRequestException>(() => client.CreatePullRequestAsync(registration, "octo", "missing", "t", "feature", "main", "b", _ct))).Message);

        // A token that GitHub refuses is deleted, so the next attempt signs in again.
        await vault.StoreAsync(registration.TokenReference, "gho_revoked", _ct);
        // Storing a token the server does not accept makes the client report sign-in required, and
        // the next line checks the token was removed from the vault.
        Assert.Equal("GITHUB_SIGN_IN_REQUIRED", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.CreatePullRequestAsync(registration, "octo", "app", "t", "feature", "main", "b", _ct))).Message);
        Assert.False(await vault.ExistsAsync(registration.TokenReference, _ct));
    }

    /// <summary>
    /// Runs git in the given folder, waits for it to exit, and returns its trimmed standard output.
    /// </summary>
    private static string Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }

    /// <summary>A stand-in from stubs/, built with the tests; each prints one line once it listens.</summary>
    private sealed class Server : IDisposable
    {
        private readonly Process _process;

        public Server(string stub, params string[] args)
        {
            // Relies on the tests running from a folder whose path contains
            // tests/LanveLin.Core.Tests, which is swapped for the matching stubs folder.
            string folder = AppContext.BaseDirectory.Replace(Path.Combine("tests", "LanveLin.Core.Tests"), Path.Combine("stubs", stub));
            var psi = new ProcessStartInfo(Path.Combine(folder, OperatingSystem.IsWindows() ? stub + ".exe" : stub)) { RedirectStandardOutput = true };
            foreach (string arg in args) psi.ArgumentList.Add(arg);
            _process = Process.Start(psi)!;
            // Blocks until the first output line, so requests made after construction find the
            // process listening.
            _process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Kills the process before disposing the handle, so no server outlives the test.
            _process.Kill();
            _process.Dispose();
        }
    }
}
