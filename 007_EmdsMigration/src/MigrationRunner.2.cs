using Emds.Core.Domain;
using Emds.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Emds.Migration
{
    /// <summary>
    /// Reads an EmdsForArcGisPro3 legacy SQLite database and writes the equivalent
    /// rows into the new EMDS schema.
    /// </summary>
    public sealed class MigrationRunner
    {
        /// <summary>
        /// Never throws; any exception becomes one entry in Errors, so callers judge the outcome
        /// only from the returned report.
        /// </summary>
        public MigrationReport Run(string legacyConnectionString, string newConnectionString)
        {
            var report = new MigrationReport();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                using var reader = new LegacyDbReader(legacyConnectionString);
                using var ctx = EmdsDbContextFactory.Create(newConnectionString);
                // Creates the schema only when the target database does not exist; an existing
                // database is written to as it stands.
                ctx.Database.EnsureCreated();

                // Both singular and plural table names are accepted, since a legacy file may use
                // either naming.
                if (!reader.TableExists("Projects") && !reader.TableExists("Project"))
                {
                    report.Errors.Add("Legacy DB has no 'Projects' table — wrong schema?");
                    return report;
                }

                // 1. Workspaces
                foreach (var p in reader.ReadProjects())
                {
                    ctx.Workspaces.Add(MigrationMapper.ToWorkspace(p));
                    report.WorkspacesMigrated++;
                }
                // Workspaces must be saved before studies are checked, because the parent id set
                // below is read back from the new database.
                ctx.SaveChanges();

                // 2. Studies
                //    Legacy SpatialReferences may point at a workspace that didn't exist
                //    in legacy Projects. Such rows are skipped and reported as warnings
                //    rather than causing SaveChanges() to fail the whole batch.
                var workspaceIds = new HashSet<Guid>(ctx.Workspaces.Select(w => w.WorkspaceId));

                if (reader.TableExists("SpatialReferences") || reader.TableExists("SpatialReference"))
                {
                    foreach (var s in reader.ReadSpatialReferences())
                    {
                        var study = MigrationMapper.ToStudy(s);
                        // Checking the parent here keeps one orphaned study from failing the whole
                        // SaveChanges batch.
                        if (!workspaceIds.Contains(study.WorkspaceId))
                        {
                            report.Warnings.Add(
                                $"Study '{s.SpatialReferenceName}' references missing workspace " +
                                $"{s.ProjectId} — skipped");
                            report.OrphanedRowsSkipped++;
                            continue;
                        }
                        ctx.Studies.Add(study);
                        report.StudiesMigrated++;
                    }
                    ctx.SaveChanges();
                }

                // 3. Analyses (legacy Provenance / TaskDetail's parent)
                var studyIds = new HashSet<Guid>(ctx.Studies.Select(s => s.StudyId));

                if (reader.TableExists("Provenances") || reader.TableExists("Provenance"))
                {
                    foreach (var p in reader.ReadProvenances())
                    {
                        var analysis = MigrationMapper.ToAnalysis(p);
                        if (!studyIds.Contains(analysis.StudyId))
                        {
                            report.Warnings.Add(
                                $"Analysis '{p.ProvenanceName}' references missing study " +
                                $"{p.SpatialReferenceId} — skipped");
                            report.OrphanedRowsSkipped++;
                            continue;
                        }
                        ctx.Analyses.Add(analysis);
                        report.AnalysesMigrated++;
                    }
                    ctx.SaveChanges();
                }

                // 4. Tasks (legacy TaskDetails)
                var analysisLookup = ctx.Analyses
                    .Select(a => new { a.AnalysisId, a.StudyId, a.WorkspaceId })
                    .ToDictionary(x => x.AnalysisId, x => (x.StudyId, x.WorkspaceId));

                // Only the plural name is checked here, unlike the earlier tables; a legacy file
                // whose table is named TaskDetail gets no tasks.
                if (reader.TableExists("TaskDetails"))
                {
                    foreach (var t in reader.ReadTaskDetails())
                    {
                        // A task is kept only when its parsed provenance id matches a migrated
                        // analysis; any other id falls to the skip branch.
                        var aId = MigrationMapper.ParseGuid(t.ProvenanceId);
                        if (!analysisLookup.TryGetValue(aId, out var parent))
                        {
                            report.Warnings.Add(
                                $"Task '{t.TaskDetailName}' references missing analysis " +
                                $"{t.ProvenanceId} — skipped");
                            report.OrphanedRowsSkipped++;
                            continue;
                        }
                        var task = MigrationMapper.ToTask(t, aId, parent.StudyId, parent.WorkspaceId);
                        ctx.Tasks.Add(task);
                        report.TasksMigrated++;
                    }
                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // A failure after some SaveChanges calls leaves the earlier sections already
                // written to the target.
                report.Errors.Add($"{ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                sw.Stop();
                // The duration is set in finally so it is also filled on the early return and on
                // failure.
                report.Duration = sw.Elapsed;
            }

            return report;
        }
    }
}
