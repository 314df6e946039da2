/*
 * Abstracts launching external processes: every runner must return an exit code, while captured
 * output with custom environment variables is an optional extra.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Emds.Engines.Contracts;

public interface IProcessRunner
{
    Task<int> RunAsync(string fileName, string arguments, string workingDirectory, CancellationToken ct);

    /// <summary>
    /// This default interface method throws, so callers must expect NotSupportedException unless
    /// the implementation overrides it.
    /// </summary>
    public Task<ProcessRunResult> RunCaptureAsync(
        string fileName,
        string arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        CancellationToken ct)
        => throw new NotSupportedException("This process runner does not support captured output.");
}

public sealed record ProcessRunResult(int ExitCode, string StandardOutput, string StandardError);
