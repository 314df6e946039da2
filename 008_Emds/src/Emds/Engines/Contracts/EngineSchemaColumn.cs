/*
 * Immutable records for one schema column, which maps a logical name to a physical column and
 * type, and for a schema diagnostic that defaults to warning severity.
 */
using System;

namespace Emds.Engines.Contracts;

public sealed record EngineSchemaColumn(
    string LogicalName,
    string PhysicalName,
    Type DataType,
    bool IsNullable = true,
    string? SemanticRole = null,
    string? Source = null);

public sealed record EngineSchemaDiagnostic(string Code, string Message, string Severity = "warning");
