/*
 * Imports a connected-provider qualification receipt, renders the Connected view, and manages the
 * per-request context items attached before a send. Each user-initiated read is wrapped in
 * BeginExplicitUserAction and a matching CompleteExplicitUserAction that records its outcome.
 * Error text is passed through OutputSecurityRedactor before it reaches the status bar or a
 * dialog. Context items stay in _contextIntake until a successful send or a conversation change
 * clears them. Sending is gated by EnsureContextIntakeReadyForSend, and
 * ProductWorkspaceGenerationForCurrentContext layers the staged context over whichever retrieval
 * source the current work mode needs.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using LanveLin.Core;
namespace LanveLin.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// Accepts a receipt only if its status equals one exact literal and its provider id
    /// (case-insensitive), model id and credential reference (exact ordinal) match the configured
    /// provider. The two receipt hashes are checked only for format. The evidence id comes from the
    /// receipt file's own SHA-256, not from those fields.
    /// </summary>
    private void ImportConnectedQualificationReceipt(ConnectedProviderConfiguration provider)
    {
        // The first filter entry matches only the exact file name A07_EXTERNAL_RECEIPT.json, while
        // the second allows any .json file.
        var dialog=new OpenFileDialog{Filter="SYRINEX A07 qualification receipt|A07_EXTERNAL_RECEIPT.json|JSON|*.json",Title="Import SYRINEX connected-provider qualification receipt",Multiselect=false,CheckFileExists=true};
        if(dialog.ShowDialog()!=true)return;
        var path=Path.GetFullPath(dialog.FileName);
        (AuthorityRequest Request,AuthorityDecision Decision,AuthorityGrant Grant,DateTimeOffset Time)? authority=null;bool completed=false;
        try
        {
            authority=BeginExplicitUserAction(AuthorityOperation.FileRead,"connected-provider-qualification",path,path,"Read the explicit A07 provider qualification receipt selected by the user.");
            // Rejects anything that is not a regular .json file within the 1048576-byte (1 MiB)
            // limit. Later reads go through the returned file rather than the raw path.
            var file=ProjectGuard.ValidateRegularFile(path,1048576,new[]{".json"});
            using var document=JsonDocument.Parse(File.ReadAllText(file.FullName));var root=document.RootElement;
            // Throws when a property is missing or not a JSON string, and builds the error code
            // from the upper-cased name; for example, "provider_id" yields
            // CONNECTED_PROVIDER_RECEIPT_PROVIDER_ID_INVALID.
            string requiredString(string name){if(!root.TryGetProperty(name,out var item)||item.ValueKind!=JsonValueKind.String)throw new InvalidDataException("CONNECTED_PROVIDER_RECEIPT_"+name.ToUpperInvariant()+"_INVALID");return item.GetString()??string.Empty;}
            if(requiredString("status")!="PASS_SYRINEX_A_A07_EXTERNAL_PROVIDER_PROOF")throw new InvalidDataException("CONNECTED_PROVIDER_RECEIPT_STATUS_INVALID");
            var providerId=requiredString("provider_id");var modelId=requiredString("model_id");var endpoint=requiredString("endpoint");var credentialReference=requiredString("credential_reference");
            var outputHash=requiredString("output_sha256");var independentReceiptHash=requiredString("independent_receipt_sha256");
            if(!string.Equals(providerId,provider.Id,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("CONNECTED_PROVIDER_RECEIPT_PROVIDER_MISMATCH");
            if(!string.Equals(modelId,provider.ModelId,StringComparison.Ordinal))throw new InvalidDataException("CONNECTED_PROVIDER_RECEIPT_MODEL_MISMATCH");
            // The endpoint must be an absolute URI. It is compared only on the HttpRequestUrl
            // components (scheme, host, port, path and query, not the fragment), unescaped and
            // case-insensitively, so a difference only in host letter case still matches.
            if(!Uri.TryCreate(endpoint,UriKind.Absolute,out var receiptEndpoint)||!Uri.Compare(receiptEndpoint,provider.Endpoint,UriComponents.HttpRequestUrl,UriFormat.SafeUnescaped,StringComparison.OrdinalIgnoreCase).Equals(0))throw new InvalidDataException("CONNECTED_PROVIDER_RECEIPT_ENDPOINT_MISMATCH");
            if(!string.Equals(credentialReference,provider.CredentialReference,StringComparison.Ordinal))throw new InvalidDataException("CONNECTED_PROVIDER_RECEIPT_CREDENTIAL_REFERENCE_MISMATCH");
            // Each hash must be exactly 64 characters, and Uri.IsHexDigit accepts both upper- and
            // lower-case hex.
            if(outputHash.Length!=64||outputHash.Any(ch=>!Uri.IsHexDigit(ch))||independentReceiptHash.Length!=64||independentReceiptHash.Any(ch=>!Uri.IsHexDigit(ch)))throw new InvalidDataException("CONNECTED_PROVIDER_RECEIPT_HASH_INVALID");
            // Reopens the file and hashes its raw bytes, then lower-cases the hex. The result is
            // independent of how the JSON above was parsed.
            string sha;using(var stream=file.OpenRead())sha=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
            // The evidence id is "a07-" followed by the first 32 hex characters (128 bits) of that
            // file hash, and it is stamped with the current UTC time.
            var evidence=new ConnectedProviderQualificationEvidence(provider.Id,"a07-"+sha[..32],true,true,true,true,true,true,true,DateTimeOffset.UtcNow);
            // Qualify runs before the action is completed, so an exception from Qualify is
            // recorded as FAILED rather than QUALIFIED.
            var qualified=ConnectedProviders.Qualify(provider.Id,evidence);CompleteExplicitUserAction(authority.Value,"QUALIFIED");completed=true;
            Status.Text=qualified.DisplayName+" physically qualified • connected mode may now be selected";
            PublishActivity(ActivityKind.Connection,ActivitySeverity.Success,"Provider qualified",qualified.DisplayName+" passed physical qualification; routing remains policy-bound.");
            // Re-renders the intelligence studio, the capability and guard views, and everything
            // else so the newly qualified provider appears.
            RenderIntelligenceStudio();RefreshCapabilityAndGuardExperience();RefreshAll();
        }
        catch(OperationCanceledException){if(!completed&&authority is not null)CompleteExplicitUserAction(authority.Value,"CANCELLED");Status.Text="Provider qualification import cancelled";PublishActivity(ActivityKind.Connection,ActivitySeverity.Warning,"Provider qualification cancelled","The provider qualification import was cancelled.");}
        catch(Exception ex){if(!completed&&authority is not null)CompleteExplicitUserAction(authority.Value,"FAILED");Status.Text="Provider qualification refused: "+OutputSecurityRedactor.Redact(ex.Message);PublishActivity(ActivityKind.Connection,ActivitySeverity.Error,"Provider qualification refused",OutputSecurityRedactor.Redact(ex.Message));}
    }
    /// <summary>
    /// Any enum value outside the three listed falls through to "UNKNOWN".
    /// </summary>
    private static string ConnectedModeLabel(ConnectedMode mode)=>mode switch{ConnectedMode.LocalOnly=>"LOCAL ONLY",ConnectedMode.ConnectedPrivate=>"CONNECTED PRIVATE",ConnectedMode.CloudBoost=>"CLOUD BOOST",_=>"UNKNOWN"};
    /// <summary>
    /// Samples product truth and the hardware profile afresh on each call, so every render reflects
    /// the current local AI and runtime readiness.
    /// </summary>
    private IntelligenceExperienceProjection CurrentIntelligenceProjection()
    {
        var truth=CaptureProductTruth();
        return SyrinexIntelligenceExperience.Project(_intelligencePlatform,ConnectedProviders,_candidateCatalog,_hardwareProfiler.Capture(),_deploymentPolicy,_connectedMode,truth.LocalAi.LocalChatUsable,_embeddingModel is not null,truth.LocalAi.RuntimeReady);
    }
    /// <summary>
    /// Runs once. The flag is set before the panel is created, so the visibility handler is
    /// attached only a single time and re-renders whenever the view becomes visible.
    /// </summary>
    private void ConfigureConnectionExperience()
    {
        if(_connectionExperienceConfigured)return;
        _connectionExperienceConfigured=true;
        _connectionExperienceHost=new StackPanel();ConnectionsView.Content=_connectionExperienceHost;
        ConnectionsView.IsVisibleChanged+=(_,_)=>{if(ConnectionsView.IsVisible)RenderConnectionExperience();};
        RenderConnectionExperience();
    }
    private void RenderConnectionExperience()
    {
        // Does nothing until ConfigureConnectionExperience has created the host panel.
        if(_connectionExperienceHost is null)return;
        // The whole panel is cleared and rebuilt on every call rather than updated in place.
        var projection=CurrentIntelligenceProjection();var host=_connectionExperienceHost;host.Children.Clear();
        host.Children.Add(SectionHeader("CONNECTED","What is connected, qualified and usable by SYRINEX. Account/configuration state is separate from routing authority and ProjectGuard approval."));
        var authority=NewCard();var authorityStack=new StackPanel();
        authorityStack.Children.Add(Label("OPERATING MODE • "+projection.OperatingModeLabel,18,heavy:true));
        authorityStack.Children.Add(Body(projection.ConnectedRoutingEnabled?"Connected extensions are enabled by the deployment profile; every external task still requires an eligible qualified route and ProjectGuard authority.":"Class One keeps connected intelligence disabled. Local SYRINEX remains the active product route."));
        var openIntelligence=StudioButton("Open Intelligence",(_,_)=>ShowSection(ProductSection.Intelligence));authorityStack.Children.Add(openIntelligence);
        authority.Child=authorityStack;host.Children.Add(authority);
        AppendFinalConnectedExperience(host);
        AppendProviderSetupCatalog(host);
        // Only these four section names are rendered. A connection whose Section differs from
        // them, even by letter case, is not shown.
        foreach(var section in new[]{"Intelligence","Work & Data","Tools","Compute"})
        {
            host.Children.Add(SectionHeader(section.ToUpperInvariant(),SectionDetail(section)));
            foreach(var entry in projection.Connections.Where(x=>string.Equals(x.Section,section,StringComparison.Ordinal)))
            {
                var card=NewCard();var stack=new StackPanel();
                var top=new Grid();top.ColumnDefinitions.Add(new ColumnDefinition());top.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                // Ready uses the success colour, Blocked uses orange, and any other state uses the
                // secondary text colour. SetResourceReference keeps the badge following theme
                // resource changes.
                top.Children.Add(Label(entry.DisplayName,17,heavy:true));var badge=Label(SyrinexIntelligenceExperience.CustomerStateLabel(entry.State),11,heavy:true);badge.SetResourceReference(TextBlock.ForegroundProperty,entry.State==CustomerConnectionState.Ready?"Theme.Success":entry.State==CustomerConnectionState.Blocked?"Theme.Orange":"Theme.TextSecondary");Grid.SetColumn(badge,1);top.Children.Add(badge);
                stack.Children.Add(top);stack.Children.Add(Mono(entry.Id));stack.Children.Add(Body(entry.Detail));
                card.Child=stack;host.Children.Add(card);
            }
        }
    }
    /// <summary>
    /// An unrecognised section name gets an empty detail string.
    /// </summary>
    private static string SectionDetail(string section)=>section switch{
        "Intelligence"=>"Local and connected intelligence identities. Connected provider configuration does not imply qualification, enablement or routing.",
        "Work & Data"=>"Account and workspace connectors are independent capabilities and are not silently enabled by an AI-provider connection.",
        "Tools"=>"Native and future MCP/tool connections remain governed, qualification-bound and separate from model/provider selection.",
        "Compute"=>"Current local compute and later trusted workstation targets. A compute target is not an intelligence provider.",
        _=>string.Empty};
    private void RefreshIntelligenceAndConnections()
    {
        RenderIntelligenceStudio();
        RenderConnectionExperience();
        RefreshRouteSelector();
    }
    private bool HasStagedContext=>_contextIntake.Count>0;
    private record ContextChipView(string Id,string DisplayName,string State,string Provenance);
    private void AttachContext_Click(object sender,RoutedEventArgs e)
    {
        var menu=AttachContextButton.ContextMenu;
        if(menu is null)return;
        menu.PlacementTarget=AttachContextButton;
        menu.Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.IsOpen=true;
    }
    /// <summary>
    /// Each selected file is staged separately with its own authority record. StageTextContextFile
    /// catches its own errors, so one refused file does not stop the rest.
    /// </summary>
    private void AttachFileContext_Click(object sender,RoutedEventArgs e)
    {
        var dialog=new OpenFileDialog{Title="Attach local text or code context",Filter="Supported context|*.txt;*.md;*.csv;*.json;*.cs;*.xaml;*.xml;*.yml;*.yaml;*.ps1;*.bat;*.py;*.js;*.ts",Multiselect=true,CheckFileExists=true};
        if(dialog.ShowDialog()!=true)return;
        foreach(var file in dialog.FileNames)StageTextContextFile(Path.GetFullPath(file),ContextIntakeKind.File,"context-local","Selected local file");
    }
    private void AttachProjectFileContext_Click(object sender,RoutedEventArgs e)
    {
        if(_project is null){Status.Text="Connect a project before adding a project file to context";return;}
        var selected=ProjectTree.SelectedItem as string;if(selected is null){Status.Text="Select a project file first";return;}
        // Tree entries carry a leading "▸" and spaces, and TrimStart removes any run of those
        // characters to recover the relative path.
        var relative=selected.TrimStart('▸',' ');
        try
        {
            // The case-insensitive match excludes directories, so a selected folder finds no item
            // and ends with a status message.
            var item=_project.Snapshot(2000).Items.FirstOrDefault(x=>!x.IsDirectory&&string.Equals(x.RelativePath,relative,StringComparison.OrdinalIgnoreCase));
            if(item is null){Status.Text="Select a project file rather than a folder";return;}
            // Resolves the path through the project guard, and any exception it raises is reported
            // by the catch below.
            var path=_project.Guard.ResolveInside(relative);
            StageTextContextFile(path,ContextIntakeKind.ProjectFile,"context-project","Selected project file • "+relative);
        }
        catch(Exception ex){Status.Text="Project context refused: "+OutputSecurityRedactor.Redact(ex.Message);}
    }
    private void AttachKnowledgeContext_Click(object sender,RoutedEventArgs e)
    {
        var document=SelectKnowledgeContextDocument();if(document is null)return;
        // The authority action begins only after a document is chosen, so cancelling the picker
        // records nothing.
        var authority=BeginExplicitUserAction(AuthorityOperation.FileRead,"knowledge-context",document.Id,"knowledge:"+document.Id,"Bind the explicitly selected admitted Knowledge source to this request context.");
        try{_contextIntake.StageKnowledge(document);CompleteExplicitUserAction(authority,"SUCCESS");RefreshContextChips();Status.Text="Knowledge source attached to this request";}
        catch(Exception ex){CompleteExplicitUserAction(authority,"FAILED");Status.Text="Knowledge context refused: "+OutputSecurityRedactor.Redact(ex.Message);}
    }
    private void AttachImageContext_Click(object sender,RoutedEventArgs e)
    {
        var dialog=new OpenFileDialog{Title="Attach image / screenshot",Filter="Images|*.png;*.jpg;*.jpeg;*.webp",Multiselect=false,CheckFileExists=true};
        if(dialog.ShowDialog()!=true)return;
        var path=Path.GetFullPath(dialog.FileName);
        // The image is staged as an unavailable visual rather than read as text. Its chip then
        // shows VISION UNAVAILABLE, and the status bar tells the user to remove it before sending.
        var authority=BeginExplicitUserAction(AuthorityOperation.FileRead,"context-visual",path,path,"Stage the explicitly selected image so SYRINEX can truthfully report whether the current route can analyze it.");
        try{_contextIntake.StageUnavailableVisual(path,ContextIntakeKind.Image,"Selected image / screenshot • vision unavailable in current route");CompleteExplicitUserAction(authority,"SUCCESS");RefreshContextChips();Status.Text="Image attached, but vision analysis is unavailable in the current local route. Remove it before sending.";}
        catch(Exception ex){CompleteExplicitUserAction(authority,"FAILED");Status.Text="Image context refused: "+OutputSecurityRedactor.Redact(ex.Message);}
    }
    private void InspectContextItem_Click(object sender,RoutedEventArgs e)
    {
        // Chip buttons carry the context item id in Tag; any other sender is ignored.
        if(sender is not Button button||button.Tag is not string id)return;
        try
        {
            // An unknown id surfaces through the catch as "Context inspection unavailable".
            var item=_contextIntake.Get(id).Item;
            // A missing content hash shows as "not available". The vision line says whether a
            // required vision is available in the current route.
            var text=string.Join(Environment.NewLine,new[]{item.DisplayName,"Kind: "+item.Kind,"State: "+item.State,"Bytes: "+item.Bytes,"Provenance: "+item.Provenance,"Content SHA-256: "+(item.ContentSha256??"not available"),!item.RequiresVision?"Vision: not required":item.VisionAvailable?"Vision: available in current route":"Vision: unavailable in current route"});
            // The whole summary is redacted before display because it includes the display name
            // and provenance text.
            MessageBox.Show(this,OutputSecurityRedactor.Redact(text),"SYRINEX request context",MessageBoxButton.OK,MessageBoxImage.Information);
        }
        catch(Exception ex){Status.Text="Context inspection unavailable: "+OutputSecurityRedactor.Redact(ex.Message);}
    }
    private void RemoveContextItem_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not Button button||button.Tag is not string id)return;
        _contextIntake.Remove(id);
        RefreshContextChips();
        // The message depends on whether any items remain after the removal.
        Status.Text=_contextIntake.Count==0?"Request context cleared":"Context item removed";
    }
    private void StageTextContextFile(string path,ContextIntakeKind kind,string sourceKind,string provenance)
    {
        // The action name is "project-context-file" for project files and "context-file" for every
        // other kind.
        var authority=BeginExplicitUserAction(AuthorityOperation.FileRead,kind==ContextIntakeKind.ProjectFile?"project-context-file":"context-file",path,path,"Read the explicitly selected bounded local text source for this request only.");
        try{_contextIntake.StageTextFile(path,kind,sourceKind,provenance);CompleteExplicitUserAction(authority,"SUCCESS");RefreshContextChips();Status.Text="Context attached locally for this request";}
        catch(Exception ex){CompleteExplicitUserAction(authority,"FAILED");Status.Text="Context refused: "+OutputSecurityRedactor.Redact(ex.Message);}
    }
    /// <summary>
    /// Shows a modal picker over the admitted Knowledge documents. It returns null when there are
    /// none or when the dialog is cancelled or closed.
    /// </summary>
    private KnowledgeDocumentState? SelectKnowledgeContextDocument()
    {
        var documents=_index.Documents.ToArray();if(documents.Length==0){Status.Text="No admitted Knowledge sources are available";return null;}
        var dialog=new Window{Owner=this,Title="Add from Knowledge",Width=520,Height=420,WindowStartupLocation=WindowStartupLocation.CenterOwner,ShowInTaskbar=false};
        // Copies the owner's background and foreground brushes so the dialog matches the main
        // window.
        dialog.Background=Background;dialog.Foreground=Foreground;
        var root=new DockPanel{Margin=new Thickness(18)};
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};DockPanel.SetDock(actions,Dock.Bottom);
        var cancel=new Button{Content="Cancel",MinWidth=90,IsCancel=true};var add=new Button{Content="Add to context",MinWidth=120,IsDefault=true};
        actions.Children.Add(cancel);actions.Children.Add(add);root.Children.Add(actions);
        var list=new ListBox{ItemsSource=documents,DisplayMemberPath="DisplayName",Margin=new Thickness(0,0,0,12)};
        root.Children.Add(list);dialog.Content=root;KnowledgeDocumentState? selected=null;
        // Pressing Add with nothing selected leaves the dialog open. Only a real selection sets
        // DialogResult and closes it.
        add.Click+=(_,_)=>{selected=list.SelectedItem as KnowledgeDocumentState;if(selected is null)return;dialog.DialogResult=true;};
        cancel.Click+=(_,_)=>{dialog.DialogResult=false;};
        dialog.ShowDialog();return selected;
    }
    private void RefreshContextChips()
    {
        // Returns early when either named control is null.
        if(ContextChips is null||ContextIntakeStatus is null)return;
        // A Ready item shows READY. Otherwise an item that needs vision the route lacks shows
        // VISION UNAVAILABLE, and any other item shows its state name in upper case.
        var views=_contextIntake.Sources.Select(x=>new ContextChipView(x.Item.Id,x.Item.DisplayName,x.Item.State==ContextIntakeState.Ready?"READY":x.Item.RequiresVision&&!x.Item.VisionAvailable?"VISION UNAVAILABLE":x.Item.State.ToString().ToUpperInvariant(),x.Item.Provenance)).ToArray();
        ContextChips.ItemsSource=views;ContextChips.Visibility=views.Length==0?Visibility.Collapsed:Visibility.Visible;ContextIntakeStatus.Visibility=views.Length==0?Visibility.Collapsed:Visibility.Visible;ContextIntakeStatus.Text=views.Length==0?string.Empty:$"{views.Length} request context item(s) • local only • not uploaded";
    }
    /// <summary>
    /// Only InvalidOperationException becomes a false result with a status message; any other
    /// exception propagates to the caller.
    /// </summary>
    private bool EnsureContextIntakeReadyForSend()
    {
        try{_contextIntake.EnsureReadyForGeneration();return true;}
        catch(InvalidOperationException){Status.Text="One or more attached items cannot be analyzed by the current route. Inspect or remove unavailable context before sending.";return false;}
    }
    /// <summary>
    /// Project work modes require a connected project and retrieve from it (built with 240), while
    /// other modes use semantic retrieval plus a provisioning callback. An explicit gateway
    /// overrides _gateway.
    /// </summary>
    private WorkspaceGenerationService ProductWorkspaceGenerationForCurrentContext(IRuntimeProviderGateway? gateway = null)
    {
        IWorkspaceRetrievalProvider baseRetrieval=_currentWorkMode is SyrinexWorkMode.WorkOnProject or SyrinexWorkMode.ChangeWithPlan
            ? _project is null ? throw new InvalidOperationException("SYRINEX_WORK_MODE_PROJECT_REQUIRED") : new ProjectWorkspaceRetrievalProvider(_project,240)
            : SemanticRetrieval;
        // Staged context wraps the chosen retrieval only when at least one item is present.
        if(_contextIntake.Count>0)baseRetrieval=_contextIntake.WrapRetrieval(baseRetrieval);
        Func<CancellationToken,Task>? provisioning=_currentWorkMode is SyrinexWorkMode.WorkOnProject or SyrinexWorkMode.ChangeWithPlan?null:PrepareSemanticRetrievalForGenerationAsync;
        return new(_conversations,baseRetrieval,gateway ?? _gateway,provisioning);
    }
    /// <summary>
    /// Context is meant to be cleared only after a send succeeds, so a failed send keeps the items
    /// for a retry.
    /// </summary>
    private void ClearContextIntakeAfterSuccessfulSend(){_contextIntake.Clear();RefreshContextChips();}
    /// <summary>
    /// Skips the chip refresh when there is nothing to clear.
    /// </summary>
    private void ClearContextIntakeForConversationChange(){if(_contextIntake.Count==0)return;_contextIntake.Clear();RefreshContextChips();}
}
