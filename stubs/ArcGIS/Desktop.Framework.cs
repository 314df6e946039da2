// Stand-in for ArcGIS Pro (the host program, which can't be had here): ArcGIS.Desktop.Framework and its
// .Contracts, .Dialogs and .Threading.Tasks namespaces as plain classes (no WPF), so that modules, buttons,
// dock panes and their view models run in a console host or a test. A host registers dock panes and
// modules itself (DockPaneManager.Register, FrameworkApplication.RegisterModule) and "clicks" buttons with
// PlugIn.Click(); MessageBox.Show asks the host's prompt (MessageBox.Prompt) or, without one, writes to the
// trace and answers without any UI.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Framework
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged([CallerMemberName] string name = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            NotifyPropertyChanged(name);
            return true;
        }
    }

    public sealed class DockPaneManager
    {
        private readonly Dictionary<string, DockPane> _panes = new(StringComparer.Ordinal);

        internal DockPaneManager() { }

        /// <summary>The dock pane registered under the id, or null.</summary>
        public DockPane Find(string id)
        {
            lock (_panes) return id is null ? null : _panes.GetValueOrDefault(id);
        }

        /// <summary>The stand-in's seam: a host registers the pane that Pro would create from the add-in's DAML.</summary>
        public void Register(string id, DockPane pane)
        {
            ArgumentNullException.ThrowIfNull(pane);
            pane.ID = id;
            lock (_panes) _panes[id] = pane;
        }
    }

    /// <summary>The open panes (map panes among them).</summary>
    public sealed class PaneCollection : IReadOnlyList<Pane>
    {
        private readonly List<Pane> _panes = [];

        internal PaneCollection() { }

        public int Count { get { lock (_panes) return _panes.Count; } }
        public Pane this[int index] { get { lock (_panes) return _panes[index]; } }
        public IEnumerator<Pane> GetEnumerator() { lock (_panes) return _panes.ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Adds a pane and makes it the active one.</summary>
        public void Add(Pane pane)
        {
            lock (_panes) _panes.Add(pane);
            pane.Activate();
        }

        public void Remove(Pane pane)
        {
            lock (_panes) _panes.Remove(pane);
            if (FrameworkApplication.ActivePane == pane) FrameworkApplication.ActivePane = null;
        }

        internal void Clear()
        {
            foreach (var pane in this) Remove(pane);
        }
    }

    public static class FrameworkApplication
    {
        private static readonly Dictionary<string, Module> Modules = new(StringComparer.Ordinal);

        public static DockPaneManager DockPaneManager { get; } = new();
        public static PaneCollection Panes { get; } = new();
        public static Pane ActivePane { get; internal set; }

        /// <summary>The stand-in's seam: registers a module under its id and calls its Initialize (as Pro does when it loads the add-in).</summary>
        public static bool RegisterModule(string id, Module module)
        {
            ArgumentNullException.ThrowIfNull(module);
            module.ID = id;
            lock (Modules) Modules[id] = module;
            return module.RunInitialize();
        }

        /// <summary>The stand-in's seam: calls Uninitialize on every registered module and forgets them (as Pro does on shutdown).</summary>
        public static void UnloadModules()
        {
            Module[] modules;
            lock (Modules) { modules = Modules.Values.ToArray(); Modules.Clear(); }
            foreach (var module in modules) module.RunUninitialize();
        }
    }
}

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class Module : PropertyChangedBase
    {
        public string ID { get; internal set; }

        protected virtual bool Initialize() => true;
        protected virtual void Uninitialize() { }
        protected virtual bool CanUnload() => true;

        internal bool RunInitialize() => Initialize();
        internal void RunUninitialize() { if (CanUnload()) Uninitialize(); }
    }

    /// <summary>Base of buttons and other controls placed by the DAML.</summary>
    public abstract class PlugIn : PropertyChangedBase
    {
        private bool _enabled = true;

        public bool Enabled
        {
            get => _enabled;
            set => SetProperty(ref _enabled, value);
        }

        protected virtual void OnClick() { }
        protected virtual void OnUpdate() { }

        /// <summary>The stand-in's seam: what Pro does when the user clicks the control (the update runs first; a disabled control does nothing).</summary>
        public void Click()
        {
            OnUpdate();
            if (Enabled) OnClick();
        }

        /// <summary>The stand-in's seam: Pro's periodic update (OnUpdate sets Enabled and the like).</summary>
        public void Update() => OnUpdate();
    }

    public abstract class Button : PlugIn { }

    /// <summary>A dock pane's view model. Activate shows it (OnShow(true)); Hide hides it (OnShow(false)).</summary>
    public abstract class DockPane : PropertyChangedBase
    {
        private bool _isVisible;

        public string ID { get; internal set; }
        public bool IsVisible => _isVisible;

        public void Activate(bool focus = false)
        {
            if (_isVisible) return;
            _isVisible = true;
            OnShow(true);
            NotifyPropertyChanged(nameof(IsVisible));
        }

        public void Hide()
        {
            if (!_isVisible) return;
            _isVisible = false;
            OnShow(false);
            NotifyPropertyChanged(nameof(IsVisible));
        }

        protected virtual void OnShow(bool isVisible) { }
        protected virtual void OnHelpRequested() { }
    }

    public class Pane : PropertyChangedBase
    {
        public string Caption { get; set; }
        public bool IsActive => FrameworkApplication.ActivePane == this;

        public virtual void Activate()
        {
            FrameworkApplication.ActivePane = this;
            NotifyPropertyChanged(nameof(IsActive));
        }
    }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    /// <summary>
    /// The answer of <see cref="MessageBox.Show(string)"/>: the name of a button (e.g. "OK", "Yes", "Cancel").
    /// It compares equal to any enum value of that name, so the WPF MessageBoxResult the callers use compares as usual.
    /// </summary>
    public readonly struct MessageBoxAnswer : IEquatable<MessageBoxAnswer>
    {
        public MessageBoxAnswer(string name) => Name = name ?? "None";

        public string Name { get; }

        public bool Equals(MessageBoxAnswer other) => string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is MessageBoxAnswer a ? Equals(a) : obj is Enum e && this == e;
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        public override string ToString() => Name;

        public static bool operator ==(MessageBoxAnswer a, Enum b) => b is not null && string.Equals(a.Name, b.ToString(), StringComparison.OrdinalIgnoreCase);
        public static bool operator !=(MessageBoxAnswer a, Enum b) => !(a == b);
        public static bool operator ==(Enum b, MessageBoxAnswer a) => a == b;
        public static bool operator !=(Enum b, MessageBoxAnswer a) => !(a == b);
        public static bool operator ==(MessageBoxAnswer a, MessageBoxAnswer b) => a.Equals(b);
        public static bool operator !=(MessageBoxAnswer a, MessageBoxAnswer b) => !a.Equals(b);
    }

    /// <summary>Asks the host's prompt when one is set; otherwise no UI: writes the message to the trace and answers at once.</summary>
    public static class MessageBox
    {
        /// <summary>The stand-in's seam: when set, every Show answers with this button name (e.g. "Cancel", "No"); otherwise OK or Yes.</summary>
        public static string Answer { get; set; }

        /// <summary>
        /// The stand-in's seam for a host that shows messages (examples/EmdsHost sets a WPF message box): called with the
        /// text, caption, button set and icon names, it answers the name of the button pressed. Unset, Show answers as above.
        /// </summary>
        public static Func<string, string, string, string, string> Prompt { get; set; }

        public static MessageBoxAnswer Show(string messageText) => Reply(messageText, "", "OK", "");
        public static MessageBoxAnswer Show(string messageText, string caption) => Reply(messageText, caption, "OK", "");

        /// <summary>The button set is any enum (the callers pass WPF's MessageBoxButton).</summary>
        public static MessageBoxAnswer Show<TButton>(string messageText, string caption, TButton button) where TButton : struct, Enum =>
            Reply(messageText, caption, button.ToString(), "");

        public static MessageBoxAnswer Show<TButton, TImage>(string messageText, string caption, TButton button, TImage icon)
            where TButton : struct, Enum where TImage : struct, Enum =>
            Reply(messageText, caption, button.ToString(), icon.ToString());

        private static MessageBoxAnswer Reply(string text, string caption, string buttons, string icon)
        {
            if (Prompt is { } prompt) return new MessageBoxAnswer(prompt(text, caption, buttons, icon));
            var answer = Answer ?? (buttons.StartsWith("Yes", StringComparison.OrdinalIgnoreCase) ? "Yes" : "OK");
            Trace.WriteLine($"[ArcGIS MessageBox] {caption}{(icon.Length > 0 ? " (" + icon + ")" : "")}: {text} [{buttons} -> {answer}]");
            return new MessageBoxAnswer(answer);
        }
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    /// <summary>
    /// Pro's queue of work for its main CIM thread. The stand-in runs the delegate at once on the calling
    /// thread, one delegate at a time (a lock stands for the single thread), and hands back a completed task
    /// (faulted or cancelled when the delegate threw).
    /// </summary>
    public static class QueuedTask
    {
        private static readonly object Gate = new();

        public static Task Run(Action action, TaskCreationOptions creationFlags = TaskCreationOptions.None)
        {
            ArgumentNullException.ThrowIfNull(action);
            return Run<object>(() => { action(); return null; }, creationFlags);
        }

        public static Task<T> Run<T>(Func<T> function, TaskCreationOptions creationFlags = TaskCreationOptions.None)
        {
            ArgumentNullException.ThrowIfNull(function);
            var completion = new TaskCompletionSource<T>();
            try
            {
                lock (Gate) completion.SetResult(function());
            }
            catch (OperationCanceledException ex)
            {
                completion.SetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
            return completion.Task;
        }
    }
}
