/*
 * Lists the four workspace activation modes; the first is the enum's default.
 */
namespace LanveLin.Core;

public enum WorkspaceActivationMode { Empty, PromptRequired, ContinueExisting, SessionEmpty }
