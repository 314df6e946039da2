using Emds.AddIn.ViewModels;
using Emds.Core.Insight;

namespace Emds.AddIn.Views;

/// <summary>
/// Grid row wrapping a single field suggestion with an accept flag.
/// </summary>
public sealed class FieldSuggestionRow : ViewModelBase
{
    /// <summary>
    /// Starts false, so no suggestion is accepted until the user ticks it.
    /// </summary>
    private bool _accept;

    public FieldSuggestionRow(InsightFieldSuggester.Suggestion suggestion)
    {
        Suggestion = suggestion;
    }

    public InsightFieldSuggester.Suggestion Suggestion { get; }

    public string Variable => Suggestion.Variable;

    public string Column => Suggestion.Column;

    public string Reason => Suggestion.Reason;

    public bool Accept
    {
        get => _accept;
        // Accept is the only editable value; Variable, Column and Reason read through to the
        // wrapped suggestion.
        set => SetField(ref _accept, value, nameof(Accept));
    }
}
