namespace Emds.Engines.Contracts;

/// <summary>
/// Opaque handle returned by <see cref="IEngineRunner"/> to identify a running engine instance.
/// Two handles with the same <see cref="Id"/> refer to the same run; the <see cref="EngineKind"/>
/// disambiguates which engine implementation owns the run.
/// </summary>
public readonly record struct EngineRunHandle(Guid Id, string EngineKind);
