/*
 * Generic start, watch and await contract: StartAsync returns an EngineRunHandle, which
 * ObserveProgress streams progress for and AwaitResultAsync turns into the final result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Emds.Engines.Contracts;

public interface IEngineService<TParams, TResult>
{
    Task<EngineRunHandle> StartAsync(TParams parameters, CancellationToken ct);
    IAsyncEnumerable<EngineProgress> ObserveProgress(EngineRunHandle handle, CancellationToken ct = default);
    Task<TResult> AwaitResultAsync(EngineRunHandle handle, CancellationToken ct);
}
