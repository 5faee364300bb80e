using System.IO;

namespace LanveLin.Core;

public enum GuardCapability { ReadFiles, Read = ReadFiles }

public sealed record ProjectItem(string RelativePath, bool IsDirectory, long Size);

public sealed record ProjectSnapshot(string RootName, string Root, IReadOnlyList<ProjectItem> Items, bool IsGitRepository);

/// <summary>Path containment checks; every refusal is an exception whose message is a code.</summary>
public static class ProjectGuard
{
    public static readonly IReadOnlyList<string> KnowledgeExtensions = [".txt", ".md", ".json", ".csv", ".cs", ".xaml", ".xml", ".yml", ".yaml", ".ps1", ".py", ".js", ".ts"];

    /// <summary>Refuses the path if it or any existing ancestor is a reparse point (link or junction).</summary>
    public static void ValidateNoReparseAncestors(string path)
    {
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current is not null; current = current.Parent)
        {
            if ((File.Exists(current.FullName) || Directory.Exists(current.FullName)) && (File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("PATH_REPARSE_REFUSED");
        }
    }

    public static FileInfo ValidateRegularFile(string path, long maxBytes, params string[] extensions)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        if (!file.Exists) throw new FileNotFoundException("FILE_NOT_FOUND");
        ValidateNoReparseAncestors(file.FullName);
        if (!extensions.Contains(file.Extension, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("FILE_EXTENSION_REFUSED");
        if (file.Length > maxBytes) throw new InvalidDataException("FILE_TOO_LARGE");
        return file;
    }
}

/// <summary>Read-only containment of one project root.</summary>
public sealed class ProjectGuardPolicy
{
    public ProjectGuardPolicy(string root)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Directory.Exists(Root)) throw new DirectoryNotFoundException("PROJECT_ROOT_NOT_FOUND");
        ProjectGuard.ValidateNoReparseAncestors(Root);
    }

    public string Root { get; }

    /// <summary>Resolves a path relative to the root; one that escapes it or passes through a link is refused.</summary>
    public string ResolveInside(string relativePath, GuardCapability capability = GuardCapability.ReadFiles)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) throw new InvalidDataException("PROJECT_PATH_EMPTY");
        string full = Path.GetFullPath(Path.Combine(Root, relativePath));
        string relative = Path.GetRelativePath(Root, full);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            throw new UnauthorizedAccessException("PROJECT_PATH_OUTSIDE_ROOT");
        ProjectGuard.ValidateNoReparseAncestors(full);
        return full;
    }
}
