using System.Security.Cryptography;
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class ModelAdmissionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("syrinex-models-").FullName;
    private string Store => Path.Combine(_dir, "store");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A small generated file and the profile made from it stand in for the pinned multi-gigabyte model.</summary>
    private (string Path, FrozenProfile Profile) Model(string name = "model.gguf", int bytes = 4096)
    {
        var data = RandomNumberGenerator.GetBytes(bytes);
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".gguf");
        File.WriteAllBytes(path, data);
        return (path, new FrozenProfile(name, Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), bytes));
    }

    [Fact]
    public async Task Import_WrongFile_IsRefusedAndNothingIsPublished()
    {
        var (_, profile) = Model();
        var (other, _) = Model();
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => new ModelImportTransaction().ImportVerifiedAsync(other, Store, profile, CancellationToken.None));
        Assert.Equal("MODEL_SOURCE_IDENTITY_MISMATCH", ex.Message);
        Assert.False(Directory.Exists(Store) && Directory.EnumerateFileSystemEntries(Store).Any());
        // Same size, one byte changed: the hash, not only the size, decides.
        var (path, good) = Model();
        var bytes = File.ReadAllBytes(path); bytes[^1] ^= 1; File.WriteAllBytes(path, bytes);
        Assert.False(await new ModelVerifier().VerifyAsync(path, good, CancellationToken.None));
    }

    [Fact]
    public async Task Import_CancelledDuringCopy_LeavesNoPartialFile()
    {
        var (source, profile) = Model(bytes: 32 << 20);
        using var cts = new CancellationTokenSource();
        Directory.CreateDirectory(Store);
        var watcher = Task.Run(() => { while (!Directory.EnumerateFiles(Store).Any()) Thread.SpinWait(100); cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ModelImportTransaction().ImportVerifiedAsync(source, Store, profile, cts.Token));
        await watcher;
        Assert.Empty(Directory.EnumerateFileSystemEntries(Store));
    }
}
