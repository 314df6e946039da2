/*
 * Maps the Emds domain entities onto a relational schema through Entity Framework Core. It exposes
 * one DbSet per entity and names each table, then declares keys, relationships, delete behaviour,
 * store defaults, value converters and indexes. EF calls ConfigureConventions and then
 * OnModelCreating when it builds the model, so these rules apply to every instance of the context.
 * Most core tables are linked by foreign keys, and their delete behaviour decides what disappears
 * along with a parent. The artifact, checkpoint and resume-source tables hold ids as plain columns
 * with no declared foreign keys, and use unique indexes for idempotency and identity.
 */
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data;

/// <summary>
/// Has no state of its own apart from the three migration outcome properties. They stay null until
/// code that can reach their internal setters assigns them, so readers must handle null.
/// </summary>
public class EmdsDbContext : DbContext
{
    /// <summary>
    /// Takes options typed for EmdsDbContext and hands them to the base context unchanged.
    /// </summary>
    public EmdsDbContext(DbContextOptions<EmdsDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// This overload takes untyped options so that a derived context can pass DbContextOptions
    /// built for its own type. DbContextOptions of a derived type cannot be passed as
    /// DbContextOptions&lt;EmdsDbContext&gt;.
    /// </summary>
    protected EmdsDbContext(DbContextOptions options) : base(options)
    {
    }

    /// <summary>
    /// Outcome of the bootstrap migration of artifacts and its edge table
    /// from the legacy schema.
    /// </summary>
    public SharedSchemaMigrationResult? ArtifactSchemaMigrationResult { get; internal set; }

    /// <summary>
    /// Outcome of the bootstrap migration of checkpoints and resume sources
    /// from the legacy schema.
    /// </summary>
    public SharedSchemaMigrationResult? CheckpointSchemaMigrationResult { get; internal set; }

    /// <summary>
    /// Outcome of the bootstrap migration of activity events from the
    /// legacy schema.
    /// </summary>
    public SharedSchemaMigrationResult? ActivitySchemaMigrationResult { get; internal set; }

    /// <summary>
    /// Sets a model-wide rule: every Guid-typed property, keys and foreign keys included, is stored
    /// through GuidToLowerCaseStringConverter. The column holds whatever that converter produces
    /// rather than the provider's native Guid mapping.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Keeps any conventions the base context registers before adding this one.
        base.ConfigureConventions(configurationBuilder);
        // Because the conversion is set here rather than per property, a new Guid property on any
        // entity picks it up with no further mapping. A property that needs another conversion
        // must override it in OnModelCreating.
        configurationBuilder.Properties<Guid>()
            .HaveConversion<GuidToLowerCaseStringConverter>();
    }

    /// <summary>
    /// Each accessor calls Set&lt;T&gt;() on every read instead of holding a field. Every entity
    /// exposed here is given a table and a key in OnModelCreating.
    /// </summary>
    public DbSet<Workspace> Workspaces => Set<Workspace>();
    public DbSet<Study> Studies => Set<Study>();
    public DbSet<Analysis> Analyses => Set<Analysis>();
    public DbSet<EmdsTask> Tasks => Set<EmdsTask>();
    public DbSet<Result> Results => Set<Result>();
    public DbSet<WorkflowDefinition> WorkflowDefinitions => Set<WorkflowDefinition>();
    public DbSet<FieldMappingPreset> FieldMappingPresets => Set<FieldMappingPreset>();
    public DbSet<ModelSnapshot> ModelSnapshots => Set<ModelSnapshot>();
    public DbSet<WorkflowDefinitionRevision> WorkflowDefinitionRevisions => Set<WorkflowDefinitionRevision>();
    public DbSet<WorkflowRun> WorkflowRuns => Set<WorkflowRun>();
    public DbSet<WorkflowStepRun> WorkflowStepRuns => Set<WorkflowStepRun>();
    public DbSet<ResultLineage> ResultLineages => Set<ResultLineage>();
    public DbSet<WorkflowArtifact> WorkflowArtifacts => Set<WorkflowArtifact>();
    public DbSet<WorkflowArtifactBinding> WorkflowArtifactBindings => Set<WorkflowArtifactBinding>();
    public DbSet<WorkflowArtifactEdge> WorkflowArtifactEdges => Set<WorkflowArtifactEdge>();
    public DbSet<WorkflowIterationCheckpoint> WorkflowIterationCheckpoints => Set<WorkflowIterationCheckpoint>();
    public DbSet<WorkflowRunResumeSource> WorkflowRunResumeSources => Set<WorkflowRunResumeSource>();
    public DbSet<ActivityEvent> ActivityEvents => Set<ActivityEvent>();
    public DbSet<LayerSymbology> LayerSymbologies => Set<LayerSymbology>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<Report> Reports => Set<Report>();
    public DbSet<RunLink> RunLinks => Set<RunLink>();
    public DbSet<WorkflowStep> WorkflowSteps => Set<WorkflowStep>();

    /// <summary>
    /// All of these metadata tables except MetadataActivity hang off a task, as configured at the
    /// end of OnModelCreating.
    /// </summary>
    public DbSet<MetadataCdp> MetadataCdps => Set<MetadataCdp>();
    public DbSet<MetadataNw> MetadataNws => Set<MetadataNw>();
    /// <summary>
    /// The set name differs from both the entity type and its table, metadata_zallevex, so queries
    /// through the context must use MetadataLpas as it stands.
    /// </summary>
    public DbSet<MetadataZallevex> MetadataLpas => Set<MetadataZallevex>();
    public DbSet<MetadataScript> MetadataScripts => Set<MetadataScript>();
    public DbSet<MetadataBayesFusion> MetadataBayesFusions => Set<MetadataBayesFusion>();
    public DbSet<MetadataGeneric> MetadataGenerics => Set<MetadataGeneric>();
    public DbSet<MetadataActivity> MetadataActivities => Set<MetadataActivity>();

    /// <summary>
    /// Delete behaviour here falls into three kinds. With Cascade, the database deletes dependents
    /// itself. With ClientCascade, the database constraint does not cascade and EF deletes only the
    /// dependents loaded into the context. With SetNull, the foreign key on dependents is cleared,
    /// so that key must accept null.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Every table name is set explicitly in snake_case, so renaming an entity class does not
        // rename its table.
        modelBuilder.Entity<Workspace>().ToTable("workspaces").HasKey(w => w.WorkspaceId);
        modelBuilder.Entity<Study>().ToTable("studies").HasKey(s => s.StudyId);
        modelBuilder.Entity<Analysis>().ToTable("analyses").HasKey(a => a.AnalysisId);
        modelBuilder.Entity<EmdsTask>().ToTable("tasks").HasKey(t => t.TaskId);
        modelBuilder.Entity<Result>().ToTable("results").HasKey(r => r.ResultId);
        modelBuilder.Entity<WorkflowDefinition>().ToTable("workflow_definitions").HasKey(w => w.WorkflowDefinitionId);
        // FailureMode is optional but has a store default of "stop_partial". When it holds null on
        // insert, EF omits the column and the database fills in "stop_partial", so a null value
        // survives only if an update writes it.
        modelBuilder.Entity<WorkflowDefinition>()
            .Property(w => w.FailureMode)
            .HasDefaultValue("stop_partial")
            .IsRequired(false);
        modelBuilder.Entity<FieldMappingPreset>().ToTable("field_mapping_presets").HasKey(f => f.PresetId);
        modelBuilder.Entity<ModelSnapshot>().ToTable("model_snapshots").HasKey(m => m.Id);
        modelBuilder.Entity<WorkflowDefinitionRevision>().ToTable("workflow_definition_revisions").HasKey(r => r.Id);
        modelBuilder.Entity<WorkflowRun>().ToTable("workflow_runs").HasKey(r => r.Id);
        modelBuilder.Entity<WorkflowStepRun>().ToTable("workflow_step_runs").HasKey(s => s.Id);
        modelBuilder.Entity<ResultLineage>().ToTable("result_lineage").HasKey(l => l.Id);
        modelBuilder.Entity<WorkflowArtifact>().ToTable("workflow_artifacts").HasKey(a => a.Id);
        modelBuilder.Entity<WorkflowArtifactBinding>().ToTable("workflow_artifact_bindings").HasKey(b => b.Id);
        modelBuilder.Entity<WorkflowArtifactEdge>().ToTable("workflow_artifact_edges").HasKey(e => e.Id);
        modelBuilder.Entity<WorkflowIterationCheckpoint>().ToTable("workflow_iteration_checkpoints").HasKey(c => c.Id);
        // Keyed by ChildRunId rather than a separate id, so a child run can have at most one
        // resume-source row.
        modelBuilder.Entity<WorkflowRunResumeSource>().ToTable("workflow_run_resume_sources").HasKey(s => s.ChildRunId);
        modelBuilder.Entity<ActivityEvent>().ToTable("activity_events").HasKey(e => e.Id);
        // Like the artifact, binding, edge and checkpoint ids below, ActivityEvent ids are never
        // generated by EF or the store. Callers must assign Id before adding the entity.
        modelBuilder.Entity<ActivityEvent>().Property(e => e.Id).ValueGeneratedNever();
        // A store default takes effect only when EF leaves the column out of an INSERT, which
        // happens while the property still holds its CLR default. For example, a ContractVersion
        // left unset is stored as 1.
        modelBuilder.Entity<ActivityEvent>()
            .Property(e => e.ContractVersion)
            .HasDefaultValue(1);
        modelBuilder.Entity<ActivityEvent>()
            .Property(e => e.Summary)
            .HasDefaultValue(string.Empty);
        // CreatedAt passes through UtcDateTimeToStringConverter, so the column holds its converted
        // form, and queries that compare or sort on it act on that stored form.
        modelBuilder.Entity<ActivityEvent>()
            .Property(e => e.CreatedAt)
            .HasConversion<UtcDateTimeToStringConverter>();
        modelBuilder.Entity<LayerSymbology>().ToTable("layer_symbology").HasKey(l => l.Id);
        modelBuilder.Entity<AppSetting>().ToTable("app_settings").HasKey(a => a.Id);
        modelBuilder.Entity<Report>().ToTable("reports").HasKey(r => r.Id);
        modelBuilder.Entity<RunLink>().ToTable("run_links").HasKey(l => l.RunLinkId);
        // Non-unique index: several run links may share one RunId.
        modelBuilder.Entity<RunLink>().HasIndex(l => l.RunId);
        // Steps are deleted with their definition; the task link is cleared when the task goes.
        modelBuilder.Entity<WorkflowStep>().ToTable("workflow_steps").HasKey(s => s.Id);
        // HasOne<T>() with an empty WithMany() declares no navigation property on either side.
        // Code reaches the definition or the task only through the WorkflowDefinitionId and
        // LinkedTaskId values.
        modelBuilder.Entity<WorkflowStep>()
            .HasOne<WorkflowDefinition>()
            .WithMany()
            .HasForeignKey(s => s.WorkflowDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);
        // SetNull needs LinkedTaskId to accept null.
        modelBuilder.Entity<WorkflowStep>()
            .HasOne<EmdsTask>()
            .WithMany()
            .HasForeignKey(s => s.LinkedTaskId)
            .OnDelete(DeleteBehavior.SetNull);

        // Metadata tables are keyed by Id, and their links to tasks and definitions are set at the
        // end of this method.
        modelBuilder.Entity<MetadataCdp>().ToTable("metadata_cdp").HasKey(m => m.Id);
        modelBuilder.Entity<MetadataNw>().ToTable("metadata_nw").HasKey(m => m.Id);
        modelBuilder.Entity<MetadataZallevex>().ToTable("metadata_zallevex").HasKey(m => m.Id);
        modelBuilder.Entity<MetadataScript>().ToTable("metadata_script").HasKey(m => m.Id);
        modelBuilder.Entity<MetadataBayesFusion>().ToTable("metadata_bayes_fusion").HasKey(m => m.Id);
        modelBuilder.Entity<MetadataGeneric>().ToTable("metadata_generic").HasKey(m => m.Id);
        modelBuilder.Entity<MetadataActivity>().ToTable("metadata_activity").HasKey(m => m.Id);

        // Deleting a workspace cascades in the database to its studies, then through the next
        // cascades to analyses, tasks, results and per-task metadata.
        modelBuilder.Entity<Study>()
            .HasOne(s => s.Workspace)
            .WithMany(w => w.Studies)
            .HasForeignKey(s => s.WorkspaceId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Analysis>()
            .HasOne(a => a.Study)
            .WithMany(s => s.Analyses)
            .HasForeignKey(a => a.StudyId)
            .OnDelete(DeleteBehavior.Cascade);

        // Analyses already go with their workspace through the study cascade, so this second path
        // from workspaces is ClientCascade. The database constraint does not cascade, and EF
        // deletes only the analyses it has loaded.
        modelBuilder.Entity<Analysis>()
            .HasOne(a => a.Workspace)
            .WithMany()
            .HasForeignKey(a => a.WorkspaceId)
            .OnDelete(DeleteBehavior.ClientCascade);

        // Tasks go with their analysis, and results and per-task metadata go with the task in
        // turn.
        modelBuilder.Entity<EmdsTask>()
            .HasOne(t => t.Analysis)
            .WithMany(a => a.Tasks)
            .HasForeignKey(t => t.AnalysisId)
            .OnDelete(DeleteBehavior.Cascade);

        // The link from a task to its parent does not cascade in the database. EF removes child
        // tasks only when they are loaded, so deleting a parent whose children are not loaded may
        // be refused by the foreign key constraint.
        modelBuilder.Entity<EmdsTask>()
            .HasOne(t => t.ParentTask)
            .WithMany(t => t.ChildTasks)
            .HasForeignKey(t => t.ParentTaskId)
            .OnDelete(DeleteBehavior.ClientCascade);

        // Deleting a workflow definition or a model snapshot keeps its tasks and clears the
        // reference instead.
        modelBuilder.Entity<EmdsTask>()
            .HasOne(t => t.WorkflowDefinition)
            .WithMany()
            .HasForeignKey(t => t.WorkflowDefinitionId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<EmdsTask>()
            .HasOne(t => t.ModelSnapshot)
            .WithMany(m => m.Tasks)
            .HasForeignKey(t => t.ModelSnapshotId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<Result>()
            .HasOne(r => r.Task)
            .WithMany(t => t.Results)
            .HasForeignKey(r => r.TaskId)
            .OnDelete(DeleteBehavior.Cascade);

        // Workflow definitions go with their workspace. Their steps, revisions and activity
        // metadata cascade from them in turn.
        modelBuilder.Entity<WorkflowDefinition>()
            .HasOne(w => w.Workspace)
            .WithMany(ws => ws.WorkflowDefinitions)
            .HasForeignKey(w => w.WorkspaceId)
            .OnDelete(DeleteBehavior.Cascade);

        // Names are unique only within a workspace. Two workspaces may each hold a definition
        // named "Import", but one workspace may not hold two.
        modelBuilder.Entity<WorkflowDefinition>()
            .HasIndex(w => new { w.WorkspaceId, w.Name })
            .IsUnique();

        // Presets are removed with their workspace.
        modelBuilder.Entity<FieldMappingPreset>()
            .HasOne(f => f.Workspace)
            .WithMany(w => w.FieldMappingPresets)
            .HasForeignKey(f => f.WorkspaceId)
            .OnDelete(DeleteBehavior.Cascade);

        // Allows one preset per combination of workspace, engine type, model identifier and input
        // table. Saving a second preset with all four values equal fails at the database.
        modelBuilder.Entity<FieldMappingPreset>()
            .HasIndex(f => new { f.WorkspaceId, f.EngineType, f.ModelIdentifier, f.InputTableName })
            .IsUnique();

        // ContentBlob is required, so a snapshot cannot be saved without content.
        modelBuilder.Entity<ModelSnapshot>()
            .Property(m => m.ContentBlob)
            .IsRequired();

        // Non-unique: several snapshots may share one content hash, and this index serves lookups
        // by hash.
        modelBuilder.Entity<ModelSnapshot>()
            .HasIndex(m => m.ContentSha256);

        // The registry id and version pair is indexed for lookups but not unique.
        modelBuilder.Entity<ModelSnapshot>()
            .HasIndex(m => new { m.RegistryId, m.RegistryVersion });

        // Revisions are removed with their definition. Runs that point at a removed revision stay
        // in place with WorkflowDefinitionRevisionId cleared, as configured on WorkflowRun below.
        modelBuilder.Entity<WorkflowDefinitionRevision>()
            .HasOne(r => r.WorkflowDefinition)
            .WithMany()
            .HasForeignKey(r => r.WorkflowDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);

        // Revision numbers are unique per definition; for example, revision 3 can exist only once
        // for each definition.
        modelBuilder.Entity<WorkflowDefinitionRevision>()
            .HasIndex(r => new { r.WorkflowDefinitionId, r.RevisionNumber })
            .IsUnique();

        // Runs are deleted in the database with their workspace. The study, analysis and
        // definition links below are ClientCascade, so the database does not cascade them, and EF
        // removes only the runs it has loaded.
        modelBuilder.Entity<WorkflowRun>()
            .HasOne(r => r.Workspace)
            .WithMany()
            .HasForeignKey(r => r.WorkspaceId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<WorkflowRun>()
            .HasOne(r => r.Study)
            .WithMany()
            .HasForeignKey(r => r.StudyId)
            .OnDelete(DeleteBehavior.ClientCascade);

        modelBuilder.Entity<WorkflowRun>()
            .HasOne(r => r.Analysis)
            .WithMany()
            .HasForeignKey(r => r.AnalysisId)
            .OnDelete(DeleteBehavior.ClientCascade);

        modelBuilder.Entity<WorkflowRun>()
            .HasOne(r => r.WorkflowDefinition)
            .WithMany()
            .HasForeignKey(r => r.WorkflowDefinitionId)
            .OnDelete(DeleteBehavior.ClientCascade);

        modelBuilder.Entity<WorkflowRun>()
            .HasOne(r => r.WorkflowDefinitionRevision)
            .WithMany(r => r.WorkflowRuns)
            .HasForeignKey(r => r.WorkflowDefinitionRevisionId)
            .OnDelete(DeleteBehavior.SetNull);

        // Runs form a tree through ParentRunId. Deleting a parent run detaches its child runs
        // rather than deleting them.
        modelBuilder.Entity<WorkflowRun>()
            .HasOne(r => r.ParentRun)
            .WithMany(r => r.ChildRuns)
            .HasForeignKey(r => r.ParentRunId)
            .OnDelete(DeleteBehavior.SetNull);

        // Non-unique index that pairs definition and revision ids.
        modelBuilder.Entity<WorkflowRun>()
            .HasIndex(r => new { r.WorkflowDefinitionId, r.WorkflowDefinitionRevisionId });

        // Non-unique index that leads with RunKind, then ParentRunId.
        modelBuilder.Entity<WorkflowRun>()
            .HasIndex(r => new { r.RunKind, r.ParentRunId });

        // "baseline" applies when RunKind is null on insert. Checkpoints use the same default for
        // their own RunKind.
        modelBuilder.Entity<WorkflowRun>()
            .Property(r => r.RunKind)
            .HasDefaultValue("baseline");

        // A run inserted with DurationMs 0 is sent without the column and gets the store default
        // of 0, so the stored result is the same either way.
        modelBuilder.Entity<WorkflowRun>()
            .Property(r => r.DurationMs)
            .HasDefaultValue(0L);

        // Step runs go with their run. Every other link from a step run is SetNull, so deleting a
        // task, snapshot, result or parent step run leaves the step run in place and clears that
        // id.
        modelBuilder.Entity<WorkflowStepRun>()
            .HasOne(s => s.Run)
            .WithMany(r => r.StepRuns)
            .HasForeignKey(s => s.RunId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<WorkflowStepRun>()
            .HasOne(s => s.Task)
            .WithMany()
            .HasForeignKey(s => s.TaskId)
            .OnDelete(DeleteBehavior.SetNull);

        // Step runs nest through ParentStepRunId, and deleting a parent step run detaches its
        // children.
        modelBuilder.Entity<WorkflowStepRun>()
            .HasOne(s => s.ParentStepRun)
            .WithMany(s => s.ChildStepRuns)
            .HasForeignKey(s => s.ParentStepRunId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<WorkflowStepRun>()
            .HasOne(s => s.ModelSnapshot)
            .WithMany(m => m.StepRuns)
            .HasForeignKey(s => s.ModelSnapshotId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<WorkflowStepRun>()
            .HasOne(s => s.Result)
            .WithMany()
            .HasForeignKey(s => s.ResultId)
            .OnDelete(DeleteBehavior.SetNull);

        // Non-unique: the store does not stop two step runs in one run from sharing a StepIndex.
        modelBuilder.Entity<WorkflowStepRun>()
            .HasIndex(s => new { s.RunId, s.StepIndex });

        // Serves finding step runs by snapshot.
        modelBuilder.Entity<WorkflowStepRun>()
            .HasIndex(s => s.ModelSnapshotId);

        // DurationMs and RowsProcessed both fall back to 0 in the store.
        modelBuilder.Entity<WorkflowStepRun>()
            .Property(s => s.DurationMs)
            .HasDefaultValue(0L);
        modelBuilder.Entity<WorkflowStepRun>()
            .Property(s => s.RowsProcessed)
            .HasDefaultValue(0L);

        // A lineage row is deleted with the result it describes, but only unlinked where it names
        // a result as upstream or derived-from. Deleting result A removes A's own lineage rows and
        // sets UpstreamResultId to null on the rows of results built from A.
        modelBuilder.Entity<ResultLineage>()
            .HasOne(l => l.Result)
            .WithMany()
            .HasForeignKey(l => l.ResultId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a step run, run or snapshot keeps the lineage row and clears that id.
        modelBuilder.Entity<ResultLineage>()
            .HasOne(l => l.StepRun)
            .WithMany(s => s.ResultLineages)
            .HasForeignKey(l => l.StepRunId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<ResultLineage>()
            .HasOne(l => l.Run)
            .WithMany(r => r.ResultLineages)
            .HasForeignKey(l => l.RunId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<ResultLineage>()
            .HasOne(l => l.ModelSnapshot)
            .WithMany(m => m.ResultLineages)
            .HasForeignKey(l => l.ModelSnapshotId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<ResultLineage>()
            .HasOne(l => l.UpstreamResult)
            .WithMany()
            .HasForeignKey(l => l.UpstreamResultId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<ResultLineage>()
            .HasOne(l => l.DerivedFromResult)
            .WithMany()
            .HasForeignKey(l => l.DerivedFromResultId)
            .OnDelete(DeleteBehavior.SetNull);

        // Three non-unique indexes serve lookups by result, step run and snapshot.
        modelBuilder.Entity<ResultLineage>()
            .HasIndex(l => l.ResultId);

        modelBuilder.Entity<ResultLineage>()
            .HasIndex(l => l.StepRunId);

        modelBuilder.Entity<ResultLineage>()
            .HasIndex(l => l.ModelSnapshotId);

        // Workflow artifact table contract v1. Cross-table FKs are not
        // declared: artifacts are a layered intermediate spine that other
        // domain tables (results, step_runs, runs) coexist with
        // independently.
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.Id)
            .ValueGeneratedNever();
        // These store defaults describe a freshly allocated artifact: the first attempt of
        // iteration 0, with no iteration variables. Each default applies only when its property
        // holds its CLR default on insert.
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.ContractVersion)
            .HasDefaultValue(1);
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.ArtifactKind)
            .HasDefaultValue("table");
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.MediaType)
            .HasDefaultValue("application/vnd.emds.table");
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.IterationIndex)
            .HasDefaultValue(0);
        // The "{}" default keeps IterationVariablesJson a valid, empty JSON object rather than
        // null.
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.IterationVariablesJson)
            .HasDefaultValue("{}");
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.State)
            .HasDefaultValue("allocated");
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.AttemptNumber)
            .HasDefaultValue(1);
        // CreatedAt uses the non-nullable converter while ReadyAt uses the nullable one, so an
        // artifact can exist with no ready time.
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.CreatedAt)
            .HasConversion<UtcDateTimeToStringConverter>();
        modelBuilder.Entity<WorkflowArtifact>()
            .Property(a => a.ReadyAt)
            .HasConversion<NullableUtcDateTimeToStringConverter>();
        // Retrying an insert with an IdempotencyKey already stored fails on save instead of
        // creating a duplicate artifact.
        modelBuilder.Entity<WorkflowArtifact>()
            .HasIndex(a => a.IdempotencyKey)
            .IsUnique()
            .HasDatabaseName("ux_workflow_artifacts_idempotency");
        // The remaining artifact indexes are non-unique and carry explicit names, so the schema
        // keeps these names rather than EF-generated ones.
        modelBuilder.Entity<WorkflowArtifact>()
            .HasIndex(a => new { a.RunId, a.IterationIndex })
            .HasDatabaseName("idx_workflow_artifacts_run_iteration");
        modelBuilder.Entity<WorkflowArtifact>()
            .HasIndex(a => new { a.WorkspaceId, a.Role })
            .HasDatabaseName("idx_workflow_artifacts_workspace_role");
        modelBuilder.Entity<WorkflowArtifact>()
            .HasIndex(a => a.ProducerStepRunId)
            .HasDatabaseName("idx_workflow_artifacts_producer");
        modelBuilder.Entity<WorkflowArtifact>()
            .HasIndex(a => a.ResultId)
            .HasDatabaseName("idx_workflow_artifacts_result");
        modelBuilder.Entity<WorkflowArtifact>()
            .HasIndex(a => a.State)
            .HasDatabaseName("idx_workflow_artifacts_state");
        // Non-unique: identical content may back several artifacts.
        modelBuilder.Entity<WorkflowArtifact>()
            .HasIndex(a => a.ContentSha256)
            .HasDatabaseName("idx_workflow_artifacts_content");

        // Binding ids are assigned by the caller and never generated.
        modelBuilder.Entity<WorkflowArtifactBinding>()
            .Property(b => b.Id)
            .ValueGeneratedNever();
        // Ordinal defaults to 0 and IsRequired to true. For a bool the CLR default is false, so a
        // binding inserted with IsRequired false is sent without the column and stored as true.
        modelBuilder.Entity<WorkflowArtifactBinding>()
            .Property(b => b.Ordinal)
            .HasDefaultValue(0);
        modelBuilder.Entity<WorkflowArtifactBinding>()
            .Property(b => b.IsRequired)
            .HasDefaultValue(true);
        modelBuilder.Entity<WorkflowArtifactBinding>()
            .Property(b => b.CreatedAt)
            .HasConversion<UtcDateTimeToStringConverter>();
        // Step run, direction, binding name and ordinal together are unique. A binding name used
        // twice in the same direction of one step run needs distinct ordinals, for example 0 and
        // 1.
        modelBuilder.Entity<WorkflowArtifactBinding>()
            .HasIndex(b => new { b.StepRunId, b.Direction, b.BindingName, b.Ordinal })
            .IsUnique()
            .HasDatabaseName("ux_workflow_artifact_bindings_port");
        // Serves lookups of bindings by artifact and by run.
        modelBuilder.Entity<WorkflowArtifactBinding>()
            .HasIndex(b => b.ArtifactId)
            .HasDatabaseName("idx_workflow_artifact_bindings_artifact");
        modelBuilder.Entity<WorkflowArtifactBinding>()
            .HasIndex(b => b.RunId)
            .HasDatabaseName("idx_workflow_artifact_bindings_run");

        // Edge ids come from the caller.
        modelBuilder.Entity<WorkflowArtifactEdge>()
            .Property(e => e.Id)
            .ValueGeneratedNever();
        modelBuilder.Entity<WorkflowArtifactEdge>()
            .Property(e => e.CreatedAt)
            .HasConversion<UtcDateTimeToStringConverter>();
        // An edge's identity spans all six columns, so the same two artifacts may be linked more
        // than once if the kind, step run or binding names differ. A second edge matching all six
        // non-null values is rejected on save.
        modelBuilder.Entity<WorkflowArtifactEdge>()
            .HasIndex(e => new { e.FromArtifactId, e.ToArtifactId, e.EdgeKind, e.StepRunId, e.InputBinding, e.OutputBinding })
            .IsUnique()
            .HasDatabaseName("ux_workflow_artifact_edges_identity");
        // The from, to and run indexes serve walking the edge graph in either direction and by
        // run.
        modelBuilder.Entity<WorkflowArtifactEdge>()
            .HasIndex(e => e.FromArtifactId)
            .HasDatabaseName("idx_workflow_artifact_edges_from");
        modelBuilder.Entity<WorkflowArtifactEdge>()
            .HasIndex(e => e.ToArtifactId)
            .HasDatabaseName("idx_workflow_artifact_edges_to");
        modelBuilder.Entity<WorkflowArtifactEdge>()
            .HasIndex(e => e.RunId)
            .HasDatabaseName("idx_workflow_artifact_edges_run");

        // Workflow iteration checkpoints contract v1. Cross-table FKs are
        // not declared: checkpoints sit alongside artifacts, runs, and step
        // runs independently, matching the artifact contract pattern.
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.Id)
            .ValueGeneratedNever();
        // A new checkpoint defaults to contract version 1, "baseline", no variables "{}", first
        // attempt, "preparing" and no required outputs "[]". Each default applies only when its
        // property holds its CLR default on insert.
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.ContractVersion)
            .HasDefaultValue(1);
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.RunKind)
            .HasDefaultValue("baseline");
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.IterationVariablesJson)
            .HasDefaultValue("{}");
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.AttemptNumber)
            .HasDefaultValue(1);
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.Status)
            .HasDefaultValue("preparing");
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.RequiredOutputArtifactIdsJson)
            .HasDefaultValue("[]");
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.CreatedAt)
            .HasConversion<UtcDateTimeToStringConverter>();
        // Unlike CreatedAt, the committed, failed and invalidated times and the three resume-claim
        // times all pass through the nullable converter and may be absent.
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.CommittedAt)
            .HasConversion<NullableUtcDateTimeToStringConverter>();
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.FailedAt)
            .HasConversion<NullableUtcDateTimeToStringConverter>();
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.InvalidatedAt)
            .HasConversion<NullableUtcDateTimeToStringConverter>();
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.ResumeClaimedAt)
            .HasConversion<NullableUtcDateTimeToStringConverter>();
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.ResumeClaimExpiresAt)
            .HasConversion<NullableUtcDateTimeToStringConverter>();
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .Property(c => c.ResumeClaimConsumedAt)
            .HasConversion<NullableUtcDateTimeToStringConverter>();
        // Unique idempotency key, as for artifacts.
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .HasIndex(c => c.IdempotencyKey)
            .IsUnique()
            .HasDatabaseName("ux_workflow_iteration_checkpoints_idempotency");
        // Each run, loop step, iteration and attempt can have at most one checkpoint. Redoing
        // iteration 4 of a loop in the same run needs AttemptNumber 2, not another row at attempt
        // 1.
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .HasIndex(c => new { c.RunId, c.LoopStepId, c.IterationIndex, c.AttemptNumber })
            .IsUnique()
            .HasDatabaseName("ux_workflow_iteration_checkpoints_run_loop_iteration_attempt");
        // Non-unique status indexes, one by run and one by workspace.
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .HasIndex(c => new { c.RunId, c.Status })
            .HasDatabaseName("idx_workflow_iteration_checkpoints_run_status");
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .HasIndex(c => new { c.WorkspaceId, c.Status })
            .HasDatabaseName("idx_workflow_iteration_checkpoints_workspace_status");
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .HasIndex(c => new { c.WorkflowDefinitionId, c.WorkflowDefinitionRevisionId })
            .HasDatabaseName("idx_workflow_iteration_checkpoints_definition_revision");
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .HasIndex(c => new { c.SourceCheckpointId, c.SourceRunId })
            .HasDatabaseName("idx_workflow_iteration_checkpoints_source");
        // Pairs the run that holds a resume claim with the claim's expiry time.
        modelBuilder.Entity<WorkflowIterationCheckpoint>()
            .HasIndex(c => new { c.ResumeClaimRunId, c.ResumeClaimExpiresAt })
            .HasDatabaseName("idx_workflow_iteration_checkpoints_resume_claim");

        // Lineage records which checkpoint every resumed run was forked
        // from. The child run id is the primary key; the
        // (source_checkpoint_id, child_run_id) pair is also kept in a
        // unique index.
        modelBuilder.Entity<WorkflowRunResumeSource>()
            .Property(s => s.ChildRunId)
            .ValueGeneratedNever();
        modelBuilder.Entity<WorkflowRunResumeSource>()
            .Property(s => s.CreatedAt)
            .HasConversion<UtcDateTimeToStringConverter>();
        // ChildRunId alone is already the key, so this pair is unique by construction. The index
        // adds lookup by SourceCheckpointId first.
        modelBuilder.Entity<WorkflowRunResumeSource>()
            .HasIndex(s => new { s.SourceCheckpointId, s.ChildRunId })
            .IsUnique()
            .HasDatabaseName("ux_workflow_run_resume_sources_checkpoint_child");
        // Non-unique index by parent run, then source run.
        modelBuilder.Entity<WorkflowRunResumeSource>()
            .HasIndex(s => new { s.ParentRunId, s.SourceRunId })
            .HasDatabaseName("idx_workflow_run_resume_sources_parent");

        // Symbology rows are removed with their workspace.
        modelBuilder.Entity<LayerSymbology>()
            .HasOne(l => l.Workspace)
            .WithMany(w => w.LayerSymbologies)
            .HasForeignKey(l => l.WorkspaceId)
            .OnDelete(DeleteBehavior.Cascade);

        // Each metadata row is removed with its task. Tasks expose no collection of these rows, so
        // from a task they are found by querying the metadata set by TaskId.
        modelBuilder.Entity<MetadataCdp>()
            .HasOne(m => m.Task)
            .WithMany()
            .HasForeignKey(m => m.TaskId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<MetadataNw>()
            .HasOne(m => m.Task)
            .WithMany()
            .HasForeignKey(m => m.TaskId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<MetadataZallevex>()
            .HasOne(m => m.Task)
            .WithMany()
            .HasForeignKey(m => m.TaskId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<MetadataScript>()
            .HasOne(m => m.Task)
            .WithMany()
            .HasForeignKey(m => m.TaskId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<MetadataBayesFusion>()
            .HasOne(m => m.Task)
            .WithMany()
            .HasForeignKey(m => m.TaskId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<MetadataGeneric>()
            .HasOne(m => m.Task)
            .WithMany()
            .HasForeignKey(m => m.TaskId)
            .OnDelete(DeleteBehavior.Cascade);

        // Activity metadata belongs to a workflow definition rather than a task. It is reachable
        // through the definition's Activities collection and is removed when the definition is.
        modelBuilder.Entity<MetadataActivity>()
            .HasOne(m => m.WorkflowDefinition)
            .WithMany(w => w.Activities)
            .HasForeignKey(m => m.WorkflowDefinitionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
