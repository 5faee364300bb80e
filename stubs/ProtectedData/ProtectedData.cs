// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist
// off Windows. Core compiles this file instead of the ProtectedData package only when it is built
// on a non-Windows host. It offers just the calls the credential vault makes: real AES-GCM
// encryption under a random 256-bit key kept in a per-user key file (mode 0600), with the
// optional entropy bound in as associated data. Its types are internal to Core. It is not DPAPI.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        var folder = scope == DataProtectionScope.CurrentUser
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".syrinex-dpapi-stand-in")
            : Path.Combine(Path.GetTempPath(), "syrinex-dpapi-stand-in-machine");
        var path = Path.Combine(folder, "protection.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(folder);
        var key = RandomNumberGenerator.GetBytes(32);
        var temp = path + "." + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            stream.Write(key);
        try { File.Move(temp, path, false); }
        catch (IOException) { File.Delete(temp); }
        return File.ReadAllBytes(path);
    }
}
