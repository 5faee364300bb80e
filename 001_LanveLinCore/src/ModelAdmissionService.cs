using System.IO;

namespace LanveLin.Core;

/// <summary>
/// Admits a model file for execution: Refused when the file does not have the model's pinned identity,
/// Held when this hardware or the pinned provider cannot run it, Admitted otherwise.
/// </summary>
public sealed class ModelAdmissionService(ModelRegistryV2 models, ProviderRegistry providers, FrozenProfile? profile = null)
{
    public async Task<ModelAdmissionReceipt> AdmitAsync(string modelId, string path, DetectedHardwareFacts hardware, CancellationToken ct)
    {
        var descriptor = models.Get(modelId);
        // The profile given to the constructor replaces the pinned one; null means the model id's pinned profile.
        var identity = profile ?? FrozenProfile.For(modelId);
        if (descriptor is null || identity is null) return new(ModelAdmissionOutcome.Refused, "MODEL_UNKNOWN");
        if (!File.Exists(path)) return new(ModelAdmissionOutcome.Refused, "MODEL_ARTIFACT_MISSING");
        if (!await new ModelVerifier().VerifyAsync(path, identity, ct)) return new(ModelAdmissionOutcome.Refused, "MODEL_IDENTITY_MISMATCH");
        if (!providers.Contains(descriptor.ProviderId)) return new(ModelAdmissionOutcome.Held, "PROVIDER_NOT_PINNED");
        var need = descriptor.Hardware;
        // Zero RAM means the platform did not report it, which cannot prove the minimum.
        if (hardware.TotalRamBytes < need.MinimumRamBytes || hardware.TotalRamBytes <= 0) return new(ModelAdmissionOutcome.Held, "HARDWARE_RAM_INSUFFICIENT");
        // The CPU backend has no dedicated video memory to offer.
        if (need.MinimumVramBytes > 0) return new(ModelAdmissionOutcome.Held, "HARDWARE_VRAM_UNAVAILABLE");
        if (need.Accelerators.Count > 0 && !need.Accelerators.Intersect(hardware.Backends, StringComparer.OrdinalIgnoreCase).Any())
            return new(ModelAdmissionOutcome.Held, "HARDWARE_BACKEND_UNSUPPORTED");
        return new(ModelAdmissionOutcome.Admitted, "MODEL_ADMITTED");
    }
}
