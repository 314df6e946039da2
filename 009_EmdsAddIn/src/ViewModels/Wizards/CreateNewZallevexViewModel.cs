using Emds.AddIn.Properties;
using Emds.Core.Domain;
using Emds.Data.Services;
using Emds.Workflow.Execution;

namespace Emds.AddIn.ViewModels.Wizards;

/// <summary>
/// State of the ZALLEVEX task wizard (<see cref="Emds.AddIn.Wizards.CreateNewZallevexWizard"/>):
/// the rule-base model and the rows that answer its questions from input columns
/// (each becomes a <c>question=column</c> mapping line).
/// </summary>
public sealed class CreateNewZallevexViewModel : EngineTaskWizardViewModel
{
    public CreateNewZallevexViewModel(
        ITaskCreationService taskCreation,
        IFieldMappingPresetSource? presets = null,
        Func<EmdsTask, IWorkflowTaskRunner>? runnerFactory = null)
        : base(taskCreation, presets, runnerFactory)
    {
    }

    public override string EngineType => "ZALLEVEX";

    /// <summary>The engine's mapping lines, <c>question=column</c>, one per complete row.</summary>
    public IReadOnlyList<string> MappingLines =>
        CompleteMappings.Select(r => $"{r.ModelField.Trim()}={r.DataSourceField.Trim()}").ToList();

    /// <summary>At least one question is answered from a column.</summary>
    protected override bool HasRequiredMappings() => CompleteMappings.Any();

    protected override void AddEngineConfig(IDictionary<string, object?> config)
    {
        config["mapping_lines"] = MappingLines;
    }

    /// <summary>
    /// Creates the task and, when <see cref="EngineTaskWizardViewModel.RunImmediately"/> is set,
    /// runs it. Returns the task and the run's result (null when not run).
    /// </summary>
    public async Task<(EmdsTask Task, WorkflowExecutionResult? Run)> FinishAsync(
        IProgress<string>? progress, CancellationToken ct = default)
    {
        progress?.Report(Resources.Format("ZallevexWizardCreatingTaskFormat", EffectiveTaskName));
        var task = await CreateTaskAsync(ct).ConfigureAwait(true);
        if (!RunImmediately)
            return (task, null);

        progress?.Report(Resources.Format("ZallevexWizardRunningTaskFormat", task.Name));
        var run = await ExecuteRunAsync(ct: ct).ConfigureAwait(true);
        return (task, run);
    }
}
