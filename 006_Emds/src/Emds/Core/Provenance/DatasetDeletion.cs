/*
 * Immutable record that pairs a table name with a read-only list of column names.
 */
using System.Collections.Generic;
using System.Text.Json;
using Emds.Core.Domain;

namespace Emds.Core.Provenance;

public sealed record DatasetDeletion(string Table, IReadOnlyList<string> Columns);
