using System.Collections.Generic;
using Emds.Engines.Contracts;

namespace Emds.AddIn.Services;

/// <summary>
/// Resolved schema states for one pipeline step.
/// </summary>
public sealed record PipelineStepSchemaResolution(
    string StepId,
    string StepName,
    string InputSource,
    EngineTableSchema InputSchema,
    EngineTableSchema OutputSchema,
    IReadOnlyList<EngineSchemaDiagnostic> Diagnostics)
{
}
