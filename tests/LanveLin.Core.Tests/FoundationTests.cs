using System.Diagnostics;
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class FoundationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lanvelin-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private static ActivityEvent Event(string id, int minute, string detail = "done") =>
        new(id, new DateTimeOffset(2026, 1, 1, 0, minute, 0, TimeSpan.Zero), ActivityKind.Chat, ActivitySeverity.Info, "  Turn \n finished ", detail, null);

    [Fact]
    public async Task ProjectWorkspace_lists_breadth_first_previews_inside_and_reads_git_status_and_diff_only()
    {
        string project = Path.Combine(_root, "project");
        Directory.CreateDirectory(Path.Combine(project, "a", "deep"));
        File.WriteAllText(Path.Combine(project, "a", "deep", "z.txt"), "deep");
        File.WriteAllText(Path.Combine(project, "readme.md"), "hello");
        File.WriteAllText(Path.Combine(_root, "outside.txt"), "secret");
        Git(project, "init", "-q");

        var workspace = new ProjectWorkspace(project);
        ProjectSnapshot snapshot = workspace.Snapshot();
        Assert.True(snapshot.IsGitRepository);
        Assert.Equal(new[] { ".git", "a", "readme.md" }, snapshot.Items.Take(3).Select(x => x.RelativePath));
        Assert.Equal(3, workspace.Snapshot(3).Items.Count);
        Assert.Equal("hello", workspace.Preview("readme.md"));
        Assert.Contains(Path.Combine("a", "deep", "z.txt"), workspace.IndexableFiles());
        Assert.Equal("PROJECT_PATH_OUTSIDE_ROOT", Assert.Throws<UnauthorizedAccessException>(() => workspace.Preview("../outside.txt")).Message);

        Assert.Contains("readme.md", await workspace.GitReadAsync("status", CancellationToken.None));
        Git(project, "add", "readme.md");
        File.WriteAllText(Path.Combine(project, "readme.md"), "hello changed");
        Assert.Contains("+hello changed", await workspace.GitReadAsync("diff-preview", CancellationToken.None));
        Assert.Equal("GIT_OPERATION_BLOCKED", (await Assert.ThrowsAsync<InvalidDataException>(() => workspace.GitReadAsync("commit", CancellationToken.None))).Message);
    }

    [Fact]
    public void ProjectGuard_refuses_links_other_extensions_and_large_files()
    {
        string file = Path.Combine(_root, "a.txt");
        File.WriteAllText(file, "12345");
        Assert.Equal("FILE_EXTENSION_REFUSED", Assert.Throws<InvalidDataException>(() => ProjectGuard.ValidateRegularFile(file, 10, ".md")).Message);
        Assert.Equal("FILE_TOO_LARGE", Assert.Throws<InvalidDataException>(() => ProjectGuard.ValidateRegularFile(file, 4, ".txt")).Message);
        string link = Path.Combine(_root, "link");
        Directory.CreateDirectory(Path.Combine(_root, "target"));
        Directory.CreateSymbolicLink(link, Path.Combine(_root, "target"));
        Assert.Equal("PATH_REPARSE_REFUSED", Assert.Throws<InvalidDataException>(() => new ProjectGuardPolicy(_root).ResolveInside("link/x.txt")).Message);
    }

    [Fact]
    public void Activity_timeline_sanitizes_dedupes_bounds_and_persists()
    {
        var store = new StateStore(_root);
        var timeline = new ActivityTimelineRepository(store);
        timeline.Append(Event("e1", 1, "api_key=abc123 at /home/alice/x"));
        timeline.Append(Event("e1", 1, "api_key=abc123 at /home/alice/x"));
        ActivityEvent stored = Assert.Single(timeline.Events);
        Assert.Equal("Turn finished", stored.Title);
        Assert.Equal("api_key=[REDACTED] at /home/[REDACTED]/x", stored.Detail);
        Assert.Equal("ACTIVITY_EVENT_CONFLICT", Assert.Throws<InvalidDataException>(() => timeline.Append(Event("e1", 1, "other"))).Message);
        Assert.Throws<InvalidDataException>(() => timeline.Append(Event("", 2)));

        for (int i = 0; i < 305; i++) timeline.Append(Event("n" + i.ToString("D3"), 2 + i % 50));
        var reloaded = new ActivityTimelineRepository(store);
        Assert.Equal(300, reloaded.Events.Count);
        Assert.Equal("STATE_LOADED", reloaded.RecoveryCode);
        Assert.DoesNotContain(reloaded.Events, x => x.Id == "e1");

        reloaded.Clear();
        Assert.Empty(new ActivityTimelineRepository(store).Events);
        File.WriteAllText(Path.Combine(_root, "activity-v1.json"), "{ not json");
        var damaged = new ActivityTimelineRepository(store);
        Assert.Empty(damaged.Events);
        Assert.Equal("STATE_JSON_INVALID", damaged.RecoveryCode);
    }

    [Fact]
    public void State_store_round_trips_and_holds_refused_or_foreign_files()
    {
        var store = new StateStore(_root);
        Assert.Equal(StateLoadStatus.Missing, store.Load("project-v2.json", "project", StateValidators.Project).Status);
        store.Save("project-v2.json", "project", new ProjectState(_root), StateValidators.Project);
        Assert.Equal(_root, store.Load("project-v2.json", "project", StateValidators.Project).Value!.RootPath);

        var foreign = store.Load("project-v2.json", "knowledge", StateValidators.Project);
        Assert.Equal((StateLoadStatus.Held, "STATE_KIND_MISMATCH"), (foreign.Status, foreign.DiagnosticCode));
        Assert.Equal("PROJECT_STATE_INVALID", Assert.Throws<InvalidDataException>(() => store.Save("project-v2.json", "project", new ProjectState("relative"), StateValidators.Project)).Message);
        Assert.Equal(_root, store.Load("project-v2.json", "project", StateValidators.Project).Value!.RootPath);

        File.WriteAllText(Path.Combine(_root, "project-v2.json"), """{"Kind":"project","Value":{"RootPath":"relative"}}""");
        var refused = store.Load("project-v2.json", "project", StateValidators.Project);
        Assert.Equal((null, StateLoadStatus.Held, "PROJECT_STATE_INVALID"), (refused.Value, refused.Status, refused.DiagnosticCode));
        store.Delete("project-v2.json");
        Assert.Equal(StateLoadStatus.Missing, store.Load("project-v2.json", "project", StateValidators.Project).Status);
        Assert.Throws<ArgumentException>(() => store.Delete("../x.json"));
    }

    [Fact]
    public void Redactors_hide_secrets_tokens_keys_and_user_paths()
    {
        string text = @"C:\Users\alice\a.txt password: hunter2 Authorization: Bearer abc.def eyJa.eyJb.sig -----BEGIN RSA PRIVATE KEY-----x-----END RSA PRIVATE KEY-----";
        string expected = @"C:\Users\[REDACTED]\a.txt password=[REDACTED] Authorization: Bearer [REDACTED] [REDACTED_JWT] [REDACTED_PRIVATE_KEY]";
        Assert.Equal(expected, DiagnosticRedactor.Redact(text));
        Assert.Equal(expected, OutputSecurityRedactor.Redact(text));
        Assert.Equal("", OutputSecurityRedactor.Redact(null));
    }

    [Fact]
    public void Workspace_reconciliation_prompts_only_for_usable_preserved_state()
    {
        var nothing = new WorkspacePreservedFacts(true, false, 0, 5);
        var knowledge = new WorkspacePreservedFacts(false, false, 2, 10);
        Assert.Equal(WorkspaceActivationMode.Empty, WorkspaceReconciliationPolicy.DetermineInitialMode(nothing));
        Assert.Equal(WorkspaceActivationMode.Empty, WorkspaceReconciliationPolicy.Resolve(nothing, true));
        Assert.Equal(WorkspaceActivationMode.PromptRequired, WorkspaceReconciliationPolicy.DetermineInitialMode(knowledge));
        Assert.Equal(WorkspaceActivationMode.ContinueExisting, WorkspaceReconciliationPolicy.Resolve(knowledge, true));
        Assert.Equal(WorkspaceActivationMode.SessionEmpty, WorkspaceReconciliationPolicy.Resolve(knowledge, false));
        Assert.Throws<InvalidDataException>(() => WorkspaceReconciliationPolicy.DetermineInitialMode(knowledge with { KnowledgeLines = -1 }));
    }

    private static void Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, UseShellExecute = false };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        process.WaitForExit();
    }
}
