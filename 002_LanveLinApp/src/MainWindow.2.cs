/*
 * Builds the Agent Workforce section of the main window: cards for defining bounded agents,
 * chaining them into workflows and running a workflow, followed by an inventory of what the
 * coordinator holds. The input controls are kept in fields so the click handlers can read them
 * back, and each handler creates the shared coordinator over the state store if the panel has not
 * yet done so. Saving an agent binds it to the currently preferred chat model and provider and
 * hands the coordinator admission checks for the model, provider and tools. A run needs no other
 * active operation and a usable local model. It starts the runtime and passes the coordinator an
 * agent executor and an approval prompt, then closes any opened process and network authority
 * actions with the run's outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LanveLin.Core;

namespace LanveLin.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds the agent, workflow and run cards to host in that order and then the inventory card.
    /// Each control reads its value from the control in the same field before that field is
    /// overwritten, so a hard-coded default only appears when the field is still null on the first
    /// build.
    /// </summary>
    private void AppendWave6WorkforceStudio(StackPanel host)
    {
        // Created once and then reused. The click handlers repeat the same null-coalescing
        // assignment, so they still work if they run before this panel has been built.
        _workforce ??= new AgentWorkforceCoordinator(_stateStore);
        _workforceHost = host;
        host.Children.Add(SectionHeader(
            "AGENT WORKFORCE STUDIO",
            "Create persistent bounded agents and deterministic acyclic workflows. Agents inherit no tool, project, knowledge, process or network authority; every capability remains explicit and fail-closed."));

        // The inputs and the trace are rebuilt from their previous boxes on every refresh of the
        // Work panel, so what the user typed and what a run wrote stay on screen.
        var agentCard = NewCard();
        var agentStack = new StackPanel();
        agentStack.Children.Add(Label("CREATE / UPDATE AGENT", 18, true));
        _agentIdInput = new TextBox { Text = _agentIdInput?.Text ?? "agent.local.worker", Margin = new Thickness(0, 6, 0, 4) };
        _agentNameInput = new TextBox { Text = _agentNameInput?.Text ?? "Local Worker", Margin = new Thickness(0, 4, 0, 4) };
        _agentInstructionsInput = new TextBox
        {
            Text = _agentInstructionsInput?.Text ?? "Perform the assigned task using only bounded SYRINEX-AI context and return a concise work product.",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80,
            Margin = new Thickness(0, 4, 0, 4)
        };
        // Left empty by default; the save handler drops empty entries when it splits this text, so
        // blank text becomes an empty tool set.
        _agentToolsInput = new TextBox
        {
            Text = _agentToolsInput?.Text ?? string.Empty,
            Margin = new Thickness(0, 4, 0, 4),
            ToolTip = "Comma-separated qualified SYRINEX-AI tool IDs. Empty means no tools."
        };
        _agentRequiresProjectInput = new CheckBox
        {
            Content = "Require an explicitly connected project",
            IsChecked = _agentRequiresProjectInput?.IsChecked ?? false,
            Margin = new Thickness(0, 6, 0, 2)
        };
        _agentUsesKnowledgeInput = new CheckBox
        {
            Content = "Require admitted local knowledge",
            IsChecked = _agentUsesKnowledgeInput?.IsChecked ?? false,
            Margin = new Thickness(0, 2, 0, 6)
        };
        _agentAuthorityProfileInput = new TextBox
        {
            Text = _agentAuthorityProfileInput?.Text ?? "explicit-user-approval",
            Margin = new Thickness(0, 4, 0, 4),
            ToolTip = "Bounded authority-profile identifier. This label does not grant authority by itself."
        };
        // Kept as raw text; it is parsed and range-checked only when the agent is saved (1–64
        // steps, 1–7200 seconds), so invalid text can sit here until then.
        _agentMaxStepsInput = new TextBox { Text = _agentMaxStepsInput?.Text ?? "8", Margin = new Thickness(0, 4, 0, 4) };
        _agentMaxDurationInput = new TextBox
        {
            Text = _agentMaxDurationInput?.Text ?? "120",
            Margin = new Thickness(0, 4, 0, 4),
            ToolTip = "Per-agent maximum duration in seconds."
        };
        agentStack.Children.Add(Body("Agent ID"));
        agentStack.Children.Add(_agentIdInput);
        agentStack.Children.Add(Body("Display name"));
        agentStack.Children.Add(_agentNameInput);
        agentStack.Children.Add(Body("Instructions"));
        agentStack.Children.Add(_agentInstructionsInput);
        agentStack.Children.Add(Body("Qualified tool IDs (optional, comma separated)"));
        agentStack.Children.Add(_agentToolsInput);
        agentStack.Children.Add(_agentRequiresProjectInput);
        agentStack.Children.Add(_agentUsesKnowledgeInput);
        agentStack.Children.Add(Body("Authority profile"));
        agentStack.Children.Add(_agentAuthorityProfileInput);
        agentStack.Children.Add(Body("Maximum steps (1-64)"));
        agentStack.Children.Add(_agentMaxStepsInput);
        agentStack.Children.Add(Body("Maximum duration seconds (1-7200)"));
        agentStack.Children.Add(_agentMaxDurationInput);
        var saveAgent = new Button { Content = "Save bounded agent", MinWidth = 150 };
        saveAgent.Click += SaveWorkforceAgent_Click;
        agentStack.Children.Add(saveAgent);
        agentStack.Children.Add(Body("Model/provider binding uses the currently selected SYRINEX-AI chat model and provider. Tool IDs are admitted only when already available and qualified; project and knowledge requirements are enforced again at run time."));
        agentCard.Child = agentStack;
        host.Children.Add(agentCard);

        var workflowCard = NewCard();
        var workflowStack = new StackPanel();
        workflowStack.Children.Add(Label("WORKFLOW BUILDER", 18, true));
        _workflowIdInput = new TextBox { Text = _workflowIdInput?.Text ?? "workflow.local.team", Margin = new Thickness(0, 6, 0, 4) };
        _workflowAgentsInput = new TextBox
        {
            Text = _workflowAgentsInput?.Text ?? "agent.local.worker",
            Margin = new Thickness(0, 4, 0, 4),
            ToolTip = "Comma-separated existing agent IDs. Agents are linked in deterministic handoff order."
        };
        // Checked only on the first build; if the user unchecks it, the unchecked state survives
        // later rebuilds because the previous box's value wins.
        _workflowApprovalInput = new CheckBox
        {
            Content = "Require human approval before the first agent executes",
            IsChecked = _workflowApprovalInput?.IsChecked ?? true,
            Margin = new Thickness(0, 6, 0, 8)
        };
        workflowStack.Children.Add(Body("Workflow ID"));
        workflowStack.Children.Add(_workflowIdInput);
        workflowStack.Children.Add(Body("Agent IDs in execution order (comma separated)"));
        workflowStack.Children.Add(_workflowAgentsInput);
        workflowStack.Children.Add(_workflowApprovalInput);
        var saveWorkflow = new Button { Content = "Save deterministic workflow", MinWidth = 175 };
        saveWorkflow.Click += SaveWorkforceWorkflow_Click;
        workflowStack.Children.Add(saveWorkflow);
        workflowStack.Children.Add(Body("Workflow topology is built by the SYRINEX-AI core authority, not by UI-only assumptions. With approval enabled: approval → agent 1 → agent 2 → … . Without approval: agent 1 → agent 2 → … . Unknown agents, duplicates and cycles are refused."));
        workflowCard.Child = workflowStack;
        host.Children.Add(workflowCard);

        var monitorCard = NewCard();
        var monitorStack = new StackPanel();
        monitorStack.Children.Add(Label("RUN MONITOR", 18, true));
        _workforceRunInput = new TextBox
        {
            Text = _workforceRunInput?.Text ?? "Summarize the assigned bounded task.",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 70,
            Margin = new Thickness(0, 6, 0, 4)
        };
        // Read-only for the user; only RunWorkforceWorkflow_Click writes to it, and only with
        // redacted trace JSON.
        _workforceTraceOutput = new TextBox
        {
            Text = _workforceTraceOutput?.Text ?? string.Empty,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 160,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 8, 0, 4)
        };
        monitorStack.Children.Add(_workforceRunInput);
        var run = new Button { Content = "Run selected workflow", MinWidth = 165 };
        run.Click += RunWorkforceWorkflow_Click;
        monitorStack.Children.Add(run);
        monitorStack.Children.Add(_workforceTraceOutput);
        monitorCard.Child = monitorStack;
        host.Children.Add(monitorCard);
        RenderWorkforceInventory(host);
    }

    /// <summary>
    /// Lists each stored agent and workflow on its own line. It draws nothing at all when no
    /// coordinator exists, and shows a placeholder line when both lists are empty. The "0" format
    /// rounds the duration to whole seconds, so a 120-second limit shows as "120s".
    /// </summary>
    private void RenderWorkforceInventory(StackPanel host)
    {
        if (_workforce == null) return;
        var card = NewCard();
        var stack = new StackPanel();
        stack.Children.Add(Label("PERSISTENT INVENTORY", 18, true));
        foreach (var agent in _workforce.Agents)
            stack.Children.Add(Body($"AGENT • {agent.Id} • model {agent.ModelId} • provider {agent.ProviderId} • tools {agent.ToolIds.Count} • project {(agent.RequiresProject ? "required" : "optional")} • knowledge {(agent.UsesKnowledge ? "required" : "optional")} • steps {agent.MaxSteps} • duration {agent.MaxDuration.TotalSeconds:0}s"));
        foreach (var workflow in _workforce.Workflows)
            stack.Children.Add(Body($"WORKFLOW • {workflow.Id} • nodes {workflow.Nodes.Count} • edges {workflow.Edges.Count} • transition budget {workflow.MaxTransitions}"));
        if (_workforce.Agents.Count == 0 && _workforce.Workflows.Count == 0)
            stack.Children.Add(Body("No persistent workforce definitions yet."));
        card.Child = stack;
        host.Children.Add(card);
    }

    /// <summary>
    /// Validates in a fixed order: model/provider selection, then steps, then duration, then the
    /// coordinator's own checks. The first failure throws, and the catch shows it as a refusal, so
    /// nothing is saved.
    /// </summary>
    private void SaveWorkforceAgent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _workforce ??= new AgentWorkforceCoordinator(_stateStore);
            var modelId = _intelligencePlatform.PreferredChatModelId;
            var providerId = _intelligencePlatform.PreferredProviderId;
            if (string.IsNullOrWhiteSpace(modelId) || string.IsNullOrWhiteSpace(providerId))
                throw new InvalidOperationException("WORKFORCE_MODEL_PROVIDER_SELECTION_REQUIRED");
            // TryParse rejects non-numeric text such as "abc", and the pattern rejects values
            // outside the range; "0" and "65" are refused, while "1" and "64" pass.
            if (!int.TryParse(_agentMaxStepsInput!.Text.Trim(), out var maxSteps) || maxSteps is < 1 or > 64)
                throw new InvalidDataException("Agent maximum steps must be between 1 and 64.");
            if (!int.TryParse(_agentMaxDurationInput!.Text.Trim(), out var maxSeconds) || maxSeconds is < 1 or > 7200)
                throw new InvalidDataException("Agent maximum duration must be between 1 and 7200 seconds.");
            // The set compares case-insensitively after trimming, so "A.Tool, a.tool ," collapses
            // to a single entry and the trailing empty piece is dropped.
            var tools = new HashSet<string>(
                _agentToolsInput!.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);
            var agent = new AgentDefinitionV2(
                _agentIdInput!.Text.Trim(), _agentNameInput!.Text.Trim(), modelId, providerId,
                _agentInstructionsInput!.Text.Trim(), tools,
                _agentRequiresProjectInput!.IsChecked == true, _agentUsesKnowledgeInput!.IsChecked == true,
                _agentAuthorityProfileInput!.Text.Trim(), maxSteps, TimeSpan.FromSeconds(maxSeconds));
            // The three callbacks let the coordinator test admission without knowing the platform
            // or registry. A model counts if its state is Execute or Download, a provider if it is
            // Configured or Active, and a tool only if it is both Admitted and Qualified. Every ID
            // match ignores case.
            _workforce.UpsertAgent(agent,
                modelId2 => _intelligencePlatform.Models.Any(x => x.Id.Equals(modelId2, StringComparison.OrdinalIgnoreCase)
                                                                  && x.Admission is ModelAdmissionState.Execute or ModelAdmissionState.Download),
                providerId2 => _intelligencePlatform.Providers.Any(x => x.Id.Equals(providerId2, StringComparison.OrdinalIgnoreCase)
                                                                        && x.State is ProviderConfigurationState.Configured or ProviderConfigurationState.Active),
                toolId => _actionRegistry.Tools.Any(x => x.Id.Equals(toolId, StringComparison.OrdinalIgnoreCase)
                                                         && x.State == RegistryState.Admitted && x.Qualified));
            Status!.Text = "Bounded agent saved";
            // Reached only after a successful upsert, because any earlier exception jumps straight
            // to the catch.
            RefreshCapabilityAndGuardExperience();
        }
        catch (Exception ex)
        {
            // The exception text is redacted before display, so coordinator messages that carry
            // input values are filtered on the way to the status bar.
            Status!.Text = "Agent save refused: " + OutputSecurityRedactor.Redact(ex.Message);
        }
    }

    private void SaveWorkforceWorkflow_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _workforce ??= new AgentWorkforceCoordinator(_stateStore);
            // Order matters here: the IDs are passed to the builder in the order typed, and that
            // order becomes the handoff chain.
            var agentIds = _workflowAgentsInput!.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Single throws when no agent matches, or when more than one matches ignoring case. An
            // unknown ID therefore stops the save before any workflow is built, and the catch
            // reports it.
            foreach (var id in agentIds)
                _ = _workforce.Agents.Single(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            // The approval checkbox decides whether the builder places an approval node ahead of
            // the first agent.
            var workflow = AgentWorkflowBuilder.BuildDeterministicHandoff(
                _workflowIdInput!.Text.Trim(), agentIds, _workflowApprovalInput!.IsChecked == true);
            _workforce.UpsertWorkflow(workflow);
            Status!.Text = $"Deterministic workflow saved • {workflow.Nodes.Count} nodes • {workflow.Edges.Count} handoffs";
            RefreshCapabilityAndGuardExperience();
        }
        catch (Exception ex)
        {
            Status!.Text = "Workflow save refused: " + OutputSecurityRedactor.Redact(ex.Message);
        }
    }

    /// <summary>
    /// This is an async void event handler, so every exception has to be caught here; the catch
    /// blocks and the finally make sure the operation is always ended.
    /// </summary>
    private async void RunWorkforceWorkflow_Click(object sender, RoutedEventArgs e)
    {
        // Only one agent operation may run at a time; a second click is refused before any state
        // changes.
        if (_active != null) { Status!.Text = "Another operation is already active"; return; }
        if (_model == null || !CaptureProductTruth().LocalAiUsable)
        {
            Status!.Text = "Agent Workforce requires usable local SYRINEX intelligence";
            return;
        }
        _workforce ??= new AgentWorkforceCoordinator(_stateStore);
        var workflowId = _workflowIdInput!.Text.Trim();
        var input = _workforceRunInput!.Text.Trim();
        // An empty task is refused before BeginAgentOperation, so no operation is started and
        // EndAgentOperation is not needed. The workflow ID is not checked here; the coordinator
        // receives it as typed.
        if (string.IsNullOrWhiteSpace(input)) { Status!.Text = "Enter a bounded workflow task"; return; }
        // The later _active!.Token reads depend on this call leaving _active non-null.
        BeginAgentOperation(workflowId, "Running bounded Agent Workforce…");
        (AuthorityRequest, AuthorityDecision, AuthorityGrant, DateTimeOffset)? processAction = null;
        (AuthorityRequest, AuthorityDecision, AuthorityGrant, DateTimeOffset)? networkAction = null;
        // These flags record which authority actions were already closed with the trace outcome,
        // so a later exception does not close them a second time.
        var processDone = false;
        var networkDone = false;
        try
        {
            (processAction, networkAction) = BeginLocalAiRuntimeSessionActions();
            // The runtime server is expected under a "runtime" folder beside the application
            // binaries.
            var llama = Path.Combine(AppContext.BaseDirectory, "runtime", "llama-server.exe");
            await _gateway.EnsureReadyAsync(llama, _model, _port, _active!.Token);
            // The project scope is "project:" plus the guarded root, or null when no project is
            // connected. Knowledge counts as available only when the index holds at least one
            // document.
            var trace = await _workforce.RunAsync(
                workflowId, input, _project == null ? null : "project:" + _project.Guard.Root, _index.DocumentCount > 0,
                async (context, ct) =>
                {
                    // Agents store the model and provider chosen at save time, and the selection
                    // may have changed since then. An agent bound to anything other than what the
                    // gateway is serving fails its node instead of running on a different model.
                    if (!context.Agent.ModelId.Equals(_gateway.ModelId, StringComparison.OrdinalIgnoreCase)
                        || !context.Agent.ProviderId.Equals(_gateway.ProviderId, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("WORKFORCE_RUNTIME_BINDING_MISMATCH");
                    // Any agent with one or more tool IDs fails at this point, so only tool-free
                    // agents can execute.
                    if (context.Agent.ToolIds.Count > 0)
                        throw new InvalidOperationException("WORKFORCE_TOOL_EXECUTION_NOT_ENABLED_IN_MPC_A");
                    IReadOnlyList<Citation> citations = [];
                    // Retrieval runs only for agents that require knowledge and returns at most
                    // five citations; otherwise the list stays empty.
                    if (context.Agent.UsesKnowledge)
                        citations = await SemanticRetrieval.RetrieveAsync(context.Input, 5, ct);
                    // Evidence is numbered from 1 with invariant digits, so the third citation
                    // gets the label "3".
                    var evidence = citations.Select((citation, index) => new ContextEvidence(
                        (index + 1).ToString(CultureInfo.InvariantCulture), citation.Document, citation.Line, citation.Snippet)).ToArray();
                    // A fresh plan is built for each node from the agent's own instructions and
                    // that node's input, with an empty third argument.
                    var plan = new ContextEngine().Build(context.Agent.Instructions, context.Input, [], evidence, 16_000);
                    var response = await _gateway.GenerateAsync(_port, plan, citations, null, ct);
                    return new AgentExecutionResult(response, "runtime-bound local inference complete");
                },
                async (node, ct) =>
                {
                    // Yields once and then checks cancellation, so a run cancelled in the meantime
                    // throws instead of opening a modal dialog.
                    await Task.Yield();
                    ct.ThrowIfCancellationRequested();
                    // Only Yes approves; No returns false.
                    return MessageBox.Show(this, "Approve workflow node '" + node.DisplayName + "'?", "SYRINEX Agents",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                },
                _active!.Token);
            // Any state other than Succeeded or Cancelled is reported as FAILED.
            var outcome = trace.State switch
            {
                WorkflowRunState.Succeeded => "SUCCESS",
                WorkflowRunState.Cancelled => "CANCELLED",
                _ => "FAILED"
            };
            // The network action is closed before the process action, and each flag is set right
            // after its close, so a throw from the second close leaves only that action for the
            // catch.
            if (networkAction is { } completedNetworkAction)
            {
                CompleteExplicitUserAction(completedNetworkAction, outcome);
                networkDone = true;
            }
            if (processAction is { } completedProcessAction)
            {
                CompleteExplicitUserAction(completedProcessAction, outcome);
                processDone = true;
            }
            // The trace JSON is redacted before it reaches the read-only trace box.
            _workforceTraceOutput!.Text = OutputSecurityRedactor.Redact(_workforce.ExportTraceJson(trace));
            // For example, a Succeeded trace shows "Workforce run succeeded".
            Status!.Text = "Workforce run " + trace.State.ToString().ToLowerInvariant();
        }
        catch (OperationCanceledException)
        {
            // Cancellation closes any still-open actions as CANCELLED rather than with the trace
            // outcome.
            if (!networkDone && networkAction is { } cancelledNetworkAction) CompleteExplicitUserAction(cancelledNetworkAction, "CANCELLED");
            if (!processDone && processAction is { } cancelledProcessAction) CompleteExplicitUserAction(cancelledProcessAction, "CANCELLED");
            Status!.Text = "Workforce run cancelled";
        }
        catch (Exception ex)
        {
            // Any other exception closes the still-open actions as FAILED and shows the redacted
            // message.
            if (!networkDone && networkAction is { } failedNetworkAction) CompleteExplicitUserAction(failedNetworkAction, "FAILED");
            if (!processDone && processAction is { } failedProcessAction) CompleteExplicitUserAction(failedProcessAction, "FAILED");
            Status!.Text = "Workforce run stopped: " + OutputSecurityRedactor.Redact(ex.Message);
        }
        finally { EndAgentOperation(); }
    }

    /// <summary>
    /// Building the cockpit only triggers a refresh of the AIG experience, so building it and
    /// refreshing it do the same thing here.
    /// </summary>
    private void BuildAigCockpit()
    {
        RefreshAigExperience();
    }
}
