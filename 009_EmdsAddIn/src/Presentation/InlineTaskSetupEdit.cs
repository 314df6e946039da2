/*
 * Holds one setup choice made inline for a task, either a field for a role or a budget number,
 * checks it, and writes it into a string-keyed configuration dictionary. Key and display fields go
 * in as trimmed top-level entries. The cost field and the budget are merged into a JSON object
 * stored as text under portfolio_parameters, which ReadPortfolio parses back so that properties
 * already present are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Emds.AddIn.Presentation;

/// <summary>The saved workspace setup values need.</summary>
internal sealed record InlineTaskSetupEdit(
    InlineSetupRole Role,
    string? Field,
    double? Number)
{
    public static InlineTaskSetupEdit ForField(InlineSetupRole role, string field) =>
        new(role, field, null);

    public static InlineTaskSetupEdit ForBudget(double budget) =>
        new(InlineSetupRole.PortfolioBudget, null, budget);

    /// <summary>
    /// A number takes priority and is shown with group separators and no decimals, so 1234567.8
    /// becomes "1,234,568" in an en-US culture; otherwise the field is shown, or empty text.
    /// </summary>
    public string DisplayValue => Number switch
    {
        double value => value.ToString("N0", CultureInfo.CurrentCulture),
        null => Field ?? string.Empty,
    };

    public void Validate()
    {
        if (Role == InlineSetupRole.PortfolioBudget)
        {
            // Null, zero, negative, NaN and infinite budgets all fail; a null Number already
            // matches the first test, so .Value is never read on null.
            if (Number is not > 0 || double.IsNaN(Number.Value) || double.IsInfinity(Number.Value))
                throw new ArgumentException("The overall budget must be a number greater than zero.");
        }
        else if (string.IsNullOrWhiteSpace(Field))
        {
            throw new ArgumentException("A field must be chosen.");
        }
    }

    public void Apply(IDictionary<string, object> config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Validating first makes the null-forgiving Field and Number reads below hold for the
        // roles Validate checks; a role outside these cases writes nothing.
        Validate();
        switch (Role)
        {
            case InlineSetupRole.PrimaryKey:
                config["primary_key"] = Field!.Trim();
                break;
            case InlineSetupRole.DisplayField:
                config["display_field"] = Field!.Trim();
                break;
            case InlineSetupRole.PortfolioCost:
                WritePortfolio(config, "CostField", JsonValue.Create(Field!.Trim()));
                break;
            case InlineSetupRole.PortfolioBudget:
                WritePortfolio(config, "OverallBudget", JsonValue.Create(Number!.Value));
                break;
        }
    }

    /// <summary>
    /// Gives the same property name and value Apply would merge into the portfolio object, without
    /// touching a dictionary; any other role gives null.
    /// </summary>
    internal (string Name, JsonNode Value)? PortfolioProperty => Role switch
    {
        InlineSetupRole.PortfolioCost => ("CostField", JsonValue.Create(Field!.Trim())!),
        InlineSetupRole.PortfolioBudget => ("OverallBudget", JsonValue.Create(Number!.Value)!),
        _ => null,
    };

    internal static JsonObject? ReadPortfolio(IReadOnlyDictionary<string, object?>? config)
    {
        if (config is null || !config.TryGetValue("portfolio_parameters", out var raw) || raw is null)
            return null;
        try
        {
            // The stored value may be text, a JsonElement (a string kind is unwrapped so that JSON
            // held inside a string gets parsed), a JsonNode, or any other object, which is
            // serialized.
            var text = raw is string value
                ? value
                : raw is JsonElement element
                    ? element.ValueKind == JsonValueKind.String
                        ? element.GetString() ?? string.Empty
                        : element.GetRawText()
                    : raw is JsonNode node
                        ? node.ToJsonString()
                        : JsonSerializer.Serialize(raw);
            // Blank text, malformed JSON, or JSON that is not an object, such as an array or
            // number, all give null.
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void WritePortfolio(IDictionary<string, object> config, string property, JsonNode value)
    {
        // A config that doesn't expose the read-only view is copied so ReadPortfolio can read it.
        var readable = config as IReadOnlyDictionary<string, object?> ??
                       new Dictionary<string, object?>(config);
        var portfolio = ReadPortfolio(readable) ?? new JsonObject();
        // Only this one property is replaced: with {"CostField":"Cost"} stored, writing a budget
        // of 5000 stores {"CostField":"Cost","OverallBudget":5000}.
        portfolio[property] = value;
        config["portfolio_parameters"] = portfolio.ToJsonString();
    }
}
