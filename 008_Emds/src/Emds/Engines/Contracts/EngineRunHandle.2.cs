using System;

namespace Emds.Engines.Contracts;

/// <summary>
/// Typed handle identifying an engine run.
/// </summary>
public readonly record struct EngineRunHandle(
    Guid Id,
    string EngineKind);
