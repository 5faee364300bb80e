using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace LanveLin.Core;

/// <summary>The folders of the user's workspace root. Protected app state and credentials stay under the state store, not here.</summary>
public sealed record SyrinexStorageLayout(string WorkspaceRoot, string Projects, string Models, string Knowledge, string Outputs, string Evidence, string Sourcepoints, string Backups, string Logs);

internal sealed record SyrinexStorageState(string WorkspaceRoot);

public static class SyrinexStoragePolicy
{
    public static string DefaultWorkspaceRoot()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(string.IsNullOrWhiteSpace(documents) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : documents, "SYRINEX-AI");
    }

    /// <summary>A full path without a trailing separator, so one folder always has one spelling.</summary>
    public static string NormalizeRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root.Trim())) throw new InvalidDataException("WORKSPACE_ROOT_INVALID");
        var full = Path.GetFullPath(root.Trim());
        return Path.GetPathRoot(full) == full ? full : Path.TrimEndingDirectorySeparator(full);
    }
}

/// <summary>The configured workspace root, remembered in the state store across restarts.</summary>
public sealed class SyrinexWorkspaceStorage
{
    private const string FileName = "workspace-storage-v1.json", Kind = "workspace-storage";
    private static readonly Func<SyrinexStorageState, string?> Validator = value =>
        string.IsNullOrWhiteSpace(value.WorkspaceRoot) || !Path.IsPathFullyQualified(value.WorkspaceRoot) ? "WORKSPACE_STORAGE_INVALID" : null;
    private readonly StateStore _store;

    public SyrinexWorkspaceStorage(StateStore store)
    {
        _store = store;
        var saved = store.Load(FileName, Kind, Validator).Value;
        // A remembered root that is gone (an unplugged drive, say) leaves storage unconfigured; the saved choice is kept.
        if (saved is not null && Directory.Exists(saved.WorkspaceRoot))
        {
            try { Layout = Prepare(saved.WorkspaceRoot); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
    }

    public SyrinexStorageLayout? Layout { get; private set; }

    [MemberNotNullWhen(true, nameof(Layout))]
    public bool IsConfigured => Layout is not null;

    public SyrinexStorageLayout Configure(string root)
    {
        var layout = Prepare(SyrinexStoragePolicy.NormalizeRoot(root));
        _store.Save(FileName, Kind, new SyrinexStorageState(layout.WorkspaceRoot), Validator);
        return Layout = layout;
    }

    /// <summary>Creates the layout and proves the root is a writable folder.</summary>
    private static SyrinexStorageLayout Prepare(string root)
    {
        if (File.Exists(root)) throw new InvalidDataException("WORKSPACE_ROOT_NOT_A_FOLDER");
        string Sub(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        Directory.CreateDirectory(root);
        var layout = new SyrinexStorageLayout(root, Sub("Projects"), Sub("Models"), Sub("Knowledge"), Sub("Outputs"), Sub("Evidence"), Sub("Sourcepoints"), Sub("Backups"), Sub("Logs"));
        var probe = Path.Combine(root, ".syrinex-write-probe-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(probe, "");
        File.Delete(probe);
        return layout;
    }
}
