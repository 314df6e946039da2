using Emds.Workflow;

namespace Emds.AddIn.Wizards;

/// <summary>
/// Result of a wizard workflow that produces configuration parameters
/// but doesn't execute a task (e.g. the MOVE Configuration wizard).
/// Carries the engine type, selected task, model path, and task
/// parameters so the caller can apply them to an AnalysisTabState
/// config dictionary.
/// </summary>
public sealed record WizardConfigureOnlyResult(
    string EngineType,
    string WizardTaskName,
    string? ModelPath,
    IReadOnlyDictionary<string, object?> TaskParameters)
{
    /// <summary>
    /// Apply the wizard result to an AnalysisTabState config dictionary.
    /// Sets engine_type, task selection, model path, and all task parameters.
    /// </summary>
    public void ApplyTo(IDictionary<string, object?> config)
    {
        // The null check runs before any key is written, so a null config throws with nothing
        // changed.
        ArgumentNullException.ThrowIfNull(config);

        config["engine_type"] = EngineType;

        // A blank model path leaves any existing model_path untouched; it does not clear it.
        if (!string.IsNullOrWhiteSpace(ModelPath))
        {
            config["model_path"] = ModelPath;
        }

        // Task parameters are written after engine_type and model_path, so a parameter with either
        // key overrides them.
        foreach (var kv in TaskParameters)
        {
            config[kv.Key] = kv.Value;
        }

        // These two keys are written last, so they always hold the wizard's values even if a task
        // parameter uses the same key.
        config["configured_via_wizard"] = true;
        config["wizard_task_name"] = WizardTaskName;
    }
}
