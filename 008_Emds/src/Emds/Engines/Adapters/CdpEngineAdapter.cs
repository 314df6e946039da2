/*
 * Wraps the WdObjectLibrary engine to list a model's lowest-level criteria, run a model against a
 * DataTable, or open a session that keeps the loaded library. Each public entry point checks its
 * arguments and the model file on the calling thread, then does the engine work inside Task.Run. A
 * run loads the model and builds a case-insensitive criterion-name to HBlockID lookup. It requires
 * every leaf criterion to be mapped, then builds a parameter list from the mapped criteria,
 * display field, primary key and engine and result options. It pushes that list with
 * UpdateEmdsParameters, then executes and checks the output. Each call creates its own library
 * instance.
 */
using System.Data;
using CDPNet;
using Emds.Engines.Contracts;
using Emds.Engines.Schema;
using WDObjNet;

namespace Emds.Engines.Adapters;

/// <summary>
/// CDP section identifiers passed with the engine and result options.
/// </summary>
file static class CdpSecIds
{
    /// <summary>
    /// Passed as the section argument of the two engine-option parameters in the run paths.
    /// </summary>
    public const int Data = 2;
    /// <summary>
    /// Passed with the result-option parameters, in the second or third constructor position
    /// depending on the option.
    /// </summary>
    public const int Default = -99;
}

public sealed class CdpEngineAdapter : ICdpEngine
{
    public Task<IReadOnlyList<CdpLeafCriterion>> ListLeafCriteriaAsync(
        string modelCdpxPath, CancellationToken ct = default)
    {
        // These checks run before the task is created, so a bad path throws from the call itself
        // rather than surfacing through the returned task.
        if (string.IsNullOrWhiteSpace(modelCdpxPath))
            throw new ArgumentException("Model path is required.", nameof(modelCdpxPath));
        if (!File.Exists(modelCdpxPath))
            throw new FileNotFoundException("CDP model file not found: " + modelCdpxPath, modelCdpxPath);

        return Task.Run<IReadOnlyList<CdpLeafCriterion>>(() =>
        {
            // Task.Run skips a delegate whose token is already cancelled; this catches
            // cancellation requested between scheduling and start.
            ct.ThrowIfCancellationRequested();
            var lib = new WdObjectLibrary(modelCdpxPath);
            // When Error is null the appended text is empty, so the message ends after the model
            // path.
            if (!lib.IsModelLoaded)
                throw new InvalidOperationException(
                    $"CDP engine could not load model '{modelCdpxPath}'. " +
                    lib.Error?.ErrorDescription);

            DataTable dt = lib.RetrieveLowestCriteria();
            // The sequence is materialised here, so any conversion failure in ReadLeafCriteria
            // faults this task.
            return ReadLeafCriteria(dt).OrderBy(c => c.HBlockId).ToList();
        }, ct);
    }

    /// <summary>
    /// Reads CDPX leaf-criterion prose from a RetrieveLowestCriteria() DataTable.
    /// The column names are probed from a list of candidates.
    /// Description and Notes are mapped independently; when the row carries an
    /// external id (XID), it is prepended to the notes.
    /// </summary>
    public static IEnumerable<CdpLeafCriterion> ReadLeafCriteria(DataTable? dt)
    {
        // As an iterator, none of these checks run until the caller enumerates the result.
        if (dt is null) yield break;
        // Without HBlockID the table is treated as having no criteria: the sequence is empty and
        // no error is raised.
        if (!dt.Columns.Contains("HBlockID")) yield break;

        // The first candidate present wins, so a table with both "Name" and "Topic" reads names
        // from "Name"; with none of them the result is empty.
        string? nameCol = new[]
        {
            "ModelFieldName", "Name", "Topic", "Criterion",
        }.FirstOrDefault(dt.Columns.Contains);
        if (nameCol is null) yield break;

        string[] descCandidates = { "Description", "Desc", "Help", "Tooltip" };
        string[] notesCandidates = { "Notes", "Note", "Comment", "Comments", "Documentation" };

        // Description and notes columns are optional; a missing column gives an empty string for
        // every row.
        string? descCol = descCandidates.FirstOrDefault(dt.Columns.Contains);
        string? notesCol = notesCandidates.FirstOrDefault(dt.Columns.Contains);
        string? xidCol = dt.Columns.Contains("XID") ? "XID" : null;
        foreach (DataRow row in dt.Rows)
        {
            // Rows lacking a name or an HBlockID are skipped instead of producing a criterion with
            // no id.
            if (row.IsNull(nameCol) || row.IsNull("HBlockID")) continue;
            string name = Convert.ToString(row[nameCol])!;
            // Only empty names are skipped; whitespace-only names still produce a criterion.
            if (string.IsNullOrEmpty(name)) continue;
            string desc = descCol is not null && !row.IsNull(descCol)
                ? Convert.ToString(row[descCol]) ?? string.Empty
                : string.Empty;
            string notes = notesCol is not null && !row.IsNull(notesCol)
                ? Convert.ToString(row[notesCol]) ?? string.Empty
                : string.Empty;
            string xid = xidCol is not null && !row.IsNull(xidCol)
                ? Convert.ToString(row[xidCol])?.Trim() ?? string.Empty
                : string.Empty;
            // Notes are trimmed only when an XID is present. For example XID " A7 " with notes "
            // see map " gives "XID: A7; see map", and empty notes give "XID: A7".
            if (xid.Length > 0)
            {
                string notesTail = notes.Trim();
                notes = notesTail.Length > 0 ? "XID: " + xid + "; " + notesTail : "XID: " + xid;
            }
            // Convert.ToInt32 throws here, during enumeration, if an HBlockID value cannot be
            // converted.
            yield return new CdpLeafCriterion(Convert.ToInt32(row["HBlockID"]), name, desc, notes);
        }
    }

    /// <summary>
    /// Delegates to the main overload with CdpValidationSettings.LegacyDefaults as the validation
    /// settings.
    /// </summary>
    public Task<CdpRunResult> RunAsync(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        string outputColumnPrefix = "",
        CancellationToken ct = default)
        => RunAsync(modelCdpxPath, inputTable, fieldMappings, primaryKey, displayField,
            CdpValidationSettings.LegacyDefaults, outputColumnPrefix, ct);

    public Task<CdpRunResult> RunAsync(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        CdpValidationSettings validationSettings,
        string outputColumnPrefix = "",
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelCdpxPath))
            throw new ArgumentException("Model path is required.", nameof(modelCdpxPath));
        ArgumentNullException.ThrowIfNull(inputTable);
        ArgumentNullException.ThrowIfNull(fieldMappings);
        ArgumentNullException.ThrowIfNull(validationSettings);
        if (!File.Exists(modelCdpxPath))
            throw new FileNotFoundException("CDP model file not found: " + modelCdpxPath, modelCdpxPath);

        // A null prefix is normalised to empty, which later disables renaming of the
        // PriorityScores column.
        return Task.Run<CdpRunResult>(() =>
            RunCore(modelCdpxPath, inputTable, fieldMappings, primaryKey, displayField,
                validationSettings, outputColumnPrefix ?? string.Empty, ct), ct);
    }

    /// <summary>
    /// Opens a model, executes it against the input table, and keeps the loaded
    /// library and its hierarchy resident in an analysis session.
    /// </summary>
    public Task<ICdpAnalysisSession> CreateSessionAsync(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelCdpxPath))
            throw new ArgumentException("Model path is required.", nameof(modelCdpxPath));
        ArgumentNullException.ThrowIfNull(inputTable);
        ArgumentNullException.ThrowIfNull(fieldMappings);
        if (!File.Exists(modelCdpxPath))
            throw new FileNotFoundException("CDP model file not found: " + modelCdpxPath, modelCdpxPath);

        return Task.Run<ICdpAnalysisSession>(() =>
        {
            ct.ThrowIfCancellationRequested();
            // This path executes the raw input table; unlike RunCore it applies no
            // CdpInputValidation step.
            WdObjectLibrary lib = LoadAndExecute(
                modelCdpxPath, inputTable, fieldMappings, primaryKey, displayField, ct);

            IReadOnlyList<CdpHierarchyLevel> levels = ReadLevels(lib);
            // Criteria come from the name lookup, so description and notes are empty. Names
            // differing only in case collapse into one entry.
            List<CdpLeafCriterion> criteria = LoadHBlockLookup(lib)
                .Select(kv => new CdpLeafCriterion(kv.Value, kv.Key, "", ""))
                .OrderBy(c => c.HBlockId)
                .ToList();
            // The session receives the still-loaded library, which this method does not dispose.
            return new CdpAnalysisSession(lib, levels, criteria);
        }, ct);
    }

    /// <summary>Reads the hierarchy levels from RetrieveLevels(), probing candidate
    /// id and name columns.</summary>
    private static IReadOnlyList<CdpHierarchyLevel> ReadLevels(WdObjectLibrary lib)
    {
        DataTable dt = lib.RetrieveLevels();
        var levels = new List<CdpHierarchyLevel>();
        // A null or empty levels table yields an empty list rather than an error.
        if (dt == null || dt.Rows.Count == 0) return levels;

        string? idCol = new[] { "LevelID", "Level", "ID", "Id" }.FirstOrDefault(dt.Columns.Contains);
        string? nameCol = new[] { "Name", "DisplayName", "LevelName", "Description" }
            .FirstOrDefault(dt.Columns.Contains);
        // Stands in for the id when the id column is absent or null. It advances for every row,
        // skipped ones included, so without an id column the ids are 0, 1, 2 and so on.
        int fallback = 0;
        foreach (DataRow row in dt.Rows)
        {
            // An id that fails conversion drops only that row; the remaining levels are still
            // returned.
            try
            {
                int id = idCol is not null && !row.IsNull(idCol) ? Convert.ToInt32(row[idCol]) : fallback;
                string name = nameCol is not null && !row.IsNull(nameCol)
                    ? Convert.ToString(row[nameCol]) ?? $"Level {id}" : $"Level {id}";
                levels.Add(new CdpHierarchyLevel(id, name));
            }
            catch
            {
                // Skip unreadable rows rather than failing the whole listing.
            }
            fallback++;
        }
        return levels;
    }

    // ------------------------------------------------------------------ engine-run helpers

    /// <summary>Loads the model, builds the parameter map, and executes against the input
    /// table.</summary>
    private static WdObjectLibrary LoadAndExecute(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var lib = new WdObjectLibrary(modelCdpxPath);
        if (!lib.IsModelLoaded)
            throw new InvalidOperationException(
                $"CDP engine could not load model '{modelCdpxPath}'. " +
                lib.Error?.ErrorDescription);

        // Mapping coverage is checked before any parameter is built, so an unmapped leaf criterion
        // stops the run before the engine is configured.
        Dictionary<string, int> hblockLookup = LoadHBlockLookup(lib);
        ValidateMappingCoversModel(hblockLookup, inputTable, fieldMappings);

        var parameters = new List<EMDSParameter_CDP>();
        // Ids are assigned in one sequence across criteria, the display field and the primary key.
        // With two usable mappings they get 0 and 1, the display field 2 and the key 3.
        int paramId = 0;
        foreach ((string inputName, string modelName) in fieldMappings)
        {
            // Only include mappings whose model criterion is known and whose source
            // column actually exists on the input DataTable.
            if (!hblockLookup.TryGetValue(modelName, out int hblockId)) continue;
            // Mappings to unknown criteria or to absent columns are dropped silently here.
            // Validation above already throws for an absent column on a known criterion.
            if (!inputTable.Columns.Contains(inputName)) continue;
            parameters.Add(new EMDSParameter_CDP(paramId++, inputName, modelName, hblockId));
        }
        if (!string.IsNullOrWhiteSpace(displayField) && inputTable.Columns.Contains(displayField))
        {
            // The display field is added with HBlockID 0 and marked as both input and output, so
            // it passes through to the engine output.
            parameters.Add(new EMDSParameter_CDP(paramId++, displayField, displayField, 0, false, true)
            {
                ColumnName = displayField,
                IsInput = true,
                IsOutput = true,
            });
        }
        if (!string.IsNullOrWhiteSpace(primaryKey) && inputTable.Columns.Contains(primaryKey))
        {
            // The primary key is likewise passed through as input and output, with isPrimaryKey
            // set.
            parameters.Add(new EMDSParameter_CDP(paramId++, primaryKey, primaryKey, 0, isPrimaryKey: true)
            {
                IsInput = true,
                IsOutput = true,
            });
        }

        // The engine and result options are always appended after the column parameters, whatever
        // mappings were supplied.
        parameters.Add(new EMDSParameter_CDP(cdppt_engoptions.PTENG_ADD2DTMTD, true, CdpSecIds.Data));
        parameters.Add(new EMDSParameter_CDP(cdppt_engoptions.PTENG_NOSUMSCR, true, CdpSecIds.Data));
        parameters.Add(new EMDSParameter_CDP(cdppt_resoptions.PTRES_CRITVALUES, CdpSecIds.Default, 1));
        parameters.Add(new EMDSParameter_CDP(cdppt_resoptions.PTRES_TREEVALUES, 0, CdpSecIds.Default));

        DataTable leafRows = lib.RetrieveLowestCriteria();
        if (leafRows is not null && leafRows.Rows.Count > 0 && leafRows.Columns.Contains("HBlockID"))
        {
            // Only the first row of the lowest-criteria table supplies the HBlockID for
            // PTRES_LOWEST; the option is omitted when that table is empty or lacks HBlockID.
            int firstLeafHBlockId = Convert.ToInt32(leafRows.Rows[0]["HBlockID"]);
            parameters.Add(new EMDSParameter_CDP(
                cdppt_resoptions.PTRES_LOWEST, CdpSecIds.Default, firstLeafHBlockId));
        }

        ct.ThrowIfCancellationRequested();
        // A false return is turned into an exception carrying the engine's error description, if
        // any.
        if (!lib.UpdateEmdsParameters(parameters))
            throw new InvalidOperationException("UpdateEmdsParameters failed: " + lib.Error?.ErrorDescription);

        ct.ThrowIfCancellationRequested();
        // The output table is discarded; only the library, now holding the executed state, is
        // returned.
        ExecuteAndValidate(lib, inputTable);
        return lib;
    }

    private static CdpRunResult RunCore(
        string modelCdpxPath,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings,
        string primaryKey,
        string displayField,
        CdpValidationSettings validationSettings,
        string outputColumnPrefix,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var lib = new WdObjectLibrary(modelCdpxPath);
        if (!lib.IsModelLoaded)
            throw new InvalidOperationException(
                $"CDP engine could not load model '{modelCdpxPath}'. " +
                lib.Error?.ErrorDescription);

        Dictionary<string, int> hblockLookup = LoadHBlockLookup(lib);
        ValidateMappingCoversModel(hblockLookup, inputTable, fieldMappings);

        // Validation runs against the model's lowest criteria and returns the table that is
        // actually executed, along with the counts reported in the metadata.
        CdpValidationResult validation = CdpInputValidation.Apply(
            inputTable, lib.RetrieveLowestCriteria(), fieldMappings, validationSettings);
        DataTable run = validation.ValidatedInput;

        var parameters = new List<EMDSParameter_CDP>();
        int paramId = 0;
        foreach ((string inputName, string modelName) in fieldMappings)
        {
            if (!hblockLookup.TryGetValue(modelName, out int hblockId)) continue;
            // Columns are checked against the validated table, since that is what the engine
            // receives.
            if (!run.Columns.Contains(inputName)) continue;
            parameters.Add(new EMDSParameter_CDP(paramId++, inputName, modelName, hblockId));
        }
        if (!string.IsNullOrWhiteSpace(displayField) && run.Columns.Contains(displayField))
        {
            parameters.Add(new EMDSParameter_CDP(paramId++, displayField, displayField, 0, false, true)
            {
                ColumnName = displayField,
                IsInput = true,
                IsOutput = true,
            });
        }
        if (!string.IsNullOrWhiteSpace(primaryKey) && run.Columns.Contains(primaryKey))
        {
            parameters.Add(new EMDSParameter_CDP(paramId++, primaryKey, primaryKey, 0, isPrimaryKey: true)
            {
                IsInput = true,
                IsOutput = true,
            });
        }

        parameters.Add(new EMDSParameter_CDP(cdppt_engoptions.PTENG_ADD2DTMTD, true, CdpSecIds.Data));
        parameters.Add(new EMDSParameter_CDP(cdppt_engoptions.PTENG_NOSUMSCR, true, CdpSecIds.Data));
        parameters.Add(new EMDSParameter_CDP(cdppt_resoptions.PTRES_CRITVALUES, CdpSecIds.Default, 1));
        parameters.Add(new EMDSParameter_CDP(cdppt_resoptions.PTRES_TREEVALUES, 0, CdpSecIds.Default));

        DataTable leafRows = lib.RetrieveLowestCriteria();
        if (leafRows is not null && leafRows.Rows.Count > 0 && leafRows.Columns.Contains("HBlockID"))
        {
            int firstLeafHBlockId = Convert.ToInt32(leafRows.Rows[0]["HBlockID"]);
            parameters.Add(new EMDSParameter_CDP(
                cdppt_resoptions.PTRES_LOWEST, CdpSecIds.Default, firstLeafHBlockId));
        }

        ct.ThrowIfCancellationRequested();
        if (!lib.UpdateEmdsParameters(parameters))
            throw new InvalidOperationException("UpdateEmdsParameters failed: " + lib.Error?.ErrorDescription);

        ct.ThrowIfCancellationRequested();
        // Execution uses the validated table, not the caller's original input.
        DataTable output = ExecuteAndValidate(lib, run);

        // The rename happens only with a non-empty prefix and only if the engine produced a column
        // named exactly "PriorityScores".
        if (!string.IsNullOrEmpty(outputColumnPrefix) && output.Columns.Contains("PriorityScores"))
        {
            output.Columns["PriorityScores"]!.ColumnName =
                EngineFieldNaming.CdpPriorityScoreField(outputColumnPrefix);
        }

        var meta = new Dictionary<string, string>
        {
            ["model_path"] = modelCdpxPath,
            ["model_name"] = Path.GetFileNameWithoutExtension(modelCdpxPath),
            ["hierarchy_name"] = lib.HierarchyName ?? string.Empty,
            ["hierarchy_note"] = lib.HierarchyNote ?? string.Empty,
            ["engine_version"] = lib.GetWdObjVersion(),
            ["record_count"] = inputTable.Rows.Count.ToString(),
            ["fields_count"] = output.Columns.Count.ToString(),
            ["mapped_fields"] = parameters
                .Where(p => p.ParemType == cdpparamtypes.PT_CRITICAL)
                .Count()
                .ToString(),
            ["unrated_count"] = CountNullsInPriorityScores(output).ToString(),
            ["validation_unrated"] = ((int)validationSettings.Unrated).ToString(),
            ["validation_unknown"] = ((int)validationSettings.Unknown).ToString(),
            ["validation_off_scale"] = ((int)validationSettings.OffScale).ToString(),
            ["validation_unrated_count"] = validation.UnratedCount.ToString(),
            ["validation_unknown_count"] = validation.UnknownCount.ToString(),
            ["validation_off_scale_count"] = validation.OffScaleCount.ToString(),
        };
        return new CdpRunResult(output, meta);
    }

    private static DataTable ExecuteAndValidate(WdObjectLibrary lib, DataTable inputTable)
    {
        DataTable result = lib.ExecuteAgainstDataTable(inputTable);
        // A null table from the engine is always fatal, with the engine's error description
        // appended when available.
        if (result is null)
            throw new InvalidOperationException(
                "CDP execution returned null. " + lib.Error?.ErrorDescription);
        // An empty result is accepted only when the input was also empty; otherwise it is reported
        // as a failure.
        if (result.Rows.Count == 0 && inputTable.Rows.Count > 0)
        {
            // The engine's description is used only when its error number is non-zero; otherwise a
            // fixed reason is given.
            string reason = lib.Error is { ErrorNumber: not 0 } err
                ? err.ErrorDescription
                : "the engine returned no scored rows";
            throw new InvalidOperationException(
                "CDP execution produced no results: " + reason);
        }
        return result;
    }

    /// <summary>
    /// Throws when a lowest-level criterion of the model has no mapping, or when a
    /// mapping references a column the input table does not carry.
    /// </summary>
    public static void ValidateMappingCoversModel(
        Dictionary<string, int> modelFieldToHBlock,
        DataTable inputTable,
        IReadOnlyDictionary<string, string> fieldMappings)
    {
        // A model with no readable leaf criteria disables these checks entirely, so any mapping
        // passes.
        if (modelFieldToHBlock.Count == 0) return;

        // Case-insensitive to match the lookup from LoadHBlockLookup, so "slope" counts as mapping
        // "Slope".
        var mappedModelFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var orphanedDataColumns = new List<string>();
        foreach ((string inputName, string modelName) in fieldMappings)
        {
            // Mappings with a blank or unknown model name are ignored rather than reported.
            if (string.IsNullOrWhiteSpace(modelName)) continue;
            if (!modelFieldToHBlock.ContainsKey(modelName)) continue;
            mappedModelFields.Add(modelName);
            // For example, model leaves Slope and Access, mappings slope_pct to Slope and road to
            // Access, and no "road" column: nothing is unmapped, but "'Access' -> 'road'" is
            // orphaned and the method throws.
            if (!inputTable.Columns.Contains(inputName))
                orphanedDataColumns.Add($"'{modelName}' -> '{inputName}'");
        }

        List<string> unmapped = modelFieldToHBlock.Keys
            .Where(name => !mappedModelFields.Contains(name))
            .ToList();

        if (unmapped.Count == 0 && orphanedDataColumns.Count == 0)
            return;

        var problems = new List<string>();
        if (unmapped.Count > 0)
            problems.Add(
                "the following lowest-level criteria have no data column mapped: "
                + string.Join(", ", unmapped.Select(name => $"'{name}'")));
        if (orphanedDataColumns.Count > 0)
            problems.Add(
                "the following mappings reference columns missing from the input table: "
                + string.Join(", ", orphanedDataColumns));

        // Both kinds of problem are reported together, joined by "; ", in one exception.
        throw new InvalidOperationException(
            $"CDP mapping is incomplete - {string.Join("; ", problems)}. "
            + "Every lowest-level criterion must be mapped to an existing input column.");
    }

    private static Dictionary<string, int> LoadHBlockLookup(WdObjectLibrary lib)
    {
        // Name lookups are case-insensitive. With duplicate names the last row's HBlockID wins.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        DataTable? dt = lib.RetrieveLowestCriteria();
        // A missing table, HBlockID column or name column returns an empty lookup, which turns
        // mapping validation into a no-op.
        if (dt is null) return result;
        if (!dt.Columns.Contains("HBlockID")) return result;

        string? nameCol =
            new[] { "ModelFieldName", "Name", "Topic", "Criterion" }.FirstOrDefault(dt.Columns.Contains);
        if (nameCol is null) return result;

        foreach (DataRow row in dt.Rows)
        {
            // Rows with a null name or HBlockID are left out of the lookup.
            if (row.IsNull(nameCol) || row.IsNull("HBlockID")) continue;
            string? name = Convert.ToString(row[nameCol]);
            if (string.IsNullOrEmpty(name)) continue;
            result[name] = Convert.ToInt32(row["HBlockID"]);
        }
        return result;
    }

    private static int CountNullsInPriorityScores(DataTable output)
    {
        System.Data.DataColumn? priorityCol = output.Columns.Cast<DataColumn>()
            .FirstOrDefault(c => c.ColumnName.EndsWith("priority_scores",
                    StringComparison.OrdinalIgnoreCase)
                || c.ColumnName.StartsWith("PriorityScores",
                    StringComparison.OrdinalIgnoreCase));
        // With no matching column nothing can be counted, so zero is reported rather than an
        // error.
        if (priorityCol is null) return 0;
        int n = 0;
        foreach (DataRow row in output.Rows)
        {
            // Each row with a null score counts as unrated; other values are not inspected.
            if (row.IsNull(priorityCol)) n++;
        }
        return n;
    }
}
