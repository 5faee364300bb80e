using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class ProductTruthTests
{
    [Fact]
    public void Visual_profile_stops_the_pulse_under_reduced_motion_and_goes_opaque_for_contrast_and_transparency()
    {
        var running = new AigVisualFacts(true, false, false, false);
        var balanced = AigExperienceContract.Project(AppearanceState.Default, 1400, false, true, running);
        Assert.Equal(("READY", true, true), (balanced.StateRing, balanced.RuntimePulseAllowed, balanced.ShadowsEnabled));
        Assert.True(balanced.SurfaceOpacity < 1);

        var still = AigExperienceContract.Project(AppearanceState.Default with { ReducedMotion = true }, 1400, false, true, new AigVisualFacts(false, true, false, false));
        Assert.Equal(("ACTIVE", false), (still.StateRing, still.RuntimePulseAllowed));

        var contrast = AigExperienceContract.Project(AppearanceState.Default with { EffectsMode = AigExperienceMode.Immersive }, 1400, true, true, running);
        var reduced = AigExperienceContract.Project(AppearanceState.Default with { EffectsMode = AigExperienceMode.ReducedTransparency }, 1400, false, true, running);
        Assert.Equal((AigExperienceMode.HighContrast, 1.0, false, false), (contrast.Mode, contrast.SurfaceOpacity, contrast.ShadowsEnabled, contrast.RuntimePulseAllowed));
        Assert.Equal((AigExperienceMode.ReducedTransparency, 1.0, false), (reduced.Mode, reduced.SurfaceOpacity, reduced.ShadowsEnabled));

        Assert.Equal(AigExperienceMode.Balanced, AigExperienceContract.Project(AppearanceState.Default with { EffectsMode = AigExperienceMode.Immersive }, 800, false, true, running).Mode);
        Assert.Equal("ERROR", AigExperienceContract.Project(AppearanceState.Default, 1400, false, true, new AigVisualFacts(false, false, true, true)).StateRing);
        Assert.Equal("APPEARANCE_STATE_INVALID", StateValidators.Appearance(AppearanceState.Default with { Theme = "Neon" }));
    }
}
