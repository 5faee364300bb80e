/*
 * Checks how a model file is admitted against a FrozenProfile (name, SHA-256 and byte count),
 * imported into a store folder, and verified again. ModelAdmissionService returns Admitted,
 * Refused, Held, UserApprovalRequired or Block, based on identity, file presence, hardware facts
 * and the provider pinned in the registries. ModelImportTransaction copies a matching file into
 * the store and leaves nothing there on a mismatch or cancellation. The Model helper creates
 * random bytes with a matching profile, and Hardware keeps the profiler's real capture but
 * overrides total RAM.
 */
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

    /// <summary>
    /// 32L &lt;&lt; 30 is 32 GiB; only TotalRamBytes is overridden on the captured facts.
    /// </summary>
    private static DetectedHardwareFacts Hardware(long ram = 32L << 30) => new HardwareProfiler().Capture() with { TotalRamBytes = ram };

    [Fact]
    public async Task AdmitChatModel_MatchingFileIsAdmittedImportedAndReverified()
    {
        var (source, profile) = Model(FrozenProfile.Chat.Name);
        var admission = new ModelAdmissionService(new ModelRegistryV2(), new ProviderRegistry(), profile);
        var receipt = await admission.AdmitAsync("model.chat.qwen3-8b", source, Hardware(), CancellationToken.None);
        Assert.Equal((ModelAdmissionOutcome.Admitted, "MODEL_ADMITTED"), (receipt.Outcome, receipt.ReasonCode));
        // The import places the file at Store/<profile name> with the profile's byte count, and
        // afterwards the store holds only that entry.
        var imported = await new ModelImportTransaction().ImportVerifiedAsync(source, Store, profile, CancellationToken.None);
        Assert.Equal((Path.Combine(Store, FrozenProfile.Chat.Name), profile.Bytes), imported);
        Assert.Single(Directory.EnumerateFileSystemEntries(Store));
        Assert.True(await new ModelVerifier().VerifyAsync(imported.FinalPath, profile, CancellationToken.None));
        // A different random file offered under the same id fails the identity check.
        var (wrong, _) = Model();
        var refused = await admission.AdmitAsync("model.chat.qwen3-8b", wrong, Hardware(), CancellationToken.None);
        Assert.Equal((ModelAdmissionOutcome.Refused, "MODEL_IDENTITY_MISMATCH"), (refused.Outcome, refused.ReasonCode));
    }

    [Fact]
    public async Task StoredRegistration_IsReverifiedOnStart_PresentMissingAltered()
    {
        var state = new StateStore(Path.Combine(_dir, "state"));
        var pinned = FrozenProfile.Chat;
        state.Save("model-v2.json", "model", new ModelRegistrationV2("model.chat.qwen3-8b", pinned.Name, pinned.Sha256, pinned.Bytes, DateTimeOffset.UtcNow), StateValidators.Model);
        var loaded = state.Load("model-v2.json", "model", StateValidators.Model);
        Assert.Equal(StateLoadStatus.Loaded, loaded.Status);
        // The generated file has the pinned name but its own hash, and admission is built from
        // this profile, so the later checks compare against it.
        var (source, profile) = Model(pinned.Name);
        var stored = await new ModelImportTransaction().ImportVerifiedAsync(source, Store, profile, CancellationToken.None);
        Assert.Equal(stored.FinalPath, Path.Combine(Store, loaded.Value!.FileName));
        var admission = new ModelAdmissionService(new ModelRegistryV2(), new ProviderRegistry(), profile);
        async Task<string> Readmit() => (await admission.AdmitAsync("model.chat.qwen3-8b", stored.FinalPath, Hardware(), CancellationToken.None)).ReasonCode;
        // Readmitting the same path follows the file: unchanged it is admitted, one appended byte
        // gives an identity mismatch, and deleting it gives a missing artifact.
        Assert.Equal("MODEL_ADMITTED", await Readmit());
        File.AppendAllText(stored.FinalPath, "x");
        Assert.Equal("MODEL_IDENTITY_MISMATCH", await Readmit());
        File.Delete(stored.FinalPath);
        Assert.Equal("MODEL_ARTIFACT_MISSING", await Readmit());
        // A registration that names anything but the pinned identity is held, not loaded.
        state.Save("model-v2.json", "model", loaded.Value with { Sha256 = profile.Sha256 }, _ => null);
        Assert.Equal((StateLoadStatus.Held, "MODEL_REGISTRATION_INVALID"), (state.Load("model-v2.json", "model", StateValidators.Model) is var held ? (held.Status, held.DiagnosticCode) : default));
        // The embedding-model validator returns a code, meaning rejection, for this chat
        // registration.
        Assert.NotNull(ProductStateValidators.EmbeddingModel(loaded.Value));
    }

    [Fact]
    public async Task Admission_IsHeldWhenHardwareOrPinnedProviderCannotRunIt()
    {
        var (source, profile) = Model();
        var models = new ModelRegistryV2();
        var providers = new ProviderRegistry();
        var admission = new ModelAdmissionService(models, providers, profile);
        async Task<ModelAdmissionReceipt> Admit(string id, long ram = 32L << 30) => await admission.AdmitAsync(id, source, Hardware(ram), CancellationToken.None);
        // 1 GiB is too little for the embedding model and asks for user approval; 0 bytes gives
        // the same reason code for the chat model.
        var low = await Admit("model.embedding.qwen3-0.6b", 1L << 30);
        Assert.Equal((ModelAdmissionOutcome.UserApprovalRequired, "HARDWARE_RAM_INSUFFICIENT"), (low.Outcome, low.ReasonCode));
        Assert.Equal("HARDWARE_RAM_INSUFFICIENT", (await Admit("model.chat.qwen3-8b", 0)).ReasonCode);
        // Copies of the chat entry under new ids each isolate one fault. An unpinned provider is
        // Held with PROVIDER_NOT_PINNED, and a cuda-only backend gives
        // HARDWARE_BACKEND_UNSUPPORTED. An id absent from the registry is blocked.
        models.Register(models.Get("model.chat.qwen3-8b")! with { Id = "model.other", ProviderId = "provider.unpinned" });
        Assert.Equal((ModelAdmissionOutcome.Held, "PROVIDER_NOT_PINNED"), (await Admit("model.other")) is var r ? (r.Outcome, r.ReasonCode) : default);
        models.Register(models.Get("model.chat.qwen3-8b")! with { Id = "model.gpu", Hardware = new(0, 0, ["cuda"]) });
        Assert.Equal("HARDWARE_BACKEND_UNSUPPORTED", (await Admit("model.gpu")).ReasonCode);
        Assert.Equal(ModelAdmissionOutcome.Block, (await Admit("model.unknown")).Outcome);
    }

    [Fact]
    public async Task Import_WrongFile_IsRefusedAndNothingIsPublished()
    {
        var (_, profile) = Model();
        var (other, _) = Model();
        // The source hash differs from the profile, so the transaction throws and the store is
        // either absent or empty.
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => new ModelImportTransaction().ImportVerifiedAsync(other, Store, profile, CancellationToken.None));
        Assert.Equal("MODEL_SOURCE_IDENTITY_MISMATCH", ex.Message);
        Assert.False(Directory.Exists(Store) && Directory.EnumerateFileSystemEntries(Store).Any());
        // Same size, one byte changed: the hash, not only the size, decides.
        var (path, good) = Model();
        // Flipping the lowest bit of the last byte keeps the file size unchanged.
        var bytes = File.ReadAllBytes(path); bytes[^1] ^= 1; File.WriteAllBytes(path, bytes);
        Assert.False(await new ModelVerifier().VerifyAsync(path, good, CancellationToken.None));
    }

    [Fact]
    public async Task Import_CancelledDuringCopy_LeavesNoPartialFile()
    {
        // 32 MiB source; the watcher spins until any file appears in Store, then cancels the
        // import that is in progress.
        var (source, profile) = Model(bytes: 32 << 20);
        using var cts = new CancellationTokenSource();
        Directory.CreateDirectory(Store);
        var watcher = Task.Run(() => { while (!Directory.EnumerateFiles(Store).Any()) Thread.SpinWait(100); cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ModelImportTransaction().ImportVerifiedAsync(source, Store, profile, cts.Token));
        await watcher;
        // Once the cancellation has surfaced and the watcher has finished, the store holds no
        // entry at all.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Store));
    }
}
