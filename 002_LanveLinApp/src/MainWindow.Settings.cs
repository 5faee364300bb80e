using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanveLin.Core;

namespace LanveLin.App;

/// <summary>
/// The Settings cards that RefreshSettingsExperience lists, the appearance preference they change
/// and the local profile save.
/// </summary>
public partial class MainWindow
{
    private const string AppearanceFile = "appearance-v1.json";

    private void RestoreAppearancePreference()
    {
        var loaded = _stateStore.Load(AppearanceFile, "appearance", StateValidators.Appearance);
        _recoveryCodes.Add("APPEARANCE_" + loaded.DiagnosticCode);
        ApplyAppearance(loaded.Value ?? AppearanceState.Default, persist: false);
    }

    private void ApplyAppearance(AppearanceState appearance, bool persist)
    {
        // The file is written first, so a refused appearance leaves the current one in place.
        if (persist) _stateStore.Save(AppearanceFile, "appearance", appearance, StateValidators.Appearance);
        _appearance = appearance;
        ApplyGlassMaterialSystem(!appearance.Theme.Equals("Light", StringComparison.OrdinalIgnoreCase), appearance);
        ApplyWave8PhysicalExperience();
    }

    private UIElement BuildAppearanceSettings()
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("APPEARANCE & ACCESSIBILITY", 18, true));
        panel.Children.Add(StateLine("Theme", _appearance.Theme));
        panel.Children.Add(StateLine("Effects", AigExperienceContract.ResolveMode(_appearance).ToString()));
        panel.Children.Add(StateLine("Reduced motion", _appearance.ReducedMotion ? "ON" : "OFF"));
        panel.Children.Add(StudioButton(_appearance.ReducedMotion ? "Allow motion" : "Reduce motion", ToggleReducedMotionFinal_Click));
        return WrapSettingsCard(panel);
    }

    private UIElement BuildIntelligenceSettings()
    {
        var readiness = CaptureLocalAiReadiness();
        var panel = new StackPanel();
        panel.Children.Add(Label("INTELLIGENCE", 18, true));
        panel.Children.Add(StateLine("Local AI", readiness.LocalChatUsable ? "READY" : readiness.BlockingAction.ToString().ToUpperInvariant()));
        panel.Children.Add(StateLine("Chat model", _model is null ? "NOT ADMITTED" : "SHA-256 VERIFIED"));
        panel.Children.Add(StateLine("Embedding model", _embeddingModel is null ? "NOT ADMITTED" : "SHA-256 VERIFIED"));
        panel.Children.Add(StudioButton("Open Intelligence", (_, _) => ShowSection(ProductSection.Models)));
        return WrapSettingsCard(panel);
    }

    private UIElement BuildConnectionsSettings()
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("CONNECTED SERVICES", 18, true));
        panel.Children.Add(StateLine("Operating mode", SyrinexProductPolicy.CustomerLabel(_operatingMode)));
        panel.Children.Add(StateLine("Providers", $"{ConnectedProviders.Items.Count(x => x.State == ConnectedProviderLifecycleState.Enabled)} enabled / {ConnectedProviders.Items.Count} staged"));
        panel.Children.Add(StudioButton("Open Connected", (_, _) => ShowSection(ProductSection.Connections)));
        return WrapSettingsCard(panel);
    }

    private UIElement BuildProjectsDataSettings()
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("PROJECTS & DATA", 18, true));
        panel.Children.Add(StateLine("Project", _project is null ? "NONE" : "CONNECTED READ-ONLY"));
        panel.Children.Add(StateLine("Knowledge", $"{_index.DocumentCount} source(s) • {_index.Count} lines"));
        panel.Children.Add(StateLine("App state", DisplayStateRoot(_stateStore.Root)));
        panel.Children.Add(StudioButton("Open Projects", (_, _) => ShowSection(ProductSection.Projects)));
        return WrapSettingsCard(panel);
    }

    private UIElement BuildToolsMcpSettings()
    {
        var panel = new StackPanel();
        AppendWave5ExtensionStudio(panel);
        return WrapSettingsCard(panel);
    }

    private UIElement BuildPrivacySettings()
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("PRIVACY", 18, true));
        panel.Children.Add(StateLine("ProjectGuard", "FAIL-CLOSED"));
        panel.Children.Add(StateLine("Receipts", _productAuthority.Receipts.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        panel.Children.Add(StudioButton("Open Privacy & Evidence", (_, _) => ShowSection(ProductSection.Privacy)));
        return WrapSettingsCard(panel);
    }

    private UIElement BuildUpdateSettings(SyrinexUpdateState update)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("UPDATES", 18, true));
        panel.Children.Add(StateLine("Version", update.CurrentVersion));
        panel.Children.Add(StateLine("Channel", update.Channel));
        panel.Children.Add(StateLine("Automatic updates", update.AutomaticUpdates ? "ON" : "OFF"));
        return WrapSettingsCard(panel);
    }

    private UIElement BuildAboutSettings(SyrinexUpdateState update)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("ABOUT", 18, true));
        panel.Children.Add(Body($"SYRINEX-AI {update.CurrentVersion} • private-first local AI workspace for Windows."));
        panel.Children.Add(StateLine("Runtime pin", _gateway.RuntimeIdentity));
        panel.Children.Add(StudioButton("Open diagnostics", (_, _) => ShowSection(ProductSection.Diagnostics)));
        return WrapSettingsCard(panel);
    }

    private void SaveLocalProfile_Click(object sender, RoutedEventArgs e)
    {
        var startup = _settingsStartup?.SelectedIndex == 1 ? LocalStartupBehavior.ResumeLastWorkspace : LocalStartupBehavior.OpenHome;
        try
        {
            var final = _finalProfileStore.Save(_settingsDisplayName?.Text, _settingsAvatar?.Text, _settingsEmail?.Text);
            SaveLocalProfile(LocalProfileStateValidator.Normalize(final.DisplayName, final.AvatarMonogram, LoadLocalProfile().Language, startup));
            Status.Text = "Local profile saved";
            RefreshSettingsExperience();
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            Status.Text = "Profile refused: " + OutputSecurityRedactor.Redact(ex.Message);
        }
    }
}
