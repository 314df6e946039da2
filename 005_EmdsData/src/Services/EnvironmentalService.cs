/*
 * Validates a task request, resolves or creates the analysis the task belongs to, then builds an
 * EmdsTask and saves it through the task repository. An existing AnalysisId takes priority;
 * otherwise a StudyId is required and a fresh analysis is saved first, so it already exists when
 * the task is created. The task's study and workspace ids are copied from the resolved analysis,
 * not from the request.
 */
using Emds.Core.Domain;
using Emds.Data.Repositories;
using System.Text.Json;
 
namespace Emds.Data.Services;
 
 
/// <summary>
/// CreateAsync needs a non-empty AnalysisId or StudyId; null table lists become "[]" there.
/// </summary>
public sealed record TaskCreationRequest(
    Guid WorkspaceId,
    Guid? StudyId,
    Guid? AnalysisId,
    string AnalysisName,
    string Name,
    string EngineType,
    string ModelPath,
    string? InputTables = null,
    string? ResultTables = null,
    Guid? ParentTaskId = null,
    string? Metadata = null);
 
public sealed class TaskCreationService : ITaskCreationService
{
    private readonly ITaskRepository _tasks;
    private readonly IAnalysisRepository _analyses;
 
    public TaskCreationService(ITaskRepository tasks, IAnalysisRepository analyses)
    {
        _tasks = tasks;
        _analyses = analyses;
    }
 
    public async Task<EmdsTask> CreateAsync(
        TaskCreationRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Task name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.EngineType))
            throw new ArgumentException("EngineType is required.", nameof(request));
        if (request.WorkspaceId == Guid.Empty)
            throw new ArgumentException("WorkspaceId is required.", nameof(request));
 
        Analysis analysis;
 
        // Guid.Empty counts as absent, so it falls through to the StudyId branch instead of a
        // lookup.
        if (request.AnalysisId is Guid aid && aid != Guid.Empty)
        {
            analysis = await _analyses.GetAsync(aid, ct)
                ?? throw new InvalidOperationException($"Analysis {aid} not found.");
        }
        else
        {
            if (request.StudyId is not Guid sid || sid == Guid.Empty)
                throw new ArgumentException(
                    "StudyId is required when AnalysisId is not supplied.", nameof(request));
 
            // A blank AnalysisName falls back to the untrimmed task name.
            var name = string.IsNullOrWhiteSpace(request.AnalysisName)
                ? request.Name
                : request.AnalysisName;
 
            analysis = await _analyses.CreateAsync(new Analysis
            {
                StudyId = sid,
                WorkspaceId = request.WorkspaceId,
                Name = name,
            }, ct);
        }
 
        // EngineType is trimmed and upper-cased, so " dss " is stored as "DSS"; ModelPath and
        // Metadata are stored as given.
        var task = new EmdsTask
        {
            AnalysisId = analysis.AnalysisId,
            StudyId = analysis.StudyId,
            WorkspaceId = analysis.WorkspaceId,
            Name = request.Name.Trim(),
            EngineType = request.EngineType.Trim().ToUpperInvariant(),
            ParentTaskId = request.ParentTaskId,
            ModelPath = request.ModelPath,
            InputTables = request.InputTables ?? "[]",
            ResultTables = request.ResultTables ?? "[]",
            Metadata = request.Metadata,
        };
 
        return await _tasks.CreateAsync(task, ct);
    }
}
