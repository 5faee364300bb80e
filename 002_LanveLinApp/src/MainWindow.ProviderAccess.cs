/*
 * Handles the provider setup dialog's actions: forgetting a provider, discovering its models,
 * testing and qualifying the connection, qualifying extra semantic roles, and saving the form.
 * Each handler reports progress and outcome through the status text, and passes exception messages
 * through OutputSecurityRedactor before they are shown. After a change, each handler refreshes the
 * main window's views. Testing saves first and then qualifies, and role qualification requires the
 * provider to already be Tested or Qualified, so Test & qualify must come before any role run.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using LanveLin.Core;

namespace LanveLin.App;

public partial class MainWindow
{
    private sealed partial class ProviderSetupDialogState
    {
        /// <summary>
        /// Anything other than Yes in the confirmation box returns before any change, so the
        /// configuration and credential stay as they were.
        /// </summary>
        private async void ForgetProvider(object sender,RoutedEventArgs args)
        {
            if(MessageBox.Show(dialog,"Forget this provider configuration and delete its protected API credential from this Windows user profile?","Forget provider",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)
                return;
            try
            {
                await new ConnectedProviderLifecycleService(si.ConnectedProviders,si._providerCredentialVault).ForgetAsync(preset.Id,CancellationToken.None);
                // The capability registry may be null, in which case only the configuration and
                // credential removal applies.
                si._finalConnectedCapabilities?.Remove(preset.Id);
                // The model box, its list and the secret input are cleared so the dialog no longer
                // shows values for the forgotten provider.
                model.Text=string.Empty;
                model.ItemsSource=null;
                secret.Clear();
                status.Text="Provider forgotten. Its protected credential no longer resolves.";
                si.PublishActivity(ActivityKind.Runtime,ActivitySeverity.Info,"Provider forgotten",preset.DisplayName+" configuration and protected credential removed.");
                si.RefreshIntelligenceAndConnections();
                si.RefreshAll();
            }catch(Exception error){status.Text="Forget failed: "+OutputSecurityRedactor.Redact(error.Message);}
        }

        private async void DiscoverProviderModels(object sender,RoutedEventArgs args)
        {
            try
            {
                status.Text="Discovering models…";
                // A null configuration from sl(false) ends the handler, and the "Discovering
                // models…" status remains on screen.
                var configuration=await sl(false);
                if(configuration is null)
                    return;
                var models=await si.ProviderGateway(configuration).ListModelsAsync(configuration,new WindowsConnectedSecretResolver(si._providerCredentialVault),CancellationToken.None);
                // Duplicate IDs are removed and the rest sorted with ordinal comparison, so
                // ["b","a","b"] becomes ["a","b"], while "GPT" and "gpt" stay separate entries.
                var ids=models.Select(x=>x.Id).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
                model.ItemsSource=ids;
                // The drop-down opens only when the model box is empty, so an ID the user already
                // typed is left undisturbed.
                if(ids.Length>0){if(string.IsNullOrWhiteSpace(model.Text))model.IsDropDownOpen=true;status.Text=$"{ids.Length} model(s) discovered. Search/select one, or type an exact model ID.";}
                else status.Text="The provider returned no usable models. Enter an exact model ID manually.";
            }catch(NotSupportedException){status.Text="Model discovery is unavailable for this endpoint. Enter a model ID manually.";}
            catch(Exception error){status.Text="Model discovery failed: "+OutputSecurityRedactor.Redact(error.Message);}
        }

        private async void TestConnectedProvider(object sender,RoutedEventArgs args)
        {
            try
            {
                // Saving first means the test runs against the stored configuration rather than
                // unsaved form values, and a null from saving ends the handler.
                var configuration=await SaveConfigurationAsync();
                if(configuration is null)
                    return;
                status.Text="Testing endpoint, protocol, streaming and cancellation…";
                var receipt=await new ProviderQualificationService(si.ConnectedProviders,si._providerCredentialVault,si.ProviderGateway(configuration)).TestAndQualifyAsync(configuration.Id,ConnectedMode.CloudConnected,true,CancellationToken.None);
                // Only a QUALIFIED receipt records the FastWorker role, with evidence made from
                // the provider ID, model ID and the first 16 characters of OutputSha256; any other
                // status leaves the registry unchanged.
                if(receipt.Status=="QUALIFIED"&&si._finalConnectedCapabilities is not null)
                    si._finalConnectedCapabilities.Record(si.ConnectedProviders.Get(configuration.Id),new[]{SyrinexCapabilityRole.FastWorker},
                        "provider-qualification:"+receipt.ProviderId+":"+receipt.ModelId+":"+receipt.OutputSha256[..16]);
                status.Text=receipt.Status == "QUALIFIED"
                    ? "Connection qualified for Ask / FAST_WORKER. Research and coding roles require separate role qualification."
                    : "Qualification did not complete.";
                if(receipt.Status=="QUALIFIED")si.PublishActivity(ActivityKind.Runtime,ActivitySeverity.Success,"Provider qualified",configuration.DisplayName+" passed protocol/runtime qualification.");
                si.RefreshIntelligenceAndConnections();
            }catch(Exception error){status.Text="Provider test failed: "+OutputSecurityRedactor.Redact(error.Message);si.PublishActivity(ActivityKind.Runtime,ActivitySeverity.Error,"Provider test failed",OutputSecurityRedactor.Redact(error.Message));}
        }

        private async Task QualifyConnectedRoleAsync(SyrinexCapabilityRole role)
        {
            // Role runs use the active operation's cancellation token, so a second run cannot
            // start while another operation holds it.
            if(si._active is not null){status.Text="Finish or stop the active operation before role qualification.";return;}
            (AuthorityRequest,AuthorityDecision,AuthorityGrant,DateTimeOffset)? request=null;
            bool completed=false;
            try
            {
                if(si._finalConnectedCapabilities is null){status.Text="Final connected capability registry is unavailable.";return;}
                var provider=si.ConnectedProviders.Get(preset.Id);
                // Semantic roles build on the basic protocol test, so any lifecycle state other
                // than Tested or Qualified stops here with a prompt to run Test & qualify.
                if(provider.State is not ConnectedProviderLifecycleState.Tested and not ConnectedProviderLifecycleState.Qualified){status.Text="Run Test & qualify before semantic role qualification.";return;}
                // Each supported role maps to a fixed prompt and an expected marker. Any other
                // role throws before an explicit action has begun, so the catch only shows the
                // failure message.
                var fixture=role switch
                {
                    SyrinexCapabilityRole.ResearchUnverified=>(Prompt:"Bounded research qualification fixture. Facts: Project Atlas code is ORBIT-731. Project Delta code is RIVER-204. Question: What is Project Atlas code? Reply with ORBIT-731.",Expected:"ORBIT-731",Name:"Research"),
                    SyrinexCapabilityRole.CodeUnverified=>(Prompt:"Bounded coding qualification fixture. C# bug: int Add(int a,int b) { return a - b; } Reply with the corrected statement: return a + b;",Expected:"return a + b;",Name:"Coding"),
                    SyrinexCapabilityRole.ReviewUnverified=>(Prompt:"Bounded review qualification fixture. Review: var target = Path.Combine(root, userInput); File.WriteAllText(target, data); There is no containment validation. Reply PATH_TRAVERSAL.",Expected:"PATH_TRAVERSAL",Name:"Review"),
                    _=>throw new InvalidOperationException("CONNECTED_ROLE_FIXTURE_NOT_IMPLEMENTED")
                };
                // The action is begun before the operation. The generate call below uses
                // si._active's token, and the finally block ends the operation whenever si._active
                // is set.
                request=si.BeginExplicitUserAction(AuthorityOperation.ProviderRoleQualification,"provider-role-qualification",
                    provider.Id+":"+provider.ModelId+":"+role,"provider:"+provider.Id,
                    "Run one bounded "+fixture.Name.ToLowerInvariant()+" capability fixture through "+provider.DisplayName+" / "+provider.ModelId+". This qualifies only the exact provider/model/role.");si.BeginOperation("Running bounded "+fixture.Name.ToLowerInvariant()+" role fixture…");
                status.Text="Running bounded "+fixture.Name.ToLowerInvariant()+" role fixture…";
                var result=await si.ProviderGateway(provider).GenerateAsync(ConnectedMode.CloudConnected,provider,fixture.Prompt,new WindowsConnectedSecretResolver(si._providerCredentialVault),null,si._active!.Token);
                // The pass check is a case-insensitive substring match; an output of "Answer:
                // orbit-731." passes Research. A miss records HELD, sets completed, and leaves the
                // registry untouched.
                if(!result.Output.Contains(fixture.Expected,StringComparison.OrdinalIgnoreCase))
                {
                    si.CompleteExplicitUserAction(request.Value,"HELD");completed=true;status.Text=fixture.Name+" role qualification did not pass.";return;
                }
                // Merges with any existing entry, matching provider ID ignoring case and model ID
                // exactly, and always keeps FastWorker. For example, existing [FastWorker] plus
                // CodeUnverified gives [FastWorker, CodeUnverified], deduplicated and ordered by
                // enum value.
                var roles=(si._finalConnectedCapabilities.Items.FirstOrDefault(x=>x.ProviderId.Equals(provider.Id,StringComparison.OrdinalIgnoreCase)&&x.ModelId.Equals(provider.ModelId,StringComparison.Ordinal))?.Roles??[]).Append(SyrinexCapabilityRole.FastWorker).Append(role).Distinct().OrderBy(x=>x).ToArray();
                // The evidence string ends with the lowercased role name and the first 16
                // characters of HashEvidence over the output.
                si._finalConnectedCapabilities.Record(provider,roles,"provider-role:"+provider.Id+":"+provider.ModelId+":"+role.ToString().ToLowerInvariant()+":"+HashEvidence(result.Output)[..16]);
                // Setting completed after recording SUCCESS keeps the catch blocks from recording
                // a second outcome if a later refresh throws.
                si.CompleteExplicitUserAction(request.Value,"SUCCESS");completed=true;
                status.Text=fixture.Name+" role qualified for "+provider.DisplayName+" / "+provider.ModelId+".";
                si.PublishActivity(ActivityKind.Runtime,ActivitySeverity.Success,fixture.Name+" role qualified",provider.DisplayName+" / "+provider.ModelId+" passed a bounded "+fixture.Name.ToLowerInvariant()+" fixture.");
                si.RefreshIntelligenceAndConnections();si.RefreshRouteSelector();si.RefreshAll();
            }catch(OperationCanceledException)
            {
                // A cancellation is recorded as CANCELLED only if an action was begun and no
                // outcome was recorded yet.
                if(!completed&&request.HasValue)si.CompleteExplicitUserAction(request.Value,"CANCELLED");
                status.Text="Role qualification cancelled.";
            }catch(Exception error)
            {
                // Other failures are recorded as FAILED under the same guard, so an earlier HELD
                // or SUCCESS is not overwritten.
                if(!completed&&request.HasValue)si.CompleteExplicitUserAction(request.Value,"FAILED");
                status.Text="Role qualification failed: "+OutputSecurityRedactor.Redact(error.Message);
            }finally{if(si._active is not null)si.EndOperation();}
        }

        private async Task<ConnectedProviderConfiguration?> SaveConfigurationAsync()
        {
            // sl(true) supplies the candidate; null means there is nothing to save, and the status
            // text is left unchanged.
            var candidate=await sl(true);
            if(candidate is null)
                return null;
            // The value returned by Configure, not the candidate, is passed back, so callers such
            // as the test handler use the stored configuration.
            var saved=si.ConnectedProviders.Configure(candidate.Id,candidate.DisplayName,candidate.Kind,candidate.Endpoint,candidate.ModelId,candidate.CredentialReference,candidate.TimeoutSeconds,candidate.ClaimBoundary);
            // Saving alone does not enable the provider; the status text directs the user to
            // qualify first.
            status.Text="Configuration saved. Test & qualify before enabling.";
            si.PublishActivity(ActivityKind.Runtime,ActivitySeverity.Info,"Provider configured",saved.DisplayName+" configured inside SYRINEX.");
            si.RefreshIntelligenceAndConnections();
            return saved;
        }
    }
}
