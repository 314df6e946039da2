/*
 * Contract, implemented by SmileEngineAdapter, for evaluating a model file over a DataTable.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Emds.Engines.Contracts;

public interface ISmileEngine
{
    Task<SmileRunResult> RunAsync(
        string modelXdslPath,
        DataTable inputTable,
        CancellationToken ct = default);
}
