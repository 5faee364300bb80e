namespace LanveLin.Core;

/// <summary>Private keeps everything on this PC; LocalOnly and Offline are its older names.</summary>
public enum SyrinexOperatingMode
{
    Private, ConnectedPrivate, CloudAssist,
    LocalOnly = Private, Offline = Private
}

/// <summary>The connected-provider view of the operating mode.</summary>
public enum ConnectedMode
{
    LocalOnly, ConnectedPrivate, CloudBoost,
    CloudConnected = CloudBoost
}

/// <summary>Which operating modes a build of the product offers. Private is always offered.</summary>
public sealed record SyrinexProductPolicy(string Name, bool ConnectedPrivateAllowed, bool CloudAssistAllowed)
{
    /// <summary>The shipped private-first hybrid policy: connected modes are offered, never defaulted.</summary>
    public static SyrinexProductPolicy Production { get; } = new("SYRINEX PRIVATE-FIRST HYBRID", true, true);

    public static bool IsModeAvailable(SyrinexProductPolicy policy, SyrinexOperatingMode mode) => mode switch
    {
        SyrinexOperatingMode.Private => true,
        SyrinexOperatingMode.ConnectedPrivate => policy.ConnectedPrivateAllowed,
        SyrinexOperatingMode.CloudAssist => policy.CloudAssistAllowed,
        _ => false
    };

    public static void DemandModeAllowed(SyrinexProductPolicy policy, SyrinexOperatingMode mode)
    {
        if (!IsModeAvailable(policy, mode)) throw new UnauthorizedAccessException("SYRINEX_OPERATING_MODE_DISABLED_BY_POLICY");
    }

    public static string CustomerLabel(SyrinexOperatingMode mode) => mode switch
    {
        SyrinexOperatingMode.Private => "PRIVATE",
        SyrinexOperatingMode.ConnectedPrivate => "CONNECTED PRIVATE",
        SyrinexOperatingMode.CloudAssist => "CLOUD ASSIST",
        _ => "UNKNOWN"
    };

    public static ConnectedMode ToConnectedMode(SyrinexOperatingMode mode) => mode switch
    {
        SyrinexOperatingMode.ConnectedPrivate => ConnectedMode.ConnectedPrivate,
        SyrinexOperatingMode.CloudAssist => ConnectedMode.CloudBoost,
        _ => ConnectedMode.LocalOnly
    };
}

/// <summary>The deployment profile: whether connected extensions may be offered at all.</summary>
public sealed record SyrinexDeploymentPolicy(bool ConnectedExtensionsEnabled)
{
    public static string CustomerProfileLabel(SyrinexDeploymentPolicy policy) =>
        policy.ConnectedExtensionsEnabled ? "PRIVATE-FIRST HYBRID" : "CLASS ONE PRIVATE";

    public static string PrivacyBoundary(SyrinexDeploymentPolicy policy) => policy.ConnectedExtensionsEnabled
        ? "Files, projects, knowledge and conversations stay on this PC. A connected provider receives only what an approved request sends, after qualification, enablement and ProjectGuard approval."
        : "Files, projects, knowledge and conversations stay on this PC. Connected providers are disabled by this deployment and no request leaves the machine.";
}

/// <summary>The restored operating mode and route selection. Auto routing keeps no preferred provider.</summary>
public sealed record SyrinexFullProductPreferences(SyrinexOperatingMode Mode, string? PreferredProviderId, bool AutoRouting);

public sealed record ProviderRecoveryIssue(string Code, string ProviderId, string Detail);

public sealed record ProviderRecoveryResult(IReadOnlyList<ProviderRecoveryIssue> ProviderIssues);

/// <summary>Start-up reconciliation of persisted connected state.</summary>
public static class FullProductRecovery
{
    public static readonly Func<SyrinexFullProductPreferences, string?> ValidatePreferences = value =>
        !Enum.IsDefined(value.Mode) ? "FULL_PRODUCT_PREFERENCES_MODE_INVALID"
        : value.AutoRouting ? (value.PreferredProviderId is null ? null : "FULL_PRODUCT_PREFERENCES_ROUTE_INVALID")
        : string.IsNullOrWhiteSpace(value.PreferredProviderId) || value.PreferredProviderId.Length > 64 || value.PreferredProviderId.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch))
            ? "FULL_PRODUCT_PREFERENCES_ROUTE_INVALID" : null;

    /// <summary>Trims the route, drops it under auto routing, and refuses a mode the production policy does not offer.</summary>
    public static SyrinexFullProductPreferences NormalizePreferences(SyrinexFullProductPreferences value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var normalized = value with { PreferredProviderId = value.AutoRouting ? null : value.PreferredProviderId?.Trim() };
        var refused = ValidatePreferences(normalized);
        if (refused is not null) throw new InvalidDataException(refused);
        SyrinexProductPolicy.DemandModeAllowed(SyrinexProductPolicy.Production, normalized.Mode);
        return normalized;
    }

    /// <summary>
    /// Reports every provider whose credential no longer resolves, or whose stored configuration
    /// fails policy; an enabled provider without its credential returns to Qualified so nothing
    /// routes to it.
    /// </summary>
    public static async Task<ProviderRecoveryResult> ReconcileProvidersAsync(ConnectedProviderRegistry registry, ConnectedProviderCredentialVault vault, CancellationToken ct)
    {
        var issues = new List<ProviderRecoveryIssue>();
        if (registry.LoadStatus is StateLoadStatus.Held or StateLoadStatus.Unreadable)
            issues.Add(new("CONNECTED_PROVIDER_STATE_REFUSED", "registry", "Stored connected-provider state was refused; providers must be configured again."));
        foreach (var provider in registry.Items.Where(x => x.State != ConnectedProviderLifecycleState.Staged))
        {
            try { await new WindowsConnectedSecretResolver(vault).ResolveAsync(provider.CredentialReference, ct); }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                issues.Add(new(ex.Message, provider.Id, provider.DisplayName + " needs its API key entered again before it can be used."));
                if (provider.State == ConnectedProviderLifecycleState.Enabled) registry.SetState(provider.Id, ConnectedProviderLifecycleState.Qualified);
            }
        }
        return new(issues);
    }
}
