/*
 * Contract implemented by NetWeaverEngineAdapter: RunAsync evaluates selected topics over a mapped
 * DataTable, and ListMetadataAsync reports a model file's inputs, outputs and topic tree.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Emds.Engines.Contracts;

public interface INetWeaverEngine
{
    Task<NetWeaverRunResult> RunAsync(
        string modelFxPath,
        DataTable inputTable,
        IReadOnlyList<string> selectedTopics,
        IReadOnlyDictionary<string, string> fieldMappings,
        string outputColumnPrefix = "",
        CancellationToken ct = default);

    Task<NetWeaverModelMetadata> ListMetadataAsync(
        string modelFxPath,
        CancellationToken ct = default);
}
