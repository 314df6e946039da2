/*
 * Stores and reads the wizards' field-mapping presets in the database, keyed by workspace, engine,
 * model identifier and input table. Every lookup and save builds that key through Query, which
 * trims the text parts and upper-cases the engine, so " zallevex " and "ZALLEVEX" reach the same
 * row. Saving turns the rows into a snake_case JSON array and then updates the matching row or
 * adds a new one. Reading returns the newest matching row, and Deserialize turns its payload back
 * into rows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// <see cref="IFieldMappingPresetSource"/> over the <c>field_mapping_presets</c> table: one row per
/// workspace, engine, model identifier and input table, whose payload is the JSON array of the
/// wizard's mapping rows (<see cref="PresetRow"/>).
/// </summary>
public sealed class FieldMappingPresetSource : IFieldMappingPresetSource
{
    /// <summary>
    /// Factory for a fresh context. Each public method makes its own context and disposes it before
    /// returning, so no context outlives a call.
    /// </summary>
    private readonly Func<EmdsDbContext> _newContext;

    public FieldMappingPresetSource(Func<EmdsDbContext> newContext)
    {
        _newContext = newContext ?? throw new ArgumentNullException(nameof(newContext));
    }

    public async Task<FieldMappingPreset?> FindAsync(
        Guid workspaceId, string engine, string modelIdentifier, string inputTable, CancellationToken ct)
    {
        using var ctx = _newContext();
        // The row is read without tracking because it is only handed back, never changed. Ordering
        // by UpdatedAt picks the most recently saved row if more than one matches the key.
        return await Query(ctx, workspaceId, engine, modelIdentifier, inputTable)
            .AsNoTracking()
            .OrderByDescending(p => p.UpdatedAt)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(true);
    }

    public Task SaveAsync(
        Guid workspaceId, string engine, string modelIdentifier, string inputTable,
        IEnumerable<FieldMappingRow> rows, CancellationToken ct)
        => SaveRawPayloadAsync(workspaceId, engine, modelIdentifier, inputTable, Serialize(rows), ct);

    public async Task SaveRawPayloadAsync(
        Guid workspaceId, string engine, string modelIdentifier, string inputTable,
        string rawJsonPayload, CancellationToken ct)
    {
        using var ctx = _newContext();
        // One preset per key: an existing row is overwritten, otherwise a new one is added.
        var preset = await Query(ctx, workspaceId, engine, modelIdentifier, inputTable)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(true);
        // The new row stores the same normalized key values that Query compares, so the next
        // lookup with the same inputs finds it.
        if (preset is null)
        {
            preset = new FieldMappingPreset
            {
                WorkspaceId = workspaceId,
                EngineType = Normalize(engine).ToUpperInvariant(),
                ModelIdentifier = Normalize(modelIdentifier),
                InputTableName = Normalize(inputTable),
            };
            ctx.FieldMappingPresets.Add(preset);
        }
        // A blank payload is stored as an empty JSON array, which Deserialize reads as no rows.
        // The UTC timestamp is what FindAsync orders by.
        preset.Payload = string.IsNullOrWhiteSpace(rawJsonPayload) ? "[]" : rawJsonPayload;
        preset.UpdatedAt = DateTime.UtcNow;
        await ctx.SaveChangesAsync(ct).ConfigureAwait(true);
    }

    /// <summary>The preset payload of the given rows.</summary>
    public static string Serialize(IEnumerable<FieldMappingRow> rows) =>
        JsonSerializer.Serialize(rows.Select(r => new PresetRow(r.ModelField, r.DataSourceField, r.IsKey, r.IsDisplay)).ToList());

    /// <summary>The rows of a preset payload; an unreadable payload gives no rows.</summary>
    public static IReadOnlyList<PresetRow> Deserialize(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return Array.Empty<PresetRow>();
        try
        {
            // A payload that is the JSON literal null deserializes to null, which becomes an empty
            // list instead of a null result.
            return JsonSerializer.Deserialize<List<PresetRow>>(payload) ?? new List<PresetRow>();
        }
        catch (JsonException)
        {
            return Array.Empty<PresetRow>();
        }
    }

    private static IQueryable<FieldMappingPreset> Query(
        EmdsDbContext ctx, Guid workspaceId, string engine, string modelIdentifier, string inputTable)
    {
        var engineKey = Normalize(engine).ToUpperInvariant();
        var model = Normalize(modelIdentifier);
        var table = Normalize(inputTable);
        return ctx.FieldMappingPresets.Where(p =>
            p.WorkspaceId == workspaceId &&
            p.EngineType == engineKey &&
            p.ModelIdentifier == model &&
            p.InputTableName == table);
    }

    private static string Normalize(string? value) => (value ?? string.Empty).Trim();

    /// <summary>One mapping row as stored in a preset payload.</summary>
    public sealed record PresetRow(
        [property: JsonPropertyName("model_field")] string ModelField,
        [property: JsonPropertyName("data_source_field")] string DataSourceField,
        [property: JsonPropertyName("is_key")] bool IsKey,
        [property: JsonPropertyName("is_display")] bool IsDisplay);
}
