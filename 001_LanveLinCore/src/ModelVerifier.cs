using System.IO;
using System.Security.Cryptography;

namespace LanveLin.Core;

/// <summary>The exact artifact identity a model file must have: file name, SHA-256 (lower-case hex) and size.</summary>
public sealed record FrozenProfile(string Name, string Sha256, long Bytes)
{
    public static FrozenProfile Chat { get; } = new("Qwen3-8B-Q4_K_M.gguf", "d98cdcbd03e17ce47681435b5150e34c1417f50b5c0019dd560e4882c5745785", 5027783488);
    public static FrozenProfile Embedding { get; } = new("Qwen3-Embedding-0.6B-Q8_0.gguf", "06507c7b42688469c4e7298b0a1e16deff06caf291cf0a5b278c308249c3e439", 639150592);

    /// <summary>The pinned profile of a model id, or null when the id has none.</summary>
    public static FrozenProfile? For(string modelId) => modelId switch
    {
        "model.chat.qwen3-8b" => Chat,
        "model.embedding.qwen3-0.6b" => Embedding,
        _ => null
    };
}

/// <summary>Checks a file against a profile: size first, then a streamed SHA-256.</summary>
public sealed class ModelVerifier
{
    public async Task<bool> VerifyAsync(string path, FrozenProfile profile, CancellationToken ct)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != profile.Bytes) return false;
        return string.Equals(await HashAsync(file.FullName, ct), profile.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    }
}

/// <summary>
/// Verify-then-publish import into the model store: the source is verified, copied to a temporary
/// file in the store, the copy is verified, then moved to the profile's name and verified there.
/// No partial file is left on failure or cancellation.
/// </summary>
public sealed class ModelImportTransaction
{
    public async Task<(string FinalPath, long Bytes)> ImportVerifiedAsync(string source, string modelRoot, FrozenProfile profile, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(profile.Name) || Path.GetFileName(profile.Name) != profile.Name) throw new InvalidDataException("MODEL_PROFILE_NAME_INVALID");
        var verifier = new ModelVerifier();
        if (!await verifier.VerifyAsync(source, profile, ct)) throw new InvalidDataException("MODEL_SOURCE_IDENTITY_MISMATCH");
        var root = Directory.CreateDirectory(modelRoot).FullName;
        ProjectGuard.ValidateNoReparseAncestors(root);
        var finalPath = Path.Combine(root, profile.Name);
        var temp = Path.Combine(root, "." + profile.Name + "." + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
            {
                await input.CopyToAsync(output, 1 << 20, ct);
                await output.FlushAsync(ct);
            }
            if (!await verifier.VerifyAsync(temp, profile, ct)) throw new InvalidDataException("MODEL_COPY_IDENTITY_MISMATCH");
            File.Move(temp, finalPath, true);
            if (!await verifier.VerifyAsync(finalPath, profile, ct))
            {
                File.Delete(finalPath);
                throw new InvalidDataException("MODEL_FINAL_IDENTITY_MISMATCH");
            }
            return (finalPath, profile.Bytes);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

/// <summary>The persisted admission of a pinned model (model-v2.json, embedding-model-v2.json).</summary>
public sealed record ModelRegistrationV2(string Id, string FileName, string Sha256, long Bytes, DateTimeOffset RegisteredUtc)
{
    /// <summary>Null when the registration names exactly the pinned identity of its model id, else the refusal code.</summary>
    internal static string? Validate(ModelRegistrationV2 value, string modelId, string code)
    {
        var profile = FrozenProfile.For(modelId)!;
        return value.Id == modelId && value.FileName == profile.Name && string.Equals(value.Sha256, profile.Sha256, StringComparison.OrdinalIgnoreCase)
            && value.Bytes == profile.Bytes && value.RegisteredUtc != default ? null : code;
    }
}

public static partial class StateValidators
{
    public static readonly Func<ModelRegistrationV2, string?> Model = value => ModelRegistrationV2.Validate(value, "model.chat.qwen3-8b", "MODEL_REGISTRATION_INVALID");
}

public static class ProductStateValidators
{
    public static readonly Func<ModelRegistrationV2, string?> EmbeddingModel = value => ModelRegistrationV2.Validate(value, "model.embedding.qwen3-0.6b", "EMBEDDING_MODEL_REGISTRATION_INVALID");
}

/// <summary>Block and UserApprovalRequired are the embedding path's names for Refused and Held.</summary>
public enum ModelAdmissionOutcome { Admitted, Held, Refused, Block = Refused, UserApprovalRequired = Held }

public sealed record ModelAdmissionReceipt(ModelAdmissionOutcome Outcome, string ReasonCode);
