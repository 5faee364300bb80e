/*
 * Runs the git command-line tool on one project root to read the repository's origin and branch or
 * to commit what is staged, and clones a repository into a new folder. Every git call goes through
 * RunAsync, which starts git from an argument list with no shell, puts core.fsmonitor=false first,
 * turns terminal prompts off and, for a clone with a token, passes an authorization header through
 * environment configuration. RunAsync reads stdout and stderr together under a size cap and a
 * timeout, and kills the process tree if anything fails. Inspect and commit need .git at the root
 * itself, while remote validation and cloning are static and use no root.
 */
using System.Diagnostics;
using System.Text;

namespace LanveLin.Core;

public enum SyrinexGitMutationKind { Commit }

/// <summary>RemoteUrl is origin's URL and Branch the checked-out branch; each is null when absent.</summary>
public sealed record SyrinexGitIdentity(bool IsRepository, string? RemoteUrl, string? Branch);

/// <summary>
/// Git on one project root, run as ProjectWorkspace.GitReadAsync runs it: an argument list, no shell,
/// core.fsmonitor=false, bounded output and time.
/// </summary>
public sealed class SyrinexGitService(string root)
{
    /// <summary>
    /// Cap applied to stdout and to stderr separately; ReadBoundedAsync throws once a stream would
    /// pass it, which aborts the whole git call.
    /// </summary>
    private const int MaxOutputChars = 200000;
    /// <summary>
    /// Limit for inspect and commit; a clone gets the longer CloneTimeout because it transfers a
    /// whole repository.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CloneTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Normalized once to an absolute path, so a relative root resolves against the current
    /// directory at construction.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);

    // A .git directory (or a worktree's .git file) at the root itself; a parent repository does not count.
    private bool IsRepository => Directory.Exists(Path.Combine(Root, ".git")) || File.Exists(Path.Combine(Root, ".git"));

    /// <summary>
    /// Returns (false, null, null) without starting git when the root is not itself a repository.
    /// </summary>
    public async Task<SyrinexGitIdentity> InspectAsync(CancellationToken ct)
    {
        if (!IsRepository) return new(false, null, null);
        // config --get exits non-zero when the key is missing, so a repository without an origin
        // yields a null RemoteUrl instead of an error.
        var remote = await RunAsync(Root, null, ReadTimeout, ct, "config", "--get", "remote.origin.url");
        // With -q, symbolic-ref exits non-zero quietly on a detached HEAD, which leaves Branch
        // null.
        var branch = await RunAsync(Root, null, ReadTimeout, ct, "symbolic-ref", "--short", "-q", "HEAD");
        // Output is trimmed, and empty output becomes null even when the exit code is 0.
        return new(true, remote.ExitCode == 0 ? NullIfEmpty(remote.Output) : null, branch.ExitCode == 0 ? NullIfEmpty(branch.Output) : null);
    }

    /// <summary>Only an https github.com repository address with an owner and a name passes; credentials in it are refused.</summary>
    public static Uri ValidateGitHubRemote(string remoteUrl)
    {
        if (!Uri.TryCreate(remoteUrl?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("GITHUB_REMOTE_NOT_HTTPS");
        // The host is compared case-insensitively; an explicit non-default port such as :8443 is
        // refused.
        if (!uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase) || !uri.IsDefaultPort)
            throw new InvalidDataException("GITHUB_REMOTE_NOT_GITHUB");
        // Any user:password@ part, query or fragment is refused.
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidDataException("GITHUB_REMOTE_CREDENTIALS_REFUSED");
        // The path needs exactly two non-empty segments: "/owner/repo/" trims to owner/repo and
        // passes, while "/owner", "/owner/repo/tree" and "/owner//repo" fail.
        if (uri.AbsolutePath.Trim('/').Split('/') is not [{ Length: > 0 }, { Length: > 0 }])
            throw new InvalidDataException("GITHUB_REMOTE_IDENTITY_INVALID");
        return uri;
    }

    /// <summary>Commits what is staged, with the given author as author and committer.</summary>
    public async Task MutateAsync(SyrinexGitMutationKind kind, string message, string authorName, string authorEmail, CancellationToken ct)
    {
        // Commit is the only kind accepted, so any other enum value is refused before git runs.
        if (kind != SyrinexGitMutationKind.Commit) throw new InvalidDataException("GIT_MUTATION_BLOCKED");
        if (!IsRepository) throw new InvalidOperationException("GIT_REPOSITORY_REQUIRED");
        // Name and email are trimmed before use; the message is only checked for whitespace and is
        // passed as given.
        if (string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(authorName) || string.IsNullOrWhiteSpace(authorEmail))
            throw new InvalidDataException("GIT_COMMIT_INPUT_INVALID");
        // Identity is set with -c for this call alone, so repository config is not written. A
        // commit with nothing staged makes git exit non-zero, which becomes GIT_COMMIT_FAILED.
        var result = await RunAsync(Root, null, ReadTimeout, ct, "-c", "user.name=" + authorName.Trim(), "-c", "user.email=" + authorEmail.Trim(), "commit", "-q", "-m", message);
        if (result.ExitCode != 0) throw new InvalidOperationException("GIT_COMMIT_FAILED");
    }

    /// <summary>
    /// Clones source into a new folder of projectsRoot named for the repository and returns its path; an existing
    /// folder is never reused. A GitHub token travels in the environment, never in the arguments.
    /// </summary>
    public static async Task<string> CloneAsync(string source, string projectsRoot, string? token, CancellationToken ct)
    {
        var name = source.TrimEnd('/', '\\').Split('/', '\\').Last();
        if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        // Refuses names that would be empty or a dot entry, or that hold invalid file-name
        // characters or a colon; for example ".../o/.git" strips to "".
        if (name is "" or "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(':'))
            throw new InvalidDataException("GIT_CLONE_NAME_INVALID");
        Directory.CreateDirectory(projectsRoot);
        var target = Path.Combine(Path.GetFullPath(projectsRoot), name);
        // An existing file or folder of that name stops the clone, so git never writes into
        // existing content.
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException("GIT_CLONE_TARGET_EXISTS");
        // The token becomes a Basic credential with user x-access-token; RunAsync sets it through
        // GIT_CONFIG_* variables.
        var header = token is null ? null : "Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("x-access-token:" + token));
        // "--" ends option parsing, so a source starting with "-" is still taken as the
        // repository.
        var result = await RunAsync(projectsRoot, header, CloneTimeout, ct, "clone", "-q", "--", source, target);
        if (result.ExitCode != 0) throw new InvalidOperationException("GIT_CLONE_FAILED");
        return target;
    }

    private static string? NullIfEmpty(string value) => value.Trim() is { Length: > 0 } trimmed ? trimmed : null;

    /// <summary>
    /// Returns the exit code and stdout; stderr is read only so its pipe keeps draining. A non-zero
    /// exit is returned, not thrown.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunAsync(string workingDirectory, string? authorizationHeader, TimeSpan timeout, CancellationToken ct, params string[] arguments)
    {
        var psi = new ProcessStartInfo { FileName = "git", WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        // Placed ahead of the caller's arguments so the setting applies to every subcommand.
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add("core.fsmonitor=false");
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        // Makes git fail instead of waiting for credentials on a terminal that is never shown.
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        if (authorizationHeader is not null)
        {
            // git reads GIT_CONFIG_KEY_n and GIT_CONFIG_VALUE_n for n below GIT_CONFIG_COUNT, so
            // only entry 0 is taken.
            psi.Environment["GIT_CONFIG_COUNT"] = "1";
            psi.Environment["GIT_CONFIG_KEY_0"] = "http.extraHeader";
            psi.Environment["GIT_CONFIG_VALUE_0"] = authorizationHeader;
        }
        using var process = new Process { StartInfo = psi };
        // Linked so that either the caller's token or the timeout cancels the reads and the wait.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (!process.Start()) throw new InvalidOperationException("GIT_PROCESS_START_FAILED");
        try
        {
            // The timeout is armed after Start succeeds, so it counts from process launch.
            linked.CancelAfter(timeout);
            // Both streams are read at once; draining only one could stall git when the other pipe
            // buffer fills.
            var output = ReadBoundedAsync(process.StandardOutput, linked.Token);
            var error = ReadBoundedAsync(process.StandardError, linked.Token);
            // An overflow, a timeout or a cancellation from any of the three tasks lands in the
            // catch below.
            await Task.WhenAll(output, error, process.WaitForExitAsync(linked.Token));
            return (process.ExitCode, await output);
        }
        catch
        {
            // Kills the whole process tree; errors from the kill are swallowed so the original
            // exception is rethrown.
            try { if (!process.HasExited) process.Kill(true); } catch { }
            throw;
        }
    }

    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken ct)
    {
        var buffer = new char[8192];
        var value = new StringBuilder();
        // ReadAsync returns 0 at end of stream, which ends the loop.
        while (await reader.ReadAsync(buffer.AsMemory(), ct) is var count and > 0)
        {
            // Checked before appending: at 196000 characters, a full 8192-character read throws.
            if (value.Length + count > MaxOutputChars) throw new InvalidDataException("GIT_OUTPUT_OVERFLOW");
            value.Append(buffer, 0, count);
        }
        return value.ToString();
    }
}
