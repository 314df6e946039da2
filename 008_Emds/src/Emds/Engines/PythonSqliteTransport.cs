/*
 * Moves tables between the host and a Python script through SQLite files, and checks what comes
 * back. Prepare validates the bindings and schemas, writes each input DataTable into its own table
 * of inputs.sqlite in a per-invocation folder, and serializes a JSON manifest naming those tables,
 * the context variables and the outputs folder. After the script runs, ReadAndValidateOutputs
 * takes the script's result manifest and the same PreparedPythonTaskV2Invocation. It keeps each
 * named file inside that outputs folder, reads it back into a typed DataTable through FromSqlite,
 * and enforces the required outputs. ToSqlite and FromSqlite define how each logical type is
 * stored in each direction, so they must change together.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Emds.Engines.Contracts;
using Microsoft.Data.Sqlite;

namespace Emds.Engines;

/// <summary>
/// The v2 script-task transport. Input tables are written into a SQLite file in a per-invocation
/// folder and described by the invocation manifest; the tables the script names in its result
/// manifest are read back from the output SQLite file and checked against the declared output
/// bindings, their schemas and the limits. A broken rule throws PythonTaskV2Exception with a
/// PYV2_ code.
/// </summary>
internal static class PythonSqliteTransport
{
    /// <summary>
    /// Written into the invocation manifest and compared ordinally against the result manifest's
    /// contract, so a script that returns any other string is refused.
    /// </summary>
    public const string Contract = "emds.python_task/v2";
    /// <summary>
    /// Written into every input table reference; an output transport must name it, compared
    /// ignoring case.
    /// </summary>
    public const string Format = "sqlite";

    /// <summary>
    /// The only logical types CheckSchema accepts, matched case-sensitively, so 'Int32' is refused.
    /// The switches in ToSqlite, FromSqlite, SqlType and ClrType handle 'string' through their
    /// default arms.
    /// </summary>
    private static readonly HashSet<string> LogicalTypes = new(StringComparer.Ordinal)
    {
        "string", "int16", "int32", "int64", "float32", "float64", "decimal",
        "boolean", "date", "time", "datetime_utc", "guid", "binary"
    };

    /// <summary>
    /// On Windows, IsUnder compares paths ignoring case, so a root C:\Scripts matches
    /// c:\scripts\a.py; on other systems case must match exactly.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Full path of the script; it must exist under one of the allowed roots.</summary>
    public static string ValidateScriptPath(string scriptPath, IReadOnlyList<string> allowedRoots)
    {
        if (string.IsNullOrWhiteSpace(scriptPath))
            throw new PythonTaskV2Exception("PYV2_SCRIPT_NOT_FOUND", "No Python script path was provided.");
        // Resolving to a full path first collapses '..' segments, so a path like root/../other.py
        // is judged by where it really points.
        var full = Path.GetFullPath(scriptPath.Trim());
        // Blank roots are skipped and a null list counts as empty, so with no usable root every
        // script is refused. The root check runs before the existence check, so a path outside the
        // roots is reported as not allowed even when it does not exist.
        if (!(allowedRoots ?? Array.Empty<string>()).Any(root => !string.IsNullOrWhiteSpace(root) && IsUnder(full, root)))
            throw new PythonTaskV2Exception("PYV2_SCRIPT_NOT_ALLOWED", $"Python script '{full}' is outside the allowed script roots.");
        if (!File.Exists(full))
            throw new PythonTaskV2Exception("PYV2_SCRIPT_NOT_FOUND", $"Python script not found: {full}");
        return full;
    }

    /// <summary>
    /// Creates &lt;ExecutionDirectory&gt;/&lt;invocationId&gt;/ with inputs.sqlite (one table per
    /// input binding) and an outputs/ folder for outputs.sqlite, and builds the manifest.
    /// </summary>
    public static PreparedPythonTaskV2Invocation Prepare(PythonTaskV2Request request, string invocationId)
    {
        // A null Limits falls back to the defaults. Inputs and outputs share one binding budget:
        // with MaxBindings 8, five inputs plus four outputs are refused.
        var limits = request.Limits ?? PythonTaskV2Limits.Default;
        if (request.Inputs.Count + request.Outputs.Count > limits.MaxBindings)
            throw new PythonTaskV2Exception("PYV2_TOO_MANY_BINDINGS", $"A v2 task may declare at most {limits.MaxBindings} bindings.");
        // Inputs and outputs are checked as separate sets, so an input and an output may share a
        // name.
        CheckBindings(request.Inputs.Select(i => i.Binding));
        CheckBindings(request.Outputs.Select(o => o.Binding));

        // Each invocation gets its own folder named by invocationId; creating the outputs folder
        // also creates that parent folder.
        var executionDirectory = Path.Combine(Path.GetFullPath(request.ExecutionDirectory), invocationId);
        var outputDirectory = Path.Combine(executionDirectory, "outputs");
        Directory.CreateDirectory(outputDirectory);
        var inputDatabase = Path.Combine(executionDirectory, "inputs.sqlite");
        var outputDatabase = Path.Combine(outputDirectory, "outputs.sqlite");

        var inputs = new List<PythonTaskV2InvocationInput>();
        // The using block ends before the size check below, so the database file is closed when
        // its length is read.
        using (var connection = Open(inputDatabase, SqliteOpenMode.ReadWriteCreate))
        {
            foreach (var input in request.Inputs)
            {
                // Each input is validated just before it is written, so a failure on a later input
                // leaves the earlier tables already committed in inputs.sqlite.
                CheckSchema(input.Schema, limits, input.Binding, "PYV2_INPUT_SCHEMA_INVALID");
                if (input.Table.Rows.Count > limits.MaxRowsPerTable)
                    throw new PythonTaskV2Exception("PYV2_INPUT_TOO_LARGE", $"Input '{input.Binding}' has more than {limits.MaxRowsPerTable} rows.", input.Binding);
                // Only the schema's columns must exist in the DataTable; other DataTable columns
                // are not written.
                var missing = input.Schema.Columns.FirstOrDefault(c => !input.Table.Columns.Contains(c.Name));
                if (missing is not null)
                    throw new PythonTaskV2Exception("PYV2_INPUT_SCHEMA_MISMATCH", $"Input '{input.Binding}' has no column '{missing.Name}'.", input.Binding);
                WriteTable(connection, input);
                // The reference points the script at the table named after the binding inside
                // inputs.sqlite; the artifact id is written in the hyphenated 'D' form.
                inputs.Add(new PythonTaskV2InvocationInput(
                    input.Binding,
                    input.ArtifactId.ToString("D"),
                    input.Schema,
                    new PythonSqliteTableReference(Format, inputDatabase, input.Binding)));
            }
        }
        // The size limit applies to the finished file, so oversize input is refused only after it
        // has been written.
        if (File.Exists(inputDatabase) && new FileInfo(inputDatabase).Length > limits.MaxTransportBytes)
            throw new PythonTaskV2Exception("PYV2_TRANSPORT_TOO_LARGE", $"The input tables exceed {limits.MaxTransportBytes} bytes.");

        // Context and workflow variables go in as JsonElement, so they serialize as nested JSON
        // objects rather than as strings.
        var manifest = new PythonTaskV2InvocationManifest(
            Contract,
            invocationId,
            new PythonTaskV2InvocationContext(
                request.Context.WorkflowRunId.ToString("D"),
                request.Context.WorkflowStepRunId.ToString("D"),
                request.Context.IterationIndex,
                ToJson(request.Context.IterationVariables)),
            ToJson(request.WorkflowVariables),
            inputs,
            new PythonTaskV2InvocationOutputs(outputDirectory, outputDatabase, request.Outputs.Select(o => o.Binding).ToList()));
        var manifestJson = JsonSerializer.Serialize(manifest);
        // The limit counts UTF-8 bytes, not characters, so non-ASCII paths or variable values use
        // more of it.
        if (Encoding.UTF8.GetByteCount(manifestJson) > limits.MaxManifestBytes)
            throw new PythonTaskV2Exception("PYV2_MANIFEST_TOO_LARGE", $"The invocation manifest exceeds {limits.MaxManifestBytes} bytes.");
        // The caller passes this object back to ReadAndValidateOutputs, which derives the allowed
        // outputs folder from OutputDatabasePath.
        return new PreparedPythonTaskV2Invocation(executionDirectory, inputDatabase, outputDatabase, manifestJson);
    }

    /// <summary>
    /// Reads every table the result manifest names. Each must be a declared binding, stored in a
    /// SQLite file under the invocation's outputs folder, and match its schema; every required
    /// binding must be produced.
    /// </summary>
    public static IReadOnlyDictionary<string, PythonTaskV2TableOutput> ReadAndValidateOutputs(
        PythonTaskV2Request request,
        PythonTaskV2ResultManifest manifest,
        PreparedPythonTaskV2Invocation prepared,
        List<PythonTaskV2Diagnostic> diagnostics)
    {
        var limits = request.Limits ?? PythonTaskV2Limits.Default;
        // The contract is checked first, so a manifest for another contract is refused before any
        // file is touched.
        if (!string.Equals(manifest.Contract, Contract, StringComparison.Ordinal))
            throw new PythonTaskV2Exception("PYV2_CONTRACT_MISMATCH", $"The result manifest names contract '{manifest.Contract}', not '{Contract}'.");
        // A null output list counts as empty; every declared output then goes to the
        // missing-output check at the end.
        var produced = manifest.Outputs ?? Array.Empty<PythonTaskV2ResultOutput>();
        if (produced.Count > limits.MaxBindings)
            throw new PythonTaskV2Exception("PYV2_TOO_MANY_BINDINGS", $"The result manifest lists more than {limits.MaxBindings} outputs.");

        // Lookups here are ordinal, while CheckBindings refused duplicates ignoring case. So if
        // 'result' is declared, an output listed as 'Result' is undeclared.
        var declared = request.Outputs.ToDictionary(o => o.Binding, StringComparer.Ordinal);
        // The allowed folder comes from the outputs.sqlite path Prepare chose, never from the
        // result manifest.
        var outputDirectory = Path.GetDirectoryName(prepared.OutputDatabasePath)!;
        var results = new Dictionary<string, PythonTaskV2TableOutput>(StringComparer.Ordinal);
        foreach (var output in produced)
        {
            // A null entry or null binding becomes an empty name. Prepare refuses blank bindings,
            // so that name is never declared and fails as undeclared.
            var binding = output?.Binding ?? string.Empty;
            if (!declared.TryGetValue(binding, out var declaration))
                throw new PythonTaskV2Exception("PYV2_UNDECLARED_OUTPUT", $"Output '{binding}' is not a declared output binding.", binding);
            if (results.ContainsKey(binding))
                throw new PythonTaskV2Exception("PYV2_DUPLICATE_OUTPUT", $"Output '{binding}' is listed more than once.", binding);
            // The format is compared ignoring case, so 'SQLite' is accepted.
            if (output!.Transport is not { } transport || !string.Equals(transport.Format, Format, StringComparison.OrdinalIgnoreCase))
                throw new PythonTaskV2Exception("PYV2_UNSUPPORTED_TRANSPORT", $"Output '{binding}' must use the '{Format}' transport.", binding);
            // A relative path such as outputs/outputs.sqlite is resolved against the invocation
            // folder, not the process's working directory.
            var path = Path.GetFullPath(transport.Path ?? string.Empty, prepared.ExecutionDirectory);
            // Any file in the outputs folder or its subfolders passes, not just outputs.sqlite; a
            // sibling such as outputs2 fails because IsUnder matches whole folder names.
            if (!IsUnder(path, outputDirectory))
                throw new PythonTaskV2Exception("PYV2_OUTPUT_PATH_INVALID", $"Output '{binding}' is stored outside the invocation's outputs folder.", binding);
            if (!File.Exists(path))
                throw new PythonTaskV2Exception("PYV2_OUTPUT_MISSING", $"Output '{binding}' names the missing file '{path}'.", binding);
            if (new FileInfo(path).Length > limits.MaxTransportBytes)
                throw new PythonTaskV2Exception("PYV2_TRANSPORT_TOO_LARGE", $"Output '{binding}' exceeds {limits.MaxTransportBytes} bytes.", binding);
            // The script's own schema is validated the same way as an input schema, and it is this
            // schema, not the declaration, that sets the columns and types that are read.
            CheckSchema(output.Schema, limits, binding, "PYV2_OUTPUT_SCHEMA_INVALID");
            DataTable table;
            // Only a SqliteException is mapped to PYV2_OUTPUT_UNREADABLE; a bad value already
            // arrives as a PythonTaskV2Exception from Convert.
            try { table = ReadTable(path, transport.Table ?? string.Empty, output.Schema, declaration, limits, diagnostics); }
            catch (SqliteException ex)
            {
                throw new PythonTaskV2Exception("PYV2_OUTPUT_UNREADABLE", $"Output '{binding}' could not be read: {ex.Message}", binding);
            }
            results[binding] = new PythonTaskV2TableOutput(binding, output.Schema, table, path, transport.Table!);
        }

        // For declared outputs missing from the manifest, a required one fails the whole read and
        // an optional one only adds a diagnostic, so results can hold fewer entries than were
        // declared.
        foreach (var declaration in request.Outputs.Where(o => !results.ContainsKey(o.Binding)))
        {
            if (declaration.Required)
                throw new PythonTaskV2Exception("PYV2_REQUIRED_OUTPUT_MISSING", $"Required output '{declaration.Binding}' was not produced.", declaration.Binding);
            diagnostics.Add(new PythonTaskV2Diagnostic("PYV2_OPTIONAL_OUTPUT_ABSENT", $"Optional output '{declaration.Binding}' was not produced.", declaration.Binding));
        }
        return results;
    }

    /// <summary>
    /// Duplicates are found ignoring case, as in SQLite, where 'Sales' and 'sales' name the same
    /// table; blank names are refused.
    /// </summary>
    private static void CheckBindings(IEnumerable<string> bindings)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var binding in bindings)
        {
            if (string.IsNullOrWhiteSpace(binding))
                throw new PythonTaskV2Exception("PYV2_INVALID_BINDING", "A binding name must not be blank.");
            if (!seen.Add(binding))
                throw new PythonTaskV2Exception("PYV2_DUPLICATE_BINDING", $"Binding '{binding}' is declared more than once.", binding);
        }
    }

    /// <summary>
    /// code is the error code for shape problems; too many columns is always reported as
    /// PYV2_TOO_MANY_COLUMNS instead.
    /// </summary>
    private static void CheckSchema(PythonTableSchemaManifest? schema, PythonTaskV2Limits limits, string binding, string code)
    {
        // A null schema, any schema_version other than 1, or a null or empty column list all fail
        // with the caller's code.
        if (schema is null || schema.SchemaVersion != 1 || schema.Columns is not { Count: > 0 })
            throw new PythonTaskV2Exception(code, $"Table '{binding}' needs a schema_version 1 schema with at least one column.", binding);
        if (schema.Columns.Count > limits.MaxColumnsPerTable)
            throw new PythonTaskV2Exception("PYV2_TOO_MANY_COLUMNS", $"Table '{binding}' has more than {limits.MaxColumnsPerTable} columns.", binding);
        // SQLite column names ignore case, so two names differing only in case collide.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in schema.Columns)
        {
            if (string.IsNullOrWhiteSpace(column.Name) || !names.Add(column.Name))
                throw new PythonTaskV2Exception(code, $"Table '{binding}' has a blank or repeated column name.", binding);
            // A null logical type is compared as an empty string, which is not in the set, so it
            // is refused instead of throwing.
            if (!LogicalTypes.Contains(column.LogicalType ?? string.Empty))
                throw new PythonTaskV2Exception(code, $"Column '{column.Name}' of '{binding}' has the unsupported logical type '{column.LogicalType}'.", binding);
        }
        // Key columns are matched to schema columns ignoring case and must be non-nullable, so
        // every key part has a value in every row; a key naming no column fails the same way.
        foreach (var key in schema.KeyColumns ?? Array.Empty<string>())
        {
            if (schema.Columns.FirstOrDefault(c => string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase)) is not { Nullable: false })
                throw new PythonTaskV2Exception(code, $"Key column '{key}' of '{binding}' must be a non-nullable schema column.", binding);
        }
    }

    /// <summary>
    /// Creates and fills one input table inside a transaction. If anything throws, the transaction
    /// is disposed without a commit, so that table is rolled back while tables committed for
    /// earlier inputs stay.
    /// </summary>
    private static void WriteTable(SqliteConnection connection, PythonTaskV2Input input)
    {
        var columns = input.Schema.Columns;
        using var transaction = connection.BeginTransaction();
        using (var create = connection.CreateCommand())
        {
            // Identifiers are quoted, so bindings and column names may contain spaces or quotes;
            // each column gets the SQLite type SqlType picks, for example INTEGER for int32.
            create.CommandText = $"CREATE TABLE {Quote(input.Binding)} ("
                + string.Join(", ", columns.Select(c => Quote(c.Name) + " " + SqlType(c.LogicalType))) + ")";
            create.ExecuteNonQuery();
        }

        using var insert = connection.CreateCommand();
        // One INSERT with positional parameters $p0, $p1 and so on is reused for every row; only
        // the values change, in schema order.
        insert.CommandText = $"INSERT INTO {Quote(input.Binding)} VALUES ("
            + string.Join(", ", columns.Select((_, i) => "$p" + i)) + ")";
        var parameters = columns.Select((_, i) => insert.Parameters.AddWithValue("$p" + i, DBNull.Value)).ToArray();
        foreach (DataRow row in input.Table.Rows)
        {
            for (var i = 0; i < columns.Count; i++)
            {
                // The value is looked up by column name, so the DataTable's own column order does
                // not matter.
                var value = row[columns[i].Name];
                // Nullability is checked before conversion; a null in a nullable column is stored
                // as NULL.
                if (value is DBNull && !columns[i].Nullable)
                    throw new PythonTaskV2Exception("PYV2_INPUT_VALUE_INVALID", $"Column '{columns[i].Name}' of input '{input.Binding}' does not allow null values.", input.Binding);
                // Convert runs the lambda at once, so it reads i and value from the current
                // iteration.
                parameters[i].Value = Convert(() => ToSqlite(columns[i].LogicalType, value), "PYV2_INPUT_VALUE_INVALID", columns[i], input.Binding);
            }
            insert.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Reads one output table in schema column order, after checking the table's columns and row
    /// count and, when key columns are set, that the keys are unique.
    /// </summary>
    private static DataTable ReadTable(
        string path,
        string tableName,
        PythonTableSchemaManifest schema,
        PythonTaskV2OutputDeclaration declaration,
        PythonTaskV2Limits limits,
        List<PythonTaskV2Diagnostic> diagnostics)
    {
        var binding = declaration.Binding;
        // The connection is opened read-only, so reading cannot change the script's file; SQLite
        // errors propagate to the caller.
        using var connection = Open(path, SqliteOpenMode.ReadOnly);
        var actual = new List<string>();
        using (var info = connection.CreateCommand())
        {
            // table_info returns no rows for a table that does not exist, which is how a missing
            // table is detected below.
            info.CommandText = "SELECT name FROM pragma_table_info($table)";
            info.Parameters.AddWithValue("$table", tableName);
            using var reader = info.ExecuteReader();
            while (reader.Read())
                actual.Add(reader.GetString(0));
        }
        if (actual.Count == 0)
            throw new PythonTaskV2Exception("PYV2_OUTPUT_TABLE_MISSING", $"Output '{binding}' names the missing table '{tableName}'.", binding);
        // Names compare ignoring case, as in SQLite; all missing schema columns are reported
        // together.
        var missing = schema.Columns.Where(c => !actual.Contains(c.Name, StringComparer.OrdinalIgnoreCase)).Select(c => c.Name).ToList();
        if (missing.Count > 0)
            throw new PythonTaskV2Exception("PYV2_OUTPUT_SCHEMA_MISMATCH", $"Output '{binding}' lacks the columns {string.Join(", ", missing)}.", binding);
        // Example: a schema of a, b against a table with a, b, c gives extra = c.
        var extra = actual.Where(a => !schema.Columns.Any(c => string.Equals(c.Name, a, StringComparison.OrdinalIgnoreCase))).ToList();
        if (extra.Count > 0)
        {
            // The "exact" policy allows no other columns; any other policy leaves them out.
            if (string.Equals(declaration.SchemaPolicy, "exact", StringComparison.OrdinalIgnoreCase))
                throw new PythonTaskV2Exception("PYV2_OUTPUT_SCHEMA_MISMATCH", $"Output '{binding}' has undeclared columns {string.Join(", ", extra)}.", binding);
            // Only here is the severity passed as "warning"; the optional-output diagnostic passes
            // none.
            diagnostics.Add(new PythonTaskV2Diagnostic("PYV2_OUTPUT_EXTRA_COLUMNS", $"Undeclared columns {string.Join(", ", extra)} of '{binding}' were left out.", binding, "warning"));
        }

        using (var count = connection.CreateCommand())
        {
            // Counting first refuses an oversize table before any row is converted.
            count.CommandText = $"SELECT COUNT(*) FROM {Quote(tableName)}";
            if ((long)count.ExecuteScalar()! > limits.MaxRowsPerTable)
                throw new PythonTaskV2Exception("PYV2_OUTPUT_TOO_LARGE", $"Output '{binding}' has more than {limits.MaxRowsPerTable} rows.", binding);
        }

        // The DataTable is named after the binding, not the SQLite table, and its columns follow
        // the schema order with the types from ClrType.
        var table = new DataTable(binding);
        foreach (var column in schema.Columns)
            table.Columns.Add(column.Name, ClrType(column.LogicalType));
        // CheckSchema has already required each key to name a schema column, so the lookup finds
        // one.
        var keyOrdinals = (schema.KeyColumns ?? Array.Empty<string>()).Select(k => table.Columns[k]!.Ordinal).ToArray();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        using (var select = connection.CreateCommand())
        {
            // Naming the schema columns in the SELECT puts them in schema order, so reader ordinal
            // i matches schema.Columns[i] and table column i.
            select.CommandText = "SELECT " + string.Join(", ", schema.Columns.Select(c => Quote(c.Name))) + $" FROM {Quote(tableName)}";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                var row = table.NewRow();
                for (var i = 0; i < schema.Columns.Count; i++)
                {
                    var column = schema.Columns[i];
                    var value = reader.GetValue(i);
                    if (value is DBNull && !column.Nullable)
                        throw new PythonTaskV2Exception("PYV2_OUTPUT_VALUE_INVALID", $"Column '{column.Name}' of output '{binding}' does not allow null values.", binding);
                    row[i] = Convert(() => FromSqlite(column.LogicalType, value), "PYV2_OUTPUT_VALUE_INVALID", column, binding);
                }
                // A row's key values become invariant strings joined by a control-character
                // separator, so the keys ('a','bc') and ('ab','c') give different strings; any
                // repeated key fails the whole output.
                if (keyOrdinals.Length > 0 && !keys.Add(string.Join("\u001F", keyOrdinals.Select(k => System.Convert.ToString(row[k], CultureInfo.InvariantCulture)))))
                    throw new PythonTaskV2Exception("PYV2_OUTPUT_DUPLICATE_KEY", $"Output '{binding}' repeats a key value.", binding);
                table.Rows.Add(row);
            }
        }
        return table;
    }

    /// <summary>
    /// Runs a conversion and turns format, cast, overflow and argument errors into a
    /// PythonTaskV2Exception with the given code, keeping the original exception as the inner one;
    /// other exceptions pass through unchanged.
    /// </summary>
    private static object Convert(Func<object> convert, string code, PythonTableColumnManifest column, string binding)
    {
        try
        {
            return convert();
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            throw new PythonTaskV2Exception(code, $"A value of column '{column.Name}' of '{binding}' is not a valid {column.LogicalType}.", ex, binding);
        }
    }

    /// <summary>
    /// Gives the stored form of a value: integers and booleans as long, floats as double, binary as
    /// bytes, and every other type as invariant text. Example: boolean true is stored as 1, and a
    /// time of 1 hour 30 minutes as '01:30:00' in the 'c' format.
    /// </summary>
    private static object ToSqlite(string logicalType, object value)
    {
        if (value is DBNull) return DBNull.Value;
        var invariant = CultureInfo.InvariantCulture;
        // All three integer types are stored as 64-bit values; only FromSqlite checks the narrower
        // ranges. A NaN or infinite float throws ArgumentException, which Convert reports as an
        // invalid value.
        return logicalType switch
        {
            "int16" or "int32" or "int64" => System.Convert.ToInt64(value, invariant),
            "float32" or "float64" => System.Convert.ToDouble(value, invariant) is var d && double.IsFinite(d)
                ? d : throw new ArgumentException("Not a finite number."),
            "decimal" => System.Convert.ToDecimal(value, invariant).ToString(invariant),
            "boolean" => System.Convert.ToBoolean(value, invariant) ? 1L : 0L,
            "date" => value is DateOnly date ? date.ToString("yyyy-MM-dd", invariant)
                : value is DateTime dateTime ? dateTime.ToString("yyyy-MM-dd", invariant)
                : DateOnly.Parse(System.Convert.ToString(value, invariant)!, invariant).ToString("yyyy-MM-dd", invariant),
            "time" => value is TimeOnly time ? time.ToTimeSpan().ToString("c", invariant)
                : value is TimeSpan span ? span.ToString("c", invariant)
                : TimeSpan.Parse(System.Convert.ToString(value, invariant)!, invariant).ToString("c", invariant),
            "datetime_utc" => ToUtc(value).ToString("O", invariant),
            "guid" => (value is Guid guid ? guid : Guid.Parse(System.Convert.ToString(value, invariant)!)).ToString("D"),
            "binary" => value as byte[] ?? throw new InvalidCastException(),
            _ => System.Convert.ToString(value, invariant) ?? string.Empty,
        };
    }

    /// <summary>
    /// Reverses ToSqlite for a value read from the script's file. The casts expect the storage
    /// classes ToSqlite writes, so an int32 stored as text throws InvalidCastException and is
    /// reported as invalid. Example: 40000 in an int16 column overflows the checked cast, a boolean
    /// of 2 is refused, and a decimal text of '1.5E3' parses to 1500.
    /// </summary>
    private static object FromSqlite(string logicalType, object value)
    {
        if (value is DBNull) return DBNull.Value;
        var invariant = CultureInfo.InvariantCulture;
        // Integer and boolean columns take only integers, so 2.5 is refused rather than rounded.
        return logicalType switch
        {
            "int16" => checked((short)(long)value),
            "int32" => checked((int)(long)value),
            "int64" => (long)value,
            "float32" => (float)System.Convert.ToDouble(value, invariant),
            "float64" => System.Convert.ToDouble(value, invariant),
            "decimal" => value is string text ? decimal.Parse(text, NumberStyles.Float, invariant) : System.Convert.ToDecimal(value, invariant),
            "boolean" => (long)value switch { 0 => false, 1 => true, _ => throw new InvalidCastException() },
            "date" => DateTime.Parse((string)value, invariant).Date,
            "time" => TimeSpan.Parse((string)value, invariant),
            "datetime_utc" => ToUtc(value),
            "guid" => Guid.Parse((string)value),
            "binary" => (byte[])value,
            _ => System.Convert.ToString(value, invariant)!,
        };
    }

    /// <summary>
    /// A DateTime is used as it is; any other value goes through invariant text and round-trip
    /// parsing, so a trailing Z or an offset sets the kind. A local time, including text parsed
    /// with an offset, is converted to UTC; other times only get the UTC kind, without shifting.
    /// </summary>
    private static DateTime ToUtc(object value)
    {
        var parsed = value is DateTime dateTime
            ? dateTime
            : DateTime.Parse(System.Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        // Unspecified times are taken as already UTC.
        return parsed.Kind == DateTimeKind.Local ? parsed.ToUniversalTime() : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    /// <summary>
    /// Column types for the input tables. decimal, date, time, datetime_utc, guid and string are
    /// TEXT, matching the text ToSqlite writes for them.
    /// </summary>
    private static string SqlType(string logicalType) => logicalType switch
    {
        "int16" or "int32" or "int64" or "boolean" => "INTEGER",
        "float32" or "float64" => "REAL",
        "binary" => "BLOB",
        _ => "TEXT",
    };

    /// <summary>
    /// Column types for the output DataTable. Each one must accept what FromSqlite returns; for
    /// example, date gives a DateTime with its time part cut off.
    /// </summary>
    private static Type ClrType(string logicalType) => logicalType switch
    {
        "int16" => typeof(short),
        "int32" => typeof(int),
        "int64" => typeof(long),
        "float32" => typeof(float),
        "float64" => typeof(double),
        "decimal" => typeof(decimal),
        "boolean" => typeof(bool),
        "date" or "datetime_utc" => typeof(DateTime),
        "time" => typeof(TimeSpan),
        "guid" => typeof(Guid),
        "binary" => typeof(byte[]),
        _ => typeof(string),
    };

    /// <summary>
    /// Passes the variables through the runner's serializer so the manifest carries them as JSON;
    /// Clone keeps the element usable after the document is disposed.
    /// </summary>
    private static JsonElement ToJson(IReadOnlyDictionary<string, object>? variables)
    {
        using var document = JsonDocument.Parse(PythonScriptRunner.SerializeWorkflowVariables(variables!));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Adding a separator to the root makes the test match whole folder names: with root /data/out,
    /// /data/out/x.sqlite is under it but /data/output/x.sqlite is not, and neither is /data/out
    /// itself. path must already be a full path.
    /// </summary>
    private static bool IsUnder(string path, string root)
    {
        var fullRoot = Path.GetFullPath(root);
        if (!Path.EndsInDirectorySeparator(fullRoot))
            fullRoot += Path.DirectorySeparatorChar;
        return path.StartsWith(fullRoot, PathComparison);
    }

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any double quote inside it, which is how
    /// SQLite quotes identifiers.
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // Pooling is off so the file is released on Dispose and the script or cleanup can use it.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }
}
