using System.Text.Json;

namespace LanveLin.Core;

/// <summary>One proposed file: its path relative to the project root and its whole proposed content.</summary>
public sealed record CodingChangeFile(string RelativePath, string ProposedContent);

/// <summary>A reviewed change proposal for one project, held until the user inspects and applies it.</summary>
public sealed record CodingChangeSet(string ProjectRoot, IReadOnlyList<CodingChangeFile> Files, string ProviderId, string ModelId);

/// <summary>Turns a model's structured change proposal into a change set whose every path lies inside the project.</summary>
public static class CodingChangeProposalParser
{
    public static string StructuredInstruction() =>
        "Answer with the proposed change only, as one JSON object and no other text: "
        + "{\"files\":[{\"path\":\"relative/path/from/project/root\",\"content\":\"the complete new content of the file\"}]}. "
        + "Use paths relative to the project root, one entry per file, and the full file content, never a diff.";

    public static CodingChangeSet Parse(string output, ProjectWorkspace project, string providerId, string modelId)
    {
        // Models often wrap the object in a code fence or a sentence: the outermost braces are taken.
        int start = output.IndexOf('{'), end = output.LastIndexOf('}');
        if (start < 0 || end <= start) throw new InvalidDataException("CHANGE_PROPOSAL_MALFORMED");
        var files = new List<CodingChangeFile>();
        try
        {
            using var document = JsonDocument.Parse(output[start..(end + 1)]);
            if (!document.RootElement.TryGetProperty("files", out var entries) || entries.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("CHANGE_PROPOSAL_MALFORMED");
            foreach (var entry in entries.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object
                    || !entry.TryGetProperty("path", out var path) || path.ValueKind != JsonValueKind.String
                    || !entry.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String)
                    throw new InvalidDataException("CHANGE_PROPOSAL_MALFORMED");
                var full = project.Guard.ResolveInside(path.GetString()!);
                var relative = Path.GetRelativePath(project.Guard.Root, full);
                if (files.Any(x => x.RelativePath.Equals(relative, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("CHANGE_PROPOSAL_DUPLICATE_PATH");
                files.Add(new(relative, content.GetString()!));
            }
        }
        catch (JsonException) { throw new InvalidDataException("CHANGE_PROPOSAL_MALFORMED"); }
        if (files.Count == 0) throw new InvalidDataException("CHANGE_PROPOSAL_EMPTY");
        return new(project.Guard.Root, files, providerId, modelId);
    }
}
