/*
 * Builds the agent template panel and runs a chosen template through the Agent Workforce
 * coordinator. AppendAgentTemplateExperience draws a task box, one card per catalog template with
 * its readiness, an output box and a recent-runs summary. RunAgentTemplate_Click reads the
 * template id from a button's Tag, re-checks readiness, registers the agent and workflow, and
 * starts the local runtime. It then runs the workflow and writes the result to the output box,
 * status bar and activity feed. _workforce is created lazily by whichever path needs it first and
 * is shared, so runs from earlier clicks appear in the summary.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;
using System.Windows.Threading;
using LanveLin.Core;

namespace LanveLin.App
{
    public partial class MainWindow : Window
    {
        void AppendAgentTemplateExperience(StackPanel host)
        {
            // The coordinator is created on first render so the summary and later runs share one
            // instance and its run history.
            if(_workforce==null)_workforce=new AgentWorkforceCoordinator(_stateStore);
            host.Children.Add(SectionHeader("AGENT TEMPLATES","Start from useful bounded assistants. Starter templates use local inference and inherit no side-effect tools. ProjectGuard still governs runtime and any separately enabled tool action."));
            // The text box is rebuilt on every render, but the previous box's text is carried over
            // so re-rendering does not lose a typed task.
            var input=NewCard();var inputSp=new StackPanel();inputSp.Children.Add(Label("TASK",16,true));_agentTemplateInput=new TextBox{Text=_agentTemplateInput?.Text??"Describe the task for the selected SYRINEX assistant.",AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=74,Margin=new Thickness(0,7,0,4)};inputSp.Children.Add(_agentTemplateInput);input.Child=inputSp;host.Children.Add(input);
            // Readiness is captured once here, so every card on one render is judged against the
            // same snapshot; here the gateway flag comes from RouteUsable.
            var truth=CaptureProductTruth();bool localReady=truth.LocalAiUsable,gatewayReady=truth.RouteUsable,projectActive=_project!=null,knowledgeAvailable=_index.DocumentCount>0;
            foreach(AgentProductTemplate template in SyrinexAgentProductCatalog.Templates)
            {
                // The tool predicate counts a tool only when its id matches ignoring case and the
                // registry marks it both in the Qualified state and Qualified.
                AgentTemplateProjection projection=SyrinexAgentProductCatalog.Project(template,gatewayReady,projectActive,knowledgeAvailable,id=>_actionRegistry.Tools.Any(x=>x.Id.Equals(id,StringComparison.OrdinalIgnoreCase)&&x.State==RegistryState.Qualified&&x.Qualified));
                // The status colour is success for Ready, orange for either unavailable state and
                // secondary otherwise. The button is enabled only when Ready, and its Tag carries
                // the template id for the click handler.
                var card=NewCard();var sp=new StackPanel();var bar=new Grid();bar.ColumnDefinitions.Add(new ColumnDefinition());bar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});var title=Label($"{template.Mode.ToString().ToUpperInvariant()} • {template.DisplayName}",17,true);var status=Label(projection.StateLabel,11,true);status.SetResourceReference(TextBlock.ForegroundProperty,projection.State==AgentTemplateState.Ready?"Theme.Success":projection.State==AgentTemplateState.UnavailableMissingPrerequisite||projection.State==AgentTemplateState.UnavailableProofMissing?"Theme.Orange":"Theme.TextSecondary");Grid.SetColumn(status,1);bar.Children.Add(title);bar.Children.Add(status);sp.Children.Add(bar);sp.Children.Add(Body(template.Description));sp.Children.Add(Body(projection.Detail));sp.Children.Add(Body($"Capability {template.PreferredCapability} • project {(template.RequiresProject ? "required":"optional")} • knowledge {(template.RequiresKnowledge ? "required":"optional")} • tools {template.ToolIds.Count}"));var button=new Button{Content=projection.State==AgentTemplateState.Ready?"Run template":projection.StateLabel,Tag=template.Id,IsEnabled=projection.State==AgentTemplateState.Ready,MinWidth=132,Margin=new Thickness(0,10,0,0)};button.Click+=RunFullProductAgentTemplate_Click;sp.Children.Add(button);card.Child=sp;host.Children.Add(card);
            }
            // As with the input box, earlier output text survives a re-render; otherwise a
            // placeholder is shown.
            var outputCard=NewCard();var outputSp=new StackPanel();outputSp.Children.Add(Label("LATEST TEMPLATE RUN",16,true));_agentTemplateOutput=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=140,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Text=_agentTemplateOutput?.Text??"No template run in this session yet."};outputSp.Children.Add(_agentTemplateOutput);outputCard.Child=outputSp;host.Children.Add(outputCard);AppendAgentRunSummary(host);
        }

        void AppendAgentRunSummary(StackPanel host)
        {
            // Nothing is drawn until a coordinator exists.
            if(_workforce==null)return;
            var card=NewCard();var sp=new StackPanel();sp.Children.Add(Label("RECENT RUNS",16,true));
            // Only the six most recently completed runs are listed, newest first.
            var runs=_workforce.Runs.OrderByDescending(x=>x.CompletedUtc).Take(6).ToArray();
            // Each line shows the completion time, workflow id, upper-cased state and the outcome
            // after redaction.
            if(runs.Length==0)sp.Children.Add(Body("No Agent Workforce runs in this session yet."));
            else foreach(var run in runs)sp.Children.Add(Body($"{run.CompletedUtc:HH:mm:ss} • {run.WorkflowId} • {run.State.ToString().ToUpperInvariant()} • {OutputSecurityRedactor.Redact(run.Outcome)}"));
            card.Child=sp;host.Children.Add(card);
        }

        async void RunAgentTemplate_Click(object sender,RoutedEventArgs e)
        {
            // The handler only proceeds for a Button whose Tag is a string id.
            if(!(sender is Button{Tag:string id}))return;
            // Only one operation may run at a time, because later steps depend on the single
            // _active token.
            if(_active!=null){Status.Text="Another operation is already active";return;}
            // A missing input box gives an empty string, which the next check rejects just like
            // whitespace.
            var template=SyrinexAgentProductCatalog.Get(id);var input=_agentTemplateInput?.Text.Trim()??string.Empty;
            if(string.IsNullOrWhiteSpace(input)){Status.Text="Enter a task for the selected assistant";return;}
            // Readiness is re-checked at click time, since state may have changed after the cards
            // were drawn; here the gateway flag comes from LocalAiUsable.
            bool gatewayReady=CaptureProductTruth().LocalAiUsable;
            var projection=SyrinexAgentProductCatalog.Project(template,gatewayReady,_project!=null,_index.DocumentCount>0,id=>_actionRegistry.Tools.Any(x=>x.Id.Equals(id,StringComparison.OrdinalIgnoreCase)&&x.State==RegistryState.Qualified&&x.Qualified));
            if(projection.State!=AgentTemplateState.Ready){Status.Text=projection.StateLabel+" • "+projection.Detail;return;}
            if(_workforce==null)_workforce=new AgentWorkforceCoordinator(_stateStore);
            // The agent is upserted with three checks: AI rate-limit authority, AI secret
            // authority and the same tool qualification test used for projection.
            var agent=SyrinexAgentProductCatalog.BuildAgent(template,_gateway.ModelId,_gateway.ProviderId);_workforce.UpsertAgent(agent,id=>_actionRegistry.CheckAuthority(id,"AI",AclAuthorityRight.RateLimit).Allowed,id=>_actionRegistry.CheckAuthority(id,"AI",AclAuthorityRight.AuthorizeSecret).Allowed,id=>_actionRegistry.Tools.Any(x=>x.Id.Equals(id,StringComparison.OrdinalIgnoreCase)&&x.State==RegistryState.Qualified&&x.Qualified));
            var workflow=SyrinexAgentProductCatalog.BuildWorkflow(template,agent);_workforce.UpsertWorkflow(workflow);
            // Later steps read _active.Token, so this call must come before them.
            BeginAgentOperation(template.DisplayName,"Running "+template.DisplayName+"…");
            (AuthorityRequest Request,AuthorityDecision Decision,AuthorityGrant Grant,DateTimeOffset Completed)?processAction=null,networkAction=null;
            // These flags record which actions were already completed, so the catch blocks close
            // only those still open and none is completed twice.
            bool processDone=false,networkDone=false;string latestOutput=null;
            try
            {
                // Either action may be absent; each is completed only when HasValue is true.
                var actions=BeginLocalAiRuntimeSessionActions();processAction=actions.Item1;networkAction=actions.Item2;
                // The llama-server executable is expected under a runtime folder beside the
                // application.
                string runtime=Path.Combine(AppContext.BaseDirectory,"runtime","llama-server.exe");await _gateway.EnsureReadyAsync(runtime,_model,_port,_active.Token);
                // The project scope is "project:" plus the guard root, or null with no project.
                // The second callback always answers false.
                var trace=await _workforce.RunAsync(workflow.Id,input,_project==null?null:"project:"+_project.Guard.Root,_index.DocumentCount>0,RunWorkforceModelNodeAsync,(_,_)=>Task.FromResult(false),_active.Token);
                // The shown output is taken from the last step with non-blank text.
                latestOutput=trace.Steps.LastOrDefault(x=>!string.IsNullOrWhiteSpace(x.Output))?.Output;
                // Any state other than Succeeded or Cancelled is reported as FAILED.
                string result=trace.State==WorkflowRunState.Succeeded?"SUCCESS":trace.State==WorkflowRunState.Cancelled?"CANCELLED":"FAILED";
                if(networkAction.HasValue){CompleteExplicitUserAction(networkAction.Value,result);networkDone=true;}
                if(processAction.HasValue){CompleteExplicitUserAction(processAction.Value,result);processDone=true;}
                // With no step output, the redacted trace JSON is shown instead, so the box is
                // never left empty.
                if(_agentTemplateOutput!=null){var output=string.IsNullOrWhiteSpace(latestOutput)?OutputSecurityRedactor.Redact(_workforce.ExportTraceJson(trace)):latestOutput;_agentTemplateOutput.Text=$"{template.DisplayName} • {trace.State.ToString().ToUpperInvariant()}{Environment.NewLine}{Environment.NewLine}{output}";}
                // Only a succeeded run counts as success in the activity feed; every other state
                // is logged as a warning.
                Status.Text=template.DisplayName+" • "+trace.State.ToString().ToLowerInvariant();PublishActivity(ActivityKind.Command,trace.State==WorkflowRunState.Succeeded?ActivitySeverity.Success:ActivitySeverity.Warning,template.DisplayName,"Agent template run "+trace.State.ToString().ToLowerInvariant()+".");
            }
            catch(OperationCanceledException)
            {
                // Cancellation closes any still-open action as CANCELLED, network first, then
                // process.
                if(!networkDone&&networkAction.HasValue)CompleteExplicitUserAction(networkAction.Value,"CANCELLED");
                if(!processDone&&processAction.HasValue)CompleteExplicitUserAction(processAction.Value,"CANCELLED");
                Status.Text="Agent run cancelled";PublishActivity(ActivityKind.Command,ActivitySeverity.Warning,template.DisplayName,"Agent template run cancelled.");
            }
            catch(Exception ex)
            {
                // Other failures close the open actions as FAILED.
                if(!networkDone&&networkAction.HasValue)CompleteExplicitUserAction(networkAction.Value,"FAILED");
                if(!processDone&&processAction.HasValue)CompleteExplicitUserAction(processAction.Value,"FAILED");
                // The exception message is redacted before it reaches the status bar and the
                // activity feed.
                Status.Text="Agent run stopped: "+OutputSecurityRedactor.Redact(ex.Message);PublishActivity(ActivityKind.Command,ActivitySeverity.Error,template.DisplayName,"Agent template run stopped: "+OutputSecurityRedactor.Redact(ex.Message));
            }
            finally{EndAgentOperation();}
        }
    }
}
