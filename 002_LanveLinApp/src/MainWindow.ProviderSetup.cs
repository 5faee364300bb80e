/*
 * Shows a setup card for each entry in a fixed provider preset list and opens a modal dialog that
 * edits one provider's endpoint, model and API key. The dialog keeps all its controls on one
 * ProviderSetupDialogState, which is created fresh for each dialog. Role qualification runs one
 * bounded real call through a provider that has already passed Test & qualify. It wraps that call
 * in an explicit user action so every outcome leaves a receipt. A passing result is reduced to a
 * short hash-based evidence string and recorded either as the image route or as an added
 * capability role.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LanveLin.Core;

namespace LanveLin.App;

/// <summary>
/// The provider setup catalog and its dialog: configure, discover, test and qualify, role
/// fixtures, enable, disable and forget, over one ProviderSetupDialogState.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The trailing boolean is true only on the generic entry, whose endpoint starts as a bare
    /// scheme. Show reads the preset's EndpointEditable to decide whether the endpoint box is
    /// read-only.
    /// </summary>
    private static readonly ProviderSetupPreset[] ProviderSetupPresets =
    [
        new("provider.deepseek", "DeepSeek", ConnectedProviderKind.OpenAiCompatible, "https://api.deepseek.com/", "SYRINEX_DEEPSEEK_API_KEY", false),
        new("provider.gemini", "Gemini", ConnectedProviderKind.OpenAiCompatible, "https://generativelanguage.googleapis.com/v1beta/openai/", "SYRINEX_GEMINI_API_KEY", false),
        new("provider.openai", "OpenAI", ConnectedProviderKind.OpenAiCompatible, "https://api.openai.com/v1/", "SYRINEX_OPENAI_API_KEY", false),
        new("provider.openai-compatible", "OpenAI-compatible endpoint", ConnectedProviderKind.OpenAiCompatible, "https://", "SYRINEX_OPENAI_COMPATIBLE_API_KEY", true),
    ];

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. QualifyRoleAsync
    /// keeps only the first 16 of them in its evidence string.
    /// </summary>
    private static string HashEvidence(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Each preset gets one card with its name, lifecycle state and base endpoint, plus a button
    /// that opens that preset's setup dialog.
    /// </summary>
    private void AppendProviderSetupCatalog(StackPanel host)
    {
        host.Children.Add(SectionHeader("SET UP A PROVIDER", "Configure an OpenAI-compatible provider with its API key, test and qualify it, then enable it. Nothing is routed before that."));
        foreach (var preset in ProviderSetupPresets)
        {
            var card = NewCard();
            var stack = new StackPanel();
            // Matches a configured provider to the preset by id, ignoring case. An Enabled
            // provider shows as "ENABLED", and a preset with no stored provider shows as "NOT
            // CONFIGURED".
            var state = ConnectedProviders.Items.FirstOrDefault(x => x.Id.Equals(preset.Id, StringComparison.OrdinalIgnoreCase))?.State.ToString().ToUpperInvariant() ?? "NOT CONFIGURED";
            stack.Children.Add(Label(preset.DisplayName + " • " + state, 16, true));
            stack.Children.Add(Body(preset.Endpoint));
            // Each click builds a new dialog state object, so nothing typed in one dialog carries
            // over to the next.
            stack.Children.Add(StudioButton("Set up", (_, _) => new ProviderSetupDialogState { Owner = this, Preset = preset }.Show()));
            card.Child = stack;
            host.Children.Add(card);
        }
    }

    private sealed partial class ProviderSetupDialogState
    {
        /// <summary>
        /// Short aliases that read straight through to the dialog's properties; si returns Owner.
        /// </summary>
        private MainWindow si => Owner;
        private Window dialog => Dialog;
        private ProviderSetupPreset preset => Preset;
        private ComboBox model => Model;
        private PasswordBox secret => Secret;
        private TextBlock status => Status;
        private Task<ConnectedProviderConfiguration?> sl(bool requireModel) => BuildConfigurationAsync(requireModel);

        /// <summary>
        /// Builds the controls, prefills them from any stored configuration and blocks on
        /// ShowDialog until the user closes the window.
        /// </summary>
        internal void Show()
        {
            var existing = Owner.ConnectedProviders.Items.FirstOrDefault(MatchesPreset);
            Dialog = new Window { Owner = Owner, Title = Preset.DisplayName + " setup", Width = 600, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Background = Owner.Background, Foreground = Owner.Foreground };
            // Uses the stored endpoint when one exists, otherwise the preset's address. The box
            // stays read-only unless the preset allows editing.
            Endpoint = new TextBox { Text = existing?.Endpoint.ToString() ?? Preset.Endpoint, IsReadOnly = !Preset.EndpointEditable };
            Model = new ComboBox { IsEditable = true, Text = existing?.ModelId ?? string.Empty };
            // The key box always starts empty, so a stored API key is never shown back to the
            // user.
            Secret = new PasswordBox();
            Status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(Owner.Body("Endpoint"));
            panel.Children.Add(Endpoint);
            panel.Children.Add(Owner.Body("Model (for the image and embedding checks, the model to check)"));
            panel.Children.Add(Model);
            panel.Children.Add(Owner.Body("API key, kept protected for this Windows user"));
            panel.Children.Add(Secret);
            var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(Owner.StudioButton("Discover models", DiscoverProviderModels));
            actions.Children.Add(Owner.StudioButton("Save", SaveConfiguration_Click));
            actions.Children.Add(Owner.StudioButton("Test & qualify", TestConnectedProvider));
            actions.Children.Add(Owner.StudioButton("Qualify chat", QualifyChat_Click));
            actions.Children.Add(Owner.StudioButton("Qualify image", QualifyImage_Click));
            actions.Children.Add(Owner.StudioButton("Qualify embedding", QualifyEmbedding_Click));
            actions.Children.Add(Owner.StudioButton("Qualify research", async (_, _) => await QualifyConnectedRoleAsync(SyrinexCapabilityRole.ResearchUnverified)));
            actions.Children.Add(Owner.StudioButton("Qualify coding", async (_, _) => await QualifyConnectedRoleAsync(SyrinexCapabilityRole.CodeUnverified)));
            actions.Children.Add(Owner.StudioButton("Qualify review", async (_, _) => await QualifyConnectedRoleAsync(SyrinexCapabilityRole.ReviewUnverified)));
            actions.Children.Add(Owner.StudioButton("Enable", EnableProvider_Click));
            actions.Children.Add(Owner.StudioButton("Disable", DisableProvider_Click));
            actions.Children.Add(Owner.StudioButton("Forget", ForgetProvider));
            actions.Children.Add(Owner.StudioButton("Close", CloseDialog_Click));
            panel.Children.Add(actions);
            panel.Children.Add(Status);
            Dialog.Content = panel;
            // ShowDialog is modal, so the owner window takes no input while setup is open.
            Dialog.ShowDialog();
        }

        /// <summary>
        /// One bounded real call of the role's kind through the provider, recorded as that role;
        /// a passing image call becomes the image route that artifacts use.
        /// </summary>
        private async Task QualifyRoleAsync(SyrinexCapabilityRole role)
        {
            // Qualification needs the shared operation slot, so it refuses to start while any
            // other operation holds it.
            if (si._active is not null) { Status.Text = "Finish or stop the active operation before role qualification."; return; }
            var provider = si.ConnectedProviders.Get(Preset.Id);
            // Only a provider whose lifecycle has reached Tested, Qualified or Enabled can be
            // qualified for a role.
            if (provider.State is not (ConnectedProviderLifecycleState.Tested or ConnectedProviderLifecycleState.Qualified or ConnectedProviderLifecycleState.Enabled)) { Status.Text = "Run Test & qualify before role qualification."; return; }
            // Chat always uses the provider's configured model. Other roles use the typed model,
            // trimmed, when one is given. For example, Image with " img-1 " checks "img-1", and
            // Image with a blank box falls back to the provider's model.
            var modelId = role == SyrinexCapabilityRole.Chat || string.IsNullOrWhiteSpace(Model.Text) ? provider.ModelId : Model.Text.Trim();
            (AuthorityRequest, AuthorityDecision, AuthorityGrant, DateTimeOffset) request;
            try
            {
                // A denial of the user action comes back as OperationCanceledException, which ends
                // the method before any operation starts.
                request = si.BeginExplicitUserAction(AuthorityOperation.ProviderRoleQualification, "provider-role-qualification", provider.Id + ":" + modelId + ":" + role, "provider:" + provider.Id,
                    "Run one bounded " + role.ToString().ToLowerInvariant() + " call through " + provider.DisplayName + " / " + modelId + ".");
            }
            catch (OperationCanceledException) { Status.Text = "Role qualification denied."; return; }
            // BeginOperation runs before _active is read below, and the null-forgiving access
            // there depends on that order.
            si.BeginOperation("Running bounded " + role.ToString().ToLowerInvariant() + " qualification…");
            var resolver = new WindowsConnectedSecretResolver(si._providerCredentialVault);
            try
            {
                var ct = si._active!.Token;
                string output;
                if (role == SyrinexCapabilityRole.Image)
                {
                    // Sends a fixed, plain prompt. A non-empty image counts as output through its
                    // uppercase hex SHA-256, and zero bytes counts as a failed check.
                    var image = await new OpenAiImageArtifactProvider(provider, modelId, resolver, si._providerSetupHttpClient, true).GenerateAsync("A plain blue square on a white background.", ct);
                    output = image.Length > 0 ? Convert.ToHexString(SHA256.HashData(image)) : string.Empty;
                }
                else if (role == SyrinexCapabilityRole.Embedding)
                {
                    // Posts one short input to the provider's embeddings route, with the resolved
                    // key sent as a Bearer token.
                    using var call = new HttpRequestMessage(HttpMethod.Post, ConnectedProviderPolicy.RouteAddress(provider, "embeddings")) { Content = JsonContent.Create(new { model = modelId, input = "SYRINEX embedding qualification" }) };
                    call.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await resolver.ResolveAsync(provider.CredentialReference, ct));
                    using var response = await si._providerSetupHttpClient.SendAsync(call, ct);
                    // A non-success status throws here, and the general catch then records the
                    // action as FAILED.
                    response.EnsureSuccessStatusCode();
                    using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                    // Expects data[0].embedding. A missing property or an empty data array throws
                    // and is also recorded as FAILED.
                    var vector = json.RootElement.GetProperty("data")[0].GetProperty("embedding");
                    output = vector.GetArrayLength() > 0 ? vector.GetRawText() : string.Empty;
                }
                else
                {
                    // Research, coding, review and chat all go through the provider gateway. They
                    // pass only when the reply contains the fixed token, in any letter case.
                    var result = await si.ProviderGateway(provider).GenerateAsync(ConnectedMode.CloudConnected, provider, "Reply with the single token SYRINEX_CHAT_OK.", resolver, null, ct);
                    output = result.Output.Contains("SYRINEX_CHAT_OK", StringComparison.OrdinalIgnoreCase) ? result.Output : string.Empty;
                }
                // Empty output means the check did not pass. The action is closed as HELD and
                // nothing is recorded. The finally block still ends the operation.
                if (output.Length == 0) { si.CompleteExplicitUserAction(request, "HELD"); Status.Text = role + " qualification did not pass."; return; }
                // For example, provider "p", model "m" and role Image give
                // "provider-role:p:m:image:" followed by the first 16 hex characters of the output
                // hash.
                var evidence = "provider-role:" + provider.Id + ":" + modelId + ":" + role.ToString().ToLowerInvariant() + ":" + HashEvidence(output)[..16];
                if (role == SyrinexCapabilityRole.Image)
                    si._finalImageRoutes?.Save(new SyrinexImageRouteQualification(provider.Id, modelId, evidence, DateTimeOffset.UtcNow));
                else if (si._finalConnectedCapabilities is { } capabilities)
                {
                    // Merges the new role into the roles already recorded for the provider's
                    // configured model, not the checked model. Distinct keeps a rerun from adding
                    // a duplicate, so [Chat] plus Code gives [Chat, Code], and running Code again
                    // leaves it unchanged.
                    var roles = (capabilities.Items.FirstOrDefault(x => x.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase) && x.ModelId.Equals(provider.ModelId, StringComparison.Ordinal))?.Roles ?? [])
                        .Append(role).Distinct().ToArray();
                    capabilities.Record(provider, roles, evidence);
                }
                si.CompleteExplicitUserAction(request, "SUCCESS");
                Status.Text = role + " qualified for " + provider.DisplayName + " / " + modelId + ".";
                si.PublishActivity(ActivityKind.Runtime, ActivitySeverity.Success, role + " role qualified", provider.DisplayName + " / " + modelId + " passed a bounded " + role.ToString().ToLowerInvariant() + " call.");
                // Refreshes the intelligence and connection views so the new role or image route
                // appears right away.
                si.RefreshIntelligenceAndConnections();
            }
            catch (OperationCanceledException) { si.CompleteExplicitUserAction(request, "CANCELLED"); Status.Text = "Role qualification cancelled."; }
            catch (Exception error) { si.CompleteExplicitUserAction(request, "FAILED"); Status.Text = "Role qualification failed: " + OutputSecurityRedactor.Redact(error.Message); }
            finally { si.EndOperation(); }
        }
    }
}
