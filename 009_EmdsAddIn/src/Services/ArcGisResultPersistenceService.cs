using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Emds.AddIn.Services.Provenance;
using NetWeaverNodeDisplay;
using Emds.Core.Domain;
using Emds.Data.Repositories;
using System.Data;
using System.Text.Json;

namespace Emds.AddIn.Services
{
    /// <summary>
    /// ArcGIS Pro implementation of <see cref="IResultPersistenceService"/>.
    /// Wraps our on-disk input FC with ArcGIS's GP tool pipeline to write a
    /// plain-attributes result FC the user can see in their map, then records
    /// the result in central EMDS.db.
    /// </summary>
    public sealed class ArcGisResultPersistenceService : IResultPersistenceService
    {
        private readonly IResultRepository _results;
        private readonly ITaskRepository _tasks;
        private readonly IWorkflowRunRecorder? _workflowRunRecorder;

        /// <summary>
        /// May be null; it is passed unchanged to the provenance step at the end of PersistAsync.
        /// </summary>
        public ArcGisResultPersistenceService(
            IResultRepository results,
            ITaskRepository tasks,
            IWorkflowRunRecorder? workflowRunRecorder = null)
        {
            _results = results;
            _tasks = tasks;
            _workflowRunRecorder = workflowRunRecorder;
        }

        /// <summary>
        /// Steps run in a fixed order: copy the FC, add fields, write scores, save edits, record
        /// the result, update the task, then provenance. A throw after the copy leaves the new FC
        /// in the geodatabase. Central DB rows are written only once the scores are stored.
        /// </summary>
        public async Task<ResultPersistenceOutcome> PersistAsync(
            ResultPersistenceRequest request, CancellationToken ct = default)
        {
            // Every request check runs before any geoprocessing, so a rejected request creates no
            // output FC.
            if (string.IsNullOrWhiteSpace(request.FgdbPath))
                throw new ArgumentException("FgdbPath is required.", nameof(request));
            if (!Directory.Exists(request.FgdbPath))
                throw new DirectoryNotFoundException(request.FgdbPath);
            if (string.IsNullOrWhiteSpace(request.InputFeatureClassName))
                throw new ArgumentException("InputFeatureClassName is required.", nameof(request));
            if (request.EngineOutput is null || request.EngineOutput.Rows.Count == 0)
                throw new InvalidOperationException("Engine produced no output rows; nothing to persist.");

            // Unique output FC name (engine kind + short suffix).
            var suffix = !string.IsNullOrWhiteSpace(request.OutputNameSuffix)
                ? SanitizeForField(request.OutputNameSuffix)
                : request.TaskId.ToString("N")[..8];
            // Example: EngineKind "NETWEAVER" with suffix "run 2" gives "netweaver_result_run_2".
            // Without a suffix, the first 8 hex digits of TaskId are used.
            var outputFcName = $"{request.EngineKind.ToLowerInvariant()}_result_{suffix}";
            var outputFcPath = Path.Combine(request.FgdbPath, outputFcName);
            var inputFcPath = Path.Combine(
                request.FgdbPath,
                StudyOverlayName.ToDatasetName(request.InputFeatureClassName));

            // 1) FeatureClassToFeatureClass — copies input geometry + attributes
            //    into the new FC.
            request.Progress?.Report($"Copying input feature class to {outputFcName}…");
            // MakeValueArray runs on the MCT through QueuedTask, while ExecuteToolAsync is awaited
            // outside it.
            var convertArgs = await QueuedTask.Run(() =>
                Geoprocessing.MakeValueArray(
                    inputFcPath,
                    request.FgdbPath,
                    outputFcName)).ConfigureAwait(true);

            var convertResult = await Geoprocessing.ExecuteToolAsync(
                "conversion.FeatureClassToFeatureClass",
                convertArgs,
                flags: GPExecuteToolFlags.AddToHistory).ConfigureAwait(true);
            if (convertResult.IsFailed)
            {
                throw new InvalidOperationException(
                    $"Could not copy input FC for result persistence: " +
                    string.Join("; ", convertResult.ErrorMessages.Select(m => m.Text)));
            }

            // 2) Determine which engine output columns don't already exist on
            //    the new FC and AddField each. (FeatureClassToFeatureClass
            //    should already preserve most attribute fields from input.)
            var (existingFieldNames, primaryScoreFieldAlreadyPresent) =
                await QueuedTask.Run(() =>
                {
                    // The geodatabase is opened after the copy, so the field list is what the tool
                    // actually produced. Name matching ignores case.
                    using var gdb = new Geodatabase(
                        new FileGeodatabaseConnectionPath(new Uri(request.FgdbPath)));
                    using var fc = gdb.OpenDataset<FeatureClass>(outputFcName);
                    var names = new HashSet<string>(
                        fc.GetDefinition().GetFields().Select(f => f.Name),
                        StringComparer.OrdinalIgnoreCase);
                    return (names, names.Contains(request.PrimaryScoreField));
                }).ConfigureAwait(true);

            // Resolve each engine output column to a sanitised FGDB field name
            // once, so AddField and the row-population path stay in sync.
            // Engine outputs have free-form column names ("a.r.1" — dots, hash
            // suffixes, mixed case); the FGDB only keeps letters/digits/underscore.
            var fgdbNameByColumn = new Dictionary<DataColumn, string>();
            foreach (DataColumn col in request.EngineOutput.Columns)
                fgdbNameByColumn[col] = SanitizeForField(col.ColumnName);

            var newColumns = new List<DataColumn>();
            foreach (DataColumn col in request.EngineOutput.Columns)
            {
                string fgdbName = fgdbNameByColumn[col];
                // Two kinds of column are skipped: those whose sanitised name is empty and those
                // already on the copy. Only newColumns are written below, so a skipped column
                // keeps its copied input value rather than the engine's.
                if (!string.IsNullOrEmpty(fgdbName) && !existingFieldNames.Contains(fgdbName))
                    newColumns.Add(col);
            }

            request.Progress?.Report($"Adding {newColumns.Count} score column(s) to result FC…");
            foreach (var col in newColumns)
            {
                string safeName = fgdbNameByColumn[col];
                // Field type comes from the DataTable column's CLR type. See MapFieldType.
                string fieldType = MapFieldType(col.DataType);
                var addArgs = await QueuedTask.Run(() =>
                    Geoprocessing.MakeValueArray(outputFcPath, safeName, fieldType))
                    .ConfigureAwait(true);
                var addResult = await Geoprocessing.ExecuteToolAsync(
                    "management.AddField", addArgs,
                    flags: GPExecuteToolFlags.AddToHistory).ConfigureAwait(true);
                if (addResult.IsFailed)
                {
                    throw new InvalidOperationException(
                        $"AddField '{safeName}' (from DataTable column '{col.ColumnName}') failed: " +
                        string.Join("; ", addResult.ErrorMessages.Select(m => m.Text)));
                }
            }

            // 3) Populate the new score column(s) row-by-row via an EditOperation
            //    on the result FC.
            //
            // Empty cells are written as null. For NetWeaver output the engine's
            // no-data value is coerced to null as well, so unreachable cells stay
            // distinguishable from real scores.
            bool coerceNoData = string.Equals(request.EngineKind, "NETWEAVER", StringComparison.OrdinalIgnoreCase);

            request.Progress?.Report($"Writing {request.EngineOutput.Rows.Count} rows of scores…");
            await QueuedTask.Run(() =>
            {
                using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(request.FgdbPath)));
                using var fc = gdb.OpenDataset<FeatureClass>(outputFcName);

                var op = new EditOperation
                {
                    Name = $"Populate {request.EngineKind} result scores",
                    ShowProgressor = false,
                    SelectNewFeatures = false,
                };
                op.Callback(context =>
                {
                    // Features and engine rows are paired by position: the n-th feature from this
                    // unfiltered search gets DataTable row n. The loop stops when either side runs
                    // out. Surplus features get no score values written, and surplus rows are
                    // dropped.
                    using var rowCursor = fc.Search(null, false);
                    int idx = 0;
                    while (rowCursor.MoveNext() && idx < request.EngineOutput.Rows.Count)
                    {
                        using var featureRow = rowCursor.Current;
                        // A null row is skipped without consuming an engine row.
                        if (featureRow is null) continue;
                        var dataRow = request.EngineOutput.Rows[idx++];
                        // This stays false only when newColumns is empty, and then no row is
                        // stored.
                        bool changed = false;
                        foreach (var col in newColumns)
                        {
                            string safeName = fgdbNameByColumn[col];
                            object? v = dataRow[col];
                            featureRow[safeName] = coerceNoData
                                ? TruthValueScheme.NullIfNoData(v)
                                : (v is null or DBNull ? null : v);
                            changed = true;
                        }
                        if (changed)
                        {
                            // Invalidate comes before Store so the edit is reflected in the map.
                            context.Invalidate(featureRow);
                            featureRow.Store();
                        }
                    }
                }, fc);

                // Execute returns false on failure. The FC and its added fields stay in place when
                // this throws.
                if (!op.Execute())
                    throw new InvalidOperationException($"EditOperation failed to populate scores: {op.ErrorMessage}");
            }).ConfigureAwait(true);

            // 3b) Save project edits so the new FC is immediately visible in
            //     the catalog. Best-effort; a failure here shouldn't abort persist.
            request.Progress?.Report("Saving project edits…");
            // Save failures are swallowed, so the result is still recorded even if edits remain
            // unsaved.
            try
            {
                var project = Project.Current;
                if (project is not null)
                    await project.SaveEditsAsync().ConfigureAwait(true);
            }
            catch (Exception) { /* don't abort persist on save failure */ }

            // 4) Result metadata in central EMDS.db.
            request.Progress?.Report("Recording result in central DB…");
            // Recorded only after the FC is fully populated, so a DB row never points at a
            // half-written table.
            var result = new Result
            {
                TaskId = request.TaskId,
                AnalysisId = request.AnalysisId,
                StudyId = request.StudyId,
                WorkspaceId = request.WorkspaceId,
                LayerName = $"{request.TaskName} ({request.EngineKind} results)",
                TableName = outputFcName,
                Metadata = SerializeMetadata(request),
            };
            await _results.CreateAsync(result, ct).ConfigureAwait(true);

            // Point the Task's OutputLayerName at the new FC.
            var task = await _tasks.GetAsync(request.TaskId, ct).ConfigureAwait(true);
            // A missing task is not an error; the result row is already written.
            if (task is not null)
            {
                task.OutputLayerName = outputFcName;
                await _tasks.UpdateAsync(task, ct).ConfigureAwait(true);
            }

            await ResultPersistenceProvenance.CompleteStepAndLinkAsync(
                _workflowRunRecorder, request, result.ResultId, ct).ConfigureAwait(true);

            // The score field is returned in sanitised form, matching the FGDB field name created
            // above.
            return new ResultPersistenceOutcome(
                result,
                outputFcPath,
                outputFcName,
                result.LayerName,
                SanitizeForField(request.PrimaryScoreField));
        }

        /// <summary>
        /// Optional keys are added only when they hold a value. Provenance keys are added last.
        /// </summary>
        internal static string SerializeMetadata(ResultPersistenceRequest request)
        {
            // Keep the JSON small but enough to reconstruct what the user
            // chose for this run. Engine-specific keys keep dispatch legible.
            var payload = new Dictionary<string, object?>
            {
                ["primary_score_field"] = request.PrimaryScoreField,
                ["row_count"] = request.EngineOutput.Rows.Count,
                ["column_count"] = request.EngineOutput.Columns.Count,
                ["engine_kind"] = request.EngineKind,
                ["created_utc"] = DateTime.UtcNow,
            };
            if (!string.IsNullOrWhiteSpace(request.ModelPath))
                payload["model_path"] = request.ModelPath;
            if (!string.IsNullOrWhiteSpace(request.DisplayField))
                payload["display_field"] = request.DisplayField;
            if (!string.IsNullOrWhiteSpace(request.PrimaryKey))
                payload["primary_key"] = request.PrimaryKey;
            if (request.FieldMappings is { Count: > 0 })
                payload["field_mappings"] = request.FieldMappings;
            if (request.TopicColumns is { Count: > 0 })
                payload["topic_columns"] = request.TopicColumns;
            if (request.TopicDissatisfactionColumns is { Count: > 0 })
                payload["topic_dissatisfaction_columns"] = request.TopicDissatisfactionColumns;
            ResultPersistenceProvenance.AddMetadata(payload, request);

            return JsonSerializer.Serialize(payload);
        }

        /// <summary>
        /// ESRI geodatabase field names must start with a letter, contain only
        /// letters/digits/underscore, and be ≤64 chars. Engine output column
        /// names often violate at least one rule (e.g. starts with a digit,
        /// contains dots, mixed case) — sanitiser is best-effort. Empty input
        /// returns empty string so the caller can fall back to a default.
        /// </summary>
        public static string SanitizeForField(string raw)
        {
            // Whitespace-only input returns empty, and callers must treat that as "no name".
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var sb = new System.Text.StringBuilder(raw.Length);
            // Trimming first means surrounding spaces never turn into leading or trailing
            // underscores.
            foreach (char ch in raw.Trim())
            {
                // IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. Case is
                // kept as is.
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else sb.Append('_');
            }
            var sanitised = sb.ToString();
            // Example: "1st score" becomes "1st_score" and then "_1st_score"; "a.r.1" becomes
            // "a_r_1".
            if (sanitised.Length > 0 && char.IsDigit(sanitised[0]))
                sanitised = "_" + sanitised;
            // Truncation happens after the underscore prefix, so the prefix counts toward the 64
            // characters.
            if (sanitised.Length > 64)
                sanitised = sanitised[..64];
            return sanitised;
        }

        /// <summary>
        /// Int64 and the unsigned 32/64-bit types map to DOUBLE because LONG is 32-bit. Integers
        /// above 2^53 lose precision. Any type not listed becomes TEXT.
        /// </summary>
        private static string MapFieldType(Type t) => Type.GetTypeCode(t) switch
        {
            TypeCode.Int16 => "SHORT",
            TypeCode.Int32 or TypeCode.UInt16 => "LONG",
            TypeCode.Int64 or TypeCode.UInt32 or TypeCode.UInt64 => "DOUBLE",
            TypeCode.Single => "FLOAT",
            TypeCode.Double or TypeCode.Decimal => "DOUBLE",
            TypeCode.DateTime => "DATE",
            TypeCode.Boolean => "SHORT",
            _ => "TEXT",
        };
    }
}
