/*
 * Reads and writes named JSON files in one root folder, each wrapped as an object holding a Kind
 * string and the Value. Load returns a status and a diagnostic code instead of throwing for
 * missing, unreadable, mismatched or invalid content. Save validates first and replaces the target
 * only with a fully written file. File names are confined to the root folder.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanveLin.Core;

public enum StateLoadStatus { Loaded, Missing, Held, Unreadable }

/// <summary>Value is null unless Status is Loaded; DiagnosticCode names the outcome in every case.</summary>
public sealed record StateLoadResult<T>(T? Value, StateLoadStatus Status, string DiagnosticCode);

/// <summary>The app's JSON state files under one root, each wrapped with the kind it was saved as.</summary>
public sealed class StateStore
{
    /// <summary>
    /// Indented output and enums written as their names; both Load and Save use these options, so
    /// stored enums round-trip by name.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public StateStore(string root)
    {
        // The root is made absolute and created up front, so later file operations assume the
        // folder exists.
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    public StateLoadResult<T> Load<T>(string file, string kind, Func<T, string?> validator)
    {
        string path = PathOf(file);
        if (!File.Exists(path)) return new(default, StateLoadStatus.Missing, "STATE_MISSING");
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new(default, StateLoadStatus.Unreadable, "STATE_UNREADABLE"); }
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            // A file saved under another kind, or lacking a string Kind or a Value, is Held and
            // left on disk untouched.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("Kind", out JsonElement storedKind)
                || storedKind.ValueKind != JsonValueKind.String
                || storedKind.GetString() != kind
                || !document.RootElement.TryGetProperty("Value", out JsonElement element))
            {
                return new(default, StateLoadStatus.Held, "STATE_KIND_MISMATCH");
            }
            T? value = element.Deserialize<T>(Json);
            // The caller's validator only sees non-null values; its code becomes the Held
            // diagnostic.
            string? refused = value is null ? "STATE_VALUE_MISSING" : validator(value);
            return refused is null ? new(value, StateLoadStatus.Loaded, "STATE_LOADED") : new(default, StateLoadStatus.Held, refused);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            return new(default, StateLoadStatus.Held, "STATE_JSON_INVALID");
        }
    }

    public void Save<T>(string file, string kind, T value, Func<T, string?> validator)
    {
        string path = PathOf(file);
        string? refused = value is null ? "STATE_VALUE_MISSING" : validator(value);
        if (refused is not null) throw new InvalidDataException(refused);
        // The temporary file sits in the same folder with a random suffix, so concurrent saves do
        // not share a temporary name.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(new Dictionary<string, object?> { ["Kind"] = kind, ["Value"] = value }, Json));
            // The target is touched only after the full text is written, and the move overwrites
            // any previous version.
            File.Move(temp, path, true);
        }
        finally
        {
            // Removes the temporary file only when the write or the move failed; after a
            // successful move it no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public void Delete(string file)
    {
        string path = PathOf(file);
        // Deleting a missing file is a no-op.
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathOf(string file)
    {
        // Only bare names pass: "sub/x.json" fails because its file name part is "x.json", and "."
        // or ".." are refused explicitly.
        if (string.IsNullOrWhiteSpace(file) || Path.GetFileName(file) != file || file is "." or "..")
            throw new ArgumentException("STATE_FILE_NAME_INVALID", nameof(file));
        return Path.Combine(Root, file);
    }
}

public sealed record ProjectState(string RootPath);

/// <summary>Validators for the state files; each area's validator lives beside its state type.</summary>
public static partial class StateValidators
{
    /// <summary>
    /// A relative path such as "proj" is refused; a drive-rooted one such as "C:\proj" passes.
    /// </summary>
    public static readonly Func<ProjectState, string?> Project = value =>
        string.IsNullOrWhiteSpace(value.RootPath) || !Path.IsPathFullyQualified(value.RootPath) ? "PROJECT_STATE_INVALID" : null;
}

/// <summary>The app's per-user data folder and its model store.</summary>
public static class SafeStore
{
    public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRINEX-AI");
    public static string ModelRoot { get; } = Path.Combine(Root, "models");
}
