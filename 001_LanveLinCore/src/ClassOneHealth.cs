/*
 * Builds a fixed list of eight health components for the local-only deployment from one input
 * record and takes the worst of their levels as the overall result. Each component gets a level, a
 * code, a detail and an optional recovery action by testing the input in a set order, where the
 * first matching condition wins. Knowledge health is delegated to KnowledgeHealthEvaluator, and
 * recovery codes are filtered for problem words before they are reported.
 */
using System.IO;

namespace LanveLin.Core;

/// <summary>
/// Declared from best to worst, so the numeric order lets Max pick the worst level.
/// </summary>
public enum ClassOneHealthLevel { Healthy, Degraded, Failed }

public sealed record ClassOneHealthComponent(ClassOneHealthLevel Level, string DisplayName, string Code, string Detail, string? RecoveryAction);

public sealed record ClassOneHealthSnapshot(ClassOneHealthLevel Overall, string Profile, IReadOnlyList<ClassOneHealthComponent> Components);

/// <summary>Class One is the local-only deployment: local chat, runtime, Knowledge, workspace and state with no connected extension.</summary>
public sealed record ClassOneHealthInput(bool ClassOneMode, bool ModelReady, GatewayRuntimeState RuntimeState, bool RuntimePackagePresent, bool RuntimeClosureValid,
    bool EmbeddingModelPresent, KnowledgeIndexStatus SemanticStatus, int KnowledgeDocuments, bool WorkspaceReconciled, bool ProjectConnected, int Agents, int Workflows,
    string StateRoot, bool StateRootPresent, bool StateRootReparsePoint, IReadOnlyList<string> RecoveryCodes, DetectedHardwareFacts Hardware);

public static class ClassOneHealthEvaluator
{
    /// <summary>
    /// 8 GiB, that is 8,589,934,592 bytes. The comparison below is strict, so exactly 8 GiB counts
    /// as ready.
    /// </summary>
    private const long MinimumRamBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Matched as case-insensitive substrings, so a mark such as QUARANT catches every code that
    /// contains it.
    /// </summary>
    private static readonly string[] ProblemMarks = ["REFUSED", "RECOVER", "QUARANT", "FAILED", "INVALID", "MISMATCH", "UNREADABLE"];

    /// <summary>Overall is the worst component. Details carry codes and counts only, never paths.</summary>
    public static ClassOneHealthSnapshot Evaluate(ClassOneHealthInput input)
    {
        // Negative counts are refused up front rather than being shown in the workspace detail.
        if (input.KnowledgeDocuments < 0 || input.Agents < 0 || input.Workflows < 0) throw new InvalidDataException("CLASS_ONE_HEALTH_INPUT_INVALID");
        const ClassOneHealthLevel ok = ClassOneHealthLevel.Healthy, degraded = ClassOneHealthLevel.Degraded, failed = ClassOneHealthLevel.Failed;
        const string reinstall = "Reinstall SYRINEX-AI to restore the pinned runtime", repair = "Verify / repair local AI";
        var knowledge = KnowledgeHealthEvaluator.Evaluate(new(input.KnowledgeDocuments, input.EmbeddingModelPresent, input.EmbeddingModelPresent, input.SemanticStatus));
        // Matching ignores case but Distinct does not, so two codes that differ only in case both
        // appear in the detail.
        var problems = input.RecoveryCodes.Where(x => ProblemMarks.Any(m => x.Contains(m, StringComparison.OrdinalIgnoreCase))).Distinct().ToArray();
        // Inside each entry the order of tests matters. The state root fails when it is missing or
        // not fully qualified, before the reparse check runs. The runtime fails for a missing
        // package before a bad closure, and only a faulted runtime is merely degraded. RAM of zero
        // or less reads as unknown. Below the minimum, the MiB figure uses integer division, so
        // 6,442,450,944 bytes gives 6144 MiB.
        ClassOneHealthComponent[] components =
        [
            input.ClassOneMode ? new(ok, "Deployment profile", "CLASS_ONE_LOCAL_ONLY", "Local only; connected extensions disabled", null)
                : new(degraded, "Deployment profile", "CLASS_ONE_PROFILE_NOT_ACTIVE", "Connected routing or extensions are enabled", "Choose Private with connected extensions disabled"),
            !input.StateRootPresent || !Path.IsPathFullyQualified(input.StateRoot) ? new(failed, "State root", "STATE_ROOT_MISSING", "The protected state folder is unavailable", "Restart SYRINEX-AI; the state folder is recreated")
                : input.StateRootReparsePoint ? new(failed, "State root", "STATE_ROOT_REPARSE_POINT", "The state folder is a link or junction", "Move the state folder to a plain local folder")
                : new(ok, "State root", "STATE_ROOT_READY", "Protected local state folder present", null),
            input.ModelReady ? new(ok, "Chat model", "CHAT_MODEL_READY", "Verified local chat model admitted", null)
                : new(degraded, "Chat model", "CHAT_MODEL_SETUP_REQUIRED", "No verified local chat model is ready", "Set up Qwen in Intelligence"),
            !input.RuntimePackagePresent ? new(failed, "Local runtime", "RUNTIME_PACKAGE_MISSING", "The packaged runtime is absent", reinstall)
                : !input.RuntimeClosureValid ? new(failed, "Local runtime", "RUNTIME_CLOSURE_INVALID", "The packaged runtime does not match its pinned file list", reinstall)
                : input.RuntimeState == GatewayRuntimeState.Faulted ? new(degraded, "Local runtime", "RUNTIME_FAULTED", "The runtime stopped with a fault", repair)
                : new(ok, "Local runtime", "RUNTIME_" + input.RuntimeState.ToString().ToUpperInvariant(), "Pinned runtime verified", null),
            knowledge.State switch
            {
                KnowledgeProductState.LexicalOnly => new(degraded, "Knowledge", "KNOWLEDGE_LEXICAL_ONLY", knowledge.Detail, "Set up the embedding model"),
                KnowledgeProductState.StaleRebuildRequired => new(degraded, "Knowledge", "KNOWLEDGE_SEMANTIC_STALE", knowledge.Detail, "Rebuild the semantic index"),
                _ => new(ok, "Knowledge", "KNOWLEDGE_" + knowledge.State.ToString().ToUpperInvariant(), knowledge.Detail, null)
            },
            input.WorkspaceReconciled ? new(ok, "Workspace", "WORKSPACE_RECONCILED", (input.ProjectConnected ? "Project connected read-only" : "No project connected") + $" • {input.Agents} agent(s) • {input.Workflows} workflow(s)", null)
                : new(degraded, "Workspace", "WORKSPACE_RECONCILIATION_PENDING", "The preserved workspace has not been reconciled", "Choose to continue or start empty"),
            problems.Length == 0 ? new(ok, "State recovery", "STATE_RECOVERY_CLEAR", "No refused or quarantined state", null)
                : new(degraded, "State recovery", "STATE_RECOVERY_REQUIRED", string.Join(", ", problems), "Review Diagnostics and repair the named state"),
            input.Hardware.TotalRamBytes <= 0 ? new(degraded, "Hardware", "HARDWARE_MEMORY_UNKNOWN", $"{input.Hardware.Architecture} • {input.Hardware.LogicalProcessors} logical processors", null)
                : input.Hardware.TotalRamBytes < MinimumRamBytes ? new(degraded, "Hardware", "HARDWARE_MEMORY_LOW", $"{input.Hardware.TotalRamBytes / (1024 * 1024)} MiB RAM is below the 8 GiB the local model needs", "Close other applications or use a machine with more memory")
                : new(ok, "Hardware", "HARDWARE_READY", $"{input.Hardware.Architecture} • {input.Hardware.LogicalProcessors} logical processors • {input.Hardware.TotalRamBytes / (1024 * 1024)} MiB RAM", null)
        ];
        // Max over the levels yields Failed if any component failed, and otherwise Degraded if any
        // is degraded. The profile label depends on ClassOneMode alone.
        return new(components.Max(x => x.Level), input.ClassOneMode ? "CLASS ONE • LOCAL ONLY" : "CONNECTED EXTENSIONS ENABLED", components);
    }
}
