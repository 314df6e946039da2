using System.Data.Common;
using System.Text.Json;
using Emds.Core.Domain;
using Microsoft.Data.Sqlite;

namespace Emds.Data;

/// <summary>Outcome of applying the packaged shared SQLite schema migration.</summary>
public sealed record SharedSchemaMigrationResult(
    SharedSchemaCapability Capability,
    string Code,
    string Message,
    string? BackupPath = null,
    Exception? Exception = null)
{
    /// <summary>
    /// Only Available counts. Every other capability value reports false.
    /// </summary>
    public bool IsAvailable => Capability == SharedSchemaCapability.Available;
}
