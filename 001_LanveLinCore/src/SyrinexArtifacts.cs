using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;

namespace LanveLin.Core;

/// <summary>Document is a Markdown file, Spreadsheet an Excel workbook, GeneratedImage a PNG from a qualified image route.</summary>
public enum SyrinexArtifactKind { Document, Spreadsheet, GeneratedImage }

/// <summary>Rows are used by Spreadsheet only; DocumentTitle heads a Document.</summary>
public sealed record SyrinexArtifactRequest(SyrinexArtifactKind Kind, string Title, string Content, IReadOnlyList<IReadOnlyList<string>>? Rows, string DocumentTitle);

public sealed record SyrinexArtifactReceipt(string Id, SyrinexArtifactKind Kind, string FileName, string FullPath);

public interface ISyrinexImageArtifactProvider
{
    /// <summary>Returns the PNG bytes of one image generated from the prompt.</summary>
    Task<byte[]> GenerateAsync(string prompt, CancellationToken ct);
}

/// <summary>Writes each artifact as one new file in the Outputs folder of the configured storage; an existing file is never replaced.</summary>
public sealed class SyrinexArtifactBuilder(SyrinexWorkspaceStorage storage)
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public async Task<SyrinexArtifactReceipt> BuildAsync(SyrinexArtifactRequest request, ISyrinexImageArtifactProvider? imageProvider, CancellationToken ct = default)
    {
        if (!storage.IsConfigured) throw new InvalidOperationException("ARTIFACT_STORAGE_NOT_CONFIGURED");
        if (string.IsNullOrWhiteSpace(request.Content)) throw new InvalidDataException("ARTIFACT_CONTENT_EMPTY");
        // The content is made before any file is created, so a failed generation leaves nothing behind.
        var (extension, bytes) = request.Kind switch
        {
            SyrinexArtifactKind.Document => (".md", Encoding.UTF8.GetBytes($"# {request.DocumentTitle}{Environment.NewLine}{Environment.NewLine}{request.Content}{Environment.NewLine}")),
            SyrinexArtifactKind.Spreadsheet => (".xlsx", Workbook(request.Rows ?? throw new InvalidDataException("ARTIFACT_ROWS_REQUIRED"))),
            SyrinexArtifactKind.GeneratedImage => (".png", await (imageProvider ?? throw new InvalidOperationException("ARTIFACT_IMAGE_PROVIDER_REQUIRED")).GenerateAsync(request.Content, ct)),
            _ => throw new InvalidDataException("ARTIFACT_KIND_UNSUPPORTED")
        };
        if (request.Kind == SyrinexArtifactKind.GeneratedImage && !bytes.AsSpan().StartsWith(PngSignature)) throw new InvalidDataException("ARTIFACT_IMAGE_NOT_PNG");
        // Windows file-name rules on every host, since the app runs on Windows.
        var name = string.Concat(request.Title.Trim().Select(ch => "<>:\"/\\|?*".Contains(ch) || char.IsControl(ch) ? '_' : ch)).Trim('.', ' ');
        if (name.Length == 0) name = "SYRINEX Artifact";
        if (name.Length > 80) name = name[..80].TrimEnd('.', ' ');
        for (var copy = 1; ; copy++)
        {
            var fileName = copy == 1 ? name + extension : $"{name} ({copy}){extension}";
            var path = Path.Combine(storage.Layout.Outputs, fileName);
            FileStream stream;
            // CreateNew fails when the name is taken, so the next free name is tried and nothing is overwritten.
            try { stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write); }
            catch (IOException) when (File.Exists(path) || Directory.Exists(path)) { continue; }
            await using (stream) await stream.WriteAsync(bytes, ct);
            return new("artifact." + Guid.NewGuid().ToString("N"), request.Kind, fileName, path);
        }
    }

    private static byte[] Workbook(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("SYRINEX");
        for (var r = 0; r < rows.Count; r++)
            for (var c = 0; c < rows[r].Count; c++)
                sheet.Cell(r + 1, c + 1).Value = rows[r][c];
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}

/// <summary>
/// One image from the provider's OpenAI-compatible images endpoint. The key is resolved from the vault at call time,
/// and nothing is sent unless the user approved this generation.
/// </summary>
public sealed class OpenAiImageArtifactProvider(ConnectedProviderConfiguration provider, string imageModelId, WindowsConnectedSecretResolver resolver, HttpClient http, bool userApproved) : ISyrinexImageArtifactProvider
{
    public async Task<byte[]> GenerateAsync(string prompt, CancellationToken ct)
    {
        if (!userApproved) throw new UnauthorizedAccessException("IMAGE_GENERATION_NOT_APPROVED");
        var key = await resolver.ResolveAsync(provider.CredentialReference, ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(provider.TimeoutSeconds));
        using var request = new HttpRequestMessage(HttpMethod.Post, ConnectedProviderPolicy.RouteAddress(provider, "images/generations")) { Content = JsonContent.Create(new { model = imageModelId, prompt, n = 1 }) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await http.SendAsync(request, timeout.Token);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("IMAGE_PROVIDER_HTTP_" + (int)response.StatusCode);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
        var image = json.RootElement.GetProperty("data")[0];
        // Providers answer with the image inline (b64_json) or, by default on some models, with a short-lived link.
        if (image.TryGetProperty("b64_json", out var inline) && inline.GetString() is { Length: > 0 } data) return Convert.FromBase64String(data);
        if (image.TryGetProperty("url", out var link) && Uri.TryCreate(link.GetString(), UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps)
            return await http.GetByteArrayAsync(url, timeout.Token);
        throw new InvalidDataException("IMAGE_PROVIDER_RESPONSE_INVALID");
    }
}
