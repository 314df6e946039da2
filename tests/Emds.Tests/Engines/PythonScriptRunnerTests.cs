/*
 * Runs real Python scripts through PythonScriptRunner under its two calling conventions. In the
 * first (v1), the script receives workflow variables as JSON on stdin and in an environment
 * variable, and whatever JSON object it prints becomes the task result. In the second (v2), a JSON
 * manifest on stdin lists input tables handed over in SQLite files and the outputs the script must
 * declare; the runner reads those outputs back and checks them against the declarations. Each test
 * instance writes both scripts to its own temporary folder and deletes it in Dispose. The tests
 * need a working python3 command.
 */
using System.Data;
using Emds.Engines;
using Emds.Engines.Contracts;

namespace Emds.Tests.Engines;

public sealed class PythonScriptRunnerTests : IDisposable
{
    /// <summary>
    /// A "fail" variable makes the script exit with code 3 after writing to stderr, and "sleep"
    /// makes it pause for that many seconds. "same" reports whether the environment copy of the
    /// variables equals the stdin copy.
    /// </summary>
    private const string V1Script = """
        import json, os, sys, time
        variables = json.load(sys.stdin)
        if variables.get("fail"):
            print("bad input", file=sys.stderr)
            sys.exit(3)
        time.sleep(variables.get("sleep", 0))
        same = json.loads(os.environ["EMDS_WORKFLOW_VARIABLES_JSON"]) == variables
        print(json.dumps({"total": sum(variables["values"]), "same": same, "args": sys.argv[1:], "ratio": variables["ratio"], "extra": os.environ.get("EXTRA")}))
        """;

    /// <summary>
    /// The mode variable drives each failure case. "undeclared" renames the output binding, "none"
    /// returns no outputs and "junk" prints text that is not JSON. "extra" leaves the flag column
    /// out of the reported schema even though the table still has it. Any other mode produces the
    /// normal "ranked" output.
    /// </summary>
    private const string V2Script = """
        import json, sqlite3, sys
        m = json.load(sys.stdin)
        mode = m["variables"]["mode"]
        source = m["inputs"][0]["transport"]
        rows = sqlite3.connect(source["path"]).execute('SELECT id, score FROM "%s"' % source["table"]).fetchall()
        out = sqlite3.connect(m["outputs"]["database"])
        out.execute("CREATE TABLE ranked (id INTEGER, doubled REAL, flag INTEGER)")
        out.executemany("INSERT INTO ranked VALUES (?, ?, ?)", [(i, s * 2, 1 if s > 1 else 0) for i, s in rows])
        out.commit()
        columns = [{"name": "id", "logical_type": "int32", "nullable": False}, {"name": "doubled", "logical_type": "float64", "nullable": True}]
        if mode != "extra":
            columns.append({"name": "flag", "logical_type": "boolean", "nullable": False})
        output = {"binding": "other" if mode == "undeclared" else "ranked", "schema": {"schema_version": 1, "columns": columns, "key_columns": ["id"]},
                  "transport": {"format": "sqlite", "path": m["outputs"]["database"], "table": "ranked"}}
        result = {"contract": m["contract"], "outputs": [] if mode == "none" else [output], "metrics": {"rows": len(rows)}}
        print("not json" if mode == "junk" else json.dumps(result))
        """;

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "emds-python-" + Guid.NewGuid().ToString("N"));

    public PythonScriptRunnerTests()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "v1.py"), V1Script);
        File.WriteAllText(Path.Combine(_folder, "v2.py"), V2Script);
    }

    public void Dispose()
    {
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// SplitArguments must respect single quotes: "'a b' c" becomes the two arguments "a b" and
    /// "c", which the script echoes back as args.
    /// </summary>
    private Task<PythonScriptRunResult> RunV1(Dictionary<string, object?> variables, double? timeout = null, string script = "v1.py")
        => new PythonScriptRunner("python3").RunAsync(new PythonScriptRequest(
            Path.Combine(_folder, script), PythonScriptRunner.SplitArguments("'a b' c"), _folder,
            new Dictionary<string, string> { ["EXTRA"] = "x" }, TimeoutSeconds: timeout, WorkflowVariables: variables));

    [Fact]
    public async Task V1_hands_variables_on_stdin_and_returns_the_printed_object()
    {
        // NaN has no JSON number form. The assertion below shows it comes back as the string
        // "NaN".
        var result = await RunV1(new() { ["values"] = new[] { 1, 2, 3 }, ["ratio"] = double.NaN });

        var task = result.ToTaskResult();
        // JSON integers come back as long, so the expected value is 6L rather than 6.
        Assert.Equal(6L, task["total"]);
        Assert.Equal(true, task["same"]);
        // JSON arrays come back as List<object?>.
        Assert.Equal(new object?[] { "a b", "c" }, (List<object?>)task["args"]!);
        Assert.Equal("NaN", task["ratio"]);
        Assert.Equal("x", task["extra"]);
    }

    [Theory]
    [InlineData("fail", "exited with code 3: bad input")]
    [InlineData("sleep", "timed out after 1 seconds")]
    [InlineData("missing", "Python script not found")]
    public async Task V1_reports_a_failed_script(string failure, string message)
    {
        // The failure name is used as a variable key with the value 30. For "fail" that value is
        // truthy. For "sleep" it is a 30-second pause, which outlasts the 1-second timeout. For
        // "missing" it is never read, because the script file does not exist.
        var variables = new Dictionary<string, object?> { [failure] = 30, ["values"] = Array.Empty<int>(), ["ratio"] = 1 };

        // Every case other than "sleep" gets 60 seconds, so only the sleep case can time out.
        var error = await Assert.ThrowsAsync<PythonScriptRunException>(() => RunV1(variables, failure == "sleep" ? 1 : 60, failure == "missing" ? "none.py" : "v1.py"));

        Assert.Contains(message, error.Message);
    }

    /// <summary>
    /// Builds a two-row items table with scores 1.5 and 0.5, describes it in a schema manifest
    /// keyed on id, and declares a single output named "ranked" with the mode "exact".
    /// </summary>
    private Task<PythonTaskV2RunResult> RunV2(string mode, bool required = true, string? root = null, int maxRows = 10)
    {
        var items = new DataTable("items");
        items.Columns.Add("id", typeof(int));
        items.Columns.Add("score", typeof(double));
        items.Rows.Add(1, 1.5);
        items.Rows.Add(2, 0.5);
        var schema = new PythonTableSchemaManifest(1, new[]
        {
            new PythonTableColumnManifest("id", "int32", false), new PythonTableColumnManifest("score", "float64", true),
        }, new[] { "id" });
        // Runs are placed under runs/ in the temporary folder. By default the allowed root is the
        // folder that holds v2.py.
        return new PythonScriptRunner("python3").RunV2Async(new PythonTaskV2Request
        {
            ScriptPath = Path.Combine(_folder, "v2.py"),
            ExecutionDirectory = Path.Combine(_folder, "runs"),
            Context = new PythonTaskV2Context(Guid.NewGuid(), Guid.NewGuid(), 0, new Dictionary<string, object>()),
            WorkflowVariables = new Dictionary<string, object> { ["mode"] = mode },
            Inputs = new[] { new PythonTaskV2Input("items", Guid.NewGuid(), schema, items) },
            Outputs = new[] { new PythonTaskV2OutputDeclaration("ranked", "exact", required) },
            AllowedScriptRoots = new[] { root ?? _folder },
            Limits = PythonTaskV2Limits.Default with { MaxRowsPerTable = maxRows },
        });
    }

    [Fact]
    public async Task V2_passes_tables_through_sqlite_and_reads_the_declared_outputs_back()
    {
        var result = await RunV2("ok");

        // The script doubles each score (1.5 becomes 3.0, 0.5 becomes 1.0) and sets flag to 1 only
        // where the score is above 1. Flag comes back as true and false because its declared
        // logical type is boolean.
        var ranked = result.Outputs["ranked"].Table;
        Assert.Equal(new object?[] { 1, 2 }, EngineTestData.Column(ranked, "id"));
        Assert.Equal(new object?[] { 3.0, 1.0 }, EngineTestData.Column(ranked, "doubled"));
        Assert.Equal(new object?[] { true, false }, EngineTestData.Column(ranked, "flag"));
        // Metrics stay a JsonElement; "rows" counts the input rows the script read.
        Assert.Equal(2, result.Metrics.GetProperty("rows").GetInt32());
        Assert.Empty(result.Diagnostics);
        // Each invocation gets its own subfolder, named by InvocationId under the execution
        // directory, and the output database lives there.
        Assert.StartsWith(Path.Combine(_folder, "runs", result.InvocationId), result.OutputDatabasePath);
    }

    [Theory]
    [InlineData("undeclared", "PYV2_UNDECLARED_OUTPUT")]
    [InlineData("none", "PYV2_REQUIRED_OUTPUT_MISSING")]
    [InlineData("junk", "PYV2_INVALID_STDOUT")]
    [InlineData("extra", "PYV2_OUTPUT_SCHEMA_MISMATCH")]
    [InlineData("outside", "PYV2_SCRIPT_NOT_ALLOWED")]
    [InlineData("rows", "PYV2_INPUT_TOO_LARGE")]
    public async Task V2_rejects_what_breaks_the_contract(string mode, string code)
    {
        // "outside" limits the allowed roots to runs/, which does not contain v2.py. "rows" lowers
        // the limit to 1 row per table, below the 2 input rows.
        var error = await Assert.ThrowsAsync<PythonTaskV2Exception>(() =>
            RunV2(mode, root: mode == "outside" ? Path.Combine(_folder, "runs") : null, maxRows: mode == "rows" ? 1 : 10));

        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task V2_notes_an_optional_output_that_was_not_produced()
    {
        // The "none" mode that fails when the output is required only adds a diagnostic when the
        // output is optional.
        var result = await RunV2("none", required: false);

        Assert.Empty(result.Outputs);
        Assert.Equal("PYV2_OPTIONAL_OUTPUT_ABSENT", Assert.Single(result.Diagnostics).Code);
    }
}
