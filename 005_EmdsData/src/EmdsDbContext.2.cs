/*
 * Maps the project's domain types onto SQLite tables for Entity Framework Core, with one set per
 * table, explicit table names and keys, and the foreign keys with their delete rules.
 * EmdsDbContextFactory builds each instance from a connection string or an open connection and
 * creates the tables with EnsureCreated. EmdsSchemaMaintainer.EnsureMissingColumns then walks this
 * model's entity types and table names to add columns that an older database lacks. So the table
 * and column names set here are the ones both schema creation and that repair step work from.
 */
using Emds.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Emds.Data
{
    /// <summary>
    /// Entity Framework context for an Emds project database.
    /// </summary>
    public class EmdsDbContext : DbContext
    {
        /// <summary>
        /// Options come from EmdsDbContextFactory, which chooses SQLite with snake_case naming; the
        /// context itself fixes no provider.
        /// </summary>
        public EmdsDbContext(DbContextOptions<EmdsDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// Each set is an expression-bodied call to Set&lt;T&gt;(), so the context class holds no
        /// fields of its own.
        /// </summary>
        public DbSet<Workspace> Workspaces => Set<Workspace>();
        public DbSet<Study> Studies => Set<Study>();
        public DbSet<Analysis> Analyses => Set<Analysis>();
        public DbSet<EmdsTask> Tasks => Set<EmdsTask>();
        public DbSet<Result> Results => Set<Result>();
        public DbSet<WorkflowDefinition> WorkflowDefinitions => Set<WorkflowDefinition>();
        public DbSet<FieldMappingPreset> FieldMappingPresets => Set<FieldMappingPreset>();
        public DbSet<LayerSymbology> LayerSymbologies => Set<LayerSymbology>();
        public DbSet<AppSetting> AppSettings => Set<AppSetting>();
        public DbSet<Report> Reports => Set<Report>();
        public DbSet<MetadataCdp> MetadataCdps => Set<MetadataCdp>();
        public DbSet<MetadataNw> MetadataNws => Set<MetadataNw>();
        /// <summary>
        /// The property is named MetadataLpas while the entity is MetadataZallevex and the table is
        /// metadata_zallevex; LINQ code uses the property name, but SQL and the schema maintainer
        /// see the table name.
        /// </summary>
        public DbSet<MetadataZallevex> MetadataLpas => Set<MetadataZallevex>();
        public DbSet<MetadataScript> MetadataScripts => Set<MetadataScript>();
        public DbSet<MetadataBayesFusion> MetadataBayesFusions => Set<MetadataBayesFusion>();
        public DbSet<MetadataGeneric> MetadataGenerics => Set<MetadataGeneric>();
        public DbSet<MetadataActivity> MetadataActivities => Set<MetadataActivity>();

        /// <summary>
        /// Explicit ToTable names fix table names here, while the snake_case convention from the
        /// factory names the columns.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Tables and keys
            modelBuilder.Entity<Workspace>().ToTable("workspaces").HasKey(w => w.WorkspaceId);
            modelBuilder.Entity<Study>().ToTable("studies").HasKey(s => s.StudyId);
            modelBuilder.Entity<Analysis>().ToTable("analyses").HasKey(a => a.AnalysisId);
            modelBuilder.Entity<EmdsTask>().ToTable("tasks").HasKey(t => t.TaskId);
            modelBuilder.Entity<Result>().ToTable("results").HasKey(r => r.ResultId);
            modelBuilder.Entity<WorkflowDefinition>().ToTable("workflow_definitions").HasKey(w => w.WorkflowDefinitionId);
            modelBuilder.Entity<FieldMappingPreset>().ToTable("field_mapping_presets").HasKey(f => f.PresetId);
            modelBuilder.Entity<LayerSymbology>().ToTable("layer_symbology").HasKey(l => l.Id);
            modelBuilder.Entity<AppSetting>().ToTable("app_settings").HasKey(a => a.Id);
            modelBuilder.Entity<Report>().ToTable("reports").HasKey(r => r.Id);
            modelBuilder.Entity<MetadataCdp>().ToTable("metadata_cdp").HasKey(m => m.Id);
            modelBuilder.Entity<MetadataNw>().ToTable("metadata_nw").HasKey(m => m.Id);
            modelBuilder.Entity<MetadataZallevex>().ToTable("metadata_zallevex").HasKey(m => m.Id);
            modelBuilder.Entity<MetadataScript>().ToTable("metadata_script").HasKey(m => m.Id);
            modelBuilder.Entity<MetadataBayesFusion>().ToTable("metadata_bayes_fusion").HasKey(m => m.Id);
            modelBuilder.Entity<MetadataGeneric>().ToTable("metadata_generic").HasKey(m => m.Id);
            modelBuilder.Entity<MetadataActivity>().ToTable("metadata_activity").HasKey(m => m.Id);

            // Relationships
            modelBuilder.Entity<Study>()
                .HasOne(s => s.Workspace)
                .WithMany(w => w.Studies)
                .HasForeignKey(s => s.WorkspaceId)
                .OnDelete(DeleteBehavior.Cascade);

            // Cascades chain through the hierarchy: deleting a Workspace removes its Studies, each
            // Study removes its Analyses, each Analysis removes its Tasks, and each Task removes
            // its Results and engine metadata rows.
            modelBuilder.Entity<Analysis>()
                .HasOne(a => a.Study)
                .WithMany(s => s.Analyses)
                .HasForeignKey(a => a.StudyId)
                .OnDelete(DeleteBehavior.Cascade);

            // Analysis can already be reached from Workspace through Study with a database
            // cascade, so this second link uses ClientCascade: EF deletes only the Analyses
            // tracked by the context, and the database constraint itself does not cascade.
            modelBuilder.Entity<Analysis>()
                .HasOne(a => a.Workspace)
                .WithMany()
                .HasForeignKey(a => a.WorkspaceId)
                .OnDelete(DeleteBehavior.ClientCascade);

            modelBuilder.Entity<EmdsTask>()
                .HasOne(t => t.Analysis)
                .WithMany(a => a.Tasks)
                .HasForeignKey(t => t.AnalysisId)
                .OnDelete(DeleteBehavior.Cascade);

            // The self-reference also uses ClientCascade, so only child tasks loaded into the
            // context are deleted with their parent; the database does not cascade down the task
            // tree.
            modelBuilder.Entity<EmdsTask>()
                .HasOne(t => t.ParentTask)
                .WithMany(t => t.ChildTasks)
                .HasForeignKey(t => t.ParentTaskId)
                .OnDelete(DeleteBehavior.ClientCascade);

            // Deleting a WorkflowDefinition keeps the tasks that used it and sets their
            // WorkflowDefinitionId to null instead.
            modelBuilder.Entity<EmdsTask>()
                .HasOne(t => t.WorkflowDefinition)
                .WithMany()
                .HasForeignKey(t => t.WorkflowDefinitionId)
                .OnDelete(DeleteBehavior.SetNull);

            modelBuilder.Entity<Result>()
                .HasOne(r => r.Task)
                .WithMany(t => t.Results)
                .HasForeignKey(r => r.TaskId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<WorkflowDefinition>()
                .HasOne(w => w.Workspace)
                .WithMany(ws => ws.WorkflowDefinitions)
                .HasForeignKey(w => w.WorkspaceId)
                .OnDelete(DeleteBehavior.Cascade);

            // Names are unique per workspace: two definitions named the same in one workspace are
            // rejected, but the same name in two workspaces is allowed.
            modelBuilder.Entity<WorkflowDefinition>()
                .HasIndex(w => new { w.WorkspaceId, w.Name })
                .IsUnique();

            modelBuilder.Entity<FieldMappingPreset>()
                .HasOne(f => f.Workspace)
                .WithMany(w => w.FieldMappingPresets)
                .HasForeignKey(f => f.WorkspaceId)
                .OnDelete(DeleteBehavior.Cascade);

            // At most one preset per workspace, engine type, model identifier and input table
            // combination; a second insert with all four equal fails.
            modelBuilder.Entity<FieldMappingPreset>()
                .HasIndex(f => new { f.WorkspaceId, f.EngineType, f.ModelIdentifier, f.InputTableName })
                .IsUnique();

            modelBuilder.Entity<LayerSymbology>()
                .HasOne(l => l.Workspace)
                .WithMany(w => w.LayerSymbologies)
                .HasForeignKey(l => l.WorkspaceId)
                .OnDelete(DeleteBehavior.Cascade);

            // Engine metadata tables hang off their task
            modelBuilder.Entity<MetadataCdp>()
                .HasOne(m => m.Task)
                .WithMany()
                .HasForeignKey(m => m.TaskId)
                .OnDelete(DeleteBehavior.Cascade);

            // WithMany() with no argument leaves EmdsTask without a collection of these rows, but
            // the cascade still deletes them with their task.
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

            // Unlike the other metadata tables, activities belong to a WorkflowDefinition and are
            // deleted with it, not with a task.
            modelBuilder.Entity<MetadataActivity>()
                .HasOne(m => m.WorkflowDefinition)
                .WithMany(w => w.Activities)
                .HasForeignKey(m => m.WorkflowDefinitionId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
