namespace Emds.AddIn.ViewModels;

/// <summary>
/// Field names of each study's overlay dataset, read once in the background and kept until the
/// study's overlay name or update time changes. The main pane remembers every study's overlay
/// name while it loads the tree; the fields themselves are read only when a caller asks.
/// </summary>
internal sealed class OverlayFieldCache
{
    private readonly Func<Guid, string, Task<IReadOnlyList<string>>> _read;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Entry> _entries = new();
    private Dictionary<Guid, Entry> _previous = new();

    /// <param name="read">Reads the field names of an overlay (study id, overlay dataset name);
    /// null when the overlay cannot be read.</param>
    public OverlayFieldCache(Func<Guid, string, Task<IReadOnlyList<string>>> read)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
    }

    /// <summary>
    /// Starts a new load of the tree: a study that is not remembered again during this load is
    /// forgotten, and a read still running for a forgotten study stores nothing.
    /// </summary>
    public void BeginLoad()
    {
        lock (_gate)
        {
            _previous = new Dictionary<Guid, Entry>(_entries);
            _entries.Clear();
        }
    }

    /// <summary>
    /// Records the overlay name of a study. Fields already read are kept when the name and the
    /// study's update time are unchanged; otherwise they are read again on the next request.
    /// </summary>
    public void Remember(Guid studyId, string overlayName, DateTime updatedAt)
    {
        if (string.IsNullOrWhiteSpace(overlayName))
            return;
        lock (_gate)
        {
            // Fields read before this load are kept for a study whose name and update time are
            // unchanged.
            if ((_entries.TryGetValue(studyId, out var entry) || _previous.TryGetValue(studyId, out entry))
                && string.Equals(entry.OverlayName, overlayName, StringComparison.Ordinal)
                && entry.UpdatedAt == updatedAt)
            {
                _entries[studyId] = entry;
                return;
            }
            _entries[studyId] = new Entry(overlayName, updatedAt);
        }
    }

    /// <summary>
    /// The fields already read for the study, or an empty list while they are unknown. An unknown
    /// study with a remembered overlay starts its read in the background.
    /// </summary>
    public IReadOnlyList<string> Known(Guid studyId)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(studyId, out var entry))
                return Array.Empty<string>();
            if (entry.Fields is { } fields)
                return fields;
            // The read is not awaited here: GetAsync or a later Known sees its result, and a
            // failed read is stored as no fields.
            entry.Pending ??= ReadAsync(studyId, entry);
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// The study's fields, reading them first when they are not known yet; an empty list when the
    /// study has no remembered overlay or its overlay cannot be read.
    /// </summary>
    public Task<IReadOnlyList<string>> GetAsync(Guid studyId)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(studyId, out var entry))
                return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
            if (entry.Fields is { } fields)
                return Task.FromResult(fields);
            return entry.Pending ??= ReadAsync(studyId, entry);
        }
    }

    private async Task<IReadOnlyList<string>> ReadAsync(Guid studyId, Entry entry)
    {
        IReadOnlyList<string> fields;
        try
        {
            fields = await _read(studyId, entry.OverlayName).ConfigureAwait(true) ?? Array.Empty<string>();
        }
        catch (Exception)
        {
            // A locked or unreadable overlay counts as one without fields until the study changes.
            fields = Array.Empty<string>();
        }
        lock (_gate)
        {
            // The study may have been remembered again under another name or update time while the
            // read ran; the stale result is returned to its caller but not stored.
            if (_entries.TryGetValue(studyId, out var current) && ReferenceEquals(current, entry))
            {
                entry.Fields = fields;
                entry.Pending = null;
            }
        }
        return fields;
    }

    private sealed class Entry(string overlayName, DateTime updatedAt)
    {
        public string OverlayName { get; } = overlayName;
        public DateTime UpdatedAt { get; } = updatedAt;
        public IReadOnlyList<string>? Fields { get; set; }
        public Task<IReadOnlyList<string>>? Pending { get; set; }
    }
}
