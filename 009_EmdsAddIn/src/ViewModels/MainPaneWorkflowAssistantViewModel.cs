/*
 * Holds session state for an assistant that turns a free-text objective and the current Workflow
 * Manager selection into a validated pipeline draft, then hands that draft off. GenerateAsync
 * reads the context, calls WorkflowAssistantService.GenerateAsync with a runtime, and keeps the
 * result only if its request version and context fingerprint still match. RefreshPreview then
 * turns the stored validation into display properties. _requestVersion, _generation and
 * _knownFingerprint are shared by the Objective setter, Cancel, NotifyContextChanged and
 * GenerateAsync so that stale completions are dropped. ApplyAsync passes a draft to the handoff
 * only while its fingerprint equals the current context's.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Emds.AddIn.Properties;
using Emds.AddIn.Services.WorkflowAssistant;
using Emds.Workflow.Steps;

namespace Emds.AddIn.ViewModels;

/// <summary>
/// Session-only main-pane assistant state. It never persists prompts,
/// responses, settings, model choices, proposals or credentials.
/// </summary>
internal sealed class MainPaneWorkflowAssistantViewModel : ViewModelBase
{
    /// <summary>
    /// Called on every context read; ReadContext turns its exceptions into the error status.
    /// </summary>
    private readonly Func<WorkflowAssistantContext?> _getContext;
    private readonly Func<IWorkflowAssistantRuntime> _getRuntime;
    /// <summary>
    /// Receives the validation, the context the draft was grounded on, and whether to replace the
    /// selected pipeline.
    /// </summary>
    private readonly Func<WorkflowDraftValidation, WorkflowAssistantContext, bool, Task> _handoff;
    /// <summary>
    /// Maps a resource key to a localized format string; it defaults to Resources.ResourceString.
    /// </summary>
    private readonly Func<string, string> _text;
    private readonly WorkflowAssistantService _service = new();
    /// <summary>
    /// Set when a request starts. Cancel does not clear it, so CanCancel stays true until
    /// GenerateAsync's finally block runs.
    /// </summary>
    private CancellationTokenSource? _generation;
    /// <summary>
    /// Raised for each new request and each invalidation. A completion whose captured version
    /// differs from this value is ignored.
    /// </summary>
    private long _requestVersion;
    /// <summary>
    /// Fingerprint of the last context read; null means there is no usable selection, which
    /// disables CanGenerate.
    /// </summary>
    private string? _knownFingerprint;
    private string _objective = "";
    private string _followUpAnswer = "";
    private readonly List<string> _selectedModelPaths = [];
    private WorkflowDraftValidation? _validation;
    /// <summary>
    /// Context the current draft was generated against; CanApply compares its fingerprint with
    /// _knownFingerprint.
    /// </summary>
    private WorkflowAssistantContext? _draftContext;
    private bool _isBusy;
    /// <summary>
    /// The status is kept as a key plus arguments so RefreshLocalizedText can reformat it in a new
    /// culture.
    /// </summary>
    private string _statusKey = "MainPaneAssistantReady";
    private object[] _statusArguments = Array.Empty<object>();

    public string Explanation { get; private set; } = "";
    public IReadOnlyList<string> Questions { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> IssueLines { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> References { get; private set; } = Array.Empty<string>();
    public string DraftSummary { get; private set; } = "";

    internal MainPaneWorkflowAssistantViewModel(Func<WorkflowAssistantContext?> getContext,
        Func<IWorkflowAssistantRuntime> getRuntime,
        Func<WorkflowDraftValidation, WorkflowAssistantContext, bool, Task> handoff,
        Func<string, string>? localize = null)
    {
        _getContext = getContext ?? throw new ArgumentNullException(nameof(getContext));
        _getRuntime = getRuntime ?? throw new ArgumentNullException(nameof(getRuntime));
        _handoff = handoff ?? throw new ArgumentNullException(nameof(handoff));
        _text = localize ?? (key => Resources.ResourceString(key));

        // ReadContext may already have set the error status, so the select-context message is
        // written only when no error is shown.
        WorkflowAssistantContext? context = ReadContext();
        _knownFingerprint = context?.Fingerprint;
        if (context == null && _statusKey != "MainPaneAssistantErrorFormat")
            SetStatus("MainPaneAssistantSelectContext");
    }

    public string Objective
    {
        get { return _objective; }
        set
        {
            // SetField returns false for an unchanged value, so assigning the same objective keeps
            // the draft and the answer.
            if (!SetField(ref _objective, value ?? ""))
                return;
            FollowUpAnswer = ""; // Never reuse a clarification answer for a different objective.
            bool hadValidation = _validation != null;
            ClearDraft();
            // A running request is invalidated and cancelled, because its result would belong to
            // the previous objective.
            if (_generation != null)
            {
                _requestVersion++;
                _generation.Cancel();
                SetStatus("MainPaneAssistantObjectiveChanged");
            }
            else if (hadValidation)
            {
                SetStatus("MainPaneAssistantReady");
            }
            NotifyAvailability();
        }
    }

    public bool IsBusy
    {
        get { return _isBusy; }
        private set { if (SetField(ref _isBusy, value)) NotifyAvailability(); }
    }

    public bool CanEditObjective => !IsBusy;
    public bool CanCancel => _generation != null;
    /// <summary>
    /// Objectives must be non-blank and at most 8000 characters, the same limit GenerateAsync
    /// enforces.
    /// </summary>
    public bool CanGenerate => !IsBusy && _knownFingerprint != null &&
        !string.IsNullOrWhiteSpace(Objective) && Objective.Length <= 8000;
    public bool CanApply => !IsBusy && _validation?.CanOpenBuilder == true &&
        _draftContext != null &&
        string.Equals(_draftContext.Fingerprint, _knownFingerprint, StringComparison.Ordinal);
    /// <summary>
    /// Only a selection whose kind is "Pipeline" can be replaced; CanApply has already ensured
    /// _draftContext is non-null.
    /// </summary>
    public bool CanReplaceSelectedWorkflow => CanApply &&
        _draftContext!.Scope.SelectionKind == "Pipeline";
    public string Status => Format(_statusKey, _statusArguments);
    public bool HasDraft => !string.IsNullOrWhiteSpace(DraftSummary);
    public bool HasQuestions => Questions.Count > 0;
    public bool HasIssues => IssueLines.Count > 0;
    public bool HasReferences => References.Count > 0;

    public string FollowUpAnswer
    {
        get { return _followUpAnswer; }
        set { if (SetField(ref _followUpAnswer, value ?? "")) NotifyAvailability(); }
    }

    public IReadOnlyList<string> SelectedModelPaths => _selectedModelPaths.AsReadOnly();
    public bool HasSelectedModels => _selectedModelPaths.Count > 0;
    public bool CanAnswerQuestions => !IsBusy && HasQuestions && !string.IsNullOrWhiteSpace(FollowUpAnswer);

    public void AddModelFiles(IEnumerable<string> paths)
    {
        if (IsBusy) return;
        string[] requested = paths.ToArray();
        // Each path is wrapped in quotes and run through the same NamedModels parser used for free
        // text, with File.Exists as the existence check.
        string[] valid = requested.SelectMany(path =>
            WorkflowAssistantContextBuilder.NamedModels($"\"{path}\"", File.Exists)).Select(model => model.ModelPath).ToArray();
        // If any requested path is missing from the parsed result (compared case-insensitively),
        // the whole batch is rejected and nothing is added.
        if (requested.Any(path => !valid.Contains(path, StringComparer.OrdinalIgnoreCase)))
        {
            SetStatus("MainPaneAssistantInvalidModelFile");
            return;
        }
        string[] merged = _selectedModelPaths.Concat(valid).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The limit counts distinct paths after merging. With 6 already selected, adding 3 new
        // ones gives 9, so the batch is rejected.
        if (merged.Length > 8)
        {
            SetStatus("MainPaneAssistantLimitExceeded");
            return;
        }
        _selectedModelPaths.Clear();
        _selectedModelPaths.AddRange(merged);
        // Changing the model set invalidates any draft built from the old set.
        ClearDraft();
        OnPropertyChanged(nameof(SelectedModelPaths));
        OnPropertyChanged(nameof(HasSelectedModels));
        SetStatus("MainPaneAssistantReady");
    }

    public void ClearModelFiles()
    {
        if (IsBusy) return;
        _selectedModelPaths.Clear();
        ClearDraft();
        OnPropertyChanged(nameof(SelectedModelPaths));
        OnPropertyChanged(nameof(HasSelectedModels));
    }

    public async Task AnswerQuestionsAsync()
    {
        if (!CanAnswerQuestions) return;
        // The prompt is rebuilt as the objective, a blank line, each question prefixed with "? ",
        // and then the answer.
        string combined = Objective + "\n\n" +
            string.Join("\n", Questions.Select(question => "? " + question)) + "\n" + FollowUpAnswer;
        if (combined.Length > 8000)
        {
            SetStatus("MainPaneAssistantInvalidObjective");
            return;
        }
        string[] answerPaths = WorkflowAssistantContextBuilder.NamedModels(FollowUpAnswer, File.Exists)
            .Select(model => model.ModelPath).ToArray();
        // The model limit is checked before anything changes, so a rejected answer leaves the
        // objective and the models as they were.
        int merged = _selectedModelPaths.Concat(answerPaths).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (merged > 8)
        {
            SetStatus("MainPaneAssistantLimitExceeded");
            return;
        }
        if (answerPaths.Length > 0)
            AddModelFiles(answerPaths);
        // Setting Objective also clears FollowUpAnswer and the draft, including its Questions,
        // before generation starts again.
        Objective = combined;
        await GenerateAsync();
    }

    public async Task GenerateAsync()
    {
        if (IsBusy) return;
        WorkflowAssistantContext? context = ReadContext();
        if (context == null)
        {
            _knownFingerprint = null;
            ClearDraft();
            if (_statusKey != "MainPaneAssistantErrorFormat")
                SetStatus("MainPaneAssistantSelectContext");
            NotifyAvailability();
            return;
        }
        _knownFingerprint = context.Fingerprint;
        if (string.IsNullOrWhiteSpace(Objective) || Objective.Length > 8000)
        {
            SetStatus("MainPaneAssistantInvalidObjective");
            return;
        }

        // The old draft is cleared before the runtime is obtained, so a runtime failure does not
        // leave a draft from an earlier request on screen.
        ClearDraft();
        IWorkflowAssistantRuntime runtime;
        try { runtime = _getRuntime(); }
        catch (Exception exception) { SetFailure(exception); return; }
        if (runtime == null)
        {
            SetStatus("MainPaneAssistantUnavailable");
            return;
        }

        CancellationTokenSource request = new();
        long version = 0;
        string objective;
        try
        {
            // _generation and the version are published before the await, so Cancel, the Objective
            // setter and NotifyContextChanged can reach this request.
            _generation = request;
            version = ++_requestVersion;
            objective = Objective;
            IsBusy = true;
            SetStatus("MainPaneAssistantGenerating");
            WorkflowDraftValidation validation = await _service.GenerateAsync(
                objective, context, runtime, request.Token, SelectedModelPaths);
            // Dropped if another action bumped the version or cancelled the token while the
            // service was running.
            if (version != _requestVersion || request.IsCancellationRequested)
                return;
            // The context is read again after the await. A selection that changed during
            // generation yields a context-changed status instead of a draft.
            WorkflowAssistantContext? currentAtCompletion = ReadContext();
            if (currentAtCompletion == null ||
                !string.Equals(currentAtCompletion.Fingerprint, context.Fingerprint, StringComparison.Ordinal))
            {
                _knownFingerprint = currentAtCompletion?.Fingerprint;
                ClearDraft();
                if (_statusKey != "MainPaneAssistantErrorFormat")
                    SetStatus("MainPaneAssistantContextChanged");
                return;
            }
            _validation = validation;
            _draftContext = context;
            RefreshPreview();
            // An openable draft is marked incomplete or ready; otherwise it is marked as needing
            // information or rejected, based on NeedsClarification.
            SetStatus(validation.CanOpenBuilder
                ? (validation.IsIncomplete ? "MainPaneAssistantDraftIncomplete" : "MainPaneAssistantDraftReady")
                : (validation.NeedsClarification ? "MainPaneAssistantNeedsInformation" : "MainPaneAssistantDraftRejected"));
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            // Only a cancellation from this request's own token reaches here, and the status is
            // set only if no newer action has bumped the version.
            if (version == _requestVersion)
                SetStatus("MainPaneAssistantCancelled");
        }
        catch (Exception exception)
        {
            if (version == _requestVersion) { ClearDraft(); SetFailure(exception); }
        }
        finally
        {
            // The busy state is cleared only while this request is still the published
            // _generation. The token source is disposed in every case.
            if (ReferenceEquals(_generation, request))
            {
                _generation = null;
                IsBusy = false;
                NotifyAvailability();
            }
            request.Dispose();
        }
    }

    public void Cancel()
    {
        if (_generation == null) return;
        _requestVersion++; // Invalidates any just-completed response immediately.
        _generation.Cancel();
        ClearDraft();
        SetStatus("MainPaneAssistantCancelled");
        NotifyAvailability();
    }

    /// <summary>
    /// Rechecks only the single Workflow Manager selection used to ground this
    /// view. No workspace, Application or mutating engine method is involved.
    /// </summary>
    public void NotifyContextChanged()
    {
        // An unchanged fingerprint returns early, so repeated notifications for the same selection
        // keep the draft and the models.
        WorkflowAssistantContext? context = ReadContext();
        string? fingerprint = context?.Fingerprint;
        if (string.Equals(fingerprint, _knownFingerprint, StringComparison.Ordinal)) return;

        _knownFingerprint = fingerprint;
        _requestVersion++;      // Any completion raised before cancellation is stale.
        // The selected models and the follow-up answer are dropped together with the draft,
        // because they were chosen for the previous selection.
        _generation?.Cancel();  // A draft for a different signature must never be green.
        ClearDraft();
        _selectedModelPaths.Clear();
        FollowUpAnswer = "";
        OnPropertyChanged(nameof(SelectedModelPaths));
        OnPropertyChanged(nameof(HasSelectedModels));
        if (_statusKey != "MainPaneAssistantErrorFormat")
            SetStatus(context == null ? "MainPaneAssistantSelectContext" : "MainPaneAssistantContextChanged");
        NotifyAvailability();
    }

    public async Task ApplyAsync(bool replaceExisting = false)
    {
        if (IsBusy) return;
        WorkflowAssistantContext? context = ReadContext();
        WorkflowDraftValidation? validation = _validation;
        if (context == null)
        {
            _knownFingerprint = null;
            ClearDraft();
            if (_statusKey != "MainPaneAssistantErrorFormat")
                SetStatus("MainPaneAssistantSelectContext");
            return;
        }
        // Without an openable validated draft, nothing happens and no status is set.
        if (validation?.CanOpenBuilder != true || _draftContext == null) return;
        if (!string.Equals(context.Fingerprint, _draftContext.Fingerprint, StringComparison.Ordinal))
        {
            _knownFingerprint = context.Fingerprint;
            ClearDraft();
            SetStatus("MainPaneAssistantContextChanged");
            return;
        }
        // Replacement is allowed only when a pipeline is selected; otherwise the call returns
        // silently.
        if (replaceExisting && context.Scope.SelectionKind != "Pipeline")
            return;
        IsBusy = true;
        try
        {
            await _handoff(validation, context, replaceExisting);
            ClearDraft();
            // The fingerprint is read again after the handoff. A failure here goes to IssueLines
            // so the status can still report that the handoff is complete.
            try { _knownFingerprint = _getContext()?.Fingerprint; }
            catch (Exception exception)
            {
                _knownFingerprint = null;
                IssueLines = new[]
                {
                    Format("MainPaneAssistantErrorFormat", Bounded(exception.Message, 800))
                };
                OnPropertyChanged(nameof(IssueLines));
                OnPropertyChanged(nameof(HasIssues));
            }
            SetStatus("MainPaneAssistantHandoffComplete");
        }
        catch (OperationCanceledException)
        {
            SetStatus("MainPaneAssistantCancelled");
        }
        catch (Exception exception) { SetFailure(exception); }
        finally { IsBusy = false; }
    }

    public void RefreshLocalizedText()
    {
        RefreshPreview();
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>
    /// Turns any context exception into the error status and null. Callers then check _statusKey so
    /// they do not overwrite that error with a select-context message.
    /// </summary>
    private WorkflowAssistantContext? ReadContext()
    {
        try { return _getContext(); }
        catch (Exception exception) { SetFailure(exception); return null; }
    }

    private void SetFailure(Exception exception)
    {
        SetStatus("MainPaneAssistantErrorFormat", Bounded(exception.Message, 800));
    }

    private void SetStatus(string resourceKey, params object[] arguments)
    {
        _statusKey = resourceKey;
        _statusArguments = arguments;
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>
    /// If the format string's placeholders do not match the arguments, a fallback naming the
    /// resource key is returned instead of throwing.
    /// </summary>
    private string Format(string resourceKey, params object[] arguments)
    {
        try
        {
            return string.Format(CultureInfo.CurrentUICulture, _text(resourceKey), arguments);
        }
        catch (FormatException)
        {
            return _text("MainPaneAssistantIssueFormatError") + ": " + resourceKey;
        }
    }

    private void ClearDraft()
    {
        _validation = null;
        _draftContext = null;
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        // Every display property is derived from _validation and _draftContext, so clearing both
        // empties the whole preview.
        WorkflowDraftProposal? proposal = _validation?.Proposal;
        Explanation = proposal?.Explanation ?? "";
        Questions = proposal?.Questions ?? Array.Empty<string>();
        IssueLines = _validation?.Issues.Select(issue => Format(issue.ResourceKey,
            issue.Arguments.ToArray())).ToArray() ?? Array.Empty<string>();
        // Help reference ids are deduplicated and looked up in the draft context's help topics;
        // ids with no matching topic are dropped.
        References = proposal == null || _draftContext == null ? Array.Empty<string>() :
            proposal.HelpReferences.Distinct(StringComparer.Ordinal)
                .Select(id => _draftContext.Help.FirstOrDefault(topic => topic.Id == id))
                .Where(topic => topic != null)
                .Select(topic => Format("MainPaneAssistantCitationFormat", topic!.Title, topic.Id))
                .ToArray();
        // A proposal with no steps gives an empty summary, which makes HasDraft false.
        DraftSummary = proposal == null || proposal.Payload.Steps.Count == 0
            ? "" : Summarize(proposal.Payload);
        foreach (string property in new[]
        {
            nameof(Explanation), nameof(Questions), nameof(IssueLines),
            nameof(References), nameof(DraftSummary), nameof(HasDraft),
            nameof(HasQuestions), nameof(HasIssues), nameof(HasReferences)
        })
        {
            OnPropertyChanged(property);
        }
        NotifyAvailability();
    }

    /// <summary>
    /// Walks the step tree depth-first in pre-order with an explicit stack, writing one line per
    /// step plus a line for each binding it has. A reference-equality set skips steps met twice and
    /// numbers the steps in visit order.
    /// </summary>
    private string Summarize(WorkflowDefinitionPayload payload)
    {
        const int maximumSummaryCharacters = 6400;
        const int maximumSteps = 64;
        const int maximumTreeDepth = 8;
        const int maximumSteppedIndent = 5;
        static string SafeSerialize(object? value)
        {
            return value switch
            {
                string text => text,
                JsonElement json => json.ToString(),
                _ => JsonSerializer.Serialize(value)
            };
        }

        StringBuilder summary = new(Bounded(payload.Name, 200));
        HashSet<WorkflowDefinitionStep> seen = new(ReferenceEqualityComparer.Instance);
        // The top-level steps are pushed in reverse, so the first step is popped first.
        Stack<(WorkflowDefinitionStep Step, int Depth)> pending = new(
            (payload.Steps ?? new ObservableCollection<WorkflowDefinitionStep>())
            .Reverse().Select(step => (step, 0)));
        // Stops after 64 distinct steps or once the text reaches 6400 characters.
        while (pending.Count > 0 && seen.Count < maximumSteps && summary.Length < maximumSummaryCharacters)
        {
            (WorkflowDefinitionStep? step, int depth) = pending.Pop();
            // Steps deeper than 8 levels are skipped and their children are never pushed.
            if (step == null || depth > maximumTreeDepth || !seen.Add(step)) continue;
            // Indentation is capped at 5 levels: depth 7 gives 10 spaces, the same as depth 5.
            string indent = new(' ', Math.Min(depth, maximumSteppedIndent) * 2);
            summary.AppendLine().Append(indent);
            summary.Append(Format("MainPaneAssistantStepFormat", seen.Count,
                Bounded(step.Name, 200),
                Bounded(step.StepType, 30)));
            foreach ((string key, string labelKey) in new[]
            {
                ("engine_type", "MainPaneAssistantEngine"),
                ("input_source", "MainPaneAssistantInput"),
                ("named_result_variable", "MainPaneAssistantInput"),
                ("store_result_as", "MainPaneAssistantOutput"),
                ("collect_rows_into", "MainPaneAssistantOutput"),
                ("model_path", "MainPaneAssistantModel"),
                ("script_path", "MainPaneAssistantScript"),
                ("field_mappings", "MainPaneAssistantFields")
            })
            {
                // Missing or null configuration values are skipped. Two keys can share one label,
                // such as input_source and named_result_variable.
                if (step.Config?.TryGetValue(key, out object? value) != true || value == null) continue;
                string text = Bounded(SafeSerialize(value), 600);
                summary.AppendLine().Append(indent).Append("  ");
                summary.Append(Format("MainPaneAssistantBindingFormat", _text(labelKey), text));
            }
            // ElseChildren are pushed first so that Children are popped, and listed, before them.
            foreach (WorkflowDefinitionStep child in (step.ElseChildren ?? new ObservableCollection<WorkflowDefinitionStep>()).Reverse())
                pending.Push((child, depth + 1));
            foreach (WorkflowDefinitionStep child in (step.Children ?? new ObservableCollection<WorkflowDefinitionStep>()).Reverse())
                pending.Push((child, depth + 1));
        }
        // Any entry left on the stack, or text over the limit, cuts the text to 6400 characters
        // and adds the truncation notice.
        if (pending.Count > 0 || summary.Length > maximumSummaryCharacters)
        {
            return Bounded(summary.ToString(), maximumSummaryCharacters) +
                Environment.NewLine + _text("MainPaneAssistantSummaryTruncated");
        }
        return summary.ToString();
    }

    private static string Bounded(string value, int maximum) => value.Length > maximum ? value[..maximum] : value;

    /// <summary>
    /// Every Can* property depends on several fields, so all of them are raised together after any
    /// relevant change.
    /// </summary>
    private void NotifyAvailability()
    {
        foreach (string property in new[]
        {
            nameof(CanGenerate), nameof(CanApply), nameof(CanReplaceSelectedWorkflow), nameof(CanCancel),
            nameof(CanEditObjective), nameof(CanAnswerQuestions)
        })
        {
            OnPropertyChanged(property);
        }
    }
}
