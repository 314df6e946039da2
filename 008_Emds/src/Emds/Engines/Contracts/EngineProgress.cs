namespace Emds.Engines.Contracts;

/// <summary>
/// Progress event emitted by an engine during execution. The host maps this onto the
/// shared <see cref="IWorkflowTelemetry.StepProgress"/> stream so that the user sees
/// engine-internal milestones (e.g. "iteration 50 of 200, annealing temperature = 12.4")
/// without coupling engines to the engine-host process.
/// </summary>
public sealed record EngineProgress(
    double Fraction,
    string Message,
    DateTime TimestampUtc);
