/*
 * Validates a workspace request and saves a new Workspace through the repository, storing the
 * initial layer list as a JSON array string.
 */
using Emds.Core.Domain;
using Emds.Data.Repositories;
using System.Text.Json;
 
namespace Emds.Data.Services;
 
public sealed record WorkspaceCreationRequest(
    string Name,
    string? Description,
    string ProjectFile,
    IReadOnlyList<string>? InitialLayers = null);
 
public sealed class WorkspaceCreationService : IWorkspaceCreationService
{
    private readonly IWorkspaceRepository _repo;
 
    public WorkspaceCreationService(IWorkspaceRepository repo) => _repo = repo;
 
    public async Task<Workspace> CreateAsync(
        WorkspaceCreationRequest request, CancellationToken ct = default)
    {
        // A whitespace-only name or project path is rejected before anything is saved.
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Workspace name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.ProjectFile))
            throw new ArgumentException("Project file path is required.", nameof(request));
 
        // Only Name is trimmed; a null InitialLayers is serialized as "[]", and a list of "a" and
        // "b" as ["a","b"].
        var workspace = new Workspace
        {
            Name = request.Name.Trim(),
            Description = request.Description,
            ProjectFile = request.ProjectFile,
            InputLayers = JsonSerializer.Serialize(request.InitialLayers ?? Array.Empty<string>()),
        };
 
        return await _repo.CreateAsync(workspace, ct);
    }
}
