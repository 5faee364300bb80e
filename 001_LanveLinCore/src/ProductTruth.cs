using System.IO;

namespace LanveLin.Core;

public enum ProductTruthState { Ready, NotConfigured, NeedsAttention, Recovering }

/// <summary>One refresh's account of the product; every shell label of that refresh reads from it.</summary>
public sealed record SyrinexProductTruthSnapshot(SessionActivationSnapshot Session, LocalAiReadinessSnapshot LocalAi, bool LocalAiUsable, ProductTruthState LocalAiState,
    string RouteLabel, bool RouteUsable, string WorkspaceLabel, ProductTruthState ProjectState, ProductTruthState KnowledgeState, ProductTruthState AuthorityState,
    ProductTruthState RecoveryState, int EvidenceReceipts, int BackgroundWorkCount);

/// <summary>The shell's labels for storage, intelligence, connections, Git, work, artifacts and updates, captured by the App beside the product truth.</summary>
public sealed record SyrinexFinalProductTruthSnapshot(string StorageLabel, string IntelligenceLabel, string ConnectedLabel, string GitLabel, string WorkLabel, string ArtifactLabel, string UpdateLabel);

public static class SyrinexProductTruthProjector
{
    /// <summary>
    /// Private keeps work on this PC, so there a route is usable only while local chat is; an external route
    /// selected in Private never reads as usable. Local AI without a ready model is not configured; a ready
    /// model that still cannot chat needs attention.
    /// </summary>
    public static SyrinexProductTruthSnapshot Project(SyrinexProductTruthInput input)
    {
        if (input.KnowledgeDocuments < 0 || input.EvidenceReceipts < 0 || input.BackgroundWorkCount < 0) throw new InvalidDataException("PRODUCT_TRUTH_INPUT_INVALID");
        var ai = input.LocalAi;
        var localState = ai.LocalChatUsable ? ProductTruthState.Ready : ai.ModelReady ? ProductTruthState.NeedsAttention : ProductTruthState.NotConfigured;
        var routeUsable = input.RouteUsable && (input.OperatingMode != SyrinexOperatingMode.Private || ai.LocalChatUsable);
        return new(input.Session, ai, ai.LocalChatUsable, localState, input.RouteLabel, routeUsable,
            ProductionStateVocabulary.Project(input.Session, input.ConversationActive).WorkspaceLabel,
            input.ProjectPresent ? ProductTruthState.Ready : ProductTruthState.NotConfigured,
            input.KnowledgeDocuments > 0 ? ProductTruthState.Ready : ProductTruthState.NotConfigured,
            input.AuthorityFailClosed ? ProductTruthState.Ready : ProductTruthState.NeedsAttention,
            input.RecoveryActive ? ProductTruthState.Recovering : ProductTruthState.Ready,
            input.EvidenceReceipts, input.BackgroundWorkCount);
    }

    public static string Label(ProductTruthState state) => state switch
    {
        ProductTruthState.Ready => "READY",
        ProductTruthState.NotConfigured => "NOT CONFIGURED",
        ProductTruthState.NeedsAttention => "NEEDS ATTENTION",
        ProductTruthState.Recovering => "RECOVERING",
        _ => throw new InvalidDataException("PRODUCT_TRUTH_STATE_INVALID")
    };
}
