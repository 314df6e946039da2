using System.Data;
using System.Text.Json;
using Emds.Core.Domain;
using Emds.Data;
using Microsoft.EntityFrameworkCore;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Loads a capped sample of a task's input for a sandbox test: the task's first input table, or
/// its study's overlay layer when the task names none, read from the active map.
/// </summary>
public static class ScenarioSandboxInputLoader
{
    /// <summary>
    /// Null when no input layer is known. The sample holds at most <paramref name="limit"/> rows
    /// (none for a limit of zero or less), in layer order.
    /// </summary>
    public static async Task<DataTable?> LoadCappedInputAsync(
        IDbContextFactory<EmdsDbContext> dbFactory,
        EmdsTask task,
        int limit,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(dbFactory);
        ArgumentNullException.ThrowIfNull(task);
        var layerName = FirstInputTableName(task.InputTables);
        if (string.IsNullOrWhiteSpace(layerName))
        {
            await using var ctx = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            layerName = await ctx.Studies.AsNoTracking()
                .Where(s => s.StudyId == task.StudyId)
                .Select(s => s.OutputLayerName)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);
        }
        if (string.IsNullOrWhiteSpace(layerName))
            return null;

        ct.ThrowIfCancellationRequested();
        var full = await ActiveMapTableLoader.LoadAsync(layerName).ConfigureAwait(false);
        var sample = full.Clone();
        foreach (DataRow row in full.Rows)
        {
            if (sample.Rows.Count >= limit)
                break;
            sample.ImportRow(row);
        }
        return sample;
    }

    /// <summary>The first non-blank name of a JSON array; other text is taken as one name.</summary>
    private static string? FirstInputTableName(string? inputTables)
    {
        if (string.IsNullOrWhiteSpace(inputTables))
            return null;
        try
        {
            return JsonSerializer.Deserialize<List<string>>(inputTables)?
                .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
        }
        catch (JsonException)
        {
            return inputTables.Trim().Trim('"');
        }
    }
}
