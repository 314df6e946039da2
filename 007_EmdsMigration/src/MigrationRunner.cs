using Emds.Data;

namespace Emds.Migration;

/// <summary>
/// Migrates an EmdsForArcGisPro3 emdsInfo.Sqlite database into the new
/// QGIS-style schema (workspaces/studies/analyses/tasks).  Legacy DB is treated
/// as read-only; the caller owns the new-DB selection and overwrite policy.
/// </summary>
public sealed class MigrationRunner
{
    /// <summary>
    /// Migrate. <c>legacyConnectionString</c> should be read-only — this runner
    /// never writes to it.  <c>newConnectionString</c> is the full connection
    /// string for the target sqlite file (e.g. "Data Source=/path/emdsInfo.Sqlite").
    /// </summary>
    public MigrationReport Run(string legacyConnectionString, string newConnectionString)
    {
        // The report is always returned, even on early exit or an unexpected exception; the
        // finally block still sets Duration.
        var report = new MigrationReport();
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            using var src = new LegacyDbReader(legacyConnectionString);

            // New DB gets its schema created if it is missing.
            using var dst = EmdsDbContextFactory.CreateAndEnsureSchema(newConnectionString);

            // Sanity check: legacy DB must have the Projects table
            if (!src.TableExists("Projects") && !src.TableExists("Project"))
            {
                report.Errors.Add("Legacy DB has no 'Projects' table — wrong schema?");
                return report;
            }

            // ----- Workspaces (Project → Workspace) -----
            var legacyProjects = src.ReadProjects().ToList();
            // Mapping failures are recorded per row and the loop continues, so one bad project
            // doesn't stop the rest.
            foreach (var lp in legacyProjects)
            {
                try
                {
                    var ws = MigrationMapper.ToWorkspace(lp);
                    dst.Workspaces.Add(ws);
                    report.WorkspacesMigrated++;
                }
                catch (Exception ex)
                {
                    report.Errors.Add($"Workspace '{lp.ProjectName}' failed: {ex.Message}");
                }
            }
            // Must save before building the ID set: the query below reads the database, not rows
            // still pending in the change tracker, so unsaved workspaces would make every study
            // look orphaned.
            dst.SaveChanges();

            // Index for fast FK checks below
            var validWorkspaceIds = dst.Workspaces.Select(w => w.WorkspaceId).ToHashSet();

            // ----- Studies (SpatialReference → Study) -----
            if (src.TableExists("SpatialReferences") || src.TableExists("SpatialReference"))
            {
                foreach (var lsr in src.ReadSpatialReferences())
                {
                    try
                    {
                        var study = MigrationMapper.ToStudy(lsr);
                        // A study whose workspace is absent is a warning, not an error, and is
                        // counted in the orphan total shared by all stages.
                        if (!validWorkspaceIds.Contains(study.WorkspaceId))
                        {
                            report.Warnings.Add(
                                $"Study '{lsr.SpatialReferenceName}' references missing workspace {lsr.ProjectId} — skipped");
                            report.OrphanedRowsSkipped++;
                            continue;
                        }
                        dst.Studies.Add(study);
                        report.StudiesMigrated++;
                    }
                    catch (Exception ex)
                    {
                        report.Errors.Add($"Study '{lsr.SpatialReferenceName}' failed: {ex.Message}");
                    }
                }
                // Each stage commits separately, so a failure in a later stage leaves earlier
                // stages saved in the target.
                dst.SaveChanges();
            }

            // Queried after the save above for the same reason as the workspace set.
            var validStudyIds = dst.Studies.Select(s => s.StudyId).ToHashSet();

            // ----- Analyses (Provenance → Analysis) -----
            if (src.TableExists("Provenances") || src.TableExists("Provenance"))
            {
                foreach (var lp in src.ReadProvenances())
                {
                    try
                    {
                        var analysis = MigrationMapper.ToAnalysis(lp);
                        if (!validStudyIds.Contains(analysis.StudyId))
                        {
                            report.Warnings.Add(
                                $"Analysis '{lp.ProvenanceName}' references missing study {lp.SpatialReferenceId} — skipped");
                            report.OrphanedRowsSkipped++;
                            continue;
                        }
                        dst.Analyses.Add(analysis);
                        report.AnalysesMigrated++;
                    }
                    catch (Exception ex)
                    {
                        report.Errors.Add($"Analysis '{lp.ProvenanceName}' failed: {ex.Message}");
                    }
                }
                dst.SaveChanges();
            }

            // Build analysis→study→workspace lookup for the task FK walk
            var analysisMap = dst.Analyses
                .Select(a => new { a.AnalysisId, a.StudyId, a.WorkspaceId })
                .ToDictionary(x => x.AnalysisId, x => (x.StudyId, x.WorkspaceId));

            // ----- Tasks (TaskDetails → EmdsTask) -----
            if (src.TableExists("TaskDetails") || src.TableExists("TaskDetail"))
            {
                foreach (var ltd in src.ReadTaskDetails())
                {
                    // A row whose provenance id cannot be parsed is recorded as an error and
                    // skipped, so the rest of the stage still runs and is saved.
                    Guid analysisId;
                    try
                    {
                        analysisId = MigrationMapper.ParseGuid(ltd.ProvenanceId);
                    }
                    catch (Exception ex)
                    {
                        report.Errors.Add($"Task '{ltd.TaskDetailName}' failed: {ex.Message}");
                        continue;
                    }
                    if (!analysisMap.TryGetValue(analysisId, out var parents))
                    {
                        report.Warnings.Add(
                            $"Task '{ltd.TaskDetailName}' references missing analysis {ltd.ProvenanceId} — skipped");
                        report.OrphanedRowsSkipped++;
                        continue;
                    }
                    try
                    {
                        var task = MigrationMapper.ToTask(ltd, analysisId, parents.StudyId, parents.WorkspaceId);
                        dst.Tasks.Add(task);
                        report.TasksMigrated++;
                    }
                    catch (Exception ex)
                    {
                        report.Errors.Add($"Task '{ltd.TaskDetailName}' failed: {ex.Message}");
                    }
                }
                dst.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            // Reached by exceptions outside the per-row try blocks, such as a failed SaveChanges,
            // which abandons all later stages.
            report.Errors.Add($"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            sw.Stop();
            report.Duration = sw.Elapsed;
        }

        return report;
    }
}
