using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Emds.Engines.Contracts;

namespace Emds.AddIn.Presentation
{
    /// <summary>
    /// Choices for the contribution controls: source levels, target criteria
    /// and the metric column shown for a result table.
    /// </summary>
    internal static class CdpContributionSelection
    {
        /// <summary>
        /// Levels with at least one contribution criterion at or below them, excluding the top
        /// level, ordered by level id.
        /// </summary>
        internal static IReadOnlyList<CdpHierarchyLevel> Sources(ICdpAnalysisSession session) =>
            session.Levels
                .Where(l => session.ContributionCriteria.Any(c => c.LevelId <= l.LevelId)
                         && l.LevelId < session.Levels.Max(x => x.LevelId))
                .OrderBy(l => l.LevelId)
                .ToList();

        /// <summary>
        /// Criteria at or below the chosen source level; criteria on the top level are never
        /// offered.
        /// </summary>
        internal static IReadOnlyList<CdpContributionCriterion> Targets(
            ICdpAnalysisSession session, int sourceLevel) =>
            session.ContributionCriteria
                .Where(c => c.LevelId <= sourceLevel
                         && c.LevelId < session.Levels.Max(l => l.LevelId))
                .ToList();

        /// <summary>
        /// Returns null when no numeric column survives the exclusions. Fragment order sets
        /// priority: with columns TotalScore and Contribution, Contribution wins because
        /// "contribution" is tried before "score".
        /// </summary>
        internal static string Metric(DataTable table)
        {
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "OBJECTID", "RowID", "FID", "ogc_fid", "HBlockID", "PriorityScores",
                "AltCounter", "Rank"
            };
            // Columns prefixed "cdp__" are dropped along with the listed id and counter columns.
            var numeric = CdpViewerData.Summaries(table)
                .Select(s => s.Column)
                .Where(c => !excluded.Contains(c) && !c.StartsWith("cdp__", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Prefer score-like column names; IDs and step counters are
            // technically numeric but are not meaningful metrics.
            return new[] { "decisionscore", "contribution", "score", "priority" }
                       .SelectMany(fragment => numeric.Where(c => c.Contains(fragment, StringComparison.OrdinalIgnoreCase)))
                       .FirstOrDefault()
                ?? numeric.FirstOrDefault();
        }
    }

    /// <summary>
    /// Last-request-wins loading for the contribution panes. Changing either
    /// select may start several queries; only the latest completed result may
    /// repopulate the panes.
    /// </summary>
    internal sealed class CdpContributionQuery
    {
        private readonly System.Threading.SemaphoreSlim _gate;
        private readonly Func<System.Threading.Tasks.Task<ICdpAnalysisSession>> _sessionFactory;
        private int _version;

        public CdpContributionQuery(System.Threading.SemaphoreSlim gate,
                                    Func<System.Threading.Tasks.Task<ICdpAnalysisSession>> sessionFactory)
        {
            _gate = gate;
            _sessionFactory = sessionFactory;
        }

        /// <summary>Call after the session is replaced:
        /// an in-flight query must never be published against the new session.</summary>
        internal void Invalidate() => System.Threading.Interlocked.Increment(ref _version);

        /// <returns>The result for the latest request, or null when superseded.
        /// Null means "the panes were left untouched".</returns>
        internal async System.Threading.Tasks.Task<CdpContributionResult> LoadAsync(int target, int source)
        {
            // The version is taken before queueing on the gate, so a later call or Invalidate
            // raises _version while this one waits, and each check after an await sees that.
            var version = System.Threading.Interlocked.Increment(ref _version);
            await _gate.WaitAsync();
            try
            {
                if (version != _version) return null;       // superseded while queued
                var session = await _sessionFactory();
                if (version != _version) return null;       // session replaced
                var result = await session.QueryContributionsAsync(target, source);
                // The query itself may finish after a newer request or an Invalidate.
                return version == _version ? result : null;
            }
            catch (Exception) when (version != _version)
            {
                // Only superseded requests swallow their exceptions; a failure of the latest
                // request reaches the caller.
                return null;                                // superseded: never surface
            }
            finally
            {
                // Released on every path, including the early nulls, or later loads would wait
                // forever.
                _gate.Release();
            }
        }
    }
}
