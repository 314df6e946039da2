namespace Emds.AddIn.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Framework.Threading.Tasks;

using Emds.Core.Domain;

/// <summary>
/// The one read path for overlay existence: it enumerates the dataset names of the project's
/// file geodatabase and matches them against the study's overlay candidates. Nothing is invoked
/// beyond the read-only definition enumeration.
/// </summary>
internal static class StudyOverlayProbe
{
    /// <summary>
    /// The <c>data.gdb</c> beside the workspace's project file, or null when the workspace has
    /// no project file.
    /// </summary>
    public static string? WorkspaceGeodatabasePath(Workspace workspace)
    {
        // A workspace without a project file has no geodatabase path.
        if (string.IsNullOrWhiteSpace(workspace.ProjectFile))
        {
            return null;
        }

        var folder = Path.GetDirectoryName(workspace.ProjectFile);
        // "proj/site.aprx" maps to "proj/data.gdb". A path with no directory part gives null.
        return string.IsNullOrWhiteSpace(folder) ? null : Path.Combine(folder, "data.gdb");
    }

    /// <summary>Enumerates dataset names on the queued task. Empty when no path is given or the
    /// geodatabase folder does not exist.</summary>
    public static Task<HashSet<string>> ListDatasetNamesAsync(string? fgdbPath) =>
        QueuedTask.Run(() =>
        {
            // Case-insensitive, so a name that appears under more than one dataset kind is held
            // once.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(fgdbPath) || !Directory.Exists(fgdbPath))
            {
                return names;
            }

            // new Uri accepts only an absolute path; a relative one throws UriFormatException even
            // when the folder exists.
            using var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(fgdbPath)));

            // Feature class, table and raster dataset definitions are all enumerated.
            foreach (var definition in geodatabase.GetDefinitions<FeatureClassDefinition>())
            {
                // Each definition is disposed as soon as its name is read, so native handles do
                // not pile up across the enumeration.
                using (definition)
                {
                    names.Add(definition.GetName());
                }
            }

            foreach (var definition in geodatabase.GetDefinitions<TableDefinition>())
            {
                using (definition)
                {
                    names.Add(definition.GetName());
                }
            }

            foreach (var definition in geodatabase.GetDefinitions<RasterDatasetDefinition>())
            {
                using (definition)
                {
                    names.Add(definition.GetName());
                }
            }

            return names;
        });

    /// <summary>Name of the study's existing overlay dataset in the project workspace, or null.</summary>
    public static async Task<string?> FindExistingOverlayAsync(Workspace workspace, Study study)
    {
        // ConfigureAwait(true) resumes on the caller's context, such as the UI thread, after the
        // queued task.
        var names = await ListDatasetNamesAsync(WorkspaceGeodatabasePath(workspace)).ConfigureAwait(true);
        // Null when there is no path, no geodatabase folder, or no candidate in the listing.
        return StudyOverlayName.FindIn(study, names);
    }
}
