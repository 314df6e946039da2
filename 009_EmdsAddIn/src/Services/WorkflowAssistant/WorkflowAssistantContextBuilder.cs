using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Emds.Core.Insight;
using Emds.Core.Provenance;

namespace Emds.AddIn.Services.WorkflowAssistant;

/// <summary>
/// Assembles the assistant's context from local metadata, names its canonical form with a
/// SHA-256 fingerprint, and finds the model files an objective names. Pure: no WPF, ArcGIS or
/// runtime.
/// </summary>
internal static class WorkflowAssistantContextBuilder
{
    /// <summary>
    /// WithModels stops adding past this many models; the service then refuses the request
    /// instead of drafting against a partial model set.
    /// </summary>
    private const int MaximumModels = 64;

    /// <summary>
    /// Model file extensions the add-in opens (see ModelFileFilter) and the engine token each one
    /// selects. Python scripts are staged scripts, not models, so they are not listed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EngineByExtension =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".cdpx"] = "CDP",
            [".nw2"] = "NETWEAVER",
            [".ksl"] = "ZALLEVEX",
            [".pl"] = "ZALLEVEX",
            [".zallevex"] = "ZALLEVEX",
            [".xdsl"] = "SMILE",
        };

    /// <summary>A double-quoted span on one line: a path that may hold spaces.</summary>
    private static readonly Regex QuotedPattern = new("\"([^\"\\r\\n]+)\"", RegexOptions.CultureInvariant);

    /// <summary>
    /// An unquoted path ends at whitespace, quotes or brackets and must end in a model
    /// extension; trailing sentence punctuation is not part of it.
    /// </summary>
    private static readonly Regex BarePattern = new(
        @"(?<![^\s(\[{<,;])[^\s""'()\[\]{}<>,;|*?]+\.(?:cdpx|nw2|ksl|pl|zallevex|xdsl)(?![\w.\\/-]*\w)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static WorkflowAssistantContext Build(
        WorkflowAssistantScope scope,
        IEnumerable<WorkflowAssistantModel> models,
        IEnumerable<string> inputFields,
        IEnumerable<WorkflowAssistantScript> scripts,
        IEnumerable<WorkflowAssistantHelp> help,
        IEnumerable<string> approvedMappingLines,
        IEnumerable<string> approvedPortfolioParameters)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Every list is put in one ordinal order, so the same metadata gathered in another order
        // gives the same context and the same fingerprint.
        var context = new WorkflowAssistantContext(
            scope,
            Array.AsReadOnly(OrderModels(models ?? []).ToArray()),
            Array.AsReadOnly(Ordered(inputFields, StringComparer.OrdinalIgnoreCase)),
            Array.AsReadOnly((scripts ?? []).Where(script => !string.IsNullOrWhiteSpace(script?.ScriptPath))
                .DistinctBy(script => script.ScriptPath, StringComparer.OrdinalIgnoreCase)
                .OrderBy(script => script.ScriptPath, StringComparer.Ordinal).ToArray()),
            Array.AsReadOnly((help ?? []).Where(topic => topic is not null)
                .DistinctBy(topic => topic.Id, StringComparer.Ordinal)
                .OrderBy(topic => topic.Id, StringComparer.Ordinal).ToArray()),
            Array.AsReadOnly(Ordered(approvedMappingLines, StringComparer.Ordinal)),
            Array.AsReadOnly(Ordered(approvedPortfolioParameters, StringComparer.Ordinal)),
            string.Empty);
        return context with { Fingerprint = InsightCanonicalJson.Sha256(Canonical(context)) };
    }

    /// <summary>Lower-hex SHA-256 of the UTF-8 text, the same digest form as the fingerprint.</summary>
    public static string Hash(string text) => Sha256Hasher.HashString(text ?? string.Empty);

    /// <summary>
    /// Model files named in free text: every double-quoted span with a model extension, then
    /// every unquoted path with one, in order of appearance, once each (ignoring case). Only
    /// paths <paramref name="exists"/> accepts are returned; the engine comes from the extension.
    /// </summary>
    public static IReadOnlyList<WorkflowAssistantModel> NamedModels(string text, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<WorkflowAssistantModel>();

        var found = new List<(int Index, string Path)>();
        foreach (Match quoted in QuotedPattern.Matches(text))
            found.Add((quoted.Groups[1].Index, quoted.Groups[1].Value.Trim()));
        // Quoted spans are blanked out so their pieces are not read a second time as bare paths.
        var unquoted = QuotedPattern.Replace(text, match => new string(' ', match.Length));
        foreach (Match bare in BarePattern.Matches(unquoted))
            found.Add((bare.Index, bare.Value));

        return found
            .OrderBy(candidate => candidate.Index)
            .Select(candidate => candidate.Path)
            .Where(path => EngineFor(path) is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(exists)
            .Select(path => new WorkflowAssistantModel(EngineFor(path)!, path, Array.Empty<string>()))
            .ToArray();
    }

    /// <summary>
    /// The context with the models added that it does not list yet (same engine and path,
    /// ignoring case). The fingerprint is kept: it names the captured workspace metadata that the
    /// builder hand-off recaptures and compares, while the added models travel with the proposal
    /// and are re-verified there.
    /// </summary>
    public static WorkflowAssistantContext WithModels(
        WorkflowAssistantContext context, IEnumerable<WorkflowAssistantModel> models)
    {
        ArgumentNullException.ThrowIfNull(context);
        var merged = context.Models.ToList();
        foreach (var model in models ?? [])
        {
            if (model is null || merged.Any(listed => SameModel(listed, model))) continue;
            if (merged.Count >= MaximumModels) break;
            merged.Add(model);
        }
        return merged.Count == context.Models.Count
            ? context
            : context with { Models = Array.AsReadOnly(OrderModels(merged).ToArray()) };
    }

    /// <summary>
    /// The canonical JSON the model is given: the objective and the metadata it may use. Record
    /// identities and the fingerprint stay out; WorkflowDraftApplication pins those itself.
    /// </summary>
    public static string PromptContext(WorkflowAssistantContext context, string objective)
    {
        ArgumentNullException.ThrowIfNull(context);
        return InsightCanonicalJson.Serialize(new Dictionary<string, object?>
        {
            ["schema"] = "emds.workflow_assistant_context/v1",
            ["objective"] = objective ?? string.Empty,
            ["selection_kind"] = context.Scope.SelectionKind,
            ["models"] = Models(context.Models),
            ["input_fields"] = context.InputFields,
            ["scripts"] = context.Scripts.Select(script => script.ScriptPath).ToArray(),
            ["help"] = context.Help.Select(topic => new Dictionary<string, object?>
            {
                ["id"] = topic.Id,
                ["title"] = topic.Title,
                ["body"] = topic.Body,
            }).ToArray(),
            ["approved_mapping_lines"] = context.ApprovedMappingLines,
            ["approved_portfolio_parameters"] = context.ApprovedPortfolioParameters,
        });
    }

    /// <summary>Everything the fingerprint covers: the scope with its identities and every list.</summary>
    private static Dictionary<string, object?> Canonical(WorkflowAssistantContext context) => new()
    {
        ["schema"] = "emds.workflow_assistant_context/v1",
        ["scope"] = new Dictionary<string, object?>
        {
            ["workspace_id"] = context.Scope.WorkspaceId.ToString("D"),
            ["study_id"] = context.Scope.StudyId.ToString("D"),
            ["analysis_id"] = context.Scope.AnalysisId.ToString("D"),
            ["selection_kind"] = context.Scope.SelectionKind,
            ["selected_id"] = context.Scope.SelectedId.ToString("D"),
            ["revision_fingerprint"] = context.Scope.RevisionFingerprint ?? string.Empty,
        },
        ["models"] = Models(context.Models),
        ["input_fields"] = context.InputFields,
        ["scripts"] = context.Scripts.Select(script => script.ScriptPath).ToArray(),
        ["help"] = context.Help.Select(topic => new[] { topic.Id, topic.Title, topic.Body }).ToArray(),
        ["approved_mapping_lines"] = context.ApprovedMappingLines,
        ["approved_portfolio_parameters"] = context.ApprovedPortfolioParameters,
    };

    private static object[] Models(IEnumerable<WorkflowAssistantModel> models) =>
        models.Select(model => (object)new Dictionary<string, object?>
        {
            ["engine"] = model.EngineType,
            ["path"] = model.ModelPath,
            ["fields"] = model.ModelFields ?? Array.Empty<string>(),
            ["topics"] = model.Topics ?? Array.Empty<string>(),
            ["snapshot_id"] = model.SnapshotId,
        }).ToArray();

    private static IEnumerable<WorkflowAssistantModel> OrderModels(IEnumerable<WorkflowAssistantModel> models) =>
        models.Where(model => model is not null)
            .OrderBy(model => model.EngineType ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(model => model.ModelPath ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(model => model.SnapshotId ?? string.Empty, StringComparer.Ordinal);

    private static string[] Ordered(IEnumerable<string>? values, StringComparer distinct) =>
        (values ?? []).Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(distinct)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();

    private static bool SameModel(WorkflowAssistantModel left, WorkflowAssistantModel right) =>
        string.Equals(left.EngineType, right.EngineType, StringComparison.Ordinal)
        && string.Equals(left.ModelPath, right.ModelPath, StringComparison.OrdinalIgnoreCase);

    private static string? EngineFor(string path) =>
        EngineByExtension.TryGetValue(Path.GetExtension(path), out var engine) ? engine : null;
}
