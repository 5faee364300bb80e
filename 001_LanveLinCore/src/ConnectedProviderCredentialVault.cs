using System.Security.Cryptography;
using System.Text;

namespace LanveLin.Core;

/// <summary>
/// API keys for connected providers, one file per credential reference, protected with DPAPI in
/// the current Windows user's scope. The reference is bound in as entropy, so a file copied to
/// another reference does not decrypt.
/// </summary>
public sealed class ConnectedProviderCredentialVault
{
    private readonly string _root;

    public ConnectedProviderCredentialVault(string root)
    {
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
    }

    public async Task StoreAsync(string reference, string secret, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(secret)) throw new InvalidDataException("CONNECTED_PROVIDER_SECRET_EMPTY");
        string path = PathOf(reference), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret.Trim()), Entropy(reference), DataProtectionScope.CurrentUser);
        try
        {
            await File.WriteAllBytesAsync(temp, protectedBytes, ct);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public Task<bool> ExistsAsync(string reference, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(File.Exists(PathOf(reference)));
    }

    /// <summary>Null when nothing is stored; a file that no longer decrypts is refused.</summary>
    internal async Task<string?> ReadAsync(string reference, CancellationToken ct)
    {
        string path = PathOf(reference);
        if (!File.Exists(path)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(await File.ReadAllBytesAsync(path, ct), Entropy(reference), DataProtectionScope.CurrentUser)); }
        catch (CryptographicException) { throw new InvalidDataException("CONNECTED_PROVIDER_CREDENTIAL_UNREADABLE"); }
    }

    public Task DeleteAsync(string reference, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string path = PathOf(reference);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private static byte[] Entropy(string reference) => Encoding.UTF8.GetBytes("SYRINEX-AI connected credential:" + reference);

    private string PathOf(string reference)
    {
        if (reference is null || !ConnectedProviderPolicy.CredentialReferencePattern().IsMatch(reference) || reference is "." or "..")
            throw new InvalidDataException("CONNECTED_PROVIDER_CREDENTIAL_REFERENCE_INVALID");
        return Path.Combine(_root, reference + ".credential");
    }
}

/// <summary>Resolves a credential reference to its secret only at the moment a call is made; the secret is never kept.</summary>
public sealed class WindowsConnectedSecretResolver(ConnectedProviderCredentialVault vault)
{
    public async Task<string> ResolveAsync(string? reference, CancellationToken ct) =>
        (reference is null ? null : await vault.ReadAsync(reference, ct)) ?? throw new InvalidOperationException("CONNECTED_PROVIDER_CREDENTIAL_MISSING");
}
