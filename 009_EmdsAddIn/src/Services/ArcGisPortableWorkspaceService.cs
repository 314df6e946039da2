/*
 * Converts an EMDS workspace between a live ArcGIS Pro project folder and a portable package, in
 * both directions. Export saves the open project and builds a manifest, carrying over what an
 * earlier manifest retained. It reads the geodatabase and map on the queued task thread and stages
 * datasets, metadata and model or script resources in a temporary folder. It then archives that
 * folder, copies the payload back into the live folder and records the new revision in the
 * database. Import extracts a package, checks capabilities and revision lineage, rebuilds the
 * geodatabase and project, and imports metadata with old paths rewritten through a mapping
 * dictionary. On import failure the previously open project is reopened.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Emds.Core;
using Emds.Core.Portability;
using Emds.Data;
using Emds.Data.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services;

/// <summary>
/// Keeps no state between calls apart from the dataset converter; every database access opens its
/// own context.
/// </summary>
public sealed class ArcGisPortableWorkspaceService
{
    /// <summary>
    /// Written at the root of the live workspace folder and of each package. Its presence at the
    /// source root decides whether an export continues an earlier revision chain or starts a new
    /// one.
    /// </summary>
    public const string ManifestFileName = "manifest.json";
    /// <summary>
    /// Shared by export and import to move datasets between data.gdb and package payload files.
    /// </summary>
    private readonly PortableDatasetConverter _datasets = new();

    /// <summary>
    /// The workspace must be the current project, and it is saved first so the .aprx copied into
    /// the package matches the session. includeActivityHistory is only passed through to the
    /// metadata export.
    /// </summary>
    public async Task ExportAsync(Guid workspaceId, string destination,
        CancellationToken ct = default, bool includeActivityHistory = false)
    {
        if (!await CurrentProjectWorkspaceGuard.RequireWorkspaceAsync(workspaceId, ct).ConfigureAwait(true))
            throw new InvalidOperationException("Open this workspace before exporting it.");
        // A false result aborts before the temporary folder is created, so nothing has to be
        // cleaned up.
        if (!await Project.Current.SaveAsync().ConfigureAwait(true))
            throw new IOException("The ArcGIS project could not be saved.");
        using var ctx = await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString, ct)
            .ConfigureAwait(true);
        var workspace = await new WorkspaceRepository(ctx).GetAsync(workspaceId, ct).ConfigureAwait(true)
            ?? throw new InvalidOperationException("Workspace not found.");
        // data.gdb and manifest.json are both looked up in the folder that holds the project file.
        var sourceRoot = Path.GetDirectoryName(workspace.ProjectFile)!;
        // The staging folder sits beside the destination under a random name, so two exports do
        // not share it. It is always removed in the finally block, whether the export succeeds or
        // fails.
        var workingRoot = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(destination))!, ".emds-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workingRoot);
        try
        {
            // Retain a complete prior revision before replacing the live
            // project files.
            PortableWorkspaceManifest manifest;
            // An earlier manifest means a previous export or import happened. Native projects of
            // other hosts, retained files and resources listed in it are copied into staging so
            // the new package still holds them. CopyPayload throws if any listed file has vanished
            // from the live folder.
            if (File.Exists(Path.Combine(sourceRoot, ManifestFileName)))
            {
                manifest = PortableWorkspaceArchive.ReadManifest(sourceRoot);
                if (manifest.WorkspaceId != workspaceId)
                    throw new InvalidDataException("Workspace manifest identity does not match metadata.");
                // Only non-ArcGIS native projects are carried over as they stand; the ArcGIS
                // project is handled separately just below.
                foreach (var other in manifest.NativeProjects.Where(n => n.Key != "arcgis_pro"))
                    CopyPayload(sourceRoot, workingRoot, other.Value.Path);
                foreach (var retained in manifest.Files.Where(f => f.Path.StartsWith("retained/", StringComparison.Ordinal)))
                    CopyPayload(sourceRoot, workingRoot, retained.Path);
                if (manifest.NativeProjects.TryGetValue("arcgis_pro", out var native))
                {
                    // The prior ArcGIS project is kept under the revision id it was recorded with,
                    // formatted with N (32 hex digits, no hyphens). This keeps one copy per
                    // revision instead of overwriting earlier ones.
                    var retainedProject = $"retained/arcgis_pro/{native.WorkspaceRevisionId:N}.aprx";
                    var retainedProjectPath = PortableWorkspaceArchive.ResolvePath(workingRoot, retainedProject);
                    Directory.CreateDirectory(Path.GetDirectoryName(retainedProjectPath)!);
                    File.Copy(PortableWorkspaceArchive.ResolvePath(sourceRoot, native.Path), retainedProjectPath, true);
                }
                foreach (var resource in manifest.Resources)
                    CopyPayload(sourceRoot, workingRoot, resource.PackagePath);
                manifest.RecordSaved("arcgis_pro");
            }
            else
            {
                // First export of this workspace: a new manifest with this host as both last saver
                // and last opener.
                manifest = new PortableWorkspaceManifest { WorkspaceId = workspaceId, LastSavedHost = "arcgis_pro", LastOpenedHost = "arcgis_pro" };
            }

            // Both versions come from assembly metadata and fall back to an empty string when no
            // version is present.
            manifest.HostVersion = typeof(Project).Assembly.GetName().Version?.ToString() ?? "";
            manifest.EmdsVersion = typeof(ArcGisPortableWorkspaceService).Assembly.GetName().Version?.ToString() ?? "";
            // Capabilities are reset to the baseline on every export. raster_geotiff and
            // activity_log_v1 are added below only when they are actually used, so a package
            // without rasters stays importable by hosts that lack raster support.
            manifest.RequiredCapabilities = new() { "vector", "table", "basic_map", "metadata_v1" };
            // Only ARCGIS_ warnings are dropped because the capture step adds them again. Warnings
            // with other codes survive, and the checks below avoid adding them twice.
            manifest.Warnings.RemoveAll(w => w.Code.StartsWith("ARCGIS_", StringComparison.Ordinal));
            // Must run before the raster check and the dataset export, since it rebuilds
            // manifest.Datasets from the current geodatabase.
            await CaptureDatasetsAndMapAsync(manifest, sourceRoot, ct).ConfigureAwait(true);
            if (manifest.Datasets.Any(d => d.Kind == "raster"))
                manifest.RequiredCapabilities.Add("raster_geotiff");
            // Writes each manifest dataset from the live geodatabase into the staging folder.
            await _datasets.ExportAsync(Path.Combine(sourceRoot, "data.gdb"), manifest.Datasets, workingRoot, ct)
                .ConfigureAwait(true);
            var metadataPath = PortableWorkspaceArchive.ResolvePath(workingRoot, manifest.MetadataPath);
            Directory.CreateDirectory(Path.Combine(workingRoot, "metadata"));
            // The result is read as a dictionary of row counts per table; only the activity_events
            // count is used here.
            var exchange = WorkspaceMetadataExchange.Export(AppPaths.MasterDatabasePath, workspaceId, metadataPath,
                includeActivityHistory);
            // The activity-log capability is required only when at least one activity event was
            // exported, which depends on includeActivityHistory.
            if (exchange.GetValueOrDefault("activity_events") > 0)
                manifest.RequiredCapabilities.Add("activity_log_v1");

            // EngineType is compared lowercased, so "CDP" and "cdp" both count. The warning is
            // added at most once per manifest.
            if (await ctx.Tasks.AsNoTracking().AnyAsync(t => t.WorkspaceId == workspaceId && t.EngineType.ToLower() == "cdp", ct).ConfigureAwait(true) &&
                manifest.Warnings.All(w => w.Code != "cdp_host_policy"))
                manifest.Warnings.Add(new() { Code = "cdp_host_policy", Message = "Saved CDP results are retained; rerun scores may differ between current host engine policies." });
            // Scans the metadata already written to staging, so it reflects what the package will
            // contain.
            if (PortableResourceScanner.HasRetainedLegacyResultOrigin(PortableWorkspaceArchive.ResolvePath(workingRoot, manifest.MetadataPath)) &&
                manifest.Warnings.All(w => w.Code != "legacy_result_reference_retained"))
                manifest.Warnings.Add(new() { Code = "legacy_result_reference_retained", Message = "Legacy execution/result references are retained in step origin summaries rather than fabricated result records." });

            // Models whose file is gone are restored from their stored snapshot.
            var modelTasks = await ctx.Tasks.AsNoTracking().Include(t => t.ModelSnapshot)
                .Where(t => t.WorkspaceId == workspaceId && t.ModelPath != null && t.ModelPath != "")
                .ToListAsync(ct).ConfigureAwait(true);
            // Tasks whose model file is gone from disk are rebuilt from their database snapshot. A
            // missing or empty snapshot aborts the export with the missing path.
            foreach (var task in modelTasks.Where(t => !File.Exists(t.ModelPath)))
            {
                var snapshot = task.ModelSnapshot ?? throw new FileNotFoundException("A required EMDS model or script is missing.", task.ModelPath);
                if (snapshot.ContentBlob.Length == 0)
                    throw new FileNotFoundException("A required EMDS model or script is missing.", task.ModelPath);
                // The package name is content hash plus lowercased extension, e.g. model path
                // C:\m\Basin.XML with hash ab12… becomes resources/ab12….xml.
                var relative = "resources/" + snapshot.ContentSha256 + Path.GetExtension(task.ModelPath).ToLowerInvariant();
                Directory.CreateDirectory(Path.Combine(workingRoot, "resources"));
                await File.WriteAllBytesAsync(PortableWorkspaceArchive.ResolvePath(workingRoot, relative), snapshot.ContentBlob, ct).ConfigureAwait(true);
                // The written file is hashed again and compared with the lowercased stored hash,
                // so a corrupted snapshot blob fails the export instead of being packaged.
                if (PortableWorkspaceArchive.Hash(PortableWorkspaceArchive.ResolvePath(workingRoot, relative)) != snapshot.ContentSha256.ToLowerInvariant())
                    throw new InvalidDataException("Model snapshot checksum does not match its payload.");
                // Any earlier resource entry for the same original path is replaced, leaving one
                // entry per path.
                manifest.Resources.RemoveAll(r => r.OriginalPath == task.ModelPath);
                manifest.Resources.Add(new() { OriginalPath = task.ModelPath, PackagePath = relative, Role = "model" });
            }

            // Copy each existing task model and each path found in the exported
            // workspace metadata into the package.
            var masterMetadataPath = PortableWorkspaceArchive.ResolvePath(workingRoot, manifest.MetadataPath);
            // Takes the union of existing task model files and every path the metadata references,
            // deduplicated without regard to case, so the same file in different casing is
            // packaged once.
            foreach (var original in modelTasks.Where(t => File.Exists(t.ModelPath)).Select(t => t.ModelPath)
                .Concat(PortableResourceScanner.FindPaths(masterMetadataPath)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Files that exist are copied. A path that no longer exists passes only if a
                // resource entry already maps it to a file present in staging, such as a snapshot
                // restored above or a resource carried over from the earlier manifest.
                if (File.Exists(original))
                {
                    CopyResourcePayload(original);
                }
                else if (!manifest.Resources.Any(r => r.OriginalPath == original &&
                    File.Exists(PortableWorkspaceArchive.ResolvePath(workingRoot, r.PackagePath))))
                {
                    // Do not mistake a portable package copied by an earlier
                    // role-specific scan for a missing native task input.
                    throw new FileNotFoundException("A required EMDS model or script is missing.", original);
                }
            }

            // Local helper that writes into the staging folder and the manifest of the enclosing
            // export.
            void CopyResourcePayload(string original)
            {
                var extension = Path.GetExtension(original).ToLowerInvariant();
                // The name is built from the hash of the file, so two paths with identical content
                // share one package file while keeping separate resource entries.
                var relative = "resources/" + PortableWorkspaceArchive.Hash(original) + extension;
                Directory.CreateDirectory(Path.Combine(workingRoot, "resources"));
                File.Copy(original, PortableWorkspaceArchive.ResolvePath(workingRoot, relative), true);
                manifest.Resources.RemoveAll(r => r.OriginalPath == original);
                manifest.Resources.Add(new() { OriginalPath = original, PackagePath = relative, Role = extension == ".py" ? "script" : "model" });
            }

            // Retain the owning native Pro project as an explicit sidecar rather than using it as canonical state.
            var retainedNative = "native/arcgis_pro/workspace.aprx";
            Directory.CreateDirectory(Path.GetDirectoryName(PortableWorkspaceArchive.ResolvePath(workingRoot, retainedNative))!);
            // The current .aprx is stored as a side copy and recorded against the new revision id,
            // next to the retained copy of the prior revision.
            File.Copy(workspace.ProjectFile!, PortableWorkspaceArchive.ResolvePath(workingRoot, retainedNative), true);
            manifest.NativeProjects["arcgis_pro"] = new() { Path = retainedNative, WorkspaceRevisionId = manifest.RevisionId, HostVersion = manifest.HostVersion };
            // Archiving comes before the copy-back. The loop then copies every file listed in
            // manifest.Files from staging into the live folder, so the live folder mirrors the
            // package.
            PortableWorkspaceArchive.Create(workingRoot, destination, manifest, ct);
            // Copy the packaged payload back into the live workspace.
            foreach (var file in manifest.Files) CopyPayload(workingRoot, sourceRoot, file.Path);
            // Stores the project file and the portability JSON, with the destination as the latest
            // package path.
            await RecordStateAsync(workspaceId, manifest, workspace.ProjectFile!, ct, destination).ConfigureAwait(true);
            // Written last so the next export finds this manifest at the source root and continues
            // its revision chain.
            await File.WriteAllTextAsync(Path.Combine(sourceRoot, ManifestFileName),
                JsonSerializer.Serialize(manifest, PortableWorkspaceManifest.JsonOptions), ct).ConfigureAwait(true);
        }
        finally { Directory.Delete(workingRoot, true); }
    }

    /// <summary>
    /// Returns the imported workspace id. The current project is saved first because a later step
    /// replaces it as the open project.
    /// </summary>
    public async Task<Guid> ImportAsync(string package, string destinationRoot,
        CancellationToken ct = default, Guid? expectedWorkspaceId = null)
    {
        // Remembered so the catch block can reopen it if anything after extraction fails.
        var originalProject = Project.Current?.URI;
        if (Project.Current is { } currentProject && !await currentProject.SaveAsync().ConfigureAwait(true))
            throw new IOException("The current project could not be saved.");
        // Extraction happens outside the try block; if it fails, no project has been switched yet
        // and the error propagates directly.
        var manifest = PortableWorkspaceArchive.Extract(package, destinationRoot, ct);
        try
        {
            // When the caller names a workspace, the package must carry that exact id.
            if (expectedWorkspaceId is { } expected && manifest.WorkspaceId != expected)
                throw new InvalidDataException("Package identity differs from the selected workspace.");
            // Must list every capability that export can require, or packages from this host would
            // be rejected by this host.
            var supported = new HashSet<string>(StringComparer.Ordinal)
            {
                "vector", "table", "basic_map", "metadata_v1",
                "raster_geotiff", "activity_log_v1"
            };
            PortableWorkspaceCapabilities.RequireSupported(manifest, supported);

            // Refuse a diverged revision before switching projects.
            using (var existing = await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString, ct).ConfigureAwait(true))
            {
                // Skipped entirely when the database has no row for this workspace.
                var current = await existing.Workspaces.AsNoTracking().FirstOrDefaultAsync(w => w.WorkspaceId == manifest.WorkspaceId, ct).ConfigureAwait(true);
                if (current is not null)
                {
                    // The revision is read from the portability section of the stored metadata
                    // JSON; blank metadata gives null.
                    var currentRevision = (!string.IsNullOrWhiteSpace(current.Metadata)
                        ? JsonNode.Parse(current.Metadata)?["portability"]?["revision_id"]?.GetValue<string>() : null);
                    // Accepted only when the database holds the package's own revision (a
                    // re-import) or its parent (a direct successor). Example: database at R1,
                    // package R2 with parent R1 passes; a package whose parent is R0 is refused.
                    // An existing row with no stored revision is always refused.
                    if (currentRevision != manifest.RevisionId.ToString() &&
                        (manifest.ParentRevisionId is null || currentRevision != manifest.ParentRevisionId.ToString()))
                        throw new InvalidDataException("Workspace revisions diverged; import was refused before switching projects.");
                }
            }

            // Create the home geodatabase before importing the datasets into it.
            var fileGdb = Path.Combine(destinationRoot, "data.gdb");
            // Creates data.gdb under the destination root. On failure, every tool message is
            // joined into the exception text.
            var gdbResult = await Geoprocessing.ExecuteToolAsync("management.CreateFileGDB",
                Geoprocessing.MakeValueArray(destinationRoot, "data.gdb")).ConfigureAwait(true);
            if (gdbResult.IsFailed)
                throw new IOException("Could not create workspace geodatabase: " + string.Join("; ", gdbResult.Messages.Select(m => m.Text)));
            // The converter's result is keyed at least by dataset id string, since the lookups
            // below rely on it. Copying it into an ordinal dictionary makes the keys
            // case-sensitive.
            var mappings = new Dictionary<string, string>(await _datasets.ImportAsync(manifest, destinationRoot, fileGdb, ct).ConfigureAwait(true), StringComparer.Ordinal);
            // Fixed entries map geopackage names and paths from the other host to the new file
            // geodatabase.
            mappings["qgis_geopackage"] = "arcgis_file_geodatabase";
            mappings["data/workspace.gpkg"] = "data.gdb";
            mappings["data.gpkg"] = "data.gdb";
            // Map the original dataset names and resource paths to the newly
            // materialized locations.
            foreach (var importedDataset in manifest.Datasets)
            {
                // The indexer throws if the converter returned no entry for a dataset id. Names
                // and table names map to the last path segment of the new location.
                mappings[importedDataset.Name] = Path.GetFileName(mappings[importedDataset.Id.ToString()]);
                if (importedDataset.TableName is not null)
                    mappings[importedDataset.TableName] = Path.GetFileName(mappings[importedDataset.Id.ToString()]);
            }
            // Each resource's original path maps to its absolute extracted location, so metadata
            // references point at the packaged copies.
            foreach (var importedResource in manifest.Resources)
                mappings[importedResource.OriginalPath] = PortableWorkspaceArchive.ResolvePath(destinationRoot, importedResource.PackagePath);

            // Project path is the folder name plus .aprx, e.g. D:\w\Basin gives
            // D:\w\Basin\Basin.aprx. GenerateProjectAsync builds the same path independently.
            var imported = Path.Combine(destinationRoot, Path.GetFileName(destinationRoot) + ".aprx");
            // Copies the package's native project to retained/arcgis_pro/<revision>.aprx before a
            // new project takes its place.
            if (manifest.NativeProjects.TryGetValue("arcgis_pro", out var native))
            {
                // Keep the last native revision as a retained copy.
                var retained = PortableWorkspaceArchive.ResolvePath(destinationRoot,
                    $"retained/arcgis_pro/{native.WorkspaceRevisionId:N}.aprx");
                Directory.CreateDirectory(Path.GetDirectoryName(retained)!);
                File.Copy(PortableWorkspaceArchive.ResolvePath(destinationRoot, native.Path), retained, true);
            }
            // Opens or creates the project and so switches the current project; from here on, the
            // catch block matters.
            await GenerateProjectAsync(manifest, destinationRoot, mappings, ct).ConfigureAwait(true);
            manifest.RecordOpened("arcgis_pro");
            // The native entry now holds a file name relative to the destination root and the
            // current revision id.
            manifest.NativeProjects["arcgis_pro"] = new()
            {
                Path = Path.GetFileName(imported),
                WorkspaceRevisionId = manifest.RevisionId,
                HostVersion = typeof(Project).Assembly.GetName().Version?.ToString() ?? "",
            };

            // Write a package of the imported workspace next to it.
            var stableName = destinationRoot + ".emdsworkspace";
            // The stable package and its staging folder are siblings of the destination root.
            // Staging is removed in finally even if archiving fails.
            var staging = destinationRoot + ".package-staging";
            Directory.CreateDirectory(staging);
            try
            {
                // The package holds the manifest's files plus every retained file, including the
                // copy written above.
                foreach (var file in manifest.Files) CopyPayload(destinationRoot, staging, file.Path);
                var retainedRoot = Path.Combine(destinationRoot, "retained");
                if (Directory.Exists(retainedRoot))
                    foreach (var retained in Directory.EnumerateFiles(retainedRoot, "*", SearchOption.AllDirectories))
                        CopyPayload(destinationRoot, staging, Path.GetRelativePath(destinationRoot, retained).Replace('\\', '/'));
                // The generated .aprx is added under its file name at the staging root, matching
                // the native entry's Path.
                var stagedProject = PortableWorkspaceArchive.ResolvePath(staging, Path.GetFileName(imported));
                File.Copy(imported, stagedProject, true);
                PortableWorkspaceArchive.Create(staging, stableName, manifest, ct);
            }
            finally { Directory.Delete(staging, true); }

            // A new context is opened after project generation; previous is the database row as it
            // stood before this import, or null.
            using var ctx = await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(WizardLauncher.ConnectionString, ct).ConfigureAwait(true);
            var previous = await ctx.Workspaces.AsNoTracking().FirstOrDefaultAsync(w => w.WorkspaceId == manifest.WorkspaceId, ct).ConfigureAwait(true);

            // Reconnect datasets through their preserved EMDS identities.
            var previousWorkspace = previous?.ProjectFile;
            // Only when the workspace was already known. Paths recorded against its old location
            // are mapped to the new ones so metadata references still resolve.
            if (previousWorkspace is not null)
            {
                var previousRoot = Path.GetDirectoryName(previousWorkspace);
                PortableWorkspaceManifest? predecessor = null;
                if (previousRoot is not null)
                {
                    // Look up to three levels up for a manifest of the same workspace.
                    var parent = previousRoot;
                    // Checks the old project's folder, its parent and its grandparent, e.g.
                    // C:\a\b\ws, C:\a\b, C:\a. It stops at the first manifest with the same
                    // workspace id and uses that folder as the old root.
                    for (var level = 0; level < 3 && parent is not null; level++, parent = Path.GetDirectoryName(parent))
                    {
                        if (File.Exists(Path.Combine(parent, ManifestFileName)) &&
                            PortableWorkspaceArchive.ReadManifest(parent) is { } candidate &&
                            candidate.WorkspaceId == manifest.WorkspaceId)
                        {
                            predecessor = candidate;
                            previousRoot = parent;
                            break;
                        }
                    }
                }
                foreach (var ds in manifest.Datasets)
                {
                    // Datasets are matched to the predecessor by id, so a dataset that was renamed
                    // still maps from its old name.
                    var predecessorDataset = predecessor is null
                        ? null : predecessor.Datasets.FirstOrDefault(d => d.Id == ds.Id);
                    var target = predecessorDataset ?? ds;
                    // Maps the old geodatabase path, old root\data.gdb\<table or name>, to the new
                    // location.
                    mappings[Path.Combine(previousRoot!, "data.gdb",
                        target.TableName ?? target.Name)] = mappings[ds.Id.ToString()];
                    if (predecessor is not null)
                    {
                        // With a predecessor manifest, its package path and the "|layername=" form
                        // of it are mapped too.
                        var previousPath = PortableWorkspaceArchive.ResolvePath(previousRoot!, target.Path!);
                        mappings[previousPath] = mappings[ds.Id.ToString()];
                        if (target.TableName is not null)
                            mappings[previousPath + "|layername=" + target.TableName] = mappings[ds.Id.ToString()];
                    }
                }
                // Without a predecessor, every resource path under the old root is mapped; with
                // one, only resources the predecessor also listed.
                foreach (var resource in manifest.Resources)
                    if (predecessor is null || predecessor.Resources.Any(r => r.PackagePath == resource.PackagePath))
                        mappings[PortableWorkspaceArchive.ResolvePath(previousRoot!, resource.PackagePath)] =
                            PortableWorkspaceArchive.ResolvePath(destinationRoot, resource.PackagePath);
            }

            // Import the packaged metadata, rewriting paths through `mappings`.
            using (var source = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = PortableWorkspaceArchive.ResolvePath(destinationRoot, manifest.MetadataPath),
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString()))
            {
                // Opened read-only and without pooling, so the packaged metadata file is not
                // modified.
                source.Open();
                using var cmd = source.CreateCommand();
                // NOCASE matches the id whatever the case of the stored GUID string.
                cmd.CommandText = "SELECT metadata FROM workspaces WHERE workspace_id=$id COLLATE NOCASE";
                cmd.Parameters.AddWithValue("$id", manifest.WorkspaceId.ToString());
                // Stamps the portability section with the stable package path and the new project
                // file before import.
                var metadata = MetadataWithState(cmd.ExecuteScalar() as string, manifest, stableName, imported);
                var currentRevision = previous is null || string.IsNullOrWhiteSpace(previous.Metadata)
                    ? null : JsonNode.Parse(previous.Metadata)?["portability"]?["revision_id"]?.GetValue<string>();
                // The database's revision is passed as parent only when the package directly
                // succeeds it. It is null for a new workspace or a re-import of the same revision.
                var parent = previous is not null && currentRevision != manifest.RevisionId.ToString() &&
                             currentRevision == manifest.ParentRevisionId?.ToString()
                    ? currentRevision : null;
                // Copies the packaged metadata into the master database, rewriting paths through
                // mappings.
                WorkspaceMetadataExchange.Import(PortableWorkspaceArchive.ResolvePath(destinationRoot, manifest.MetadataPath),
                    AppPaths.MasterDatabasePath, manifest.WorkspaceId, imported, mappings, metadata, parent);
            }
            // Written after NativeProjects was updated, so a later export from this folder sees
            // the new project entry.
            await File.WriteAllTextAsync(Path.Combine(destinationRoot, ManifestFileName),
                JsonSerializer.Serialize(manifest, PortableWorkspaceManifest.JsonOptions), ct).ConfigureAwait(true);

            // Reached only after every step succeeded.
            ProjectWorkspaceContext.SetCurrentProject(imported);
            return manifest.WorkspaceId;
        }
        catch (Exception ex)
        {
            // Reopens the prior project only if one was open and its file still exists. If
            // reopening also fails, both exceptions are thrown together.
            if (!string.IsNullOrEmpty(originalProject) && File.Exists(originalProject))
            {
                try { await Project.OpenAsync(originalProject).ConfigureAwait(true); }
                catch (Exception restore) { throw new AggregateException("Workspace conversion failed and the prior project could not be restored.", ex, restore); }
            }
            // Rethrows the original exception; extracted files and the new geodatabase stay on
            // disk.
            throw;
        }
    }

    /// <summary>
    /// Copies one package-relative file from one root to the same relative place under another,
    /// creating folders and overwriting the target.
    /// </summary>
    private static void CopyPayload(string sourceRoot, string targetRoot, string relative)
    {
        var source = PortableWorkspaceArchive.ResolvePath(sourceRoot, relative);
        // A missing source always throws, which is how exports fail when a retained or listed file
        // is gone.
        if (!File.Exists(source)) throw new FileNotFoundException("A retained portable workspace asset is missing.", source);
        var target = PortableWorkspaceArchive.ResolvePath(targetRoot, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
    }

    /// <summary>
    /// Returns metadata JSON with its portability section brought in line with the manifest. Other
    /// keys in the root and in portability are kept.
    /// </summary>
    public static string MetadataWithState(string? metadata,
        PortableWorkspaceManifest manifest, string? latestPackage = null, string? projectFile = null)
    {
        // Null or blank input starts from an empty object; JSON that is not an object throws.
        var root = string.IsNullOrWhiteSpace(metadata)
            ? new JsonObject()
            : JsonNode.Parse(metadata) as JsonObject ?? throw new InvalidDataException("Workspace metadata must be a JSON object.");
        // An existing section is changed in place; a new one is attached only at the end.
        var portability = root["portability"] as JsonObject ?? new JsonObject();
        portability["contract"] = "emds.workspace";
        portability["contract_version"] = 1;
        portability["revision_id"] = manifest.RevisionId.ToString();
        portability["parent_revision_id"] = manifest.ParentRevisionId?.ToString();
        portability["last_opened_host"] = manifest.LastOpenedHost;
        portability["last_saved_host"] = manifest.LastSavedHost;
        // The package path is stored as an absolute path.
        if (latestPackage is not null) portability["latest_package_path"] = Path.GetFullPath(latestPackage);
        if (projectFile is not null)
        {
            // Only the arcgis_pro entry is replaced; entries of other hosts are kept.
            var projects = portability["native_project_files"] as JsonObject ?? new JsonObject();
            projects["arcgis_pro"] = new JsonObject
            {
                ["project_file"] = projectFile,
                ["revision_id"] = manifest.RevisionId.ToString()
            };
            // Attaches the object only if it was newly created; an existing one was already
            // modified in place.
            if (portability["native_project_files"] is null) portability["native_project_files"] = projects;
        }
        if (root["portability"] is null) root["portability"] = portability;
        return root.ToJsonString();
    }

    public static async Task RecordStateAsync(Guid workspaceId,
        PortableWorkspaceManifest manifest, string projectFile, CancellationToken ct,
        string? latestPackage = null)
    {
        using var ctx = await EmdsDbContextFactory.CreateAndEnsureSchemaAsync(
            WizardLauncher.ConnectionString, ct).ConfigureAwait(true);
        // FirstAsync throws if no row exists. The entity is tracked, so the changes below are
        // saved.
        var workspace = await ctx.Workspaces.FirstAsync(w => w.WorkspaceId == workspaceId, ct).ConfigureAwait(true);
        workspace.ProjectFile = projectFile;
        // Passing projectFile also refreshes the arcgis_pro entry under native_project_files.
        workspace.Metadata = MetadataWithState(workspace.Metadata, manifest, latestPackage, projectFile);
        await ctx.SaveChangesAsync(ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds the manifest's dataset list and map layers from the live geodatabase and map,
    /// keeping earlier ids where a match is found.
    /// </summary>
    private static async Task CaptureDatasetsAndMapAsync(PortableWorkspaceManifest manifest, string sourceRoot, CancellationToken ct)
    {
        // ArcGIS geodatabase and mapping calls must run on the queued task thread. Cancellation is
        // checked only once, at the start.
        await QueuedTask.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var gdb = Path.Combine(sourceRoot, "data.gdb");
            using var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdb)));
            // Domains and relationship classes are not exported; a warning records that.
            if (geodatabase.GetDomains().Count > 0 || geodatabase.GetDefinitions<RelationshipClassDefinition>().Count > 0)
                manifest.Warnings.Add(new()
                {
                    Code = "ARCGIS_GEODATABASE_RULES",
                    Message = "Domains and relationship metadata remain in the native geodatabase; the portable data retains rows and geometry without those geodatabase rules."
                });
            // Earlier entries are copied first so their ids can be reused after the list is
            // cleared.
            var previousDatasets = manifest.Datasets.ToList();
            manifest.Datasets.Clear();
            // Feature classes come first; DistinctBy keeps the first definition per name, so a
            // name listed twice is captured as vector.
            foreach (var definition in geodatabase.GetDefinitions<FeatureClassDefinition>().Cast<TableDefinition>()
                .Concat(geodatabase.GetDefinitions<TableDefinition>()).DistinctBy(d => d.GetName()))
            {
                var name = definition.GetName();
                if (definition.GetSubtypes().Count > 0)
                    manifest.Warnings.Add(new()
                    {
                        Code = "ARCGIS_GEODATABASE_SUBTYPES",
                        Message = "Subtypes for '" + name + "' remain native-only; subtype field values are portable."
                    });
                // Matching on name or table name keeps each dataset's id stable across exports,
                // which the import relies on.
                var previous = previousDatasets.FirstOrDefault(d => d.Name == name || d.TableName == name);
                manifest.Datasets.Add(new()
                {
                    Id = previous?.Id ?? Guid.NewGuid(), Name = name, TableName = name,
                    Kind = definition is FeatureClassDefinition ? "vector" : "table",
                    SourcePath = Path.Combine(gdb, name), KeyFields = new() { "emds_feature_key" },
                    ExtensionData = WithPortableKey(previous?.ExtensionData,
                        definition.GetFields().Any(f => f.Name.Equals("emds_feature_key", StringComparison.OrdinalIgnoreCase))),
                });
            }
            // Rasters match earlier entries by name only and get a package path data/<id>.tif from
            // their id.
            foreach (var definition in geodatabase.GetDefinitions<RasterDatasetDefinition>())
            {
                var name = definition.GetName();
                var previous = previousDatasets.FirstOrDefault(d => d.Name == name);
                var datasetId = previous?.Id ?? Guid.NewGuid();
                // Drops any entry of the same name already added, so each name has one dataset.
                manifest.Datasets.RemoveAll(d => d.Name == name);
                manifest.Datasets.Add(new()
                {
                    Id = datasetId, Name = name, Kind = "raster", Path = $"data/{datasetId:N}.tif",
                    SourcePath = Path.Combine(gdb, name), KeyFields = new() { "Value" }, ExtensionData = previous?.ExtensionData,
                });
            }

            // Uses the active map view's map, else the first map in the project; no map aborts.
            var map = MapView.Active?.Map ?? Project.Current.GetItems<MapProjectItem>().FirstOrDefault()?.GetMap()
                ?? throw new InvalidOperationException("The workspace has no map.");
            manifest.Map.CrsWkt = map.SpatialReference?.Wkt ?? "";
            // Earlier layers are kept aside so their ids and extension data carry over.
            var previousLayers = manifest.Map.Layers.ToList();
            manifest.Map.Layers.Clear();
            var layerOrder = new Dictionary<Guid, int>();
            var mapLayers = map.GetLayersAsFlattenedList().ToList();
            // Flattened list: layers inside groups are visited too.
            foreach (var layer in map.GetLayersAsFlattenedList().OfType<FeatureLayer>())
            {
                // Layers with a definition query or a non-standard connection are refused rather
                // than exported with different rows.
                if (layer.GetDefinition() is ArcGIS.Core.CIM.CIMFeatureLayer definition &&
                    !string.IsNullOrWhiteSpace(definition.FeatureTable?.DefinitionExpression))
                    throw new NotSupportedException("Layer '" + layer.Name + "' has a definition query; materialize its filtered rows before sharing the workspace.");
                if (layer.GetDataConnection() is not ArcGIS.Core.CIM.CIMStandardDataConnection)
                    throw new NotSupportedException("Layer '" + layer.Name + "' has a join or nonstandard connection; materialize it before sharing the workspace.");
                using var fc = layer.GetFeatureClass();
                // The layer's feature class must be one of the captured datasets, compared by path
                // without regard to case.
                var dataset = manifest.Datasets.FirstOrDefault(d => string.Equals(d.SourcePath,
                    fc.GetPath()?.LocalPath, StringComparison.OrdinalIgnoreCase))
                    ?? throw new NotSupportedException("External layer '" + layer.Name + "' must be copied into the EMDS workspace before export.");
                // Walks up the parents and inserts at the front, so the outermost group comes
                // first: layer in group Roads inside group Base gives ["Base", "Roads"].
                var groups = new List<string>(); ILayerContainer? p = layer.Parent;
                while (p is GroupLayer g) { groups.Insert(0, g.Name); p = g.Parent; }
                // Matches the stored layer URI first, then falls back to dataset, name and group
                // path.
                var goneFeature = previousLayers.FirstOrDefault(l => l.ExtensionData?.TryGetValue("arcgis_layer_uri",
                    out var uri) == true && uri.GetString() == layer.URI)
                    ?? previousLayers.FirstOrDefault(l => l.DatasetId == dataset.Id && l.Name == layer.Name &&
                        l.GroupPath.SequenceEqual(groups));
                // Removing the match stops two layers from inheriting the same earlier id.
                if (goneFeature is not null) previousLayers.Remove(goneFeature);
                // Opacity is the inverse of transparency: 25 percent transparency gives 0.75.
                // Renderer export may add warnings.
                var captured = new PortableLayer { Id = goneFeature?.Id ?? Guid.NewGuid(), DatasetId = dataset.Id, Name = layer.Name, GroupPath = groups,
                    Visible = layer.IsVisible, Opacity = 1 - layer.Transparency / 100.0,
                    Renderer = PortableArcGisRenderer.Export(layer.GetRenderer(), manifest.Warnings, layer.Name) };
                captured.ExtensionData = goneFeature?.ExtensionData ?? new();
                captured.ExtensionData["arcgis_layer_uri"] =
                    JsonSerializer.SerializeToElement(layer.URI);
                manifest.Map.Layers.Add(captured);
                // The index in the flattened list, group layers included, is stored so feature and
                // raster layers can be merged back into map order.
                layerOrder[captured.Id] = mapLayers.IndexOf(layer);
            }
            foreach (var layer in map.GetLayersAsFlattenedList().OfType<RasterLayer>())
            {
                using var raster = layer.GetRaster();
                using var raw = raster.GetRasterDataset();
                // A raster must match a captured raster dataset by both name and path.
                var dataset = manifest.Datasets.FirstOrDefault(d => d.Kind == "raster" &&
                    d.Name == raw.GetName() && string.Equals(d.SourcePath, raw.GetPath()?.LocalPath, StringComparison.OrdinalIgnoreCase))
                    ?? throw new NotSupportedException("External raster '" + layer.Name + "' must be copied into the EMDS workspace before export.");
                var groups = new List<string>(); ILayerContainer? p = layer.Parent;
                while (p is GroupLayer g) { groups.Insert(0, g.Name); p = g.Parent; }
                var goneRaster = previousLayers.FirstOrDefault(l => l.ExtensionData?.TryGetValue("arcgis_layer_uri",
                    out var uri) == true && uri.GetString() == layer.URI)
                    ?? previousLayers.FirstOrDefault(l => l.DatasetId == dataset.Id && l.Name == layer.Name &&
                        l.GroupPath.SequenceEqual(groups));
                if (goneRaster is not null) previousLayers.Remove(goneRaster);
                var captured = new PortableLayer
                {
                    Id = goneRaster?.Id ?? Guid.NewGuid(), DatasetId = dataset.Id, Name = layer.Name, GroupPath = groups,
                    Visible = layer.IsVisible, Opacity = 1 - layer.Transparency / 100.0
                };
                captured.ExtensionData = goneRaster?.ExtensionData ?? new();
                captured.ExtensionData["arcgis_layer_uri"] =
                    JsonSerializer.SerializeToElement(layer.URI);
                manifest.Map.Layers.Add(captured);
                layerOrder[captured.Id] = mapLayers.IndexOf(layer);
                // Added once per raster layer, since only cells and attributes are exported.
                manifest.Warnings.Add(new()
                {
                    Code = "ARCGIS_RASTER_RENDERER",
                    Message = "Raster renderer for '" + layer.Name + "' remains in its native project; raster cells and attributes are portable.",
                });
            }
            // Standalone tables are only checked for being inside the workspace; they are not
            // added to the layer list.
            foreach (var table in WizardLauncher.ReadLayerFacts(map).Where(f => f.Class == WorkspaceLayerClass.StandaloneTable))
                if (!manifest.Datasets.Any(d => string.Equals(d.SourcePath, table.SourcePath, StringComparison.OrdinalIgnoreCase)))
                    throw new NotSupportedException("External table '" + table.Name + "' must be copied into the EMDS workspace before export.");
            // Restores map order after the two passes; every added layer has an index entry.
            manifest.Map.Layers = manifest.Map.Layers.OrderBy(l => layerOrder[l.Id]).ToList();
            // Set only when a map view is active; otherwise the manifest keeps whatever extent it
            // already held.
            if (MapView.Active?.Extent is { } e) manifest.Map.Extent = [e.XMin, e.YMin, e.XMax, e.YMax];
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Copies the existing dictionary so an earlier dataset entry is not changed, then records
    /// whether the emds_feature_key field was present.
    /// </summary>
    private static Dictionary<string, JsonElement> WithPortableKey(
        Dictionary<string, JsonElement>? existing, bool present)
    {
        var data = existing is null ? [] : new Dictionary<string, JsonElement>(existing);
        data["has_portable_key"] = JsonSerializer.SerializeToElement(present);
        return data;
    }

    /// <summary>
    /// Creates or reopens the ArcGIS project for an imported workspace, binding its layers to the
    /// new geodatabase.
    /// </summary>
    private static async Task GenerateProjectAsync(
        PortableWorkspaceManifest manifest, string root, IReadOnlyDictionary<string, string> mappings, CancellationToken ct)
    {
        // Same path rule as ImportAsync's project path.
        var apr = Path.Combine(root, Path.GetFileName(root) + ".aprx");
        if (!manifest.NeedsGeneration("arcgis_pro"))
        {
            // The retained native project is reused only when the manifest says no generation is
            // needed and there are no rasters; otherwise a new project is built below.
            if (!manifest.Datasets.Any(d => d.Kind == "raster"))
            {
                // Reuse the retained native project and rebind its layers and
                // tables to the new geodatabase.
                File.Copy(PortableWorkspaceArchive.ResolvePath(root,
                    manifest.NativeProjects["arcgis_pro"].Path), apr);
                // File.Copy without overwrite throws if the .aprx already exists in the folder.
                await Project.OpenAsync(apr).ConfigureAwait(true);
                await QueuedTask.Run(() =>
                {
                    Project.Current.SetDefaultGeoDatabasePath(Path.Combine(root, "data.gdb"));
                    foreach (var item in Project.Current.GetItems<MapProjectItem>())
                    {
                        var map = item.GetMap();
                        foreach (var layer in map.GetLayersAsFlattenedList().OfType<FeatureLayer>())
                        {
                            var original = layer.GetDataConnection() as ArcGIS.Core.CIM.CIMStandardDataConnection;
                            // Each layer is matched by its original dataset name; a layer with no
                            // match aborts the import.
                            var dataset = manifest.Datasets.FirstOrDefault(d => d.TableName == original?.Dataset)
                                ?? throw new InvalidDataException("Native layer '" + layer.Name + "' has no portable dataset binding.");
                            // The new connection points at root\data.gdb with the same table name.
                            layer.SetDataConnection(new ArcGIS.Core.CIM.CIMStandardDataConnection
                            {
                                WorkspaceConnectionString = "DATABASE=" + Path.Combine(root, "data.gdb"),
                                WorkspaceFactory = ArcGIS.Core.CIM.WorkspaceFactory.FileGDB, Dataset = dataset.TableName,
                                DatasetType = ArcGIS.Core.CIM.esriDatasetType.esriDTFeatureClass,
                            }, true);
                        }
                        foreach (var table in map.StandaloneTables)
                        {
                            var original = table.GetDataConnection() as ArcGIS.Core.CIM.CIMStandardDataConnection;
                            var dataset = manifest.Datasets.FirstOrDefault(d => d.TableName == original?.Dataset)
                                ?? throw new InvalidDataException("Native table '" + table.Name + "' has no portable dataset binding.");
                            table.SetDataConnection(new ArcGIS.Core.CIM.CIMStandardDataConnection
                            {
                                WorkspaceConnectionString = "DATABASE=" + Path.Combine(root, "data.gdb"),
                                WorkspaceFactory = ArcGIS.Core.CIM.WorkspaceFactory.FileGDB, Dataset = dataset.TableName,
                                DatasetType = ArcGIS.Core.CIM.esriDatasetType.esriDTTable,
                            }, true);
                        }
                    }
                }).ConfigureAwait(true);
                // Ends here so the generated-project branch is skipped.
                if (!await Project.Current.SaveAsync().ConfigureAwait(true))
                    throw new IOException("Rebound native project could not be saved.");
                return;
            }
        }

        // The project is created in the parent folder under the root folder's name.
        var created = await Project.CreateAsync(new CreateProjectSettings
        {
            Name = Path.GetFileName(root) + ".aprx", LocationPath = Path.GetDirectoryName(root),
        }).ConfigureAwait(true) ?? throw new IOException("ArcGIS Pro did not create the workspace project.");
        Map? map = null;
        await QueuedTask.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            created.SetDefaultGeoDatabasePath(Path.Combine(root, "data.gdb"));
            // A new map named EMDS with no basemap; the spatial reference is set from the stored
            // WKT when one exists.
            map = MapFactory.Instance.CreateMap("EMDS", ArcGIS.Core.CIM.MapType.Map, ArcGIS.Core.CIM.MapViewingMode.Map, Basemap.None);
            if (!string.IsNullOrWhiteSpace(manifest.Map.CrsWkt))
                map.SetSpatialReference(ArcGIS.Core.Geometry.SpatialReferenceBuilder.CreateSpatialReference(manifest.Map.CrsWkt));
            // Layers are added in manifest order, which the export sorted top to bottom.
            foreach (var item in manifest.Map.Layers)
            {
                var ds = manifest.Datasets.First(d => d.Id == item.DatasetId);
                // Tables are skipped here and added as standalone tables after all layers.
                if (ds.Kind == "table") continue;
                ILayerContainerEdit target = map;
                // Each group path segment reuses an existing group layer of that name or creates
                // one, so layers sharing a path share the same groups.
                foreach (var name in item.GroupPath)
                    target = target.Layers.OfType<GroupLayer>().FirstOrDefault(g => g.Name == name)
                        ?? (ILayerContainerEdit)LayerFactory.Instance.CreateGroupLayer(target,
                            -1, name);
                if (ds.Kind == "raster")
                {
                    // Rasters are added at index Layers.Count, which keeps manifest order as with
                    // AddToBottom below.
                    var raster = LayerFactory.Instance.CreateLayer(new Uri(mappings[item.DatasetId.ToString()]), target, target.Layers.Count);
                    raster.SetName(item.Name);
                    raster.SetVisibility(item.Visible);
                    raster.SetTransparency((int)Math.Round((1 - item.Opacity) * 100));
                    continue;
                }
                var feature = LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(
                    new Uri(mappings[item.DatasetId.ToString()])) { Name = item.Name, IsVisible = item.Visible,
                        MapMemberPosition = MapMemberPosition.AddToBottom }, target);
                // Converts opacity back: 0.75 gives transparency 25.
                feature.SetTransparency((int)Math.Round((1 - item.Opacity) * 100));
                if (item.Renderer is { } renderer) PortableArcGisRenderer.Import(feature, renderer);
            }
            // A table takes the name of a layer entry pointing at it when there is one, else its
            // dataset name.
            foreach (var table in manifest.Datasets.Where(d => d.Kind == "table"))
                StandaloneTableFactory.Instance.CreateStandaloneTable(new StandaloneTableCreationParams(
                    new Uri(mappings[table.Id.ToString()])) { Name = manifest.Map.Layers.FirstOrDefault(l => l.DatasetId == table.Id)?.Name ?? table.Name }, map);
        }).ConfigureAwait(true);
        // The extent is applied only when the manifest holds exactly four values and the pane was
        // created.
        var pane = await FrameworkApplication.Panes.CreateMapPaneAsync(map!).ConfigureAwait(true);
        if (manifest.Map.Extent is [var xmin, var ymin, var xmax, var ymax] && pane is not null)
            await pane.MapView.ZoomToAsync(ArcGIS.Core.Geometry.EnvelopeBuilderEx.CreateEnvelope(xmin, ymin, xmax, ymax, map!.SpatialReference)).ConfigureAwait(true);
        // Saving is required; a false result throws so the import's catch block restores the prior
        // project.
        if (!await created.SaveAsync().ConfigureAwait(true)) throw new IOException("Generated project could not be saved.");
    }
}
