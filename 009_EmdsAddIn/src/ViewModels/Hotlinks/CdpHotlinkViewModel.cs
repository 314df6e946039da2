using System.Data;
using System.Globalization;
using System.IO;
using Emds.AddIn.Services;
using Emds.Core.Domain;
using Emds.Engines.Adapters;
using Emds.Engines.Contracts;

namespace Emds.AddIn.ViewModels.Hotlinks;

/// <summary>
/// The CDP result viewer's state: the prioritized table, the selected alternative, and one live
/// engine analysis session (contributions, sensitivity, trade-offs) opened on first use over
/// the same rule and candidates the run used.
/// </summary>
public sealed class CdpHotlinkViewModel : HotlinkViewModelBase
{
    private readonly ICdpEngine _engine;
    private Task<ICdpAnalysisSession>? _session;

    /// <param name="fgdbPath">The workspace file geodatabase holding the result's feature class;
    /// without it (or without a table name) calculated fields cannot be saved.</param>
    public CdpHotlinkViewModel(Result result, string? taskName, DataTable resultTable, ResultMetadataDto? metadata,
        string? fgdbPath = null, ICdpEngine? engine = null)
        : base(result, taskName, resultTable, metadata)
    {
        _engine = engine ?? new CdpEngineAdapter();
        if (!string.IsNullOrWhiteSpace(fgdbPath) && !string.IsNullOrWhiteSpace(result.TableName))
        {
            var tableName = result.TableName;
            SaveCalculatedFieldAsync = spec => ArcGisCalculatedFieldService.SaveAsync(fgdbPath, tableName, spec);
        }
    }

    /// <summary>
    /// Adds a calculated field to the result's feature class and returns the written values
    /// (OBJECTID + the new column); null when the result's feature class is not known.
    /// </summary>
    internal Func<CalculatedFieldSpec, Task<DataTable>>? SaveCalculatedFieldAsync { get; }

    /// <summary>
    /// What the run was: the engine, model file, key fields and the table's current size and
    /// columns. Recomputed from the table, so a calculated field shows up after
    /// <see cref="NotifyTableChanged"/>.
    /// </summary>
    public string ExecutionContext
    {
        get
        {
            var columns = ResultTable.Columns.Cast<DataColumn>()
                .Where(c => c.ColumnName != "WKT").Select(c => c.ColumnName);
            var lines = new List<string>
            {
                Properties.Resources.Format("CdpViewerContextEngineFormat", string.IsNullOrWhiteSpace(Metadata.EngineKind) ? "CDP" : Metadata.EngineKind),
                Properties.Resources.Format("CdpViewerContextModelFormat", string.IsNullOrWhiteSpace(Metadata.ModelPath) ? "—" : Path.GetFileName(Metadata.ModelPath)),
                Properties.Resources.Format("CdpViewerContextLayerFormat", ResultLayerName),
                Properties.Resources.Format("CdpViewerContextScoreFormat", Metadata.PrimaryScoreField ?? "—"),
                Properties.Resources.Format("CdpViewerContextKeysFormat", Metadata.PrimaryKey ?? "OBJECTID", Metadata.DisplayField ?? "—"),
                Properties.Resources.Format("CdpViewerContextRowsFormat", ResultTable.Rows.Count),
                Properties.Resources.Format("CdpViewerContextColumnsFormat", string.Join(", ", columns)),
            };
            return string.Join("\n", lines);
        }
    }

    /// <summary>The selected alternative's name (display field), falling back to its key or ObjectID.</summary>
    public string SelectedRowLabel
    {
        get
        {
            if (SelectedRow is not { } row) return string.Empty;
            foreach (var name in new[] { Metadata.DisplayField, Metadata.PrimaryKey })
            {
                if (ResolveColumn(name) is { } column && row[column] is not (null or DBNull))
                    return Convert.ToString(row[column], CultureInfo.CurrentCulture) ?? string.Empty;
            }
            return GetSelectedOid() is { } oid
                ? Properties.Resources.Format("CdpViewerObjectFormat", oid)
                : string.Empty;
        }
    }

    /// <summary>
    /// A one-row copy of the table holding the selected row (no rows when nothing is selected),
    /// the shape the hierarchy viewer reads scores from.
    /// </summary>
    public DataTable BuildSingleRowTable()
    {
        var single = ResultTable.Clone();
        if (SelectedRow is { } row) single.ImportRow(row.Row);
        return single;
    }

    /// <summary>Tells bindings the table changed shape (a calculated field was added).</summary>
    public void NotifyTableChanged()
    {
        OnPropertyChanged(nameof(ResultTable));
        OnPropertyChanged(nameof(ExecutionContext));
    }

    /// <summary>
    /// The window's analysis session, opened on the first call and shared by the later ones. A
    /// failed open is forgotten, so the next call tries again.
    /// </summary>
    public async Task<ICdpAnalysisSession> EnsureSessionAsync()
    {
        var pending = _session ??= CreateSessionAsync(_engine, ResultTable, Metadata);
        try
        {
            return await pending.ConfigureAwait(true);
        }
        catch
        {
            if (ReferenceEquals(_session, pending)) _session = null;
            throw;
        }
    }

    /// <summary>Closes the analysis session, if one was opened; the next use opens a new one.</summary>
    public async Task DisposeSessionAsync()
    {
        var pending = _session;
        _session = null;
        if (pending is null) return;
        try
        {
            (await pending.ConfigureAwait(true)).Dispose();
        }
        catch (Exception)
        {
            // A session that never opened has nothing to release.
        }
    }

    /// <summary>
    /// Opens an engine session over the result's rule and candidates: the model file, the input
    /// columns of the table (geometry left out), the field mappings and key fields the run used.
    /// </summary>
    public static Task<ICdpAnalysisSession> CreateSessionAsync(ICdpEngine engine, DataTable resultTable, ResultMetadataDto metadata,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(resultTable);
        ArgumentNullException.ThrowIfNull(metadata);
        if (string.IsNullOrWhiteSpace(metadata.ModelPath))
            throw new InvalidOperationException(Properties.Resources.ResourceString("CdpViewerModelUnavailable"));

        var input = resultTable.Copy();
        if (input.Columns.Contains("WKT")) input.Columns.Remove("WKT");
        // The run's score column is the engine's output, not an input (unprefixed, the engine adds it again).
        if (!string.IsNullOrWhiteSpace(metadata.PrimaryScoreField) && input.Columns.Contains(metadata.PrimaryScoreField))
            input.Columns.Remove(metadata.PrimaryScoreField);
        var primaryKey = string.IsNullOrWhiteSpace(metadata.PrimaryKey) ? HotlinkRowLocator.ObjectIdField : metadata.PrimaryKey;
        var displayField = string.IsNullOrWhiteSpace(metadata.DisplayField) ? primaryKey : metadata.DisplayField;
        IReadOnlyDictionary<string, string> mappings = metadata.FieldMappings ?? new Dictionary<string, string>();
        return engine.CreateSessionAsync(metadata.ModelPath, input, mappings, primaryKey, displayField, ct);
    }
}
