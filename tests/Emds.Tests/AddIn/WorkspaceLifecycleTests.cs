/*
 * Runs the add-in's DeletionService, RenameService and ArchiveService against an EF Core context
 * over a private in-memory SQLite database. Each test seeds one workspace with a study, two
 * analyses named Soil and Water, and a task with one result under Soil, then acts on one of those
 * rows and reads the database back. The change tracker is cleared after seeding and after deletion
 * so assertions see stored rows rather than tracked entities.
 */
using Emds.AddIn.Services;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.AddIn;

/// <summary>Delete, rename and archive as the add-in's services do them on a workspace database.</summary>
public sealed class WorkspaceLifecycleTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database exists only while its connection stays open, so the connection
    /// is held for the test's lifetime and opened before the context uses it.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly EmdsDbContext _db;

    public WorkspaceLifecycleTests()
    {
        _connection.Open();
        _db = EmdsDbContextFactory.CreateInMemory(_connection);
    }

    /// <summary>
    /// The context is disposed before the connection it runs on.
    /// </summary>
    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    /// <summary>A workspace with a study, two analyses and a task with a result under the first.</summary>
    private async Task<(Workspace Workspace, Study Study, Analysis Soil, Analysis Water, EmdsTask Task, Result Result)> Seed()
    {
        // Uses the real creation services so the seeded rows satisfy the same rules as production
        // data; the study needs its workspace and each analysis its study.
        var workspace = await new WorkspaceCreationService(new WorkspaceRepository(_db))
            .CreateAsync(new WorkspaceCreationRequest("Forest", null, Path.Combine(Path.GetTempPath(), "forest", "forest.aprx"), ["stands"]));
        var study = await new StudyCreationService(new StudyRepository(_db), new WorkspaceRepository(_db))
            .CreateAsync(new StudyCreationRequest(workspace.WorkspaceId, "Watersheds", null, "overlay", "ref", LayerDataKind.Vector, TargetLayers: ["stands"]));
        var analyses = new AnalysisCreationService(new AnalysisRepository(_db), new StudyRepository(_db));
        var soil = await analyses.CreateAsync(new AnalysisCreationRequest(study.StudyId, "Soil"));
        var water = await analyses.CreateAsync(new AnalysisCreationRequest(study.StudyId, "Water"));
        // The task and result are added directly, tying both to Soil and to the same study and
        // workspace ids.
        var task = new EmdsTask
        {
            TaskId = Guid.NewGuid(), AnalysisId = soil.AnalysisId, StudyId = study.StudyId, WorkspaceId = workspace.WorkspaceId,
            Name = "Evaluate", EngineType = "NETWEAVER",
        };
        _db.Tasks.Add(task);
        var result = new Result
        {
            ResultId = Guid.NewGuid(), TaskId = task.TaskId, AnalysisId = soil.AnalysisId, StudyId = study.StudyId,
            WorkspaceId = workspace.WorkspaceId, LayerName = "evaluate_result", TableName = "evaluate_result",
        };
        _db.Results.Add(result);
        await _db.SaveChangesAsync();
        // Clearing tracked entities makes each test load rows from the database as the services
        // would.
        _db.ChangeTracker.Clear();
        return (workspace, study, soil, water, task, result);
    }

    [Fact]
    public async Task Delete_PreviewNamesTheSubtree_AndApplyRemovesOnlyIt()
    {
        var (workspace, _, soil, water, task, result) = await Seed();

        // Preview gathers the analysis's name, workspace, task names and a deletion plan without
        // changing data.
        var preview = await DeletionService.PreviewAsync(_db, ArchivableKind.Analysis, soil.AnalysisId);

        Assert.NotNull(preview);
        Assert.Equal(("Soil", workspace.WorkspaceId), (preview!.Name, preview.WorkspaceId));
        Assert.Contains("Evaluate", preview.TaskNames);
        // Plan result ids are strings, compared ignoring case against the Guid text.
        Assert.Contains(result.ResultId.ToString(), preview.Plan.Results, StringComparer.OrdinalIgnoreCase);
        // An unknown id gives no preview rather than an empty one.
        Assert.Null(await DeletionService.PreviewAsync(_db, ArchivableKind.Analysis, Guid.NewGuid()));

        // Applying the preview removes Soil with its task and result; the Water analysis stays.
        Assert.True(await DeletionService.ApplyAsync(_db, preview));
        _db.ChangeTracker.Clear();
        Assert.Equal([water.AnalysisId], await _db.Analyses.Select(a => a.AnalysisId).ToListAsync());
        Assert.False(await _db.Tasks.AnyAsync(t => t.TaskId == task.TaskId));
        Assert.False(await _db.Results.AnyAsync());
    }

    [Fact]
    public async Task Rename_RefusesBlankAndSiblingNames_AndRenamesTheRow()
    {
        var (_, _, soil, _, _, _) = await Seed();

        // Problem returns a message for a blank name, a case-insensitive match with a sibling, or
        // a name over MaximumLength, and null for an acceptable one.
        Assert.NotNull(RenameService.Problem("  ", "Soil", ["Water"]));
        Assert.NotNull(RenameService.Problem("water", "Soil", ["Water"]));
        Assert.NotNull(RenameService.Problem(new string('x', RenameService.MaximumLength + 1), "Soil", []));
        Assert.Null(RenameService.Problem("Soils", "Soil", ["Water"]));

        // The stored name is trimmed, as the read-back below shows.
        await RenameService.RenameAsync(_db, ArchivableKind.Analysis, soil.AnalysisId, " Soils ");

        Assert.Equal("Soils", await RenameService.CurrentNameAsync(_db, ArchivableKind.Analysis, soil.AnalysisId));
    }

    [Fact]
    public async Task Archive_HidesOnce_AndRestoreBringsItBack()
    {
        var (_, _, _, _, task, _) = await Seed();

        // A second archive of an already hidden task returns false.
        Assert.True(await ArchiveService.ArchiveAsync(_db, ArchivableKind.Task, task.TaskId));
        Assert.False(await ArchiveService.ArchiveAsync(_db, ArchivableKind.Task, task.TaskId));
        // Archiving sets a hidden flag inside the row's Metadata, read here through
        // EntityMetadataFlags.
        Assert.True(EntityMetadataFlags.IsHidden((await _db.Tasks.AsNoTracking().SingleAsync(t => t.TaskId == task.TaskId)).Metadata));

        Assert.True(await ArchiveService.RestoreAsync(_db, ArchivableKind.Task, task.TaskId));
        Assert.False(EntityMetadataFlags.IsHidden((await _db.Tasks.AsNoTracking().SingleAsync(t => t.TaskId == task.TaskId)).Metadata));
        // Archiving an id that matches no row returns false.
        Assert.False(await ArchiveService.ArchiveAsync(_db, ArchivableKind.Task, Guid.NewGuid()));
    }
}
