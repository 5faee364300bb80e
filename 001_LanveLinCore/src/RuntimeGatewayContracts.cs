namespace LanveLin.Core;

/// <summary>Generating is the same state as Streaming: the runtime is producing an answer.</summary>
public enum GatewayRuntimeState { Unavailable, Starting, Loading, Ready, Streaming, Stopping, Faulted, Generating = Streaming }

/// <summary>Starts, calls and stops one model runtime for generation.</summary>
public interface IRuntimeProviderGateway : IAsyncDisposable
{
    string ProviderId { get; }
    string RuntimeIdentity { get; }
    GatewayRuntimeState State { get; }

    Task EnsureReadyAsync(string runtimeExecutable, string modelPath, int port, CancellationToken ct);

    Task<string> GenerateAsync(int port, ContextPlan plan, IReadOnlyList<Citation> citations, Action<string>? onDelta, CancellationToken ct);

    Task StopAsync();
}
