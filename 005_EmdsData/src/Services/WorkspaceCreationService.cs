/*
 * Validates a workspace request and builds a Workspace. Its InputLayers holds the initial layer
 * names as a JSON array, and its Metadata is the caller's text, or null when that text is blank.
 * When DescriptionHtml is supplied, Metadata is replaced by the result of
 * CommentFormats.WithDescription on that value before the repository saves the workspace.
 */
using System.Text.Json;
using Emds.Core.Comments;
using Emds.Core.Domain;
using Emds.Data.Repositories;

namespace Emds.Data.Services;

public sealed record WorkspaceCreationRequest(
    string Name,
    string? Description,
    string ProjectFile,
    IReadOnlyList<string>? InitialLayers = null,
    string? DescriptionHtml = null,
    string? Metadata = null);

public sealed class WorkspaceCreationService : IWorkspaceCreationService
{
    private readonly IWorkspaceRepository _repo;

    public WorkspaceCreationService(IWorkspaceRepository repo)
    {
        _repo = repo;
    }

    public async Task<Workspace> CreateAsync(WorkspaceCreationRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Workspace name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.ProjectFile))
            throw new ArgumentException("Project file path is required.", nameof(request));

        var workspace = new Workspace
        {
            Name = request.Name.Trim(),
            Description = request.Description,
            ProjectFile = request.ProjectFile,
            InputLayers = JsonSerializer.Serialize(request.InitialLayers ?? Array.Empty<string>()),
            Metadata = string.IsNullOrWhiteSpace(request.Metadata) ? null : request.Metadata,
        };

        if (!string.IsNullOrWhiteSpace(request.DescriptionHtml))
        {
            // The Metadata passed in here may be null when the request's metadata was blank; a
            // null Description is passed as an empty string.
            workspace.Metadata = CommentFormats.WithDescription(
                workspace.Metadata,
                request.Description ?? string.Empty,
                request.DescriptionHtml);
        }

        return await _repo.CreateAsync(workspace, ct);
    }
}
