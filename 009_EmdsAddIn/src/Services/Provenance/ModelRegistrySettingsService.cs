/*
 * Reads and writes two registry database paths and two editor executable paths through a string
 * key/value store. Registry paths fall back to a default under the profile's Documents folder when
 * nothing is stored. Setters check input before writing: registry paths need a .db or .sqlite
 * extension, and editor paths must carry the expected file name and exist, while a blank editor
 * path clears the setting. Resolving an editor uses the stored path if that file still exists, and
 * otherwise searches a list of roots recursively. The parameterless constructor backs the store
 * with UiPreferences.Instance through a private adapter that maps the four keys onto its
 * properties.
 */
#nullable enable

using System.Runtime.CompilerServices;

namespace Emds.AddIn.Services.Provenance;

/// <summary>
/// Persists model-registry configuration in UiPreferences (per-machine,
/// per-user). When no registry path is configured, a default under the
/// user's Documents folder is used.
/// </summary>
public sealed class ModelRegistrySettingsService : IModelRegistrySettingsService
{
    /// <summary>
    /// Each key is the name of a UiPreferences property, and the adapter switches on these exact
    /// strings, so renaming one of those properties changes the stored key.
    /// </summary>
    public const string CdpRegistryPathKey = nameof(UiPreferences.CdpRegistryPath);
    public const string NetWeaverRegistryPathKey = nameof(UiPreferences.NetWeaverRegistryPath);
    public const string CdpEditorExecutablePathKey = nameof(UiPreferences.CdpEditorExecutablePath);
    public const string NetWeaverEditorExecutablePathKey = nameof(UiPreferences.NetWeaverEditorExecutablePath);
    /// <summary>
    /// The editor setters reject any other file name, compared case-insensitively, and the
    /// recursive search matches on these names.
    /// </summary>
    public const string CdpEditorExecutableName = "Cdp.Editor.Hybrid.exe";
    public const string NetWeaverEditorExecutableName = "NetWeaverDeveloper3.App.Maui.exe";

    private readonly string _userProfile;
    private readonly IDictionary<string, string> _settings;
    /// <summary>
    /// Roots are searched in list order, and the first root with any match wins.
    /// </summary>
    private readonly IReadOnlyList<string> _editorSearchRoots;

    public ModelRegistrySettingsService()
        : this(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            new UiPreferencesSettingsDictionary(UiPreferences.Instance))
    {
    }

    /// <summary>
    /// Test-friendly ctor: supply an explicit user profile and an arbitrary
    /// key/value store. The thin dictionary keeps the persistence layer
    /// (UiPreferences or in-memory) decoupled.
    /// </summary>
    public ModelRegistrySettingsService(
        string userProfile,
        IDictionary<string, string> settings,
        IEnumerable<string>? editorSearchRoots = null)
    {
        // A blank profile falls back to the real one, so default registry paths are never built
        // from an empty root.
        _userProfile = string.IsNullOrWhiteSpace(userProfile)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : userProfile;
        _settings = settings;
        // Blank roots are dropped and duplicates are removed case-insensitively, keeping the first
        // occurrence, so a folder listed twice is only walked once.
        _editorSearchRoots = (editorSearchRoots
                ?? DefaultEditorSearchRoots(_userProfile))
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// With nothing stored and profile P, this yields P\Documents\CDP\model_registry.db, and the
    /// NetWeaver path uses the NW3 folder.
    /// </summary>
    public string CdpRegistryPath => GetPath(CdpRegistryPathKey, "CDP");
    public string NetWeaverRegistryPath => GetPath(NetWeaverRegistryPathKey, "NW3");
    /// <summary>
    /// Unlike the registry paths, these return null rather than a default when unset or blank.
    /// </summary>
    public string? CdpEditorExecutablePath => GetOptionalPath(CdpEditorExecutablePathKey);
    public string? NetWeaverEditorExecutablePath => GetOptionalPath(NetWeaverEditorExecutablePathKey);

    public void SetCdpRegistryPath(string path)
    {
        // Only an invalid result throws; a synced-folder warning still lets the path be saved.
        var validation = ValidateRegistryPath(path);
        if (!validation.IsValid)
            throw new ArgumentException(validation.Error, nameof(path));
        _settings[CdpRegistryPathKey] = path;
    }

    public void SetNetWeaverRegistryPath(string path)
    {
        var validation = ValidateRegistryPath(path);
        if (!validation.IsValid)
            throw new ArgumentException(validation.Error, nameof(path));
        _settings[NetWeaverRegistryPathKey] = path;
    }

    public void SetCdpEditorExecutablePath(string? path)
        => SetEditorExecutablePath(CdpEditorExecutablePathKey, path, CdpEditorExecutableName);

    public void SetNetWeaverEditorExecutablePath(string? path)
        => SetEditorExecutablePath(NetWeaverEditorExecutablePathKey, path, NetWeaverEditorExecutableName);

    public string? ResolveCdpEditorExecutablePath()
        => ResolveEditorExecutable(CdpEditorExecutablePath, CdpEditorExecutableName);

    public string? ResolveNetWeaverEditorExecutablePath()
        => ResolveEditorExecutable(NetWeaverEditorExecutablePath, NetWeaverEditorExecutableName);

    public RegistryPathValidation ValidateRegistryPath(string? path)
    {
        // This check runs first, so the extension test never sees a null or blank path.
        if (string.IsNullOrWhiteSpace(path))
            return new RegistryPathValidation(false, "Registry path is required.", null, false);

        // GetExtension takes only the last suffix, so "reg.DB" passes but "reg.db.bak" fails with
        // ".bak".
        var extension = Path.GetExtension(path);
        if (!string.Equals(extension, ".db", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".sqlite", StringComparison.OrdinalIgnoreCase))
        {
            return new RegistryPathValidation(
                false,
                "Registry path must end in .db or .sqlite.",
                null,
                false);
        }

        // A synced path stays valid and only gains a warning and the IsSynced flag.
        var isSynced = IsSyncedPath(path);
        var warning = isSynced
            ? "This path appears to be inside a synced folder. EMDS will avoid WAL journaling, but the database should not be opened on two machines at once."
            : null;
        return new RegistryPathValidation(true, null, warning, isSynced);
    }

    private void SetEditorExecutablePath(string key, string? path, string expectedFileName)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // Storing null instead of removing the key sets the adapter's preference to null; a
            // plain dictionary keeps a null entry, which GetOptionalPath reads back as unset.
            _settings[key] = null!;  // null clears the stored value
            return;
        }

        // The name is checked before existence, so a misnamed path raises ArgumentException even
        // when no file is there.
        if (!string.Equals(Path.GetFileName(path), expectedFileName, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Expected executable named {expectedFileName}.", nameof(path));
        if (!File.Exists(path))
            throw new FileNotFoundException("Editor executable was not found.", path);

        _settings[key] = path;
    }

    private string GetPath(string key, string productFolder)
    {
        // A stored blank value is treated like a missing key and gives the default path.
        if (_settings.TryGetValue(key, out var configured) && !string.IsNullOrWhiteSpace(configured))
            return configured;

        return Path.Combine(_userProfile, "Documents", productFolder, "model_registry.db");
    }

    private string? GetOptionalPath(string key)
    {
        return _settings.TryGetValue(key, out var value)
            && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    private string? ResolveEditorExecutable(string? configuredPath, string executableName)
    {
        // A stored path whose file has since vanished is not returned, and the search runs
        // instead.
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
            return configuredPath;

        foreach (var root in _editorSearchRoots)
        {
            // Roots that do not exist are skipped without entering the try block.
            if (!Directory.Exists(root)) continue;
            try
            {
                // Ordering by length picks the shortest, and so usually the shallowest, match
                // under this root. OrderBy has to walk the whole tree first, so unreadable
                // subfolders are skipped rather than ending the walk.
                var candidate = Directory.EnumerateFiles(root, executableName, new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = 0,
                    })
                    .OrderBy(p => p.Length)
                    .FirstOrDefault();
                if (candidate is not null) return candidate;
            }
            catch
            {
                // Best-effort probing only; unreadable folders should not block
                // the configured/default path or the other probed roots.
            }
        }
        // Null means neither the stored path nor any root produced the executable.
        return null;
    }

    private static IReadOnlyList<string> DefaultEditorSearchRoots(string userProfile)
    {
        // GetFolderPath can return an empty string for a folder the system does not define, and
        // such entries are filtered out here.
        return new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.Combine(userProfile, "AppData", "Local", "Programs"),
            Path.Combine(userProfile, "Documents", "CDP"),
            Path.Combine(userProfile, "Documents", "NW3"),
        }.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r!).ToList();
    }

    private static bool IsSyncedPath(string path)
    {
        // Separators are unified first, so "C:/x/OneDrive/r.db" splits into the same segments as
        // the backslash form.
        var normalized = path.Replace(
            Path.AltDirectorySeparatorChar,
            Path.DirectorySeparatorChar);
        // Only whole segments match, so a folder named "MyDropbox" is not flagged, while "OneDrive
        // - Work" is caught by the prefix test.
        return normalized.Split(
                   Path.DirectorySeparatorChar,
                   StringSplitOptions.RemoveEmptyEntries)
               .Any(p =>
                   string.Equals(p, "OneDrive", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(p, "Dropbox", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(p, "Google Drive", StringComparison.OrdinalIgnoreCase) ||
                   p.StartsWith("OneDrive -", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adapter from <see cref="IDictionary{String,String}"/> to the four
    /// model-registry UiPreferences. Reads and writes go straight through.
    /// </summary>
    private sealed class UiPreferencesSettingsDictionary : IDictionary<string, string>
    {
        private readonly UiPreferences _prefs;

        public UiPreferencesSettingsDictionary(UiPreferences prefs) { _prefs = prefs; }

        public string this[string key]
        {
            // An unset preference comes back as null despite the non-null signature, so
            // TryGetValue reports true with a null value, which callers handle through their
            // whitespace checks.
            get => key switch
            {
                CdpRegistryPathKey => _prefs.CdpRegistryPath!,
                NetWeaverRegistryPathKey => _prefs.NetWeaverRegistryPath!,
                CdpEditorExecutablePathKey => _prefs.CdpEditorExecutablePath!,
                NetWeaverEditorExecutablePathKey => _prefs.NetWeaverEditorExecutablePath!,
                _ => throw new KeyNotFoundException(key),
            };
            // Indexer setter accepts null to mean "clear".
            set
            {
                // Unknown keys throw on write as well as read, so the store only ever holds these
                // four settings.
                switch (key)
                {
                    case CdpRegistryPathKey: _prefs.CdpRegistryPath = value!; break;
                    case NetWeaverRegistryPathKey: _prefs.NetWeaverRegistryPath = value!; break;
                    case CdpEditorExecutablePathKey: _prefs.CdpEditorExecutablePath = value; break;
                    case NetWeaverEditorExecutablePathKey: _prefs.NetWeaverEditorExecutablePath = value; break;
                    default: throw new KeyNotFoundException(key);
                }
            }
        }

        /// <summary>
        /// A fresh four-element array is built on every call, so Count is always 4 whether or not
        /// any value is set.
        /// </summary>
        public ICollection<string> Keys => new[]
        {
            CdpRegistryPathKey, NetWeaverRegistryPathKey,
            CdpEditorExecutablePathKey, NetWeaverEditorExecutablePathKey,
        };
        public ICollection<string> Values => Keys.Select(k => this[k]).ToArray();
        public int Count => Keys.Count;
        public bool IsReadOnly => false;

        public void Add(string key, string value) => this[key] = value;
        /// <summary>
        /// The lookup is ordinal and case-sensitive, matching the switch in the indexer.
        /// </summary>
        public bool ContainsKey(string key) => Keys.Contains(key, StringComparer.Ordinal);
        public bool Remove(string key)
        {
            if (!ContainsKey(key)) return false;
            // Removal only clears the preference to null, and it returns true for a known key even
            // if the value was already cleared.
            this[key] = null!;
            return true;
        }
        public bool TryGetValue(string key, out string value)
        {
            // Unknown keys report false instead of throwing, which lets GetPath and
            // GetOptionalPath probe safely.
            if (!ContainsKey(key)) { value = null!; return false; }
            value = this[key];
            return true;
        }
        public void Add(KeyValuePair<string, string> item) => Add(item.Key, item.Value);
        /// <summary>
        /// Clearing nulls all four preferences, and the keys themselves remain.
        /// </summary>
        public void Clear() { foreach (var k in Keys) this[k] = null!; }
        public bool Contains(KeyValuePair<string, string> item) =>
            TryGetValue(item.Key, out var v) && string.Equals(v, item.Value, StringComparison.Ordinal);
        public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
        {
            // Four entries are written from arrayIndex onward, and an array with too few slots
            // throws from its indexer partway through.
            foreach (var k in Keys) array[arrayIndex++] = new(k, this[k]);
        }
        public bool Remove(KeyValuePair<string, string> item) =>
            Contains(item) && Remove(item.Key);
        /// <summary>
        /// Enumeration yields all four keys, including unset ones paired with null.
        /// </summary>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
            => Keys.Select(k => new KeyValuePair<string, string>(k, this[k])).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}
