/*
 * Interface for creating a project for a workspace at a location, setting its default geodatabase,
 * and populating a map from copied layers. It also adds a geodatabase feature class to the active
 * map under a display name.
 */
using System.Collections.Generic;
using System.Threading;
using Emds.Core.Domain;

namespace Emds.AddIn.Services
{
    public interface IProjectFileCreator
    {
        Task<string> CreateProjectAsync(string workspaceName, string locationPath, CancellationToken ct = default);
        Task SetDefaultGeodatabaseAsync(string fgdbPath, CancellationToken ct = default);
        Task PopulateMapAsync(string mapName, string fgdbPath, IReadOnlyList<CopiedWorkspaceLayer> copiedLayers, CancellationToken ct = default);
        Task AddLayerToActiveMapAsync(string fgdbPath, string featureClassName, string displayName, CancellationToken ct = default);
        /// <summary>
        /// This overload also takes an ArcGisLayerPlacement; the other has no placement argument.
        /// </summary>
        Task AddLayerToActiveMapAsync(string fgdbPath, string featureClassName, string displayName,
            ArcGisLayerPlacement placement, CancellationToken ct = default);
    }
}
