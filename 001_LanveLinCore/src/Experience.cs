namespace LanveLin.Core;

public enum AigExperienceMode { Balanced, Immersive, ClassicTranslucent, ReducedTransparency, HighContrast }

/// <summary>The user's appearance choices, persisted with <see cref="StateValidators.Appearance"/>; Theme is Dark or Light.</summary>
public sealed record AppearanceState(string Theme, AigExperienceMode EffectsMode, bool ReducedMotion)
{
    public static AppearanceState Default { get; } = new("Dark", AigExperienceMode.Balanced, false);
}

public static partial class StateValidators
{
    public static readonly Func<AppearanceState, string?> Appearance = value =>
        value.Theme is not ("Dark" or "Light") || !Enum.IsDefined(value.EffectsMode) ? "APPEARANCE_STATE_INVALID" : null;
}

/// <summary>Runtime facts the shell ring shows: running (ready, starting, streaming, stopping), loading, faulted, and state recovery.</summary>
public sealed record AigVisualFacts(bool RuntimeRunning, bool RuntimeLoading, bool RuntimeFaulted, bool Recovery);

/// <summary>StateRing is ERROR, RECOVERY, ACTIVE, READY or IDLE.</summary>
public sealed record AigVisualProfile(AigExperienceMode Mode, double SurfaceOpacity, bool ShadowsEnabled, string StateRing, bool RuntimePulseAllowed);

public static class AigExperienceContract
{
    /// <summary>Below this width the immersive margins and shadows give way to the balanced mode.</summary>
    public const double ImmersiveMinWidth = 1100;

    public static AigExperienceMode ResolveMode(AppearanceState appearance) =>
        Enum.IsDefined(appearance.EffectsMode) ? appearance.EffectsMode : AigExperienceMode.Balanced;

    /// <summary>
    /// The system high-contrast setting overrides the stored mode. High contrast and reduced transparency
    /// draw opaque surfaces without shadows, and nothing pulses under reduced motion or high contrast.
    /// </summary>
    public static AigVisualProfile Project(AppearanceState appearance, double width, bool highContrast, bool active, AigVisualFacts facts)
    {
        var mode = highContrast ? AigExperienceMode.HighContrast : ResolveMode(appearance);
        if (mode == AigExperienceMode.Immersive && width < ImmersiveMinWidth) mode = AigExperienceMode.Balanced;
        var opaque = mode is AigExperienceMode.HighContrast or AigExperienceMode.ReducedTransparency;
        var ring = facts.RuntimeFaulted ? "ERROR" : facts.Recovery ? "RECOVERY" : facts.RuntimeLoading ? "ACTIVE" : facts.RuntimeRunning ? "READY" : "IDLE";
        var opacity = opaque ? 1.0 : mode == AigExperienceMode.ClassicTranslucent ? 0.82 : mode == AigExperienceMode.Immersive ? 0.86 : 0.9;
        return new(mode, opacity, !opaque, ring,
            !appearance.ReducedMotion && mode != AigExperienceMode.HighContrast && active && ring is ("ACTIVE" or "READY"));
    }
}
