/*
 * Contract for running a portfolio analysis over typed input rows with the given parameters.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Emds.Engines.Models.Portfolio;

namespace Emds.Engines.Contracts;

public interface IPortfolioEngine
{
    Task<PortfolioResult> RunAsync(
        IReadOnlyList<PortfolioInputRow> input,
        PortfolioParameters parameters,
        CancellationToken ct = default);
}
