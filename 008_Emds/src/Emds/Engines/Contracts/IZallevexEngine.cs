/*
 * Contract for an engine that runs a model file over a DataTable using text mapping lines, and
 * that lists the model's questions.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Emds.Engines.Contracts;

public interface IZallevexEngine
{
    Task<ZallevexRunResult> RunAsync(
        string modelKslPath,
        DataTable inputTable,
        IReadOnlyList<string> mappingLines,
        CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListQuestionsAsync(
        string modelKslPath,
        CancellationToken ct = default);
}
