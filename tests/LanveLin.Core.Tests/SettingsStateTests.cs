/*
 * Checks how profile, onboarding, workspace root and update settings are normalized, validated and
 * saved through a StateStore in a per-test temporary folder. Each Store() call builds a new store
 * over the same folder, so reloading with a fresh store stands for a restart. Validators return a
 * code string for bad input and null for good. Save throws an InvalidDataException carrying that
 * code instead of writing.
 */
using LanveLin.Core;
using Xunit;

namespace LanveLin.Core.Tests;

public sealed class SettingsStateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lanvelin-settings-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private StateStore Store() => new(Path.Combine(_root, "state"));

    [Fact]
    public void Local_profile_is_saved_and_loaded_and_an_invalid_one_is_refused_with_its_code()
    {
        var store = Store();
        // Normalize trims the name and collapses its inner spaces, and derives the initials from
        // it when the monogram is empty.
        var profile = LocalProfileStateValidator.Normalize("  Ada   Lovelace ", "", "en", LocalStartupBehavior.ResumeLastWorkspace);
        Assert.Equal(new LocalProfileState("Ada Lovelace", "AL", "en", LocalStartupBehavior.ResumeLastWorkspace), profile);
        store.Save("local-profile-v1.json", "local-profile", profile, LocalProfileStateValidator.Validate);
        Assert.Equal(profile, Store().Load<LocalProfileState>("local-profile-v1.json", "local-profile", LocalProfileStateValidator.Validate).Value);

        // A five-letter monogram fails validation, and Save refuses it with that code.
        var tooLong = profile with { AvatarMonogram = "ABCDE" };
        Assert.Equal("LOCAL_PROFILE_MONOGRAM_INVALID", Assert.Throws<InvalidDataException>(() =>
            store.Save("local-profile-v1.json", "local-profile", tooLong, LocalProfileStateValidator.Validate)).Message);
        Assert.Equal("LOCAL_PROFILE_NAME_INVALID", LocalProfileStateValidator.Validate(profile with { DisplayName = " " }));
        Assert.Equal("LOCAL_PROFILE_LANGUAGE_INVALID", LocalProfileStateValidator.Validate(profile with { Language = "English" }));
        // Casting a number outside the defined members to the enum is caught as an invalid startup
        // behavior.
        Assert.Equal("LOCAL_PROFILE_STARTUP_INVALID", LocalProfileStateValidator.Validate(profile with { StartupBehavior = (LocalStartupBehavior)9 }));
        // Normalize fills valid values when name, monogram and language are null.
        Assert.Null(LocalProfileStateValidator.Validate(LocalProfileStateValidator.Normalize(null, null, null, LocalStartupBehavior.OpenHome)));
    }

    [Fact]
    public void Settings_profile_falls_back_to_the_local_profile_keeps_its_email_and_refuses_a_bad_one()
    {
        var local = new LocalProfileState("Grace Hopper", "GH", "en", LocalStartupBehavior.OpenHome);
        // With nothing saved, the settings profile copies the name and monogram from the local
        // profile and has no email.
        Assert.Equal(new SyrinexFinalProfile("Grace Hopper", "GH", null), new SyrinexProfileStore(Store()).LoadOrDefault(local));
        // Save trims the email and upper-cases the monogram, as the reload below shows.
        new SyrinexProfileStore(Store()).Save("Grace", "g", " grace@example.org ");
        Assert.Equal(new SyrinexFinalProfile("Grace", "G", "grace@example.org"), new SyrinexProfileStore(Store()).LoadOrDefault(local));
        Assert.Equal("PROFILE_EMAIL_INVALID", Assert.Throws<InvalidDataException>(() => new SyrinexProfileStore(Store()).Save("Grace", "G", "grace at home")).Message);
    }

    [Fact]
    public void Onboarding_is_completed_once_and_a_foreign_schema_runs_it_again()
    {
        var store = Store();
        // A missing file loads as a null value rather than an error, which leaves onboarding not
        // yet completed.
        Assert.Null(store.Load<OnboardingState>("onboarding-v2.json", "onboarding", OnboardingStateValidator.Validate).Value);
        store.Save("onboarding-v2.json", "onboarding", new OnboardingState(1, true, "READY_ENTERED", DateTimeOffset.UtcNow), OnboardingStateValidator.Validate);
        Assert.True(Store().Load<OnboardingState>("onboarding-v2.json", "onboarding", OnboardingStateValidator.Validate).Value?.Completed);
        Assert.Equal("ONBOARDING_OUTCOME_INVALID", OnboardingStateValidator.Validate(new OnboardingState(1, true, "SKIPPED", DateTimeOffset.UtcNow)));
        // Only schema 1 validates, so a file with another schema is refused and onboarding is not
        // treated as done.
        Assert.Equal("ONBOARDING_SCHEMA_UNSUPPORTED", OnboardingStateValidator.Validate(new OnboardingState(2, true, "READY_ENTERED", DateTimeOffset.UtcNow)));
    }

    [Fact]
    public void Workspace_root_is_configured_with_its_layout_a_file_is_refused_and_a_restart_remembers_it()
    {
        var storage = new SyrinexWorkspaceStorage(Store());
        Assert.False(storage.IsConfigured);
        var file = Path.Combine(_root, "not-a-folder");
        File.WriteAllText(file, "x");
        // Configure refuses an existing file and NormalizeRoot refuses a relative path, and
        // neither failure leaves the storage configured.
        Assert.Equal("WORKSPACE_ROOT_NOT_A_FOLDER", Assert.Throws<InvalidDataException>(() => storage.Configure(file)).Message);
        Assert.Equal("WORKSPACE_ROOT_INVALID", Assert.Throws<InvalidDataException>(() => SyrinexStoragePolicy.NormalizeRoot("relative/root")).Message);
        Assert.False(storage.IsConfigured);

        // NormalizeRoot strips the trailing separator, so the layout root equals the path without
        // it.
        var root = SyrinexStoragePolicy.NormalizeRoot(Path.Combine(_root, "workspace") + Path.DirectorySeparatorChar);
        var layout = storage.Configure(root);
        Assert.Equal(Path.Combine(_root, "workspace"), layout.WorkspaceRoot);
        // Configure creates every layout folder as a direct child of the root.
        Assert.All(new[] { layout.Projects, layout.Models, layout.Knowledge, layout.Outputs, layout.Evidence, layout.Sourcepoints, layout.Backups, layout.Logs },
            x => Assert.True(Directory.Exists(x) && Path.GetDirectoryName(x) == root));

        // A new storage over the same state folder reads back a layout equal to the saved one.
        var restarted = new SyrinexWorkspaceStorage(Store());
        Assert.True(restarted.IsConfigured);
        Assert.Equal(layout, restarted.Layout);
    }

    [Fact]
    public void Update_policy_is_manual()
    {
        // Capture trims the version, and Validate throws if automatic updates are turned on.
        var state = SyrinexUpdatePolicy.Capture(" 1.2.0 ");
        SyrinexUpdatePolicy.Validate(state);
        Assert.Equal("1.2.0", state.CurrentVersion);
        Assert.Equal("UPDATE_POLICY_NOT_MANUAL", Assert.Throws<InvalidDataException>(() => SyrinexUpdatePolicy.Validate(state with { AutomaticUpdates = true })).Message);
    }
}
