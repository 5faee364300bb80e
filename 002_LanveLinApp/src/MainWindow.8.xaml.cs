/*
 * Creates a saved artifact from the latest assistant reply in the active conversation, and commits
 * staged Git changes after asking for a message and an author email. Artifact creation checks that
 * storage is configured and opens an explicit user-action agreement for the file write. For
 * generated images it also opens a second agreement for external egress. Each agreement is closed
 * with SUCCESS, CANCELLED or FAILED depending on how the build ends, and failures reach the status
 * bar with the exception message redacted.
 */
using Microsoft.Win32;
using LanveLin.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace LanveLin.App
{
    public partial class MainWindow : Window
    {
        private enum ContextRailPresentationState
        {
            Pinned,
            Compact,
            OverlayClosed,
            OverlayOpen
        }
        /// <summary>
        /// The menu item's Tag selects the artifact kind, either as the enum value itself or as its
        /// name in any letter case. An item with any other tag returns without doing anything.
        /// </summary>
        private async void FinalArtifactCommand_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item)
                return;

            SyrinexArtifactKind kind;
            if (item.Tag is SyrinexArtifactKind taggedKind)
                kind = taggedKind;
            else if (item.Tag is string tagText && Enum.TryParse(tagText, true, out SyrinexArtifactKind parsedKind))
                kind = parsedKind;
            else
                return;

            if (_finalArtifacts is null || _finalStorage is null)
            {
                Status.Text = "Artifact system is unavailable.";
                return;
            }

            // An unconfigured store sends the user to Settings rather than failing later inside
            // the build.
            if (!_finalStorage.IsConfigured)
            {
                Status.Text = "Choose SYRINEX storage in Settings before creating artifacts.";
                ShowSection(ProductSection.Settings);
                return;
            }

            var session = _conversations.Active;
            // Picks the most recent entry whose role is "assistant" in any case. A blank reply
            // counts the same as having none.
            var source = session?.Entries.LastOrDefault(x =>
                x.Role.Equals("assistant", StringComparison.OrdinalIgnoreCase));
            if (source is null || string.IsNullOrWhiteSpace(source.Text))
            {
                Status.Text = "No completed SYRINEX response is available to save.";
                return;
            }

            var title = string.IsNullOrWhiteSpace(session?.Title)
                ? "SYRINEX Report"
                : session.Title;
            var outputsRoot = _finalStorage.Layout.Outputs;
            // The primary agreement is opened before the try block, so every outcome inside the
            // try can close it.
            var primaryAgreement = BeginExplicitUserAction(
                AuthorityOperation.FileWrite,
                "artifact-output",
                kind.ToString(),
                outputsRoot,
                $"Create the {kind} artifact explicitly requested by the user under the configured SYRINEX Outputs root.");
            try
            {
                // Only Spreadsheet gets rows: a header row "Title", "Content" and one data row
                // holding the title and the whole reply text. Every other kind passes null.
                IReadOnlyList<IReadOnlyList<string>>? rows = kind switch
                {
                    SyrinexArtifactKind.Spreadsheet =>
                    [
                        new[] { "Title", "Content" },
                        new[] { title, source.Text }
                    ],
                    _ => null
                };

                ISyrinexImageArtifactProvider? imageProvider = null;
                (AuthorityRequest Request, AuthorityDecision Decision, AuthorityGrant Grant, DateTimeOffset Expires)? imageAgreement = null;
                // The image path runs these checks in order: private mode blocks it, a qualified
                // route must load, a connected provider must match the route's provider id
                // ignoring case, and the route must be valid for that provider. Any failure throws
                // to the outer catch, which marks only the primary agreement FAILED, because the
                // image agreement does not exist yet.
                if (kind == SyrinexArtifactKind.GeneratedImage)
                {
                    if (_operatingMode == SyrinexOperatingMode.Private)
                        throw new UnauthorizedAccessException("IMAGE_GENERATION_BLOCKED_IN_PRIVATE");
                    if (_finalImageRoutes is null)
                        throw new InvalidOperationException("IMAGE_ROUTE_REGISTRY_UNAVAILABLE");
                    var qualification = _finalImageRoutes.Load()
                        ?? throw new InvalidOperationException("IMAGE_GENERATOR_ROUTE_NOT_QUALIFIED");
                    var provider = ConnectedProviders.Items.FirstOrDefault(x =>
                        x.Id.Equals(qualification.ProviderId, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException("IMAGE_PROVIDER_NOT_CONFIGURED");
                    if (!_finalImageRoutes.IsValidFor(qualification, provider))
                        throw new InvalidOperationException("IMAGE_GENERATOR_ROUTE_NOT_ENABLED");
                    // The manifest covers the provider, the model and the reply text with no
                    // intake items. Its SHA-256 identifies the egress agreement.
                    var manifest = ExternalDataEgressManifest.Create(provider.Id, qualification.ImageModelId,
                        source.Text, Array.Empty<ContextIntakeItem>());
                    imageAgreement = BeginExplicitUserAction(
                        AuthorityOperation.ExternalEgress,
                        "image-generation-egress",
                        manifest.ManifestSha256,
                        $"egress:{manifest.ManifestSha256}",
                        $"Generate one image with {provider.DisplayName} / {qualification.ImageModelId} from the explicitly selected SYRINEX response. No Project or Knowledge context is added automatically.");
                    imageProvider = new OpenAiImageArtifactProvider(provider, qualification.ImageModelId,
                        new WindowsConnectedSecretResolver(_providerCredentialVault), _providerSetupHttpClient, true);
                }
                // The inner handlers close the image agreement and then rethrow, so the outer
                // handlers still close the primary one. On success the image agreement is closed
                // first.
                try
                {
                    var receipt = await _finalArtifacts.BuildAsync(new SyrinexArtifactRequest(
                        kind, title, source.Text, rows, title), imageProvider);
                    _finalSessionArtifacts.Add(receipt);
                    if (imageAgreement is { } activeImageAgreement)
                        CompleteExplicitUserAction(activeImageAgreement, "SUCCESS");
                    CompleteExplicitUserAction(primaryAgreement, "SUCCESS");
                    PublishActivity(ActivityKind.System, ActivitySeverity.Success,
                        "Artifact created", $"{receipt.Kind} • {receipt.FileName}",
                        receipt.Id);
                    Status.Text = $"{receipt.Kind} created • {receipt.FullPath}";
                }
                catch (OperationCanceledException)
                {
                    if (imageAgreement is { } activeImageAgreement)
                        CompleteExplicitUserAction(activeImageAgreement, "CANCELLED");
                    throw;
                }
                catch
                {
                    if (imageAgreement is { } activeImageAgreement)
                        CompleteExplicitUserAction(activeImageAgreement, "FAILED");
                    throw;
                }
            }
            catch (OperationCanceledException)
            {
                CompleteExplicitUserAction(primaryAgreement, "CANCELLED");
                Status.Text = "Artifact creation cancelled.";
            }
            catch (Exception ex)
            {
                CompleteExplicitUserAction(primaryAgreement, "FAILED");
                // The exception message is redacted before it is shown.
                Status.Text = $"Artifact creation failed: {OutputSecurityRedactor.Redact(ex.Message)}";
            }
        }
        /// <summary>
        /// Asks for a commit message, then resolves the author's name and email before handing off
        /// to MutateProjectGitAsync.
        /// </summary>
        private async void FinalCommitCommand_Click(object sender, RoutedEventArgs e)
        {
            var message = PromptForText("Commit staged changes", "Commit message",
                "SYRINEX reviewed change");
            // Only null, meaning the prompt was dismissed, aborts the commit. An empty message is
            // passed on.
            if (message is null) return;
            var local = LoadLocalProfile();
            // The profile store is optional, so the name falls back to the local profile's display
            // name.
            var profile = _finalProfileStore?.LoadOrDefault(local);
            var author = profile?.DisplayName ?? local.DisplayName;
            var email = profile?.Email;
            // The user is prompted for an email only when the profile has none. A blank answer
            // cancels the commit.
            if (string.IsNullOrWhiteSpace(email))
            {
                email = PromptForText("Git author email",
                    "Email is used only for this Git commit unless you save it in Profile.", string.Empty);
                if (string.IsNullOrWhiteSpace(email)) return;
            }
            await MutateProjectGitAsync(SyrinexGitMutationKind.Commit, null, message,
                false, author, email);
        }
    }
}
