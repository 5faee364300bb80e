/*
 * Defines connected-provider configurations, checks them against field rules, and keeps them in a
 * persisted registry that moves each provider through its lifecycle. Presets and every Upsert pass
 * through ConnectedProviderPolicy.Validate, so a written entry satisfies its field rules and the
 * pairing of UserEnabled with the Enabled state. The registry holds its list under a lock and
 * saves the full sorted list through the StateStore on each change. It swaps the in-memory list
 * only after the save returns. The lifecycle service adds enable, disable and forget on top, using
 * the credential vault to resolve and to delete.
 */
using System.Text.RegularExpressions;

namespace LanveLin.Core;

/// <summary>Every connected preset speaks the OpenAI-compatible models, chat and images API.</summary>
public enum ConnectedProviderKind { OpenAiCompatible }

/// <summary>Staged presets become routable only after configuration, qualification and explicit enablement.</summary>
public enum ConnectedProviderLifecycleState
{
    /// <summary>
    /// Declaration order matters: Configure compares states with &gt;=, so Tested, Qualified,
    /// Enabled and Failed all sit at or above Tested, and Failed has to be excluded separately.
    /// </summary>
    Staged, Configured, Tested, Qualified, Enabled, Failed,
    /// <summary>
    /// These aliases share Enabled's value, so they cannot be told apart from it at run time, they
    /// pass Enum.IsDefined, and they compare equal to Enabled wherever the code checks for it.
    /// </summary>
    Ready = Enabled, ReadyForProduction = Enabled, EnabledVerified = Enabled
}

/// <summary>CredentialReference names a secret in the credential vault, never the secret itself; UserEnabled is set only by an explicit enable.</summary>
public sealed record ConnectedProviderConfiguration(
    string Id, string DisplayName, ConnectedProviderKind Kind, Uri Endpoint, string ModelId, string? CredentialReference,
    ConnectedProviderLifecycleState State, int TimeoutSeconds, string ClaimBoundary, bool UserEnabled);

/// <summary>An A07 receipt or a live test: every check must have passed for the provider to be qualified.</summary>
public sealed record ConnectedProviderQualificationEvidence(
    string ProviderId, string EvidenceId, bool EndpointReachable, bool AuthenticationVerified, bool ModelAvailable,
    bool CompletionVerified, bool StreamingVerified, bool CancellationVerified, bool TimeoutBounded, DateTimeOffset QualifiedUtc)
{
    /// <summary>
    /// True only when all seven checks are true; Qualify also requires a non-blank EvidenceId,
    /// which this property does not look at.
    /// </summary>
    public bool Passed => EndpointReachable && AuthenticationVerified && ModelAvailable && CompletionVerified && StreamingVerified && CancellationVerified && TimeoutBounded;
}

public static partial class ConnectedProviderPolicy
{
    /// <summary>
    /// One to 64 characters: a lowercase letter or digit first, then up to 63 lowercase letters,
    /// digits, dots, underscores or hyphens; uppercase letters are refused.
    /// </summary>
    private static readonly Regex Id = new("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.Compiled);
    /// <summary>
    /// One to 128 ASCII letters, digits, underscores, dots or hyphens, so spaces and path
    /// separators are refused.
    /// </summary>
    private static readonly Regex CredentialReference = new("^[A-Za-z0-9_.-]{1,128}$", RegexOptions.Compiled);
    private static Regex IdPattern() => Id;
    internal static Regex CredentialReferencePattern() => CredentialReference;

    /// <summary>The address of one of the provider's API routes; the endpoint is a folder whether or not it was typed with its trailing slash.</summary>
    public static Uri RouteAddress(ConnectedProviderConfiguration provider, string route) =>
        new(provider.Endpoint.AbsoluteUri.EndsWith('/') ? provider.Endpoint : new Uri(provider.Endpoint.AbsoluteUri + "/"), route);

    /// <summary>Throws CONNECTED_PROVIDER_*_INVALID; https is required except on a loopback endpoint.</summary>
    public static void Validate(ConnectedProviderConfiguration value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The first failed rule throws, so only the earliest invalid field is reported, in the
        // order the checks below run.
        static void Require(bool ok, string field) { if (!ok) throw new InvalidDataException("CONNECTED_PROVIDER_" + field + "_INVALID"); }
        Require(value.Id is not null && IdPattern().IsMatch(value.Id), "ID");
        Require(!string.IsNullOrWhiteSpace(value.DisplayName) && value.DisplayName.Length <= 80, "DISPLAY_NAME");
        Require(Enum.IsDefined(value.Kind), "KIND");
        var endpoint = value.Endpoint;
        Require(endpoint is { IsAbsoluteUri: true } && (endpoint.Scheme == Uri.UriSchemeHttps || endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback)
            && endpoint.UserInfo.Length == 0 && endpoint.Query.Length == 0 && endpoint.Fragment.Length == 0, "ENDPOINT");
        // Up to 200 characters with no whitespace or control characters anywhere, so "a b" fails
        // while "a-b" passes.
        Require(!string.IsNullOrWhiteSpace(value.ModelId) && value.ModelId.Length <= 200 && !value.ModelId.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)), "MODEL");
        // Although the record type allows null, a null reference fails here, so every validated
        // configuration names a credential.
        Require(value.CredentialReference is not null && CredentialReferencePattern().IsMatch(value.CredentialReference), "CREDENTIAL_REFERENCE");
        Require(Enum.IsDefined(value.State), "STATE");
        // Inclusive range of 1 to 600 seconds; presets use 120.
        Require(value.TimeoutSeconds is >= 1 and <= 600, "TIMEOUT");
        Require(!string.IsNullOrWhiteSpace(value.ClaimBoundary) && value.ClaimBoundary.Length <= 500, "CLAIM_BOUNDARY");
        // UserEnabled must be true exactly when State is Enabled, and false in every other state.
        Require(value.UserEnabled == (value.State == ConnectedProviderLifecycleState.Enabled), "ENABLEMENT");
    }
}

/// <summary>Presets are only staged: they name the endpoint and the credential reference, and are never called until configured and qualified.</summary>
public static class ConnectedProviderPresets
{
    public static ConnectedProviderConfiguration DeepSeek(string credentialReference, string modelId) => Staged("provider.deepseek", "DeepSeek", "https://api.deepseek.com/", credentialReference, modelId);
    public static ConnectedProviderConfiguration Gemini(string credentialReference, string modelId) => Staged("provider.gemini", "Gemini", "https://generativelanguage.googleapis.com/v1beta/openai/", credentialReference, modelId);
    public static ConnectedProviderConfiguration OpenAI(string credentialReference, string modelId) => Staged("provider.openai", "OpenAI", "https://api.openai.com/v1/", credentialReference, modelId);

    /// <summary>
    /// Builds a Staged, not user-enabled configuration with a 120-second timeout and validates it
    /// at once, so a bad credential reference or model id throws InvalidDataException when the
    /// preset is created.
    /// </summary>
    private static ConnectedProviderConfiguration Staged(string id, string name, string endpoint, string credentialReference, string modelId)
    {
        var value = new ConnectedProviderConfiguration(id, name, ConnectedProviderKind.OpenAiCompatible, new Uri(endpoint), modelId, credentialReference,
            ConnectedProviderLifecycleState.Staged, 120, "Staged preset only; not configured, qualified, enabled or routed.", false);
        ConnectedProviderPolicy.Validate(value);
        return value;
    }
}

/// <summary>The connected providers, persisted in connected-providers.json.</summary>
public sealed class ConnectedProviderRegistry
{
    private const string File = "connected-providers.json", Kind = "connected-providers";
    /// <summary>
    /// Check handed to the store on load and save: returns the first validation error message,
    /// CONNECTED_PROVIDER_DUPLICATE when two ids are equal ignoring case, or null when the list is
    /// acceptable.
    /// </summary>
    private static readonly Func<IReadOnlyList<ConnectedProviderConfiguration>, string?> Validator = items =>
    {
        try { foreach (var item in items) ConnectedProviderPolicy.Validate(item); }
        catch (InvalidDataException ex) { return ex.Message; }
        return items.Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() == items.Count ? null : "CONNECTED_PROVIDER_DUPLICATE";
    };
    private readonly StateStore _store;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced as a whole on each change; it is read and swapped only under _gate.
    /// </summary>
    private List<ConnectedProviderConfiguration> _items;

    public ConnectedProviderRegistry(StateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        var loaded = store.Load(File, Kind, Validator);
        LoadStatus = loaded.Status;
        // When the store yields no value, the registry starts empty; LoadStatus keeps the store's
        // status either way.
        _items = loaded.Value?.ToList() ?? [];
    }

    internal StateLoadStatus LoadStatus { get; }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the registry changes.
    /// </summary>
    public IReadOnlyList<ConnectedProviderConfiguration> Items { get { lock (_gate) return _items.ToArray(); } }

    /// <summary>
    /// Case-insensitive lookup on a snapshot; an unknown id throws CONNECTED_PROVIDER_UNKNOWN
    /// rather than returning null.
    /// </summary>
    public ConnectedProviderConfiguration Get(string id) =>
        Items.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("CONNECTED_PROVIDER_UNKNOWN");

    public void Upsert(ConnectedProviderConfiguration configuration)
    {
        ConnectedProviderPolicy.Validate(configuration);
        lock (_gate)
        {
            // Drops any entry with the same id ignoring case, appends the new one and sorts by id
            // ordinally, so the saved list has a stable order: with ids b and a stored, upserting
            // c yields a, b, c.
            var next = _items.Where(x => !x.Id.Equals(configuration.Id, StringComparison.OrdinalIgnoreCase)).Append(configuration).OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
            _store.Save(File, Kind, (IReadOnlyList<ConnectedProviderConfiguration>)next, Validator);
            // Assigned only after Save returns; if Save throws, the in-memory list keeps its
            // previous contents.
            _items = next;
        }
    }

    /// <summary>
    /// Saves the configuration in the Configured state. A provider whose endpoint, model and
    /// credential reference are unchanged keeps its qualification; any change to them drops it.
    /// </summary>
    public ConnectedProviderConfiguration Configure(string id, string displayName, ConnectedProviderKind kind, Uri endpoint, string modelId, string? credentialReference, int timeoutSeconds, string claimBoundary)
    {
        var existing = Items.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        // State survives only from Tested, Qualified or Enabled, and only when endpoint, model and
        // credential reference are all equal. A new display name, timeout or claim boundary alone
        // resets nothing: an Enabled provider given only a new timeout stays Enabled with
        // UserEnabled true.
        var keep = existing is not null && existing.State >= ConnectedProviderLifecycleState.Tested && existing.State != ConnectedProviderLifecycleState.Failed
            && existing.Endpoint == endpoint && existing.ModelId == modelId && existing.CredentialReference == credentialReference;
        var value = new ConnectedProviderConfiguration(id, displayName, kind, endpoint, modelId, credentialReference,
            keep ? existing!.State : ConnectedProviderLifecycleState.Configured, timeoutSeconds, claimBoundary, keep && existing!.UserEnabled);
        // Validation happens inside Upsert, so invalid arguments throw there and nothing is saved.
        Upsert(value);
        return value;
    }

    /// <summary>Marks a configured provider Qualified from evidence in which every check passed.</summary>
    public ConnectedProviderConfiguration Qualify(string id, ConnectedProviderQualificationEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var provider = Get(id);
        // Evidence recorded for another provider is refused before any of its checks are looked
        // at.
        if (!evidence.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("CONNECTED_PROVIDER_EVIDENCE_MISMATCH");
        if (!evidence.Passed || string.IsNullOrWhiteSpace(evidence.EvidenceId)) throw new InvalidDataException("CONNECTED_PROVIDER_EVIDENCE_INCOMPLETE");
        // The provider's current state is not consulted here; SetState writes Qualified and sets
        // UserEnabled to false.
        return SetState(provider.Id, ConnectedProviderLifecycleState.Qualified);
    }

    internal ConnectedProviderConfiguration SetState(string id, ConnectedProviderLifecycleState state)
    {
        // UserEnabled is derived from the new state, so the ENABLEMENT rule in Validate holds for
        // the upserted value.
        var value = Get(id) with { State = state, UserEnabled = state == ConnectedProviderLifecycleState.Enabled };
        Upsert(value);
        return value;
    }

    /// <summary>
    /// Removing an id that is not present saves an unchanged list without error.
    /// </summary>
    internal void Remove(string id)
    {
        lock (_gate)
        {
            var next = _items.Where(x => !x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();
            _store.Save(File, Kind, (IReadOnlyList<ConnectedProviderConfiguration>)next, Validator);
            _items = next;
        }
    }
}

/// <summary>Enable, disable and forget: the explicit user steps after qualification.</summary>
public sealed class ConnectedProviderLifecycleService(ConnectedProviderRegistry registry, ConnectedProviderCredentialVault vault)
{
    /// <summary>Only a qualified provider whose credential resolves now can be enabled.</summary>
    public async Task<ConnectedProviderConfiguration> EnableAsync(string id, CancellationToken ct)
    {
        var provider = registry.Get(id);
        // Enabling an already enabled provider returns it unchanged and does not call the vault.
        if (provider.State == ConnectedProviderLifecycleState.Enabled) return provider;
        if (provider.State != ConnectedProviderLifecycleState.Qualified) throw new InvalidOperationException("CONNECTED_PROVIDER_NOT_QUALIFIED");
        // The result is discarded; if the call throws, SetState is never reached and the provider
        // stays Qualified.
        await new WindowsConnectedSecretResolver(vault).ResolveAsync(provider.CredentialReference, ct);
        return registry.SetState(provider.Id, ConnectedProviderLifecycleState.Enabled);
    }

    /// <summary>An enabled provider returns to Qualified; any other state is left as it is.</summary>
    public ConnectedProviderConfiguration Disable(string id)
    {
        var provider = registry.Get(id);
        // Enabled falls back to Qualified, so enabling again needs no new qualification evidence.
        return provider.State == ConnectedProviderLifecycleState.Enabled ? registry.SetState(provider.Id, ConnectedProviderLifecycleState.Qualified) : provider;
    }

    /// <summary>Deletes the protected credential first, then the configuration.</summary>
    public async Task ForgetAsync(string id, CancellationToken ct)
    {
        var provider = registry.Get(id);
        // The credential goes first; if the vault delete throws, the configuration is kept and
        // still names it, so the forget can be retried.
        if (provider.CredentialReference is not null) await vault.DeleteAsync(provider.CredentialReference, ct);
        registry.Remove(provider.Id);
    }
}
