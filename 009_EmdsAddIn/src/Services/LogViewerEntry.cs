using System;

namespace Emds.AddIn.Services;

/// <summary>
/// One line of the add-in error log, ready for the viewer grid.
/// </summary>
public sealed record LogViewerEntry(
    DateTime Timestamp,
    string Level,
    string Source,
    string Message,
    string Details);
