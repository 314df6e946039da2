using System;
using System.Collections.Generic;
using Emds.Core.Provenance;

namespace Emds.AddIn.Services;

/// <summary>
/// Read-only preview of the delete cascade for a node — the dependent objects (analyses, scheduled tasks, result layers to
/// unhide) and the deletion plan the Review step renders.
/// </summary>
internal sealed record DeletionPreview(
    ArchivableKind Kind,
    Guid Id,
    Guid WorkspaceId,
    string Name,
    string Fgdb,
    DeletionPlan Plan,
    IReadOnlyList<string> AnalysisNames,
    IReadOnlyList<string> TaskNames,
    IReadOnlyList<string> UnhideNames,
    IReadOnlyList<ResultLayerKey> ResultKeys);
