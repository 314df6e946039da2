// Stand-in for ArcGIS Pro (the host program, which can't be had here): ArcGIS.Desktop.Editing's edit
// operation. Callback records work; Execute runs it at once on the in-memory data and, when a callback
// throws, puts the touched datasets' rows and fields back as they were and reports the error.
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Editing
{
    public interface IEditContext
    {
        /// <summary>Asks the map to redraw the row's feature; the stand-in draws nothing.</summary>
        void Invalidate(Row row);
    }

    public sealed class EditOperation
    {
        private readonly List<(Action<IEditContext> Action, Dataset[] Datasets)> _callbacks = [];

        public string Name { get; set; }
        public bool ShowProgressor { get; set; }
        public bool SelectNewFeatures { get; set; }
        public string ErrorMessage { get; private set; } = "";
        public bool IsDone { get; private set; }

        public void Callback(Action<IEditContext> action, params Dataset[] datasets)
        {
            ArgumentNullException.ThrowIfNull(action);
            _callbacks.Add((action, datasets ?? []));
        }

        /// <summary>Runs the callbacks in order. True when all ran (the project then has edits); false with ErrorMessage when one threw.</summary>
        public bool Execute()
        {
            if (IsDone) { ErrorMessage = "The edit operation has already run."; return false; }
            IsDone = true;
            lock (GdbStore.Gate)
            {
                var touched = _callbacks.SelectMany(c => c.Datasets).Where(d => d is not null).Select(d => d.Data).Distinct()
                    .Select(d => (Data: d, Rows: d.Rows.Select(r => r.Clone(r.Oid)).ToList(), Fields: d.Fields.ToList(), d.NextOid)).ToList();
                try
                {
                    foreach (var (action, _) in _callbacks) action(Context.Instance);
                }
                catch (Exception ex)
                {
                    foreach (var (data, rows, fields, nextOid) in touched)
                    {
                        data.Rows = rows;
                        data.Fields.Clear();
                        data.Fields.AddRange(fields);
                        data.NextOid = nextOid;
                    }
                    ErrorMessage = ex.Message;
                    return false;
                }
            }
            if (Project.Current is { } project) project.HasEdits = true;
            return true;
        }

        private sealed class Context : IEditContext
        {
            public static readonly Context Instance = new();
            public void Invalidate(Row row) { }
        }
    }
}
