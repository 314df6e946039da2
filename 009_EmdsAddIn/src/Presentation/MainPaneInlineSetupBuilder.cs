using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Emds.AddIn.Presentation;

// Pure projection of the selected assessment's config into the main pane's inline
// setup section. The config-field rows are dropdown pickers over the live map layer's
// enumerated input fields (InputFieldsLookup). While those fields are not yet known, the
// field rows wait and a loading or unavailable note is shown; the portfolio budget box
// is shown regardless. The primary key and display field are read from the task config,
// the portfolio cost field and overall budget from the portfolio section of the config.
internal static class MainPaneInlineSetupBuilder
{
    // Which role each repairable finding concerns. Other issue keys have no inline
    // repair here and only mark the section as having other issues.
    private static readonly IReadOnlyDictionary<string, InlineSetupRole> IssueRoles =
        new Dictionary<string, InlineSetupRole>(StringComparer.Ordinal)
        {
            ["MainPaneIssuePrimaryKeyRequired"] = InlineSetupRole.PrimaryKey,
            ["MainPaneIssueDisplayFieldRequired"] = InlineSetupRole.DisplayField,
            ["MainPaneIssuePortfolioCostFieldRequired"] = InlineSetupRole.PortfolioCost,
            ["MainPaneIssuePortfolioBudgetRequired"] = InlineSetupRole.PortfolioBudget,
        };

    /// <summary>
    /// Config may be null and then every row starts empty; text resolves a resource key to display
    /// text and is also used as a format string for the unknown-field hint.
    /// </summary>
    public static MainPaneInlineSetup Build(
        IReadOnlyList<string> ownIssueKeys,
        IReadOnlyDictionary<string, object>? config,
        InputFieldsLookup fields,
        Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(ownIssueKeys);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(text);
        // Duplicate keys collapse to one row, and ordering by the enum value makes the row order
        // follow the declaration order of InlineSetupRole.
        var repairable = ownIssueKeys
            .Where(IssueRoles.ContainsKey)
            .Select(key => IssueRoles[key])
            .Distinct()
            .OrderBy(role => role)
            .ToList();
        // Unrepairable issues alone never show this section.
        if (repairable.Count == 0)
        {
            return MainPaneInlineSetup.Hidden;
        }

        // True when the issue list also carries findings this builder has no inline
        // repair for.
        var hasOtherIssues = ownIssueKeys.Any(key => !IssueRoles.ContainsKey(key));

        var rows = new List<MainPaneSetupRow>();
        var lookupPending = false;
        foreach (var role in repairable)
        {
            // The portfolio budget has no live-layer enumeration, so its control is the
            // plain numeric box and stays usable whatever the lookup state.
            if (role == InlineSetupRole.PortfolioBudget)
            {
                // Only a finite, positive number prefills the box; zero, a negative or a
                // non-number shows it empty. "R" keeps every digit, e.g. 1500000.5 shows as
                // "1500000,5" under a comma-decimal culture.
                var budget = PortfolioNumber(config, "OverallBudget");
                rows.Add(new(
                    role, text("MainPaneSetupPortfolioBudget"), Array.Empty<string>(),
                    Selected: budget is double value && double.IsFinite(value) && value > 0
                        ? value.ToString("R", CultureInfo.CurrentCulture) : string.Empty,
                    IsMissing: true, text("MainPaneSetupBudgetHint")));
                continue;
            }

            // The field rows wait until the layer's fields are known.
            if (fields.State != InputFieldsState.Known)
            {
                // Pending field rows are left out entirely rather than shown disabled.
                lookupPending = true;
                continue;
            }

            var selected = Current(config, role);
            var choices = Choices(role, fields.Fields);

            // A configured name the live layer does not carry is named in the hint
            // instead of being selected; the user may pick a field the layer has.
            var isUnknown = selected.Length > 0
                && !fields.Fields.Any(field => string.Equals(
                    field.Name, selected, StringComparison.OrdinalIgnoreCase));
            var hint = isUnknown ? string.Format(
                CultureInfo.CurrentCulture,
                text("MainPaneSetupNotInInputFormat"), selected) : string.Empty;
            // The unknown check covers every layer field, not only the qualifying choices, so
            // Selected may name a field absent from Choices and keeps the configured casing.
            rows.Add(new(
                role,
                text(LabelKey(role)),
                choices,
                Selected: hint.Length == 0 ? selected : string.Empty,
                IsMissing: true,
                hint));
        }

        // The loading or unavailable note takes priority over the other-issues note.
        string note;
        if (lookupPending)
        {
            // Any state other than Loading reads as unavailable here.
            note = text(fields.State == InputFieldsState.Loading
                ? "MainPaneSetupFieldsLoading" : "MainPaneSetupFieldsUnavailable");
        }
        else if (hasOtherIssues)
        {
            note = text("MainPaneSetupOtherIssues");
        }
        else
        {
            note = string.Empty;
        }

        // Shown only when the rows alone can finish setup; "One" is chosen when exactly one row is
        // present.
        var scopeText = !hasOtherIssues && !lookupPending
            ? text(rows.Count == 1
                ? "MainPaneScopeFinishSetupOne" : "MainPaneScopeFinishSetupMany")
            : string.Empty;
        // A pending lookup also counts as another issue, so CompletesSetup stays false until the
        // fields are known.
        return new(rows, note, hasOtherIssues || lookupPending, scopeText);
    }

    // The dropdown source for one role, derived from the live map layer's enumerated
    // fields. A role may have no qualifying field.
    internal static IReadOnlyList<string> Choices(
        InlineSetupRole role,
        IReadOnlyList<InputFieldInfo> fields) => role switch
    {
        // The task id may be text, a guid or a number naming a record.
        InlineSetupRole.PrimaryKey => fields
            .Where(field => field.Kind is InputFieldKind.Text or InputFieldKind.Guid
                or InputFieldKind.Integer or InputFieldKind.Double)
            .Select(field => field.Name).ToArray(),
        // Text fields first, then every other field.
        InlineSetupRole.DisplayField => fields
            .Where(field => field.Kind == InputFieldKind.Text)
            .Concat(fields.Where(field => field.Kind != InputFieldKind.Text))
            .Select(field => field.Name).ToArray(),
        // The cost field must be numeric.
        InlineSetupRole.PortfolioCost => fields
            .Where(field => field.Kind is InputFieldKind.Double or InputFieldKind.Numeric)
            .Select(field => field.Name).ToArray(),
        // The budget has its own plain-text numeric control, never a field picker.
        InlineSetupRole.PortfolioBudget => Array.Empty<string>(),
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Falls back to the budget label for any other role.
    /// </summary>
    private static string LabelKey(InlineSetupRole role) => role switch
    {
        InlineSetupRole.PrimaryKey => "MainPaneSetupPrimaryKey",
        InlineSetupRole.DisplayField => "MainPaneSetupDisplayField",
        InlineSetupRole.PortfolioCost => "MainPaneSetupPortfolioCost",
        _ => "MainPaneSetupPortfolioBudget",
    };

    /// <summary>
    /// The budget yields empty here; it is read as a number by PortfolioNumber instead.
    /// </summary>
    private static string Current(
        IReadOnlyDictionary<string, object>? config,
        InlineSetupRole role)
    {
        return role switch
        {
            InlineSetupRole.PrimaryKey => ConfigText(config, "primary_key"),
            InlineSetupRole.DisplayField => ConfigText(config, "display_field"),
            InlineSetupRole.PortfolioCost => PortfolioText(config, "CostField"),
            _ => string.Empty,
        };
    }

    // A non-string value still collapses through ToString so a messy config shows its
    // value rather than a blank; a JSON null reads as empty.
    private static string ConfigText(
        IReadOnlyDictionary<string, object>? config, string key)
    {
        // Trimming makes a whitespace-only value count as unset; a JSON number such as 42 reads as
        // "42".
        return config is not null
            && config.TryGetValue(key, out var raw)
            && raw is not null
                ? (raw switch
                {
                    string value => value,
                    JsonElement { ValueKind: JsonValueKind.String } json
                        => json.GetString(),
                    JsonElement { ValueKind: JsonValueKind.Null } => null,
                    JsonElement json => json.ToString(),
                    _ => raw.ToString(),
                } ?? string.Empty).Trim()
                : string.Empty;
    }

    // A string property of the config's portfolio section; empty when missing or not a
    // string.
    private static string PortfolioText(
        IReadOnlyDictionary<string, object>? config, string property)
    {
        return InlineTaskSetupEdit.ReadPortfolio(config)?[property] is JsonValue value
            && value.TryGetValue<string>(out var text)
                ? text.Trim()
                : string.Empty;
    }

    /// <summary>
    /// Only a value readable as a double counts; a missing portfolio section or property gives
    /// null.
    /// </summary>
    private static double? PortfolioNumber(
        IReadOnlyDictionary<string, object>? config, string property)
    {
        return InlineTaskSetupEdit.ReadPortfolio(config)?[property] is JsonValue value
            && value.TryGetValue<double>(out var number)
                ? number
                : null;
    }
}
