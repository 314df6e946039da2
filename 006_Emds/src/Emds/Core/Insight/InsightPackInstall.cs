/*
 * Installs a model pack from a folder. When manifest.json exists, its file entries are read and
 * every listed file is checked for size and sha256 against the folder, and any problem refuses the
 * install. Without a manifest, each .gguf under the folder becomes an unverified loose entry. The
 * staged files can then be copied to a destination, sidecars are written for manifest tiers, and a
 * model path and host runtime path are chosen from the result. Every file path goes through
 * Inside, and notes gathered at each step are returned in the Result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Emds.Core.Insight
{
    /// <summary>
    /// Human-facing install path for a model pack: copy a verified, hash-checked pack
    /// (or accept loose files with a warning), then point THIS app at the result —
    /// returning a model path + runtime path to act on. A pack without a manifest
    /// still works unverified; we say so plainly.
    /// </summary>
    public static class InsightPackInstall
    {
        public const string ManifestSchema = "insight-pack-manifest/1";

        /// <summary>
        /// Maps a host string to the slot prefix of its runtime entries; StartsWith means the
        /// default "win32" matches "win" and yields "win-", and the first matching pair wins.
        /// </summary>
        private static readonly (string host, string prefix)[] RuntimePrefix =
        {
            ("win", "win-"),
            ("darwin", "macos-"),
        };

        /// <summary>
        /// Ok is true only when a model path was found; ServerPath is empty without a manifest or
        /// when no runtime entry matches the host.
        /// </summary>
        public sealed record Result(
            bool Ok, string Detail, string ModelPath, string ServerPath,
            IReadOnlyList<string> Notes,
            // slot -> on-disk path for every tier this pack delivers, keyed by the
            // catalog's slot identifiers (e.g. floor).
            IReadOnlyDictionary<string, string>? TierPaths = null);

        /// <summary>One pack entry (manifest file list).</summary>
        private sealed record Entry(
            string Id, string Role, string Slot, string Status, string Filename,
            long? Bytes, string? Sha256, string License);

        public static Result InstallFromFolder(string sourceDir, string? destDir = null, string? host = null)
        {
            // A Linux host matches no RuntimePrefix pair, so it never gets a server path.
            host ??= OperatingSystem.IsWindows() ? "win32"
                : OperatingSystem.IsMacOS() ? "darwin" : "linux";
            if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
                return Failed("folder not found");
            // An absolute source lets Inside compare resolved file paths against a fixed root.
            string source = Path.GetFullPath(sourceDir);
            var notes = new List<string>();

            var manifestPath = Path.Combine(source, "manifest.json");
            bool hasManifest = File.Exists(manifestPath);
            List<Entry> entries;
            if (hasManifest)
            {
                try
                {
                    // Only the filtered exception types become a failed Result; any other
                    // exception propagates to the caller.
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                    entries = ReadEntries(doc.RootElement);
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    return Failed("manifest unreadable: " + ex.Message);
                }
                // Verification runs against the source folder before any copy, so a destination
                // only receives files from a pack that passed.
                if (!VerifyLayout(source, entries, notes))
                    return Failed("pack failed hash verification", notes);
            }
            else
            {
                // Ordinal sorting makes loose entry order deterministic, and the first .gguf
                // becomes the model because loose entries never reach the tier map.
                var ggufs = Directory.GetFiles(source, "*.gguf", SearchOption.AllDirectories)
                    .OrderBy(path => path, StringComparer.Ordinal).ToArray();
                if (ggufs.Length == 0)
                    return Failed("no manifest.json and no .gguf under the folder");
                notes.Add("no pack manifest — model accepted unverified; set the server path yourself");
                // Loose entries use forward-slash relative names and status "staged", so copying
                // and PickGguf treat them like manifest entries.
                entries = ggufs.Select(path => new Entry(
                    Path.GetFileName(path), "loose", "loose", "staged",
                    Path.GetRelativePath(source, path).Replace('\\', '/'),
                    null, null, "")).ToList();
            }

            // All later lookups resolve against layout, which is the source folder unless a
            // destination was given.
            string layout = source;
            if (!string.IsNullOrWhiteSpace(destDir))
            {
                layout = Path.GetFullPath(destDir);
                Directory.CreateDirectory(layout);
                // Only status exactly "staged" is copied; an entry Inside refuses is skipped
                // without a note, and existing files are overwritten.
                foreach (var entry in entries.Where(entry => entry.Status == "staged"))
                {
                    var from = Inside(source, entry.Filename);
                    var to = Inside(layout, entry.Filename);
                    if (from != null && to != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                        File.Copy(from, to, true);
                    }
                }
                // The pack's manifest, catalog, license, notice, readme and
                // sbom.cdx.json come along when present.
                foreach (var extra in new[] { "manifest.json", "catalog.json", "LICENSE", "NOTICE", "README.txt", "sbom.cdx.json" })
                {
                    // Extras are copied only from the top of the source folder and land at the top
                    // of the destination.
                    var sourcePath = Path.Combine(source, extra);
                    if (File.Exists(sourcePath))
                        File.Copy(sourcePath, Path.Combine(layout, extra), true);
                }
                notes.Add("copied " + (hasManifest ? "verified " : "") + "files to " + layout);
            }

            // Write a sidecar for each verified tier. Idempotent (sha256 + bytes
            // re-check); a failure here never sinks a verified install — the pack
            // still works, just without the sidecars.
            if (hasManifest)
            {
                // Only IO and access errors are turned into a note here; the install still reports
                // success if a model was found.
                try { WriteSidecars(layout, entries); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { notes.Add("could not write model sidecars (" + ex.Message + "); the model will run as unverified"); }
            }

            // Map every pack-delivered tier by catalog slot identifier (not by file
            // name). Empty without a manifest.
            var tierPaths = hasManifest ? TierPaths(layout, entries) : new Dictionary<string, string>();

            string modelPath = PickGguf(layout, entries) ?? "";
            string serverPath = hasManifest ? (PickServer(layout, entries, host) ?? "") : "";
            // The detail reads "verified, but no GGUF present" when verification passed but no
            // staged entry resolves to an existing .gguf.
            return new Result(modelPath.Length > 0,
                modelPath.Length == 0 ? "verified, but no GGUF present"
                    : (hasManifest ? "verified" : "accepted unverified"),
                modelPath, serverPath, notes.AsReadOnly(), tierPaths);
        }

        /// <summary>
        /// Notes are passed through so verification messages reach the caller even on failure; the
        /// tier map is empty.
        /// </summary>
        private static Result Failed(string detail, List<string>? notes = null) =>
            new(false, detail, "", "", (notes ?? new List<string>()).AsReadOnly(), new Dictionary<string, string>());

        private static List<Entry> ReadEntries(JsonElement manifest)
        {
            var entries = new List<Entry>();
            // A missing or non-array "files" yields no entries, which later fails VerifyLayout's
            // "no staged files verified" check.
            if (!manifest.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
                return entries;
            foreach (var entry in files.EnumerateArray())
            {
                // Missing or non-string fields read as an empty string rather than null.
                string Text(string name) => entry.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
                // Non-object array items are skipped before any property is read from them.
                if (entry.ValueKind != JsonValueKind.Object) continue;
                entries.Add(new Entry(Text("id"), Text("role"), Text("slot"), Text("status"),
                    Text("filename"),
                    entry.TryGetProperty("bytes", out var b) && b.ValueKind == JsonValueKind.Number
                        && b.TryGetInt64(out long bytes) ? bytes : null,
                    Text("sha256") is { Length: > 0 } sha ? sha.ToLowerInvariant() : null,
                    Text("license")));
            }
            return entries;
        }

        /// <summary>
        /// Checks every entry and keeps going after a failure, so notes list all problems. Any
        /// status other than "UNSTAGED" is checked as staged here. An entry with neither bytes nor
        /// sha256 counts as verified if the file exists. Example: one absent UNSTAGED entry plus
        /// two matching staged files gives ok true with two verified; a manifest of only UNSTAGED
        /// entries gives false.
        /// </summary>
        private static bool VerifyLayout(string layout, IReadOnlyList<Entry> entries, List<string> notes)
        {
            bool ok = true;
            int verified = 0;
            foreach (var entry in entries)
            {
                var target = Inside(layout, entry.Filename);
                if (target == null) { notes.Add(entry.Filename + ": path leaves the pack folder — refused"); ok = false; continue; }
                if (entry.Status == "UNSTAGED")
                {
                    if (File.Exists(target)) { notes.Add(entry.Filename + ": listed UNSTAGED but file exists — rebuild the manifest"); ok = false; }
                    else notes.Add(entry.Filename + ": UNSTAGED (ok)");
                    continue;
                }
                if (!File.Exists(target)) { notes.Add(entry.Filename + ": listed staged but missing"); ok = false; continue; }
                long size = new FileInfo(target).Length;
                // Size is compared before hashing, so a wrong-sized file skips the full read.
                if (entry.Bytes is long bytes && size != bytes)
                {
                    notes.Add($"{entry.Filename}: size mismatch file={size} manifest={bytes}");
                    ok = false; continue;
                }
                if (entry.Sha256 is { } sha && Sha256File(target) != sha)
                { notes.Add(entry.Filename + ": sha256 mismatch"); ok = false; }
                else
                { verified++; notes.Add($"{entry.Filename}: verified ({size} B)"); }
            }
            if (verified == 0) { notes.Add("no staged files verified"); ok = false; }
            return ok;
        }

        private static string Sha256File(string path)
        {
            // A 1 MiB buffer with sequential-scan hints is used to stream large model files
            // through the hash.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// Every verified tier gets a canonical <c>.manifest.json</c> {sha256, bytes, id,
        /// license, schema_version} written once. Idempotent — an existing sidecar that
        /// already matches (sha256 + bytes) is left untouched rather than clobbered.
        /// </summary>
        private static void WriteSidecars(string layout, IReadOnlyList<Entry> entries)
        {
            // Only entries with status "staged" and role "tier" whose file exists under layout get
            // a sidecar, named after the file plus ".manifest.json".
            foreach (var entry in entries.Where(entry => entry.Status == "staged" && entry.Role == "tier"))
            {
                var path = Inside(layout, entry.Filename);
                if (path == null || !File.Exists(path)) continue;
                var sidecar = path + ".manifest.json";
                // A sidecar whose sha256 and bytes already match is left as is, so reruns do not
                // rewrite it.
                if (SidecarMatches(sidecar, entry)) continue;
                var data = new Dictionary<string, object>
                {
                    ["bytes"] = entry.Bytes!,
                    ["id"] = entry.Id,
                    ["license"] = entry.License,
                    ["schema_version"] = ManifestSchema,
                    ["sha256"] = entry.Sha256!,
                };
                File.WriteAllText(sidecar, InsightCanonicalJson.Serialize(data));
            }
        }

        private static bool SidecarMatches(string sidecar, Entry entry)
        {
            // A missing, unreadable or malformed sidecar counts as not matching, so it gets
            // rewritten.
            if (!File.Exists(sidecar)) return false;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(sidecar));
                var root = doc.RootElement;
                string? sha = root.TryGetProperty("sha256", out var s)
                    && s.ValueKind == JsonValueKind.String ? s.GetString()?.ToLowerInvariant() : null;
                long? bytes = root.TryGetProperty("bytes", out var b)
                    && b.ValueKind == JsonValueKind.Number && b.TryGetInt64(out long v) ? v : null;
                // Both values must be equal, and a null on one side only equals a null on the
                // other.
                return sha == entry.Sha256 && bytes == entry.Bytes;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// slot -> resolved path for every pack-delivered tier. Keyed by the catalog's
        /// slot identifiers straight off each manifest entry, so callers never re-derive
        /// which file is which tier from filenames.
        /// </summary>
        private static Dictionary<string, string> TierPaths(string layout, IReadOnlyList<Entry> entries)
        {
            // TryAdd keeps the first entry for each slot, so a later duplicate slot is ignored;
            // only existing .gguf files qualify.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in entries.Where(entry => entry.Status == "staged" && entry.Role == "tier"))
            {
                var path = Inside(layout, entry.Filename);
                if (path != null && path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                    map.TryAdd(entry.Slot, path);
            }
            return map;
        }

        private static string? PickGguf(string layout, IReadOnlyList<Entry> entries)
        {
            // Prefer the floor tier, then any other tier, then the first staged gguf.
            var tiers = TierPaths(layout, entries);
            if (tiers.TryGetValue("floor", out var floor)) return floor;
            // With no tier entries, as in a loose pack, the search falls through to staged entries
            // of any role in list order.
            if (tiers.Count > 0) return tiers.Values.First();
            return entries.Where(entry => entry.Status == "staged")
                .Select(entry => Inside(layout, entry.Filename))
                .FirstOrDefault(path => path != null && path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase) && File.Exists(path));
        }

        private static string? PickServer(string layout, IReadOnlyList<Entry> entries, string host)
        {
            // When no pair matches, FirstOrDefault returns a default tuple whose prefix is null.
            // Example: host "darwin" yields "macos-" and then selects the first staged runtime
            // entry whose slot starts with it.
            string? prefix = RuntimePrefix.FirstOrDefault(item => host.StartsWith(item.host, StringComparison.Ordinal)).prefix;
            if (string.IsNullOrEmpty(prefix)) return null;   // linux: no packaged build to vendor
            return entries.Where(entry => entry.Status == "staged" && entry.Role == "runtime"
                    && entry.Slot.StartsWith(prefix, StringComparison.Ordinal))
                .Select(entry => Inside(layout, entry.Filename))
                .FirstOrDefault(path => path != null && File.Exists(path));
        }

        /// <summary>Resolve filename under root, refusing anything that escapes.</summary>
        private static string? Inside(string root, string filename)
        {
            // Rooted and blank names are refused outright; relative names are normalized to the
            // platform separator.
            if (string.IsNullOrWhiteSpace(filename) || Path.IsPathRooted(filename)) return null;
            var full = Path.GetFullPath(Path.Combine(root, filename.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling like "/packs/ab" from passing as inside
            // "/packs/a". A name resolving to the root itself is also refused. Example: root "/p"
            // with "../q/m.gguf" resolves to "/q/m.gguf", which does not start with "/p/", so null
            // is returned.
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
            return full.StartsWith(fullRoot, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ? full : null;
        }
    }
}
