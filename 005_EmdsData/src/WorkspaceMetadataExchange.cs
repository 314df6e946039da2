/*
 * Copies one workspace's metadata between SQLite catalogs. Export writes a new database holding
 * only the rows reachable from that workspace, and Import merges such a snapshot into a
 * destination database inside one transaction. Both paths go through Scope, which seeds from rows
 * carrying the workspace ID. It then repeats owner (downward) and reference (upward) lookups,
 * driven by the static Keys, Relations and Owners maps, until no new row is added. Export runs
 * Scope on a full backup copy, empties every table and reinserts the scoped rows; Import runs it
 * on an in-memory copy, rejects anything outside the scope, then inserts missing rows, checks
 * existing ones and applies caller path mappings. Every SQL identifier passes through Quote and
 * every value is bound as a $p parameter.
 */
using Emds.Core.Domain;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace Emds.Data;
public static class WorkspaceMetadataExchange
{
    /// <summary>
    /// Primary-key column for every table this code understands. Schema ignores any table not
    /// listed here, and Import refuses a snapshot in which such a table has rows. The same column
    /// deduplicates rows in Scope and finds the prior destination row on import.
    /// </summary>
    private static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal) { ["workspaces"] = "workspace_id", ["studies"] = "study_id", ["analyses"] = "analysis_id", ["tasks"] = "task_id", ["results"] = "result_id", ["workflow_definitions"] = "workflow_definition_id", ["field_mapping_presets"] = "preset_id", ["model_snapshots"] = "id", ["workflow_definition_revisions"] = "id", ["workflow_runs"] = "id", ["workflow_step_runs"] = "id", ["result_lineage"] = "id", ["workflow_artifacts"] = "id", ["workflow_artifact_bindings"] = "id", ["workflow_artifact_edges"] = "id", ["workflow_iteration_checkpoints"] = "id", ["workflow_run_resume_sources"] = "child_run_id", ["layer_symbology"] = "id", ["metadata_cdp"] = "id", ["metadata_nw"] = "id", ["metadata_zallevex"] = "id", ["metadata_script"] = "id", ["metadata_bayes_fusion"] = "id", ["metadata_generic"] = "id", ["metadata_activity"] = "id", ["emds_schema_migrations"] = "migration_id", [Activity] = "id" };
    /// <summary>
    /// Scope's fixed-point loop skips this table. Its rows come in only from the initial
    /// workspace_id seeding or afterwards through ActivityLinks, and Import never compares or
    /// updates an event that already exists.
    /// </summary>
    private const string Activity = "activity_events";
    /// <summary>
    /// Columns of activity_events, each paired with the table whose selected keys it is matched
    /// against. An event is pulled in when one of these columns names a selected study, analysis,
    /// task or result.
    /// </summary>
    private static readonly (string Column, string Table)[] ActivityLinks = [("study_id", "studies"), ("analysis_id", "analyses"), ("task_id", "tasks"), ("result_id", "results")];
    /// <summary>
    /// Maps a reference column name, in whichever table it appears, to the table whose key it
    /// holds. Scope follows it upward from selected rows: a selected row with run_id "r1" pulls
    /// workflow_runs row "r1". Through Owners it is also used downward.
    /// </summary>
    private static readonly Dictionary<string, string> Relations = new(StringComparer.Ordinal) { ["workspace_id"] = "workspaces", ["study_id"] = "studies", ["analysis_id"] = "analyses", ["task_id"] = "tasks", ["parent_task_id"] = "tasks", ["model_snapshot_id"] = "model_snapshots", ["workflow_definition_id"] = "workflow_definitions", ["workflow_definition_revision_id"] = "workflow_definition_revisions", ["run_id"] = "workflow_runs", ["parent_run_id"] = "workflow_runs", ["source_run_id"] = "workflow_runs", ["child_run_id"] = "workflow_runs", ["step_run_id"] = "workflow_step_runs", ["producer_step_run_id"] = "workflow_step_runs", ["parent_step_run_id"] = "workflow_step_runs", ["result_id"] = "results", ["upstream_result_id"] = "results", ["derived_from_result_id"] = "results", ["artifact_id"] = "workflow_artifacts", ["from_artifact_id"] = "workflow_artifacts", ["to_artifact_id"] = "workflow_artifacts", ["next_input_artifact_id"] = "workflow_artifacts", ["source_checkpoint_id"] = "workflow_iteration_checkpoints", ["source_activity_id"] = "metadata_activity", ["parent_activity_id"] = "metadata_activity" };
    /// <summary>
    /// Child tables that belong to a parent through the listed columns. Once a parent key is
    /// selected, every child row whose column holds that key is fetched too. Tables absent here are
    /// reached only by seeding or by upward references.
    /// </summary>
    private static readonly Dictionary<string, string[]> Owners = new(StringComparer.Ordinal) { ["workflow_definition_revisions"] = ["workflow_definition_id"], ["workflow_step_runs"] = ["run_id"], ["result_lineage"] = ["result_id", "run_id"], ["workflow_artifact_bindings"] = ["run_id"], ["workflow_artifact_edges"] = ["run_id"], ["metadata_activity"] = ["workflow_definition_id"], ["metadata_cdp"] = ["task_id"], ["metadata_nw"] = ["task_id"], ["metadata_zallevex"] = ["task_id"], ["metadata_script"] = ["task_id"], ["metadata_bayes_fusion"] = ["task_id"], ["metadata_generic"] = ["task_id"] };
    /// <summary>
    /// Columns rewritten through caller path mappings, both on the imported row and, for comparison
    /// only, on an existing destination row. An existing non-workspace row is updated only in these
    /// columns; an existing workspace row gets all of them written.
    /// </summary>
    private static readonly Dictionary<string, string[]> MutableColumns = new(StringComparer.Ordinal) { ["workspaces"] = ["project_file", "qgis_project_file", "input_layers", "metadata"], ["studies"] = ["output_layer_name", "reference_layer_name", "metadata"], ["analyses"] = ["output_layer_name", "metadata"], ["tasks"] = ["model_path", "input_tables", "result_tables", "output_layer_name", "metadata"], ["results"] = ["table_name", "layer_name", "metadata"], ["workflow_definitions"] = ["payload"], ["field_mapping_presets"] = ["input_table_name", "payload"], ["workflow_artifacts"] = ["locator_json"] };
    /// <summary>
    /// Admits only lower-case ASCII names that start with a letter or underscore, so "Study" or
    /// "a-b" fail Quote.
    /// </summary>
    private static readonly Regex Identifier = new("^[a-z_][a-z0-9_]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Declared column types allowed by Schema, compared after upper-casing. The empty entry admits
    /// columns declared without a type, while a declaration such as VARCHAR(20) fails.
    /// </summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal) { "TEXT", "INTEGER", "REAL", "BLOB", "NUMERIC", "" };
    /// <summary>
    /// Columns that Import tolerates on only one side; their values travel inside the row's
    /// metadata JSON instead of failing the import. Only analyses.output_layer_name is listed.
    /// </summary>
    private static readonly Dictionary<string, string[]> WriterColumns = new(StringComparer.Ordinal) { ["analyses"] = ["output_layer_name"] };
    /// <summary>
    /// Key inside a row's metadata JSON object under which one-sided column values are kept.
    /// </summary>
    private const string RetainedKey = "portability_retained_columns";
    /// <summary>
    /// Column names whose string values MappedCell parses as JSON and remaps inside. Other mutable
    /// columns are mapped only on an exact whole-string match.
    /// </summary>
    private static readonly HashSet<string> JsonColumns = new(StringComparer.Ordinal) { "metadata", "payload", "input_tables", "result_tables", "input_layers", "locator_json" };
    /// <summary>
    /// Writes the workspace's scoped rows to a new SQLite file and returns row counts for every
    /// known table present in the source, zero where nothing was selected. The file is built under
    /// a temporary name in the same directory and moved into place only after the commit and VACUUM
    /// succeed. Activity events are dropped unless includeActivityHistory is true, in which case
    /// their text is redacted.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Export(string sourceDbPath, Guid workspaceId, string destinationDbPath, bool includeActivityHistory = false)
    {
        ValidateId(workspaceId);
        var destination = Path.GetFullPath(destinationDbPath);
        DifferentPaths(sourceDbPath, destination);
        // An existing destination throws before anything is written, so the method never
        // overwrites a file.
        if (File.Exists(destination)) throw new IOException("Metadata snapshot destination already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The temporary file sits next to the destination so the final File.Move stays within one
        // directory; the random GUID name keeps concurrent runs from colliding.
        var temp = Path.Combine(Path.GetDirectoryName(destination)!, ".emds-metadata-" + Guid.NewGuid().ToString("N") + ".sqlite");
        try
        {
            Dictionary<string, int> counts;
            using (var source = Open(sourceDbPath, true))
            using (var snapshot = Open(temp))
            {
                // Copies the whole source, schema included, so the snapshot keeps the source's
                // table definitions. Scope then runs on this copy, and everything outside its
                // result is deleted below.
                source.BackupDatabase(snapshot);
                var (schema, scope) = Scope(snapshot, workspaceId.ToString("D"));
                // Clearing the dictionary, not the table, is enough: every table is emptied below
                // and only dictionary rows are reinserted, so excluded events report a count of 0.
                if (scope.TryGetValue(Activity, out var events))
                {
                    if (!includeActivityHistory) events.Clear();
                    else
                    {
                        foreach (var row in events.Values)
                        {
                            RedactEvent(row);
                        }
                    }
                }
                // Foreign keys are switched off because tables are emptied and refilled in Keys
                // order, not in dependency order. secure_delete makes SQLite overwrite deleted
                // content, so out-of-scope rows do not linger in free pages.
                Execute(snapshot, "PRAGMA foreign_keys=OFF");
                Execute(snapshot, "PRAGMA secure_delete=ON");
                using var transaction = snapshot.BeginTransaction();
                // Triggers are dropped first so the mass delete and reinsert fire none of them,
                // and the snapshot carries no triggers.
                foreach (var trigger in Read(snapshot, "SELECT name FROM sqlite_master WHERE type='trigger'", null, transaction)) Execute(snapshot, "DROP TRIGGER " + Quote((string)trigger["name"]), null, transaction);
                // Every user table is emptied, including tables that Keys does not list; those end
                // up empty in the snapshot.
                foreach (var table in Read(snapshot, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'", null, transaction).Select(r => (string)r["name"]).ToArray())
                    Execute(snapshot, "DELETE FROM " + Quote(table), null, transaction);
                // Rows are reinserted as Scope left them, which can differ from the source. For
                // example, a step run whose result is missing has result_id null, and its origin
                // is recorded in output_summary_json.
                foreach (var (table, rows) in scope)
                    foreach (var row in rows.Values)
                        Insert(snapshot, table, row, schema[table].Select(c => c.Name).ToArray(), transaction);
                // Clears AUTOINCREMENT counters so the snapshot does not carry the source's
                // highest rowid values.
                if (Read(snapshot, "SELECT name FROM sqlite_master WHERE name='sqlite_sequence'", null, transaction).Count > 0) Execute(snapshot, "DELETE FROM sqlite_sequence", null, transaction);
                transaction.Commit();
                // VACUUM runs after the commit because SQLite rejects it inside a transaction; it
                // rebuilds the file without the freed pages.
                Execute(snapshot, "VACUUM");
                counts = scope.ToDictionary(r => r.Key, r => r.Value.Count, StringComparer.Ordinal);
            }
            // Both connections are closed by the end of the using block, and pooling is off, so
            // nothing still holds the temporary file when it is moved.
            File.Move(temp, destination);
            return counts;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Merges a snapshot made by Export into destinationDbPath for workspaceId inside one
    /// transaction. Returns, per snapshot table, how many rows the snapshot held, counting rows
    /// that already existed. projectFile replaces the workspace's project file, pathMappings
    /// rewrites declared path columns by exact value, and workspaceMetadata replaces the workspace
    /// metadata. expectedExistingRevisionId allows replacing an existing workspace stored at that
    /// revision; without it, an existing workspace must carry the snapshot's revision.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Import(string snapshotPath, string destinationDbPath, Guid workspaceId, string projectFile, IReadOnlyDictionary<string, string>? pathMappings = null, string? workspaceMetadata = null, string? expectedExistingRevisionId = null)
    {
        ValidateId(workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectFile);
        DifferentPaths(snapshotPath, destinationDbPath);
        pathMappings ??= new Dictionary<string, string>();
        // An empty target would turn a stored path into an empty string, so such mappings are
        // refused before any database is opened.
        if (pathMappings.Any(p => string.IsNullOrEmpty(p.Value))) throw new ArgumentException("Path mapping destinations must not be empty.");
        // JsonNode.Parse throws on text that is not JSON; JSON that parses to an array or a scalar
        // is rejected here.
        if (workspaceMetadata is not null && JsonNode.Parse(workspaceMetadata) is not JsonObject) throw new ArgumentException("Workspace metadata must be a JSON object.");
        using var source = Open(snapshotPath, true);
        using var staging = Open(":memory:");
        // All scope checks below read this in-memory copy; the snapshot file itself is opened only
        // read-only.
        source.BackupDatabase(staging);
        var workspaceIdText = workspaceId.ToString("D");
        var (schema, selected) = Scope(staging, workspaceIdText);
        foreach (var table in Read(staging, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'").Select(r => (string)r["name"]))
        {
            // Extra tables are allowed only if empty, since a populated table that Keys does not
            // list cannot be scoped.
            if (!Keys.ContainsKey(table) && (long)Read(staging, "SELECT COUNT(*) AS count FROM " + Quote(table))[0]["count"] > 0)
                throw new InvalidDataException($"Snapshot contains unsupported populated table: {table}.");
        }
        // Every row of a known table must have been reached by Scope. A studies table with 5 rows
        // of which Scope selected 4 holds a row belonging elsewhere, and the import fails.
        // Migration rows are left out of this check.
        foreach (var table in schema.Keys.Where(t => t != "emds_schema_migrations"))
            if ((long)Read(staging, "SELECT COUNT(*) AS count FROM " + Quote(table))[0]["count"] != selected[table].Count)
                throw new InvalidDataException($"Snapshot contains unrelated records in {table}.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationDbPath))!);
        using var connection = Open(destinationDbPath);
        // With the deferral below, foreign-key violations on this connection surface only at
        // commit, not after each statement.
        Execute(connection, "PRAGMA foreign_keys=ON");
        using var transaction = connection.BeginTransaction();
        // Import scope is complete and self-contained; this permits action-first versus
        // result-first insertion order while leaving at-rest foreign-key checks on.
        Execute(connection, "PRAGMA defer_foreign_keys=ON", null, transaction);
        // Violations already present before the import; only violations outside this set fail it
        // at the end.
        var preexisting = ForeignKeyViolations(connection, transaction);
        var destination = Schema(connection, transaction);
        // The destination may be new or empty. Then no existing workspace is looked up, and each
        // snapshot table is created below.
        var existingWorkspace = destination.ContainsKey("workspaces")
            ? Read(connection, "SELECT * FROM workspaces WHERE workspace_id=$p0", [workspaceIdText], transaction).SingleOrDefault()
            : null;
        // Copy of the snapshot's workspace row with the caller's metadata applied, so the revision
        // checked is the one that will be written.
        var stampedWorkspace = new Dictionary<string, object?>(selected["workspaces"][workspaceIdText], StringComparer.Ordinal);
        if (workspaceMetadata is not null) stampedWorkspace["metadata"] = workspaceMetadata;
        // Revision is portability.revision_id from the metadata JSON, or null when absent. Two
        // null revisions compare equal, so the import proceeds to the per-column conflict checks.
        if (expectedExistingRevisionId is null && existingWorkspace is not null && Revision(existingWorkspace) != Revision(stampedWorkspace))
            throw new InvalidDataException("Workspace revisions differ; explicit descendant authorization is required.");
        // With an expected revision, the workspace must exist and carry exactly that revision:
        // expected "r2" with stored "r3" is refused. Its scoped rows are then deleted so the
        // snapshot replaces them. Scope on the destination runs its own cross-workspace and
        // checksum checks first.
        if (expectedExistingRevisionId is not null)
        {
            if (existingWorkspace is null || Revision(existingWorkspace) != expectedExistingRevisionId)
                throw new InvalidDataException("Workspace revision changed or diverged; import refused.");
            var preserved = Scope(connection, workspaceIdText, transaction).Item2;
            // Deletes in reverse of Keys order. Model snapshots, migrations and activity events
            // are kept, so their re-imported copies take the existing-row path below.
            foreach (var table in preserved.Keys.Reverse().Where(t => t is not ("model_snapshots" or "emds_schema_migrations" or Activity)))
                foreach (var key in preserved[table].Keys)
                    Execute(connection, $"DELETE FROM {Quote(table)} WHERE {Quote(Keys[table])}=$p0", [key], transaction);
        }
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (table, allRows) in selected)
        {
            if (!destination.ContainsKey(table))
            {
                // A table the destination lacks is created from the snapshot's column list (names,
                // declared types, primary key and NOT NULL only), so its rows are kept.
                CreateRetentionTable(connection, table, schema[table], transaction);
                destination[table] = Columns(connection, table, transaction);
            }
            var sourceColumns = schema[table].Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
            var targetColumns = destination[table].Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
            // Writer-only columns have deterministic defaults in their construction
            // projection. Unknown or malformed semantic columns remain fail-closed.
            var optional = WriterColumns.GetValueOrDefault(table) ?? [];
            // A snapshot column missing from the destination fails the import. The exceptions are
            // writer-only columns and workspaces.qgis_project_file, whose value the import clears
            // anyway.
            var unexpected = sourceColumns.Except(targetColumns).Where(c => !optional.Contains(c) && (table != "workspaces" || c != "qgis_project_file")).ToArray();
            if (unexpected.Length > 0) throw new InvalidDataException($"Destination lacks semantic columns in {table}: {string.Join(", ", unexpected)}.");
            // Insert columns follow the destination's column order and include only those the
            // snapshot also has; destination-only columns take their defaults.
            var insertColumns = destination[table].Select(c => c.Name).Where(sourceColumns.Contains).ToArray();
            foreach (var original in allRows.Values)
            {
                var row = new Dictionary<string, object?>(original, StringComparer.Ordinal);
                if (table == "workspaces" && workspaceMetadata is not null) row["metadata"] = workspaceMetadata;
                var columns = insertColumns.ToList();
                if (optional.Length > 0)
                {
                    // Metadata is touched only when an optional column exists on exactly one side.
                    // If the source has analyses.output_layer_name "L1" and the destination lacks
                    // it, metadata gains {"portability_retained_columns": {"output_layer_name":
                    // "L1"}}. A later import into a table with that column reads the value back
                    // out.
                    if (optional.Any(c => sourceColumns.Contains(c) != targetColumns.Contains(c)))
                    {
                        // Missing or null metadata is treated as {}; metadata that is not a JSON
                        // object fails the import.
                        var metadata = JsonNode.Parse(row.GetValueOrDefault("metadata") as string ?? "{}") as JsonObject ?? throw new InvalidDataException("Invalid row metadata.");
                        var retained = metadata[RetainedKey] as JsonObject ?? new JsonObject();
                        metadata[RetainedKey] = retained;
                        // Non-string values are retained as JSON null.
                        foreach (var absent in optional.Where(c => sourceColumns.Contains(c) && !targetColumns.Contains(c)))
                            retained[absent] = row[absent] is string value ? JsonValue.Create(value) : null;
                        // A column is recovered only when a retained value exists. The column is
                        // then added to this row's insert list, its entry removed, and an emptied
                        // retention object dropped.
                        foreach (var recovered in optional.Where(c => targetColumns.Contains(c) && !sourceColumns.Contains(c)))
                            if (retained.ContainsKey(recovered)) { row[recovered] = retained[recovered]?.GetValue<string>(); retained.Remove(recovered); columns.Add(recovered); }
                        if (retained.Count == 0) metadata.Remove(RetainedKey);
                        row["metadata"] = metadata.ToJsonString();
                    }
                }
                // Path columns are remapped before any comparison, so a prior row and the imported
                // row are compared under the same mapping.
                foreach (var column in MutableColumns.GetValueOrDefault(table) ?? [])
                {
                    if (row.TryGetValue(column, out var value)) row[column] = MappedCell(value, pathMappings, JsonColumns.Contains(column));
                }
                // The workspace row is always bound to the caller's projectFile, and
                // qgis_project_file is cleared. A project_file key in metadata is overwritten only
                // if present, never added.
                if (table == "workspaces") { row["project_file"] = projectFile; if (row.ContainsKey("qgis_project_file")) row["qgis_project_file"] = null;
                    var metadata = JsonNode.Parse(row.GetValueOrDefault("metadata") as string ?? "{}") as JsonObject ?? throw new InvalidDataException("Invalid workspace metadata.");
                    if (metadata.ContainsKey("project_file")) { metadata["project_file"] = projectFile; row["metadata"] = metadata.ToJsonString(); }
                }
                // Looks up the destination row with the same key; Schema guarantees a
                // single-column primary key, so at most one row matches.
                var prior = Read(connection, $"SELECT * FROM {Quote(table)} WHERE {Quote(Keys[table])}=$p0", [row[Keys[table]]], transaction).SingleOrDefault();
                // New keys are inserted. An existing activity event is left as it is, without
                // comparison.
                if (prior is null) Insert(connection, table, row, columns.ToArray(), transaction);
                else if (table != Activity)
                {
                    // Mapping validation is intentionally read-only; parse a remapped view without mutating destination JSON.
                    var comparablePrior = new Dictionary<string, object?>(prior, StringComparer.Ordinal);
                    // The prior row's path columns are remapped in a copy used only for
                    // comparison; stored values change only through the UPDATE statements below.
                    foreach (var column in MutableColumns.GetValueOrDefault(table) ?? [])
                    {
                        if (comparablePrior.TryGetValue(column, out var value)) comparablePrior[column] = MappedCell(value, pathMappings, JsonColumns.Contains(column));
                    }
                    // Integrity metadata and the explicit analysis writer compatibility column
                    // are not caller intent; stateful tables may add non-conflicting columns
                    // without erasing prior state.
                    IEnumerable<string> comparable = columns;
                    // For migrations only the identity and DDL checksum columns must agree; other
                    // migration columns may differ.
                    if (table == "emds_schema_migrations") comparable = insertColumns.Where(c => c is "migration_id" or "contract_name" or "contract_version" or "ddl_sha256");
                    if (table == "workspaces")
                    {
                        // The bound project file and locator history are handled
                        // explicitly above and below. Workspace revisions include both,
                        // but importer history changes them without representing caller
                        // intent. All other fields remain strict.
                        comparable = insertColumns.Where(c => c is not ("project_file" or "qgis_project_file" or "metadata"));
                        // Metadata is compared without its top-level portability and project_file
                        // keys, so relocation history and the rebound project file never count as
                        // a conflict. Any other difference throws.
                        var oldRevision = MetadataForComparison(comparablePrior.GetValueOrDefault("metadata"));
                        var newRevision = MetadataForComparison(row.GetValueOrDefault("metadata"));
                        if (!JsonNode.DeepEquals(oldRevision, newRevision)) throw new InvalidDataException("Conflicting workspace metadata.");
                    }
                    // Any compared column that differs throws and rolls back the whole import.
                    // Byte arrays compare by content and other values with Equals, so 1 read as an
                    // integer and 1.0 read as a real differ.
                    if (comparable.Any(c => !Equal(comparablePrior[c], row[c]))) throw new InvalidDataException($"Conflicting existing record in {table}: {row[Keys[table]]}.");
                    if (table == "workspaces")
                    {
                        // The existing workspace row receives every mutable workspace column the
                        // import carries, including project_file and metadata, whether or not the
                        // value changed.
                        var updates = insertColumns.Where(MutableColumns["workspaces"].Contains).ToArray();
                        Execute(connection, $"UPDATE workspaces SET {string.Join(",", updates.Select((c,n)=>Quote(c)+"=$p"+n))} WHERE workspace_id=$p{updates.Length}", updates.Select(c=>row[c]).Append(workspaceIdText).ToArray(), transaction);
                    }
                    else
                    {
                        // Other tables update only mutable columns whose stored value differs from
                        // the imported one. Both sides already matched after mapping, so this
                        // writes back exactly the values the path mapping rewrote.
                        var updates = columns.Where(c => (MutableColumns.GetValueOrDefault(table) ?? []).Contains(c) && !Equal(prior[c], row[c])).ToArray();
                        if (updates.Length > 0) Execute(connection, $"UPDATE {Quote(table)} SET {string.Join(",", updates.Select((c,n)=>Quote(c)+"=$p"+n))} WHERE {Quote(Keys[table])}=$p{updates.Length}", updates.Select(c=>row[c]).Append(row[Keys[table]]).ToArray(), transaction);
                    }
                }
            }
            // The count covers every snapshot row of the table, whether inserted, updated or
            // already present unchanged.
            counts[table] = allRows.Count;
        }
        // A mapping ambiguity can change only existing rows, not child-parent shape.
        // Any newly observed defect is package-invalid and therefore rolls back.
        if (ForeignKeyViolations(connection, transaction).Except(preexisting).Any())
            throw new InvalidDataException("Imported metadata violates foreign key integrity.");
        // Commit happens only after the foreign-key comparison. Any exception before it disposes
        // the transaction uncommitted, rolling back every row and table change.
        transaction.Commit();
        return counts;
    }

    // Collect the closed set of rows that belong to the workspace or are referenced by them.
    private static (Dictionary<string, List<Column>>, Dictionary<string, Dictionary<string, Dictionary<string, object?>>>) Scope(SqliteConnection connection, string workspaceId, SqliteTransaction? transaction = null)
    {
        // Returns the known-table schema and, per table, the selected rows keyed by primary key.
        // Merge rejects rows of another workspace and rewrites dangling result references in
        // memory only. Its boolean result drives the fixed-point loop.
        var schema = Schema(connection, transaction);
        if (!schema.ContainsKey("workspaces")) throw new InvalidDataException("Metadata catalog has no workspaces table.");
        // Every known table gets an entry, even when no row is selected, so callers can index any
        // schema table.
        var selected = schema.Keys.ToDictionary(t => t, _ => new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal), StringComparer.Ordinal);
        // Seeds every table that has a workspace_id column with the rows naming this workspace.
        foreach (var (table, columns) in schema)
            if (columns.Any(c => c.Name == "workspace_id")) Merge(table, Fetch(connection, table, "workspace_id", [workspaceId], transaction));
        if (!selected["workspaces"].ContainsKey(workspaceId)) throw new InvalidDataException("Workspace not found: " + workspaceId + ".");
        // Repeats until a full pass adds nothing. A pass can only add rows or retained lineage
        // records, so the loop ends once the reachable set is exhausted.
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (var (table, columns) in schema)
            {
                if (table is Activity) continue;
                var names = columns.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
                foreach (
                    var column in Owners.GetValueOrDefault(table) ?? [])
                {
                    var parent = Relations[column];
                    // Downward: children whose owner column holds an already selected parent key,
                    // such as every workflow_step_runs row whose run_id names a selected run.
                    if (names.Contains(column) && selected.ContainsKey(parent)) changed |= Merge(table, Fetch(connection, table, column, selected[parent].Keys, transaction));
                }
                foreach (var column in names.Where(Relations.ContainsKey))
                {
                    var parent = Relations[column];
                    // Upward: the non-empty string values of each reference column; null or
                    // non-string values are not followed.
                    var ids = selected[table].Values.Select(r => r[column] as string).Where(v => !string.IsNullOrEmpty(v)).Cast<string>().ToHashSet(StringComparer.Ordinal);
                    if (ids.Count == 0) continue;
                    if (!selected.ContainsKey(parent)) throw new InvalidDataException("Missing referenced table " + parent + ".");
                    changed |= Merge(parent, Fetch(connection, parent, Keys[parent], ids, transaction));
                    // Each referenced key must exist in its table; a task_id "t9" with no such
                    // task fails the scope instead of being dropped.
                    if (ids.Except(selected[parent].Keys).Any()) throw new InvalidDataException($"Missing referenced records: {table}.{column}.");
                }
            }
            // Exact checkpoint semantics require every ordered producer artifact;
            // the containing JSON array defines that inner closure.
            foreach (var checkpoint in selected.GetValueOrDefault("workflow_iteration_checkpoints", new())!.Values.ToArray())
            {
                var json = checkpoint.GetValueOrDefault("required_output_artifact_ids_json") as string;
                if (string.IsNullOrEmpty(json)) continue;
                // The checkpoint's JSON must be an array of strings; each named artifact is pulled
                // in and must exist. Null, empty text or an empty array skips the checkpoint.
                var ids = (JsonNode.Parse(json) as JsonArray ?? throw new InvalidDataException("Invalid checkpoint artifact references.")).Select(n => n?.GetValue<string>() ?? throw new InvalidDataException("Invalid artifact ID.")).ToArray();
                if (ids.Length == 0) continue;
                if (!selected.ContainsKey("workflow_artifacts")) throw new InvalidDataException("Missing checkpoint artifacts.");
                changed |= Merge("workflow_artifacts", Fetch(connection, "workflow_artifacts", "id", ids, transaction));
                if (ids.Except(selected["workflow_artifacts"].Keys).Any()) throw new InvalidDataException("Missing checkpoint artifact records.");
            }
            // A portable unresolved result must retain the action that proves
            // where the missing execution originated. Keep the visible step
            // summary free of re-imported opaque lineage records; preserve the
            // exact package contents in the explicit retention object instead.
            foreach (var step in selected.GetValueOrDefault("workflow_step_runs", new())!.Values.ToArray())
            {
                var outputJson = step.GetValueOrDefault("output_summary_json") as string;
                var output = JsonNode.Parse(outputJson ?? "{}") as JsonObject;
                // Only step runs that carry a portability_result_origin are checked. That object
                // is written by Merge when a step's result was missing. It needs a non-empty id
                // and a kind of execution, unresolved or execution_or_unresolved.
                if (output?["portability_result_origin"] is not { } retainedOrigin) continue;
                if (retainedOrigin is not JsonObject origin) throw new InvalidDataException("Invalid retained result origin.");
                var resultOriginId = origin["id"]?.GetValue<string>();
                var resultOriginKind = origin["kind"]?.GetValue<string>();
                if (string.IsNullOrEmpty(resultOriginId) || resultOriginKind is not ("execution" or "unresolved" or "execution_or_unresolved")) throw new InvalidDataException("Invalid retained result origin.");
                // lineage_records, when present, must be a JSON array.
                if (origin["lineage_records"] is not null and not JsonArray) throw new InvalidDataException("Invalid retained lineage records.");
                if (origin["lineage_records"] is JsonArray retainedLineage) foreach (var lineageNode in retainedLineage)
                {
                    var lineage = lineageNode as JsonObject ?? throw new InvalidDataException("Invalid retained lineage record.");
                    // Each retained lineage record must name this origin's result, this step and
                    // this step's run, so a record cannot be attached to a different execution.
                    if (string.IsNullOrEmpty(lineage["id"]?.GetValue<string>()) ||
                        lineage["result_id"]?.GetValue<string>() != resultOriginId ||
                        lineage["step_run_id"]?.GetValue<string>() != (string)step["id"]! ||
                        lineage["run_id"]?.GetValue<string>() != (string)step["run_id"]!) throw new InvalidDataException("Retained lineage does not match its originating execution.");
                    // Other references inside a retained record are followed like table columns.
                    // result_id is excluded because its result is the one known to be missing.
                    foreach (var p in lineage.Where(p => p.Key is not "result_id" && Relations.ContainsKey(p.Key)))
                    {
                        var id = p.Value?.GetValue<string>();
                        if (string.IsNullOrEmpty(id)) continue;
                        var parent = Relations[p.Key];
                        if (!selected.ContainsKey(parent)) throw new InvalidDataException("Missing retained lineage table " + parent + ".");
                        changed |= Merge(parent, Fetch(connection, parent, Keys[parent], [id], transaction));
                        if (!selected[parent].ContainsKey(id)) throw new InvalidDataException("Missing retained lineage record " + p.Key + ".");
                    }
                }
            }
        }
        // The activity feed is an indexed view, not the complete independent
        // chronology. It must not drag unrelated historical scope into a snapshot.
        if (selected.ContainsKey(Activity)) foreach (var link in ActivityLinks)
            if (selected.TryGetValue(link.Table, out var owners) && owners.Count > 0) Merge(Activity, Fetch(connection, Activity, link.Column, [.. owners.Keys], transaction).Where(Workspace).ToList());
        // All migration rows are copied regardless of workspace.
        if (selected.ContainsKey("emds_schema_migrations")) Merge("emds_schema_migrations", Read(connection, "SELECT * FROM emds_schema_migrations", null, transaction));
        // Model snapshot blobs are checked against the stored SHA-256 hex, ignoring case.
        // content_blob must always be present and match; canonical_blob is checked only when
        // canonical_sha256 is non-empty.
        foreach (var snapshot in selected.GetValueOrDefault("model_snapshots", new())!.Values)
            foreach (var pair in new[] { ("content_blob", "content_sha256"), ("canonical_blob", "canonical_sha256") })
            {
                var hash = snapshot.GetValueOrDefault(pair.Item2) as string; if (pair.Item1 is "canonical_blob" && string.IsNullOrEmpty(hash)) continue;
                if (snapshot.GetValueOrDefault(pair.Item1) is not byte[] bytes || hash is null || !string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Model snapshot checksum mismatch: {snapshot["id"]}.{pair.Item1}.");
            }
        return (schema, selected);

        // Adds rows to selected under their primary key and returns true when anything new was
        // stored. A duplicate key keeps the first row seen. A row with a non-empty workspace_id of
        // another workspace throws.
        bool Merge(string table, IEnumerable<Dictionary<string, object?>> rows)
        {
            var added = false;
            foreach (var row in rows)
            {
                if (row.TryGetValue("workspace_id", out var owner) && owner is string value && value.Length > 0 && value != workspaceId) throw new InvalidDataException("Cross-workspace reference in " + table + ".");
                if (table == "workflow_step_runs")
                {
                    var outcomeId = row.GetValueOrDefault("result_id") as string;
                    // The check queries the connection's results table, not the selected set. A
                    // step whose result is absent keeps the id only in output_summary_json as
                    // portability_result_origin, and its result_id becomes null.
                    if (outcomeId is { Length: > 0 } && !(schema.ContainsKey("results") && Read(connection, "SELECT result_id FROM results WHERE result_id=$p0", [outcomeId], transaction).Count > 0))
                    {
                        // A result outcome can belong to an older independently exported
                        // table shape. Preserve the resolved outcome when present, but
                        // never silently discard proof that an execution occurred.
                        if (!row.ContainsKey("output_summary_json")) throw new InvalidDataException("Cannot retain legacy result origin without step output summary.");
                        // The step table must have an output_summary_json column; null text there
                        // starts from {}.
                        var output = JsonNode.Parse(row.GetValueOrDefault("output_summary_json") as string ?? "{}") as JsonObject ?? throw new InvalidDataException("Invalid step output summary.");
                        output["portability_result_origin"] = new JsonObject { ["id"] = outcomeId, ["kind"] = "execution_or_unresolved" };
                        row["output_summary_json"] = output.ToJsonString();
                        row["result_id"] = null;
                    }
                }
                if (table == "result_lineage")
                {
                    var resultId = row.GetValueOrDefault("result_id") as string;
                    // A lineage row whose result is missing is never selected as a row. With
                    // lineage "l1", result "r5" and step "s1", s1 is fetched first, and its own
                    // Merge records origin id r5. Then l1 is appended to that origin's
                    // lineage_records.
                    if (resultId is { Length: > 0 } && !(schema.ContainsKey("results") && Read(connection, "SELECT result_id FROM results WHERE result_id=$p0", [resultId], transaction).Count > 0))
                    {
                        // The execution proof may come from an independent sparse
                        // snapshot whose result is absent. Retain the exact unresolved
                        // record on its producing execution instead of creating an unrelated result.
                        var stepId = row.GetValueOrDefault("step_run_id") as string;
                        // Unresolved lineage without a step, or without a step table, cannot be
                        // retained and is refused.
                        if (string.IsNullOrEmpty(stepId) || !selected.ContainsKey("workflow_step_runs")) throw new InvalidDataException("Unresolved lineage has no originating step.");
                        added |= Merge("workflow_step_runs", Fetch(connection, "workflow_step_runs", "id", [stepId], transaction));
                        if (!selected["workflow_step_runs"].TryGetValue(stepId, out var retainedStep)) throw new InvalidDataException("Missing originating step.");
                        var output = JsonNode.Parse(retainedStep.GetValueOrDefault("output_summary_json") as string ?? "{}") as JsonObject ?? throw new InvalidDataException("Invalid step output summary.");
                        var origin = output["portability_result_origin"] as JsonObject;
                        // The step's origin must name the same result; otherwise the lineage
                        // belongs to another execution and is refused.
                        if (origin?["id"]?.GetValue<string>() != resultId) throw new InvalidDataException("Unrelated unresolved result lineage.");
                        var retained = origin["lineage_records"] as JsonArray ?? new JsonArray();
                        origin["lineage_records"] = retained;
                        // A record already retained with the same id is skipped, which stops the
                        // fixed-point loop from appending it again on later passes.
                        if (retained.Any(r => r?["id"]?.GetValue<string>() == (string)row["id"]!)) continue;
                        // The whole row dictionary is serialized, so every column is retained,
                        // with blobs as base64 text.
                        retained.Add(JsonSerializer.SerializeToNode(row));
                        // The step dictionary held in selected is changed in place, so its
                        // rewritten summary is what gets inserted.
                        retainedStep["output_summary_json"] = output.ToJsonString();
                        added = true;
                        continue;
                    }
                }
                // Each row is keyed by its table's primary-key value, read as a string.
                var k = (string)row[Keys[table]]!;
                if (selected[table].TryAdd(k, row)) added = true;
            }
            return added;
        }
        // Activity rows pass when they name no workspace or this one. Rows of other workspaces are
        // filtered out here instead of making Merge throw.
        bool Workspace(Dictionary<string, object?> row) { var owner = row.GetValueOrDefault("workspace_id") as string; return owner is null || owner.Length == 0 || owner == workspaceId; }
    }

    /// <summary>
    /// Runs summary, and before_json and after_json where present, through ActivityRedaction.
    /// summary is always assigned, even when the row had none.
    /// </summary>
    private static void RedactEvent(Dictionary<string, object?> row)
    {
        row["summary"] = ActivityRedaction.RedactText(row.GetValueOrDefault("summary") as string);
        foreach (var column in new[] { "before_json", "after_json" })
            if (row.ContainsKey(column)) row[column] = ActivityRedaction.RedactJson(row[column] as string);
    }

    private sealed record Column(string Name, string Type, bool Required, int PrimaryKey);
    /// <summary>
    /// Reads column definitions for the known tables that exist, in Keys order. Fails unless each
    /// table has exactly its Keys column as sole primary key, every column name passes Quote, and
    /// every declared type is allowed.
    /// </summary>
    private static Dictionary<string, List<Column>> Schema(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        var tables = Read(connection, "SELECT name FROM sqlite_master WHERE type='table'", null, transaction).Select(r => (string)r["name"]).ToHashSet(StringComparer.Ordinal);
        var schema = Keys.Keys.Where(tables.Contains).ToDictionary(t => t, t => Columns(connection, t, transaction), StringComparer.Ordinal);
        foreach (var (table, columns) in schema)
        {
            // A composite key and a table without a declared key both fail this comparison.
            if (!columns.Where(c => c.PrimaryKey > 0).Select(c => c.Name).SequenceEqual([Keys[table]])) throw new InvalidDataException("Unexpected primary key in " + table + ".");
            foreach (var column in columns)
            {
                // Called only for its validation; an invalid column name throws here.
                Quote(column.Name);
                if (!Types.Contains(column.Type.ToUpperInvariant())) throw new InvalidDataException($"Unsupported column type in {table}.{column.Name}.");
            }
        }
        return schema;
    }
    private static List<Column> Columns(SqliteConnection connection, string table, SqliteTransaction? transaction) => Read(connection, "PRAGMA table_info(" + Quote(table) + ")", null, transaction).Select(r => new Column((string)r["name"], (string)r["type"], (long)r["notnull"] != 0, (int)(long)r["pk"])).ToList();
    private static IEnumerable<Dictionary<string, object?>> Fetch(SqliteConnection connection, string table, string column, IEnumerable<string> values, SqliteTransaction? transaction)
    {
        // Fetches rows whose column is in values, at most 400 parameters per statement; an empty
        // set issues no query. Each chunk is fully read before rows are yielded, so callers may
        // query again while iterating.
        foreach (var chunk in values.ToArray().Chunk(400)) foreach (var row in Read(connection, $"SELECT * FROM {Quote(table)} WHERE {Quote(column)} IN ({string.Join(",", chunk.Select((_, n) => "$p" + n))})", chunk.Cast<object>().ToArray(), transaction)) yield return row;
    }
    private static void CreateRetentionTable(SqliteConnection connection, string table, List<Column> columns, SqliteTransaction transaction)
    {
        // The Column record holds only names, declared types, PRIMARY KEY and NOT NULL, so
        // defaults and foreign keys are not reproduced.
        var definition = columns.Select(c => Quote(c.Name) + " " + c.Type + (c.PrimaryKey > 0 ? " PRIMARY KEY" : "") + (c.Required ? " NOT NULL" : ""));
        Execute(connection, $"CREATE TABLE {Quote(table)} ({string.Join(",", definition)})", null, transaction);
    }
    /// <summary>
    /// Binds values by position as $p0, $p1, ...; a column missing from the row binds NULL.
    /// </summary>
    private static void Insert(SqliteConnection connection, string table, Dictionary<string, object?> row, string[] columns, SqliteTransaction transaction) => Execute(connection, $"INSERT INTO {Quote(table)} ({string.Join(",", columns.Select(Quote))}) VALUES ({string.Join(",", columns.Select((_, n) => "$p" + n))})", columns.Select(c => row.GetValueOrDefault(c)).ToArray(), transaction);
    /// <summary>
    /// Maps a cell by exact whole-string match first; otherwise, for JSON columns, it remaps string
    /// leaves inside the parsed document. Non-string cells and blank strings come back unchanged.
    /// </summary>
    private static object? MappedCell(object? value, IReadOnlyDictionary<string, string> mappings, bool parseJson)
    {
        if (value is not string path) return value;
        if (mappings.TryGetValue(path, out var mapped)) return mapped;
        // Structured projections are often serialized inside owner-specific
        // columns. A recursive string replacement preserves arbitrary nested
        // keys while limiting the rewrite to declared mapped paths.
        if (!parseJson || string.IsNullOrWhiteSpace(path)) return value;
        // Text in a JSON column must parse as JSON, since JsonNode.Parse throws otherwise.
        var parsed = JsonNode.Parse(path);
        var original = parsed?.DeepClone();
        Remap(parsed, mappings);
        // The original text is returned unless something was replaced, so unmapped JSON keeps its
        // exact formatting. {"layers":["/old/a.gpkg"]} with mapping /old/a.gpkg to /new/a.gpkg
        // becomes {"layers":["/new/a.gpkg"]}.
        return !JsonNode.DeepEquals(parsed, original) ? parsed?.ToJsonString() : value;
    }
    /// <summary>
    /// Walks objects and arrays, replacing any string value that exactly matches a mapping key and
    /// recursing into everything else; substrings are never replaced.
    /// </summary>
    private static void Remap(JsonNode? node, IReadOnlyDictionary<string, string> mappings)
    {
        // Entries are copied to an array first because obj[key] is reassigned during the walk.
        // Excluded keys skip their whole subtree.
        if (node is JsonObject obj)
        {
            // Absolute provenance is not a relocatable dependency. Original values,
            // source paths, GIS environment and execution context are left untouched.
            foreach (var entry in obj.ToArray()) if (!entry.Key.StartsWith("original_", StringComparison.Ordinal) && entry.Key is not ("source_path" or "gis_environment" or "execution_context")) { if (entry.Value is JsonValue value && value.TryGetValue<string>(out var s) && mappings.TryGetValue(s, out var replacement)) obj[entry.Key] = replacement; else Remap(entry.Value, mappings); }
        }
        else if (node is JsonArray array) for (var i = 0; i < array.Count; i++) if (array[i] is JsonValue value && value.TryGetValue<string>(out var s) && mappings.TryGetValue(s, out var replacement)) array[i] = replacement; else Remap(array[i], mappings);
    }
    /// <summary>
    /// Parses metadata, treating null as {}, and drops only the top-level portability and
    /// project_file keys; nested keys with those names stay.
    /// </summary>
    private static JsonObject MetadataForComparison(object? value)
    {
        // Portable relocation may add its own bounded history. That machine
        // state is not caller intent and must not make the same workspace differ.
        var metadata = JsonNode.Parse(value as string ?? "{}") as JsonObject ?? throw new InvalidDataException("Invalid workspace metadata.");
        metadata.Remove("portability");
        metadata.Remove("project_file");
        return metadata;
    }
    /// <summary>
    /// Reads metadata.portability.revision_id; missing metadata or a missing key gives null.
    /// </summary>
    private static string? Revision(Dictionary<string, object?> row) => JsonNode.Parse(row.GetValueOrDefault("metadata") as string ?? "{}")?["portability"]?["revision_id"]?.GetValue<string>();
    /// <summary>
    /// Byte arrays compare by content; every other pair uses object.Equals, which also treats two
    /// nulls as equal.
    /// </summary>
    private static bool Equal(object? a, object? b) => a is byte[] left && b is byte[] right ? left.AsSpan().SequenceEqual(right) : Equals(a, b);
    private static void ValidateId(Guid id) { if (id == Guid.Empty) throw new ArgumentException("Workspace ID must not be empty."); }
    /// <summary>
    /// Paths are compared after full resolution and ignoring case, so "a.db" and "./A.DB" count as
    /// the same file.
    /// </summary>
    private static void DifferentPaths(string a, string b) { if (string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Metadata source must differ from destination."); }
    /// <summary>
    /// Validates, then wraps in double quotes. The pattern admits no quote character, so the result
    /// is always a single quoted identifier.
    /// </summary>
    private static string Quote(string name) { if (!Identifier.IsMatch(name)) throw new InvalidDataException("Invalid metadata identifier: " + name + "."); return "\"" + name + "\""; }
    /// <summary>
    /// Each violation row (table, rowid, parent, foreign-key index) is flattened into one string so
    /// sets taken before and after the import can be compared.
    /// </summary>
    private static HashSet<string> ForeignKeyViolations(SqliteConnection connection, SqliteTransaction transaction) => Read(connection, "PRAGMA foreign_key_check", null, transaction).Select(r => string.Join("|", r.Values)).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Pooling is off so disposing a connection releases the file at once. Commands time out after
    /// 5 seconds, and trusted_schema is turned off on every connection.
    /// </summary>
    private static SqliteConnection Open(string path, bool readOnly = false) { var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 5 }.ToString()); c.Open(); Execute(c, "PRAGMA trusted_schema=OFF"); return c; }
    /// <summary>
    /// Arguments are bound positionally as $p0, $p1, ...; null becomes DBNull.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, object?[]? args, SqliteTransaction? transaction) { var cmd = connection.CreateCommand(); cmd.Transaction=transaction; cmd.CommandText=sql; if(args!=null) for(var i=0;i<args.Length;i++) cmd.Parameters.AddWithValue("$p"+i,args[i]??DBNull.Value); return cmd; }
    private static void Execute(SqliteConnection connection, string sql, object?[]? args = null, SqliteTransaction? transaction = null) { using var c=Command(connection,sql,args,transaction); c.ExecuteNonQuery(); }
    /// <summary>
    /// Materializes every row into a dictionary keyed by column name, with NULL as null, so the
    /// reader is closed before the caller runs further commands.
    /// </summary>
    private static List<Dictionary<string,object?>> Read(SqliteConnection connection,string sql,object?[]?args=null,SqliteTransaction?transaction=null){ using var c=Command(connection,sql,args,transaction);using var r=c.ExecuteReader();var rows=new List<Dictionary<string,object?>>();while(r.Read()){var row=new Dictionary<string,object?>(StringComparer.Ordinal);for(var i=0;i<r.FieldCount;i++)row[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);rows.Add(row);}return rows; }
}
