/*
 * Single-method interface that persists a result request and returns its outcome, cancellable.
 */
using System.Threading;
using Emds.Data;
using Emds.Engines;

namespace Emds.AddIn.Services
{
    public interface IResultPersistenceService
    {
        Task<ResultPersistenceOutcome> PersistAsync(ResultPersistenceRequest request,
            CancellationToken ct = default);
    }
}
