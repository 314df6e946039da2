using System.Data;
using Emds.AddIn.ViewModels.Wizards;
using Emds.Core.Domain;
using Emds.Data;
using Emds.Data.Repositories;
using Emds.Data.Services;
using Emds.Engines.Contracts;
using Emds.Workflow.Execution;
using Emds.Workflow.Steps;
using Microsoft.Data.Sqlite;

namespace Emds.Tests.AddIn;

/// <summary>The creation wizards' view models driven without their windows.</summary>
public sealed class CreationWizardViewModelTests : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly EmdsDbContext _db;

    public CreationWizardViewModelTests()
    {
        _connection.Open();
        _db = EmdsDbContextFactory.CreateInMemory(_connection);
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    private async Task<(Workspace Workspace, Study Study)> Seed()
    {
        var workspace = await new WorkspaceCreationService(new WorkspaceRepository(_db))
            .CreateAsync(new WorkspaceCreationRequest("Forest", null, Path.Combine(Path.GetTempPath(), "forest", "forest.aprx"), ["stands"]));
        var study = await new StudyCreationService(new StudyRepository(_db), new WorkspaceRepository(_db))
            .CreateAsync(new StudyCreationRequest(workspace.WorkspaceId, "Watersheds", null, "overlay", "ref", LayerDataKind.Vector, TargetLayers: ["stands"]));
        return (workspace, study);
    }

    private sealed class FakeCdp(params string[] criteria) : ICdpEngine
    {
        public Task<CdpRunResult> RunAsync(string modelCdpxPath, DataTable inputTable, IReadOnlyDictionary<string, string> fieldMappings,
            string primaryKey, string displayField, string outputColumnPrefix = "", CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<CdpLeafCriterion>> ListLeafCriteriaAsync(string modelCdpxPath, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<CdpLeafCriterion>>(criteria.Select((c, i) => new CdpLeafCriterion(i + 1, c)).ToList());
        public Task<ICdpAnalysisSession> CreateSessionAsync(string modelCdpxPath, DataTable inputTable, IReadOnlyDictionary<string, string> fieldMappings,
            string primaryKey, string displayField, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private sealed class RecordingRunner : IWorkflowTaskRunner
    {
        public List<WorkflowDefinitionStep> Steps { get; } = new();
        public Task<object?> RunTaskAsync(WorkflowDefinitionStep step, IReadOnlyDictionary<string, object?> variables, CancellationToken ct = default)
        {
            Steps.Add(step);
            return Task.FromResult<object?>(null);
        }
    }

    [Fact]
    public async Task CdpWizard_maps_by_name_saves_presets_creates_and_runs_the_task()
    {
        var (workspace, study) = await Seed();
        var runner = new RecordingRunner();
        var presets = new FieldMappingPresetSource(() => EmdsDbContextFactory.CreateInMemory(_connection));
        var vm = new CreateNewCdpViewModel(
            new FakeCdp("Slope", "PopDensity", "Risk"),
            new TaskCreationService(new TaskRepository(_db), new AnalysisRepository(_db)),
            presets,
            _ => runner)
        {
            WorkspaceId = workspace.WorkspaceId,
            StudyId = study.StudyId,
            AnalysisName = "Priorities",
            InputTableName = "overlay",
            InputColumnsReader = _ => Task.FromResult<IReadOnlyList<string>>(["OBJECTID", "input_fid_attr", "input_Slope", "cdpOut1__PopDensity", "PopDensity2"]),
        };
        vm.ModelPath = Path.Combine(Path.GetTempPath(), "models", "fire.cdpx");
        Assert.False(vm.CanFinish);

        Assert.Equal(3, await vm.LoadModelFieldsAsync());
        Assert.Equal(5, await vm.LoadInputTableColumnsAsync());
        Assert.Equal(2, vm.AutoMapByName());
        Assert.Equal("input_Slope", vm.Mappings[0].DataSourceField);
        Assert.Equal("cdpOut1__PopDensity", vm.Mappings[1].DataSourceField);
        Assert.True(vm.CanFinish);
        Assert.True(vm.BlocksFinishForUnmappedCriteria);
        Assert.Contains("Risk", vm.UnmappedCriteriaWarning);
        Assert.Null(vm.DuplicateMappingWarning);

        vm.Mappings[2].DataSourceField = "input_Slope";
        Assert.NotNull(vm.DuplicateMappingWarning);
        vm.Mappings[2].DataSourceField = "PopDensity2";
        Assert.False(vm.BlocksFinishForUnmappedCriteria);
        Assert.Equal("OBJECTID", vm.PrimaryKeyField);

        await vm.SavePresetAsync();
        foreach (var row in vm.Mappings) row.DataSourceField = string.Empty;
        Assert.Equal(3, await vm.LoadExistingPresetAsync());
        Assert.Equal("PopDensity2", vm.Mappings[2].DataSourceField);

        var task = await vm.CreateTaskAsync();
        Assert.Equal("CDP", task.EngineType);
        Assert.Equal("fire", task.Name);
        Assert.Equal(study.StudyId, task.StudyId);

        var snapshotId = Guid.NewGuid();
        var result = await vm.ExecuteRunAsync(@"C:\temp\snap.cdpx", snapshotId);
        Assert.True(result.Success);
        var config = Assert.Single(runner.Steps).Config;
        Assert.Equal(@"C:\temp\snap.cdpx", config["model_path"]);
        Assert.Equal(snapshotId.ToString("D"), config["model_snapshot_id"]);
        Assert.Equal(task.TaskId.ToString("D"), config["task_id"]);
        Assert.Equal("overlay", config["input_table_name"]);
        var mappings = Assert.IsAssignableFrom<IReadOnlyDictionary<string, string>>(config["field_mappings"]);
        Assert.Equal("Slope", mappings["input_Slope"]);
    }

    [Fact]
    public async Task ZallevexWizard_finishes_with_mapping_lines()
    {
        var (workspace, study) = await Seed();
        var runner = new RecordingRunner();
        var vm = new CreateNewZallevexViewModel(
            new TaskCreationService(new TaskRepository(_db), new AnalysisRepository(_db)), runnerFactory: _ => runner)
        {
            WorkspaceId = workspace.WorkspaceId,
            StudyId = study.StudyId,
            InputTableName = "overlay",
            RunImmediately = true,
        };
        vm.ModelPath = Path.Combine(Path.GetTempPath(), "models", "rules.ksl");
        vm.Mappings.Add(new FieldMappingRow());
        Assert.False(vm.CanFinish);
        vm.Mappings[0].ModelField = "slope";
        vm.Mappings[0].DataSourceField = "Slope";
        Assert.True(vm.CanFinish);

        var (task, run) = await vm.FinishAsync(null);
        Assert.Equal("ZALLEVEX", task.EngineType);
        Assert.NotNull(run);
        Assert.Equal(new[] { "slope=Slope" }, (IEnumerable<string>)Assert.Single(runner.Steps).Config["mapping_lines"]!);
    }

    [Fact]
    public async Task AnalysisNotes_are_kept_in_metadata()
    {
        var (_, study) = await Seed();
        var analysis = await new AnalysisCreationService(new AnalysisRepository(_db), new StudyRepository(_db))
            .CreateAsync(new AnalysisCreationRequest(study.StudyId, "Soil", Description: "d", Notes: " field notes "));
        Assert.Contains("\"comments\":\"field notes\"", analysis.Metadata);
    }

    [Fact]
    public void StudyLayerRow_role_drives_the_study_wizard()
    {
        var vm = new CreateStudyAreaViewModel(null!) { Name = "North" };
        vm.Layers.Add(new StudyLayerRow("stands", LayerDataKind.Vector) { Role = LayerRole.IncludeAsTarget });
        vm.Layers.Add(new StudyLayerRow("dem", LayerDataKind.Raster) { Role = LayerRole.SpatialMarker });
        Assert.True(vm.CanFinish);
        Assert.Equal(LayerDataKind.Vector, vm.DataKind);
        Assert.Null(vm.Layers[1].ToCarryForwardSpec());
        vm.Layers[1].Role = LayerRole.IncludeInAssessment;
        Assert.False(vm.CanFinish);
    }
}
