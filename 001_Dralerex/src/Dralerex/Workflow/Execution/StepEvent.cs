/*
 * Immutable record of one step's status change, with message and UTC time.
 */
namespace Dralerex.Workflow.Execution;

public sealed record StepEvent(
    string StepId,
    string StepName,
    string StepType,
    StepEventStatus Status,
    string? Message,
    DateTime TimestampUtc);
