/*
 * Tests the workspace, study, analysis and task creation services over an in-memory SQLite
 * database. NewWorkspace and NewStudy pass padded names so trimming can be checked, and each
 * creation depends on the one before: a study needs its workspace, an analysis a ready study, a
 * task a study or an existing analysis. The assertions cover stored JSON columns, name rules, the
 * logged activity and engine naming.
 */
using System.Text.Json.Nodes;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Emds.Tests.Data;

public sealed class CreationServiceTests : IDisposable
{
    /// <summary>
    /// The in-memory database lives only while this connection is open; it is opened before the
    /// context is created and closed after it.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly EmdsDbContext _db;

    public CreationServiceTests()
    {
        _connection.Open();
        _db = EmdsDbContextFactory.CreateInMemory(_connection);
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    private Task<Workspace> NewWorkspace() =>
        new WorkspaceCreationService(new WorkspaceRepository(_db)).CreateAsync(new WorkspaceCreationRequest(" Forest ", null, "forest.aprx", ["stands.shp"]));

    /// <summary>
    /// A blank outputLayer makes a study that the analysis service treats as not ready.
    /// </summary>
    private Task<Study> NewStudy(Guid workspaceId, string? outputLayer = "overlay") =>
        new StudyCreationService(new StudyRepository(_db), new WorkspaceRepository(_db))
            .CreateAsync(new StudyCreationRequest(workspaceId, " Watersheds ", "notes", outputLayer!, "ref", LayerDataKind.Vector, TargetLayers: ["stands.shp"]));

    [Fact]
    public async Task Study_NeedsItsWorkspace_AndStoresTheWizardChoices()
    {
        // A study for an unknown workspace is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => NewStudy(Guid.NewGuid()));

        var workspace = await NewWorkspace();
        var study = await NewStudy(workspace.WorkspaceId);

        // The workspace name is trimmed and its input layers stored as a JSON array.
        Assert.Equal(("Forest", """["stands.shp"]"""), (workspace.Name, workspace.InputLayers));
        Assert.Equal("Watersheds", study.Name);
        // The wizard choices land in the study's Metadata JSON as data_kind and target_layers.
        var metadata = JsonNode.Parse(study.Metadata!)!;
        Assert.Equal("Vector", (string?)metadata["data_kind"]);
        Assert.Equal("stands.shp", (string?)metadata["target_layers"]![0]);
        // After creating a workspace and a study, exactly one activity event exists: the study's
        // "created" event.
        var created = Assert.Single(_db.ActivityEvents.AsNoTracking());
        Assert.Equal((study.StudyId, "created", ActivityLog.ArcGisProduct), (created.StudyId, created.Kind, created.Product));
    }

    [Fact]
    public async Task Analysis_NeedsAReadyStudy_AndANameUniqueInTheStudyIgnoringCase()
    {
        var workspace = await NewWorkspace();
        var analyses = new AnalysisCreationService(new AnalysisRepository(_db), new StudyRepository(_db));
        var notReady = await NewStudy(workspace.WorkspaceId, outputLayer: " ");
        await Assert.ThrowsAsync<InvalidOperationException>(() => analyses.CreateAsync(new AnalysisCreationRequest(notReady.StudyId, "Soil")));

        var study = await NewStudy(workspace.WorkspaceId);
        var other = await NewStudy(workspace.WorkspaceId);
        var soil = await analyses.CreateAsync(new AnalysisCreationRequest(study.StudyId, " Soil "));

        Assert.Equal(("Soil", workspace.WorkspaceId), (soil.Name, soil.WorkspaceId));
        // A name differing only in case is refused within the same study but allowed in another
        // study.
        await Assert.ThrowsAsync<InvalidOperationException>(() => analyses.CreateAsync(new AnalysisCreationRequest(study.StudyId, "sOIL")));
        await analyses.CreateAsync(new AnalysisCreationRequest(other.StudyId, "soil"));
    }

    [Fact]
    public async Task Task_UpperCasesTheEngine_AndCreatesOrReusesItsAnalysis()
    {
        var workspace = await NewWorkspace();
        var study = await NewStudy(workspace.WorkspaceId);
        var tasks = new TaskCreationService(new TaskRepository(_db), new AnalysisRepository(_db));

        // With no analysis id the task creates an analysis under the study; the engine is trimmed
        // and upper-cased and null input tables are stored as "[]".
        var first = await tasks.CreateAsync(new TaskCreationRequest(workspace.WorkspaceId, study.StudyId, null, "", " Evaluate ", " netWeaver ", null));
        // Given an existing analysis id, the study comes from that analysis and the analysis name
        // passed is not used.
        var second = await tasks.CreateAsync(new TaskCreationRequest(workspace.WorkspaceId, null, first.AnalysisId, "ignored", "Rank", "cdp", "m.cdpx", ParentTaskId: first.TaskId));

        Assert.Equal(("Evaluate", "NETWEAVER", "[]"), (first.Name, first.EngineType, first.InputTables));
        Assert.Equal(study.StudyId, (await new AnalysisRepository(_db).GetAsync(first.AnalysisId))!.StudyId);
        Assert.Equal(("CDP", first.AnalysisId, study.StudyId, first.TaskId), (second.EngineType, second.AnalysisId, second.StudyId, second.ParentTaskId));
        // Neither a study nor an analysis id gives ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => tasks.CreateAsync(new TaskCreationRequest(workspace.WorkspaceId, null, null, "", "x", "cdp", null)));
    }
}
