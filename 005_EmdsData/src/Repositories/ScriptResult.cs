/*
 * Immutable record holding a success flag, output and error text, exit code and optional result
 * table name.
 */
namespace Emds.Data.Repositories;
 
public sealed record ScriptResult(
    bool Success,
    string StdOut,
    string StdErr,
    int ExitCode,
    string? ResultTableName);
