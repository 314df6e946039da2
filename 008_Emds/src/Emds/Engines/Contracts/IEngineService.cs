using System.Data;

namespace Emds.Engines.Contracts;

public enum CdpMissingValuePolicy
{
    RaiseError,
    TreatAsUnrated,
    SetToScaleAverage,
    SetToScaleHigh,
    SetToScaleLow,
}

public enum CdpOffScalePolicy
{
    RaiseError,
    TreatAsUnrated,
    WindowToScaleLimits,
}

/// <summary>
/// Values rise with certainty, and Unknown is the default when nothing is set.
/// </summary>
public enum EngineTableSchemaConfidence
{
    Unknown = 0,
    MinimumExpected = 1,
    Predicted = 2,
    Parameterized = 3,
    ConfiguredOnly = 4,
    DerivedFromConfiguration = 5,
    Exact = 6,
}

/// <summary>
/// The generic contract for a background engine run. Start returns at once, progress is read as a
/// stream, and the final result is awaited separately, all through the same handle.
/// </summary>
public interface IEngineService<TParams, TResult>
{
    /// <summary>
    /// Validate inputs and prepare; start the engine run on background.
    /// Returns a handle immediately; UI subscribes to progress.
    /// </summary>
    Task<EngineRunHandle> StartAsync(TParams parameters, CancellationToken ct);

    /// <summary>
    /// Stream progress events. Completes when run finishes (success or failure or cancel).
    /// </summary>
    IAsyncEnumerable<EngineProgress> ObserveProgress(EngineRunHandle handle, CancellationToken ct = default);

    /// <summary>
    /// Gets the terminal result once the run has completed.
    /// </summary>
    Task<TResult> AwaitResultAsync(EngineRunHandle handle, CancellationToken ct);
}

public interface IEngineTableSchemaService
{
    /// <summary>
    /// Probe an engine model or request and describe the table shape without executing inference.
    /// </summary>
    Task<EngineTableSchema> DescribeAsync(
        EngineSchemaRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Compare an empty/known table shape or a live table to the expected schema.
    /// Extra actual columns are allowed so existing geodatabase columns can flow through.
    /// </summary>
    EngineSchemaReconciliation Reconcile(
        EngineTableSchema expected,
        DataTable actual);
}

public interface IZallevexEngine
{
    /// <summary>
    /// The mapping lines are passed through as given, one entry per line.
    /// </summary>
    Task<ZallevexRunResult> RunAsync(
        string modelKslPath,
        DataTable inputTable,
        IReadOnlyList<string> mappingLines,
        CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListQuestionsAsync(
        string modelKslPath,
        CancellationToken ct = default);
}

public interface INetWeaverEngine
{
    /// <summary>
    /// An empty prefix adds nothing in front of the output column names.
    /// </summary>
    Task<NetWeaverRunResult> RunAsync(
        string modelFxPath,
        DataTable inputTable,
        IReadOnlyList<string> selectedTopics,
        IReadOnlyDictionary<string, string> fieldMappings,
        string outputColumnPrefix = "",
        CancellationToken ct = default);

    Task<NetWeaverModelMetadata> ListMetadataAsync(
        string modelFxPath,
        CancellationToken ct = default);
}

public interface IPortfolioEngine
{
    Task<Models.Portfolio.PortfolioResult> RunAsync(
        IReadOnlyList<Models.Portfolio.PortfolioInputRow> input,
        Models.Portfolio.PortfolioParameters parameters,
        CancellationToken ct = default);
}

public interface ISmileEngine
{
    /// <summary>
    /// Matches SmileEngineAdapter: one output row per input row, and rows that failed get no result
    /// values.
    /// </summary>
    Task<SmileRunResult> RunAsync(
        string modelXdslPath,
        DataTable inputTable,
        CancellationToken ct = default);
}
