/*
 * Tests three Core pieces against fixed inputs. DeletionPlan works out, from an in-memory
 * DeletionCatalog of studies, analyses, tasks, results, definitions, runs, step runs and lineage,
 * what deleting one study, analysis or task would take, keeping what records outside the deletion
 * still use. InputDataFacts turns a row count and (name, type) field list into JSON and compares
 * two such records. PortableWorkspaceArchive packs a folder and its manifest into a package, then
 * extracts, resolves paths and checks file hashes. The catalog is static and read-only, and each
 * test builds its own plan, so the tests don't depend on run order.
 */
using Emds.Core.Portability;
using Emds.Core.Provenance;

namespace Emds.Tests.Core;

public class ProvenanceAndPortabilityTests
{
    // Study s1 has analysis a1 (scenario child a2) and a kept study s2 with analysis b1. A task without an id sits
    // under t1, and b1 has a result without a task link.
    private static readonly DeletionCatalog Catalog = new(
        [new("s1", "Study 1", ["overlay1"], ["roads"]), new("s2", "Study 2", [], ["roads"])],
        [new("a1", "s1", "A1", null, "d1", ["out_a1"]), new("a2", "s1", "A2", "a1", "", []), new("b1", "s2", "B1", null, "d2", [])],
        [new("t1", "a1", null, "T1", ["t1_out"], ["roads"], null), new("t2", "a1", "t1", "T2", [], ["t1_out"], null),
         new("t3", "b1", null, "T3", ["shared"], [], null), new("t4", "b1", null, "T4", ["t4_out"], ["shared"], "t5"),
         new("t5", "a2", null, "T5", [], [], null), new("", "a1", "t1", "Unsaved", [], [], null)],
        [new("r1", "t1", "a1", "t1_out", false, ["v"]), new("r3", "t3", "b1", "shared", true, ["band1"]), new("r4", "", "b1", "b1_out", false, ["v"])],
        [new("d1", "W1", "{}"), new("d2", "W2", "{}"), new("d3", "W3", "{\"task\":\"t1\"}")],
        [new("run1", "s1", "a1", "d1"), new("run2", "s2", "b1", "d2")],
        [new("sr1", "run1", "t1", "r1"), new("sr2", "run2", "t3", "r3")],
        [new("l1", "r1", "sr1", "run1")]);

    [Fact]
    public void DeletionPlanTakesTheClosureOfAStudy()
    {
        // The upper-case "S1" still finds study s1, so study ids match without regard to case. The
        // plan takes s1's analyses a1 and its scenario child a2, then t1, its child t2 and a2's
        // t5; the task with an empty id is left out.
        var plan = DeletionPlan.Build(Catalog, DeletableKind.Study, "S1");
        Assert.Equal(["a1", "a2"], plan.Analyses);
        Assert.Equal(["t1", "t2", "t5"], plan.Tasks);
        // Only r1 goes, because r3 and r4 belong to b1 in the kept study s2. run1, its step run
        // sr1 and lineage l1 follow r1, and d1 is a1's own definition.
        Assert.Equal("r1 run1 sr1 l1 d1", string.Join(" ", plan.Results.Concat(plan.Runs).Concat(plan.StepRuns).Concat(plan.Lineage).Concat(plan.Definitions)));
        // "roads" is kept because s2 also uses it. The listed tables are a1's output, the study's
        // overlay and t1's output.
        Assert.Equal(["out_a1", "overlay1", "t1_out"], plan.Datasets.Select(d => d.Table));
        Assert.Equal(["t4"], plan.UnhideTasks); // its replacement t5 goes
        Assert.Equal(["W3"], plan.Pipelines);   // an unowned definition names deleted task t1
    }

    [Fact]
    public void DeletionPlanOfATaskKeepsWhatOthersStillUse()
    {
        // Deleting t1 takes its child t2 with it but leaves analysis a1 in place.
        var task = DeletionPlan.Build(Catalog, DeletableKind.Task, "t1");
        Assert.Equal(["t1", "t2"], task.Tasks);
        Assert.Empty(task.Analyses);
        Assert.Equal(["run1"], task.Runs); // every step of run1 goes
        Assert.Empty(task.Definitions);    // its analysis keeps d1

        // t3's result r3 is a raster result on "shared" with column band1. t4 also lists "shared",
        // so the table itself stays.
        var shared = DeletionPlan.Build(Catalog, DeletableKind.Task, "t3");
        Assert.Equal([("shared", "band1")], shared.Datasets.Select(d => (d.Table, string.Join(",", d.Columns)))); // raster band only
        // An unknown id gives an empty plan rather than an exception.
        Assert.Empty(DeletionPlan.Build(Catalog, DeletableKind.Analysis, "nope").Tasks);
    }

    /// <summary>
    /// Builds the recorded-facts JSON for a row count and (name, type) fields. The null-forgiving
    /// operator asserts that ToJson returns text for these inputs.
    /// </summary>
    private static string Facts(long rows, params (string, string)[] fields) =>
        InputDataFacts.ToJson(InputDataFacts.Facts(fields, rows))!;

    [Fact]
    public void InputFactsCompareTheRecordedShapes()
    {
        // Worked case: before has 10 rows with Area real, Name text and FID integer; after has 12
        // rows with area integer and Owner text. Area and area pair up despite their case, so the
        // field counts as retyped. Owner is added and Name removed. FID shows up in none of the
        // three lists.
        var change = InputDataFacts.Compare(Facts(10, ("Area", "real"), ("Name", "text"), ("FID", "integer")),
            Facts(12, ("area", "integer"), ("Owner", "text")), hasPrevious: true)!;
        Assert.True(change.Recorded && change.Changed);
        Assert.Equal((10L, 12L, 2), (change.RowsBefore, change.RowsAfter, change.Fields));
        Assert.Equal("Owner|Name|area", string.Join("|", change.Added!.Concat(change.Removed!).Concat(change.Retyped!)));

        // A field name that differs only in case, with the same type and row count, is not a
        // change.
        Assert.False(InputDataFacts.Compare(Facts(5, ("a", "text")), Facts(5, ("A", "text")), true)!.Changed);
        // A previous record with no facts ("{}") gives a change with Recorded false instead of
        // null.
        Assert.False(InputDataFacts.Compare("{}", Facts(5), true)!.Recorded);
        // There is nothing to compare without a previous run, and unparsable JSON also gives null.
        Assert.Null(InputDataFacts.Compare(Facts(5), Facts(5), hasPrevious: false));
        Assert.Null(InputDataFacts.Compare(Facts(5), "not json", true));

        // A completion carrying the output's shape keeps the input's shape recorded when the step started.
        var kept = System.Text.Json.Nodes.JsonNode.Parse(InputDataFacts.KeepInputKeys(Facts(10, ("Area", "real")), Facts(3, ("Score", "real")))!)!;
        // The kept JSON has the input's 10 rows, not the 3 rows of the completion's output shape.
        Assert.Equal(10L, kept["input_row_count"]!.GetValue<long>());
    }

    [Fact]
    public void PortableArchiveRoundTripsAndRejectsTampering()
    {
        // Works in its own temp folder, which the finally block deletes even when an assertion
        // fails.
        var work = Directory.CreateTempSubdirectory("emds-portable").FullName;
        try
        {
            var source = Path.Combine(work, "src");
            Directory.CreateDirectory(Path.Combine(source, "data"));
            File.WriteAllText(Path.Combine(source, "data", "workspace.gpkg"), "vector rows");
            var manifest = new PortableWorkspaceManifest { WorkspaceId = Guid.NewGuid(), RequiredCapabilities = ["vector"] };
            manifest.Datasets.Add(new PortableDataset { Id = Guid.NewGuid(), Name = "roads" });
            var package = Path.Combine(work, "w.emdsworkspace");
            // Create fills manifest.Files itself, and the tamper step below relies on that when it
            // edits Files[0].
            PortableWorkspaceArchive.Create(source, package, manifest);

            var extracted = PortableWorkspaceArchive.Extract(package, Path.Combine(work, "out"));
            var read = PortableWorkspaceArchive.ReadManifest(Path.Combine(work, "out"));
            Assert.Equal((manifest.WorkspaceId, manifest.RevisionId, "roads"), (read.WorkspaceId, read.RevisionId, read.Datasets[0].Name));
            // Extracted paths are relative and use forward slashes, whatever the platform.
            Assert.Equal("data/workspace.gpkg", Assert.Single(extracted.Files).Path);
            Assert.Equal("vector rows", File.ReadAllText(PortableWorkspaceArchive.ResolvePath(Path.Combine(work, "out"), "data/workspace.gpkg")));
            // ResolvePath rejects a relative path that would climb out of the root.
            Assert.Throws<InvalidDataException>(() => PortableWorkspaceArchive.ResolvePath(work, "../escape.txt"));
            // The manifest requires "vector" but only "table" is offered, so the package is
            // refused.
            Assert.Throws<NotSupportedException>(() => PortableWorkspaceCapabilities.RequireSupported(read, new HashSet<string> { "table" }));

            // Puts in a hash that differs from the packed file's content, then rewrites
            // manifest.json inside the zip in Update mode. The entry is deleted first so the
            // archive has only one manifest.json.
            manifest.Files[0].Sha256 = new string('0', 64);
            using (var zip = System.IO.Compression.ZipFile.Open(package, System.IO.Compression.ZipArchiveMode.Update))
            {
                zip.GetEntry("manifest.json")!.Delete();
                using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
                writer.Write(System.Text.Json.JsonSerializer.Serialize(manifest, PortableWorkspaceManifest.JsonOptions));
            }
            // Extraction checks each file against the manifest hash and fails on the mismatch.
            Assert.Throws<InvalidDataException>(() => PortableWorkspaceArchive.Extract(package, Path.Combine(work, "bad")));
        }
        finally { Directory.Delete(work, true); }
    }
}
