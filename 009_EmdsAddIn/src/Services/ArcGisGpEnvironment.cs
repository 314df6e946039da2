using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace Emds.AddIn.Services;

/// <summary>
/// Builds the active ArcGIS.Desktop geoprocessing environment list
/// (workspace + parallelism).
/// </summary>
public static class ArcGisGpEnvironment
{
    /// <summary>
    /// Default parallel-processing factor (75 %).
    /// </summary>
    public const string DefaultParallelProcessingFactor = "75%";

    /// <summary>
    /// Optional spatial-analysis overrides.
    ///
    /// <para>All parameters are optional. When null or empty the
    /// environment is not overridden and the underlying GP
    /// tool falls back to its own default.</para>
    /// </summary>
    public static async Task<IReadOnlyList<KeyValuePair<string, string>>> CreateAsync(
        string? workspacePath = null,
        string parallelProcessingFactor = DefaultParallelProcessingFactor,
        string? snapRaster      = null,
        string? cellSize        = null,
        string? extent          = null,
        string? outputCoordinateSystem = null,
        string? mask            = null,
        string? resamplingMethod = null)
    {
        // ArcGIS.Desktop.Framework / Core wants the QueuedTask thread for
        // Geoprocessing.MakeEnvironmentArray, so marshal there first.
        return await QueuedTask.Run(() => Geoprocessing.MakeEnvironmentArray(
            workspace:                 workspacePath,
            scratchWorkspace:          workspacePath,
            parallelProcessingFactor:  parallelProcessingFactor,
            outputCoordinateSystem:    outputCoordinateSystem,
            extent:                    extent,
            snapRaster:                snapRaster,
            cellSize:                  cellSize,
            mask:                      mask,
            resamplingMethod:          resamplingMethod,
            overwriteoutput:           true)).ConfigureAwait(true);
    }
}
