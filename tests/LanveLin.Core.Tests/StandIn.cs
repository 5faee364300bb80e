using System.Net;
using System.Net.Sockets;

namespace LanveLin.Core.Tests;

/// <summary>Where the built llama-server stand-in is, and free loopback ports and temp folders for it.</summary>
internal static class StandIn
{
    public static string Executable { get; } = Path.Combine(
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "LanveLin.Core.Tests"), Path.Combine("stubs", "LlamaServerStandIn")),
        OperatingSystem.IsWindows() ? "LlamaServerStandIn.exe" : "LlamaServerStandIn");

    private static int _nextPort = 20000 + Random.Shared.Next(8000);

    /// <summary>
    /// A free port below the ephemeral range, so that no outgoing connection of a parallel test
    /// takes it between this check and the stand-in's start.
    /// </summary>
    public static int FreePort()
    {
        while (true)
        {
            int port = Interlocked.Increment(ref _nextPort);
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException) { }
        }
    }

    public static string TempFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "syrinex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A small file standing in for a GGUF model.</summary>
    public static string ModelFile(string folder)
    {
        string path = Path.Combine(folder, "model.gguf");
        File.WriteAllText(path, "GGUF stand-in model");
        return path;
    }
}
