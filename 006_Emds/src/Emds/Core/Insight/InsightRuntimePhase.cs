namespace Emds.Core.Insight;

/// <summary>What the local AI runtime is doing now.</summary>
public enum InsightRuntimePhase
{
    /// <summary>No model process; the next request starts one.</summary>
    Stopped,
    /// <summary>Reading the host, the server's flags and the model files before a launch.</summary>
    CheckingModel,
    /// <summary>The server process is starting and loading the model.</summary>
    Loading,
    /// <summary>The server answers and is idle.</summary>
    Loaded,
    /// <summary>A request is being answered.</summary>
    Working,
}

/// <summary>The host reads the runtime needs: memory, devices, server flags and the AI lock.</summary>
public interface IInsightMemoryEnvironment
{
    Task<InsightHostSnapshot> ReadSnapshotAsync(string serverPath, bool listDevices, CancellationToken token);
    long InspectModel(string path);
    Task<string> ReadHelpAsync(string executable, CancellationToken token);
    IDisposable AcquireAiLock();
}
