/*
 * Enums for the main pane's load state, overview kinds, inline setup roles, road-ahead states and
 * input field kinds and states.
 */
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;
using Emds.Core.Domain;
using System;

namespace Emds.AddIn.Presentation;

internal enum MainPaneLoadState
{
    Loading,
    Failed,
    Empty,
    Ready,
    Truncated,
    Stale,
    /// <summary>
    /// Normal and Loaded share Ready's value, so all three compare equal, and ToString may print
    /// any of those names.
    /// </summary>
    Normal = Ready,
    Loaded = Ready,
    Expired = Stale
}

internal enum MainPaneOverviewKind
{
    Workspaces,
    StudyAreas,
    Analyses,
    AnalysisTasks
}

internal enum InlineSetupRole
{
    PrimaryKey,
    DisplayField,
    PortfolioCost,
    PortfolioBudget
}

internal enum MainPaneRoadAheadState
{
    Done,
    Current,
    Later
}

internal enum InputFieldKind
{
    ObjectId,
    Integer,
    Real,
    Text,
    Guid,
    Date,
    Other,
    Numeric,
    Hidden,
    /// <summary>
    /// Double shares Real's value, so the two are interchangeable in comparisons and switches.
    /// </summary>
    Double = Real
}

internal enum InputFieldsState
{
    Loading,
    Known,
    Unavailable
}
