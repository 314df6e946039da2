using System.Collections.ObjectModel;
using Emds.AddIn.Properties;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>View-model for the dialog that chooses the engine runtime for a task. It holds the
/// candidate runtimes, the current selection and the state of the describe affordance.</summary>
public sealed class TaskChoicesViewModel : ViewModelBase
{
    /// <summary>The highlighted choice; <c>null</c> until a runtime is chosen.
    /// <see cref="IsSelectionValid"/> is false only there.</summary>
    public EngineKind? Selected
    {
        get; set
        {
            // SetField reports a change only when the value differs, so IsSelectionValid is
            // re-announced only then.
            if (SetField(ref field, value))
            {
                OnPropertyChanged(nameof(IsSelectionValid));
            }
        }
    }

    /// <summary>False while nothing is selected.</summary>
    public bool IsSelectionValid => Selected is not null;

    /// <summary>The six candidate runtimes, in display order.</summary>
    public ObservableCollection<EngineKind> Choices { get; } = new()
    {
        EngineKind.Cdp,
        EngineKind.NetWeaver,
        EngineKind.Zallevex,
        EngineKind.Portfolio,
        EngineKind.Smile,
        EngineKind.ClassicMcda,
    };

    /// <summary>Set at construction; the describe affordance is present exactly when
    /// <see cref="ShowDescribe"/> is true.</summary>
    public string? DescribeReason { get; init; }

    /// <summary>
    /// Three states: null hides the button; empty shows it enabled; non-empty shows it disabled
    /// with the reason as tooltip.
    /// </summary>
    public bool ShowDescribe => DescribeReason is not null;

    /// <summary>The describe button is usable only when <see cref="DescribeReason"/> is empty;
    /// a non-empty reason disables the button but keeps it shown.</summary>
    public bool CanDescribe => DescribeReason is [];

    /// <summary>Tooltip text: the plain AdaptiveActionDescribe-to-EMDS description when there is
    /// no reason text, else <see cref="DescribeReason"/>'s blocking-reason text.</summary>
    public string DescribeToolTip => DescribeReason is [_, ..] reason
        ? reason
        : Resources.ResourceString("AdaptiveActionDescribeToEmdsDescription");

    /// <summary>
    /// Caller reads this after <c>ShowDialog</c> returns true to learn whether the describe
    /// shortcut should run. Set by the view's button-click handler.
    /// </summary>
    public bool DescribeRequested { get; set; }
}
