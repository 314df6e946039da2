/*
 * Holds a run's tabular output together with string key-value metadata.
 */
using System.Collections.Generic;
using System.Data;

namespace Emds.Engines.Contracts;

public sealed record ZallevexRunResult(DataTable Output, IReadOnlyDictionary<string, string> Metadata);
