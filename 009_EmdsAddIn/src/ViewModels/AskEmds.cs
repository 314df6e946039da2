using System.Collections.ObjectModel;
using System.Globalization;
using Emds.Core.Insight;
using Emds.AddIn.Services.AskEmds;

namespace Emds.AddIn.ViewModels;

/// <summary>One row in the conversation, as the panel renders it.</summary>
internal sealed record AskEmdsAnswerItem(
    string Question,
    string Text,
    string TagText,
    string WarningText,
    string NoteText,
    bool IsRefused
)
{
    /// <summary>
    /// Add always passes non-null strings; an empty one means that part is absent, and these flags
    /// let the panel hide it.
    /// </summary>
    public bool HasText => Text.Length > 0;
    public bool HasWarning => WarningText.Length > 0;
    public bool HasNote => NoteText.Length > 0;
}

/// <summary>
/// The conversation panel's state. A short conversation held for one place in the model,
/// taking typed questions; it answers from the bundled guide alone or, when the Assistant
/// is ready, from the model as well.
/// </summary>
internal sealed class AskEmdsChatViewModel : ViewModelBase
{
    private readonly Func<CancellationToken, Task<AskEmdsFacts>> _buildFacts;
    private readonly Func<IGroundedRuntime> _getRuntime;
    private readonly Func<string, string> _text;
    private readonly Func<string, IReadOnlyList<EmdsHelpEntry>> _findHelp;
    private CancellationTokenSource? _pending;
    private bool _isBusy;
    private bool _isAvailable;
    private bool _isAiReady;
    private object? _selection;
    private string _question = string.Empty;

    public AskEmdsChatViewModel(
        Func<CancellationToken, Task<AskEmdsFacts>> buildFacts,
        Func<IGroundedRuntime> getRuntime,
        Func<string, string> text,
        Func<string, IReadOnlyList<EmdsHelpEntry>>? findHelp = null)
    {
        _buildFacts = buildFacts;
        _getRuntime = getRuntime;
        _text = text;
        // Without a lookup every question finds no guide entries, so later steps never see a null
        // list.
        _findHelp = findHelp ?? (_ => Array.Empty<EmdsHelpEntry>());
    }

    public ObservableCollection<AskEmdsAnswerItem> Answers { get; } = [];

    public string Question
    {
        get => _question;
        set
        {
            if (SetField(ref _question, value ?? string.Empty))
                OnPropertyChanged(nameof(CanAsk));
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
                OnPropertyChanged(nameof(CanAsk));
        }
    }

    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            if (SetField(ref _isAvailable, value))
                OnPropertyChanged(nameof(CanAsk));
        }
    }

    /// <summary>False while the Assistant itself is turned off (or unreachable) --
    /// then the panel still works, from the bundled guide alone.</summary>
    public bool IsAiReady
    {
        get => _isAiReady;
        set => SetField(ref _isAiReady, value);
    }
    /// <summary>
    /// Whitespace-only questions cannot be asked. IsAiReady is not part of this, since the guide
    /// can answer without a model.
    /// </summary>
    public bool CanAsk => IsAvailable && !IsBusy && Question.Trim().Length > 0;

    /// <summary>
    /// Start over for this item. A conversation is of its item -- carrying it onto
    /// the next study area or result set would ground it on the wrong place in the model.
    /// </summary>
    public void SetSelection(object? selection)
    {
        // Selecting the same item again keeps the conversation and any question being worked on.
        if (Equals(_selection, selection))
            return;
        _selection = selection;
        Cancel();
        Answers.Clear();
        Question = string.Empty;
    }

    /// <summary>Withdraws a question still being worked on when the panel closes or the selection changes.</summary>
    public void Cancel()
    {
        _pending?.Cancel();
        _pending = null;
    }

    public async Task AskAsync()
    {
        if (!CanAsk)
            return;

        var question = Question.Trim();
        // Captured before any await so Add can tell whether the selection changed while the answer
        // was built.
        var selection = _selection;
        Cancel();
        var pending = new CancellationTokenSource();
        _pending = pending;
        IsBusy = true;
        try
        {
            // The bundled guide is found first, with the model or without it: a guide that
            // works only with an Assistant installed is no use offline.
            var help = _findHelp(question);
            IGroundedRuntime? runtime = null;
            string? whyNoAi = null;
            // With the Assistant off, no runtime is requested and no reason is given, so the
            // answer is guide-only.
            if (IsAiReady)
                try { runtime = _getRuntime(); }
                // Expected when the model stops between the panel opening and now -- carry on
                // from the guide alone and say so under the answer, rather than losing both to
                // an exception.
                catch (InvalidOperationException error) { whyNoAi = error.Message; }
            AskEmdsAnswer answer;
            if (runtime is null)
            {
                answer = AskEmdsChatService.GuideOnly(question, help, _text);
            }
            else
            {
                // Resumes on the calling context, so Answers and bound properties change there. A
                // null from the facts builder becomes facts with a null selection.
                var facts = await _buildFacts(pending.Token).ConfigureAwait(true)
                    ?? new AskEmdsFacts(new Dictionary<string, object?> { ["selection"] = null }, null, null, [], null);
                // The guide entries found above replace any Help the facts builder set.
                answer = await AskEmdsChatService
                    .AskAsync(question, facts with { Help = help }, runtime, _text, pending.Token)
                    .ConfigureAwait(true);
            }
            // The user may have done something else while the question was being answered;
            // an answer about a place that is no longer selected should not appear in front of them.
            Add(answer, selection, whyNoAi);

            // A refusal leaves the question in the box -- the point of refusing is being able
            // to ask something the panel can answer.
            if (!answer.IsRefused)
                Question = string.Empty;
        }
        catch (OperationCanceledException)
        {
            // Expected when the panel is closed or the selection changes while a question
            // is being worked on.
        }
        finally
        {
            // A later ask or Cancel may have put another source in _pending; only this ask's own
            // is cleared, but it is always disposed.
            if (ReferenceEquals(_pending, pending))
                _pending = null;
            pending.Dispose();
            IsBusy = false;
        }
    }

    private void Add(AskEmdsAnswer answer, object? selection, string? whyNoAi = null)
    {
        if (!Equals(selection, _selection))
            return;
        Answers.Add(new AskEmdsAnswerItem(
            answer.Question,
            answer.Text,
            answer.IsRefused ? answer.Refusal : TagFor(answer),
            answer.UnverifiedNumbers.Count == 0
                ? string.Empty
                : string.Format(CultureInfo.CurrentCulture, _text("AskEmdsChatUnverifiedFormat"), string.Join(", ", answer.UnverifiedNumbers)),
            string.Join(" ", NotesFor(answer, whyNoAi)),
            answer.IsRefused));
    }

    /// <summary>
    /// Any other source, null included, gets the plain chat tag with no source named.
    /// </summary>
    private string TagFor(AskEmdsAnswer answer) => answer.Source switch
    {
        // No model behind this one -- say that the words came from the guide alone.
        "guide" => _text("AskEmdsChatSourceGuideOnly"),
        // The model worked a topic out from the guide -- say where the words came from.
        "help" => _text("AskEmdsChatSourceHelp") + " · " + _text("AskEmdsChatTag"),
        "project" => _text("AskEmdsChatSourceProject") + " · " + _text("AskEmdsChatTag"),
        "both" => _text("AskEmdsChatSourceBoth") + " · " + _text("AskEmdsChatTag"),
        _ => _text("AskEmdsChatTag")
    };

    /// <summary>Says more about the answer than fits in the tag line: that an answer was not in the facts or covered only part of what was asked, which guide topics were used, or that the panel has no model behind it at all.</summary>
    private IEnumerable<string> NotesFor(AskEmdsAnswer answer, string? whyNoAi)
    {
        // No model was asked at all, so none of the notes about one apply.
        if (answer.Source == "guide")
        {
            // Set only when fetching the runtime failed; the reason then comes before the
            // guide-only note.
            if (!string.IsNullOrWhiteSpace(whyNoAi))
                yield return whyNoAi!;
            yield return _text("AskEmdsGuideOnlyNote");
            yield break;
        }
        if (answer.IsRefused)
            yield break; // the refusal is the whole answer

        // Not being in the facts outranks trimming: at most one of the two notes shows.
        if (!answer.InFacts)
            yield return _text("AskEmdsChatNotInFacts");
        else if (answer.Trimmed)
            yield return _text("AskEmdsChatTrimmed");
        if ((answer.Source is "help" or "both") && answer.Topics.Count > 0)
            yield return string.Format(CultureInfo.CurrentCulture, _text("AskEmdsChatGuideTopicsFormat"), string.Join(", ", answer.Topics));
    }
}
