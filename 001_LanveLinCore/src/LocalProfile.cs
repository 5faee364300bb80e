/*
 * Normalizes and validates profile input, onboarding records and the update policy, and persists
 * the Settings profile through StateStore. SyrinexFinalProfilePolicy reuses the local profile's
 * name and monogram rules and adds an optional email check. SyrinexProfileStore saves only
 * normalized profiles, and on load it refuses any stored value that would change under
 * normalization. The update policy accepts only a manual channel with automatic updates off.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace LanveLin.Core;

public enum LocalStartupBehavior { OpenHome, ResumeLastWorkspace }

public sealed record LocalProfileState(string DisplayName, string AvatarMonogram, string Language, LocalStartupBehavior StartupBehavior);

public static class LocalProfileStateValidator
{
    public static LocalProfileState Default { get; } = new("Local user", "LU", "en", LocalStartupBehavior.OpenHome);

    /// <summary>Trims and bounds what the user typed; a blank name falls back to the default and a blank monogram to the name's initials.</summary>
    public static LocalProfileState Normalize(string? displayName, string? avatarMonogram, string? language, LocalStartupBehavior startupBehavior)
    {
        // Runs of whitespace collapse to one space. For example, "  Ada   Lovelace " becomes "Ada
        // Lovelace".
        var name = Regex.Replace(displayName ?? "", @"\s+", " ").Trim();
        if (name.Length == 0) name = Default.DisplayName;
        // The name is cut after whitespace is collapsed and the end is then trimmed, so a cut name
        // can be shorter than 80 characters.
        if (name.Length > 80) name = name[..80].TrimEnd();
        // Only letters and digits are kept, at most four, in upper case. For example, "a.b-c d"
        // becomes "ABCD".
        var monogram = new string((avatarMonogram ?? "").Where(char.IsLetterOrDigit).Take(4).ToArray()).ToUpperInvariant();
        // The fallback uses the first letters of the first two words that start with a letter or
        // digit, so "Ada Lovelace" gives "AL".
        if (monogram.Length == 0)
            monogram = new string(name.Split(' ').Where(x => x.Length > 0 && char.IsLetterOrDigit(x[0])).Select(x => x[0]).Take(2).ToArray()).ToUpperInvariant();
        var lang = (language ?? "").Trim().ToLowerInvariant();
        // A name with no usable initial, such as "!!!", falls back to "LU". A blank language
        // becomes "en".
        return new(name, monogram.Length == 0 ? Default.AvatarMonogram : monogram, lang.Length == 0 ? "en" : lang, startupBehavior);
    }

    /// <summary>
    /// Returns the first failing code, checked in the order name, monogram, language, startup, or
    /// null when all pass. The language pattern is case-sensitive: "en" and "pt-br" pass, "EN"
    /// fails.
    /// </summary>
    public static string? Validate(LocalProfileState profile) =>
        string.IsNullOrWhiteSpace(profile.DisplayName) || profile.DisplayName.Length > 80 || profile.DisplayName.Any(char.IsControl) ? "LOCAL_PROFILE_NAME_INVALID"
        : string.IsNullOrEmpty(profile.AvatarMonogram) || profile.AvatarMonogram.Length > 4 || !profile.AvatarMonogram.All(char.IsLetterOrDigit) ? "LOCAL_PROFILE_MONOGRAM_INVALID"
        : profile.Language is null || !Regex.IsMatch(profile.Language, "^[a-z]{2,3}(-[a-z0-9]{2,8})?$") ? "LOCAL_PROFILE_LANGUAGE_INVALID"
        : !Enum.IsDefined(profile.StartupBehavior) ? "LOCAL_PROFILE_STARTUP_INVALID"
        : null;
}

public sealed record OnboardingState(int SchemaVersion, bool Completed, string Outcome, DateTimeOffset CompletedAt);

public static class OnboardingStateValidator
{
    private static readonly string[] Outcomes = ["MODEL_SETUP_REQUESTED", "READY_ENTERED", "CONTINUED_WITH_SETUP_PENDING"];

    /// <summary>
    /// Only schema version 1 is accepted, and a default timestamp counts as invalid.
    /// </summary>
    public static string? Validate(OnboardingState state) =>
        state.SchemaVersion != 1 ? "ONBOARDING_SCHEMA_UNSUPPORTED"
        : !Outcomes.Contains(state.Outcome) ? "ONBOARDING_OUTCOME_INVALID"
        : state.CompletedAt == default ? "ONBOARDING_TIME_INVALID"
        : null;
}

/// <summary>The profile shown in Settings and used as the Git author; the email is optional and stays local.</summary>
public sealed record SyrinexFinalProfile(string DisplayName, string AvatarMonogram, string? Email);

public static class SyrinexFinalProfilePolicy
{
    public static SyrinexFinalProfile Normalize(string? displayName, string? avatarMonogram, string? email)
    {
        // Only the name and monogram rules are used here; the language and startup values are
        // placeholders that get discarded.
        var local = LocalProfileStateValidator.Normalize(displayName, avatarMonogram, "en", LocalStartupBehavior.OpenHome);
        var mail = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        if (mail is not null && (mail.Length > 254 || !Regex.IsMatch(mail, @"^[^@\s<>]+@[^@\s<>]+\.[^@\s<>.]+$")))
            throw new InvalidDataException("PROFILE_EMAIL_INVALID");
        return new(local.DisplayName, local.AvatarMonogram, mail);
    }
}

/// <summary>Keeps the Settings profile in the state store beside the local profile it extends.</summary>
public sealed class SyrinexProfileStore(StateStore store)
{
    private const string FileName = "final-profile-v1.json", Kind = "final-profile";

    /// <summary>A profile is stored only in its normalized form, so anything else on disk is held.</summary>
    private static readonly Func<SyrinexFinalProfile, string?> Validator = value =>
    {
        // A stored profile is valid only if normalizing it yields an equal record, so " Ada" with
        // a leading space is refused. Email errors pass their code through.
        try { return SyrinexFinalProfilePolicy.Normalize(value.DisplayName, value.AvatarMonogram, value.Email) == value ? null : "FINAL_PROFILE_INVALID"; }
        catch (InvalidDataException ex) { return ex.Message; }
    };

    /// <summary>Without a stored profile the local profile's name and monogram are used, with no email.</summary>
    public SyrinexFinalProfile LoadOrDefault(LocalProfileState legacy) =>
        store.Load(FileName, Kind, Validator).Value ?? SyrinexFinalProfilePolicy.Normalize(legacy.DisplayName, legacy.AvatarMonogram, null);

    /// <summary>
    /// The input is normalized before saving, so the stored value always passes Validator.
    /// </summary>
    public SyrinexFinalProfile Save(string? displayName, string? avatarMonogram, string? email)
    {
        var profile = SyrinexFinalProfilePolicy.Normalize(displayName, avatarMonogram, email);
        store.Save(FileName, Kind, profile, Validator);
        return profile;
    }
}

/// <summary>Updates are manual: the product never downloads or installs anything on its own.</summary>
public sealed record SyrinexUpdateState(string CurrentVersion, string Channel, bool AutomaticUpdates);

public static class SyrinexUpdatePolicy
{
    /// <summary>
    /// A blank version becomes "unknown", and the channel is always manual with automatic updates
    /// off.
    /// </summary>
    public static SyrinexUpdateState Capture(string version) =>
        new(string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim(), "manual", false);

    public static void Validate(SyrinexUpdateState state)
    {
        if (string.IsNullOrWhiteSpace(state.CurrentVersion) || state.CurrentVersion.Length > 64) throw new InvalidDataException("UPDATE_VERSION_INVALID");
        // Anything other than a manual channel with automatic updates off is refused.
        if (state.AutomaticUpdates || state.Channel != "manual") throw new InvalidDataException("UPDATE_POLICY_NOT_MANUAL");
    }
}
