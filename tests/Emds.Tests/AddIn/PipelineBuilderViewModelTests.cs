/*
 * Exercises PipelineBuilderViewModel on its own, with no window, over a WorkflowDefinitionPayload.
 * The tests check how AddStep, AddChildStep, selection, the commands, ReplacePayload and Undo/Redo
 * change Payload.Steps, SelectedStep, SelectedStepInspector, IsDirty and ValidationIssues. Each
 * test builds its own model through Builder, so no edit history or selection carries over between
 * tests. The step type "task" gets a task inspector, while "try_catch" is a step that can hold
 * child steps and gets no inspector.
 */
using Emds.AddIn.Services;
using Emds.AddIn.ViewModels;
using Emds.Workflow.Steps;

namespace Emds.Tests.AddIn;

/// <summary>The pipeline builder's editing (add, move, delete, duplicate, undo/redo), inspector and validation, without a window.</summary>
public sealed class PipelineBuilderViewModelTests
{
    /// <summary>
    /// Each call makes a new model over a new payload named "Forest health"; the last test undoes
    /// back to that name.
    /// </summary>
    private static PipelineBuilderViewModel Builder() => new(new WorkflowDefinitionPayload { Name = "Forest health" });

    [Fact]
    public void EmptyPipelineReportsMissingSteps()
    {
        var vm = Builder();
        // Validation has already run before any edit, so an empty payload reports
        // PipelineStepsRequired straight away; with nothing selected and no history, delete and
        // undo are both disabled.
        Assert.Contains(vm.ValidationIssues, i => i.Code == PipelineValidationIssueCode.PipelineStepsRequired);
        Assert.False(vm.DeleteSelectedStepCommand.CanExecute(null));
        Assert.False(vm.UndoCommand.CanExecute(null));
    }

    [Fact]
    public void AddInsertsAfterSelectionAndSelectsTheNewStep()
    {
        var vm = Builder();
        var first = vm.AddStep("try_catch");
        var second = vm.AddStep("try_catch");
        vm.SelectedStep = first;
        // Traced: first is added and selected, second goes after it and is selected, then
        // selection returns to first, so middle lands between them: first, middle, second.
        var middle = vm.AddStep("try_catch");

        Assert.Equal(new[] { first, middle, second }, vm.Payload.Steps);
        Assert.Same(middle, vm.SelectedStep);
        Assert.True(vm.IsDirty);
        Assert.DoesNotContain(vm.ValidationIssues, i => i.Code == PipelineValidationIssueCode.PipelineStepsRequired);
    }

    [Fact]
    public void MoveDeleteAndUndoRedoRestoreTheSteps()
    {
        var vm = Builder();
        var a = vm.AddStep("try_catch");
        var b = vm.AddStep("try_catch");
        // After two adds b is the selected step, so moving it up swaps it ahead of a, giving [b,
        // a].
        vm.MoveStepUpCommand.Execute(null);
        Assert.Equal(new[] { b.Id, a.Id }, vm.Payload.Steps.Select(s => s.Id));

        // b stays selected after the move, so the delete removes b and leaves [a].
        vm.DeleteSelectedStepCommand.Execute(null);
        Assert.Equal(new[] { a.Id }, vm.Payload.Steps.Select(s => s.Id));

        // Undo steps back one edit at a time: the first undo restores b together with its
        // selection, the second undoes the move, and Redo reapplies the move while the delete
        // remains redoable.
        vm.Undo();
        Assert.Equal(new[] { b.Id, a.Id }, vm.Payload.Steps.Select(s => s.Id));
        Assert.Equal(b.Id, vm.SelectedStep?.Id);
        vm.Undo();
        Assert.Equal(new[] { a.Id, b.Id }, vm.Payload.Steps.Select(s => s.Id));
        vm.Redo();
        Assert.Equal(new[] { b.Id, a.Id }, vm.Payload.Steps.Select(s => s.Id));
        Assert.True(vm.RedoCommand.CanExecute(null));
    }

    [Fact]
    public void DuplicateGivesTheCopyAndItsInnerStepsNewIds()
    {
        var vm = Builder();
        var composite = vm.AddStep("try_catch");
        // The ! asserts a non-null child here; selection is set back to the composite before
        // duplicating, so the copy holds the child.
        var inner = vm.AddChildStep("task")!;
        vm.SelectedStep = composite;
        vm.DuplicateSelectedStepCommand.Execute(null);

        Assert.Equal(2, vm.Payload.Steps.Count);
        // The copy is inserted right after the original, at index 1.
        var copy = vm.Payload.Steps[1];
        Assert.NotEqual(composite.Id, copy.Id);
        Assert.NotEqual(inner.Id, copy.Children.Single().Id);
        // No duplicate-id validation issue is raised, so fresh ids reach the nested steps too and
        // not only the top-level copy.
        Assert.DoesNotContain(vm.ValidationIssues, i => i.Message.Contains("is used by another step"));
    }

    [Fact]
    public void TaskInspectorWritesModelAndFieldMappingsIntoTheStep()
    {
        var vm = Builder();
        var task = vm.AddStep("task");
        // Adding a task step selects it, which makes its inspector the task inspector.
        var inspector = Assert.IsType<TaskPipelineStepInspectorViewModel>(vm.SelectedStepInspector);
        // A snapshot id is put straight into Config; setting ModelPath afterwards must remove it,
        // so a path and a snapshot id never sit in the config together.
        task.Config["model_snapshot_id"] = Guid.NewGuid().ToString();

        inspector.ModelPath = "C:/models/forest.cdpx";
        // Adding an entry writes a source-to-target dictionary under field_mappings.
        inspector.FieldMappings.Add(new FieldMappingEntry(inspector, "Slope", "SLOPE_PCT"));

        Assert.Equal("C:/models/forest.cdpx", task.Config["model_path"]);
        Assert.False(task.Config.ContainsKey("model_snapshot_id"));
        var map = Assert.IsAssignableFrom<IReadOnlyDictionary<string, string>>(task.Config["field_mappings"]);
        Assert.Equal("SLOPE_PCT", map["Slope"]);

        // Editing an existing entry's Target also rewrites the stored dictionary, not only adding
        // or removing entries.
        inspector.FieldMappings[0].Target = "SLOPE";
        Assert.Equal("SLOPE", ((IReadOnlyDictionary<string, string>)task.Config["field_mappings"]!)["Slope"]);

        // Selecting a try_catch step clears the inspector.
        vm.SelectedStep = vm.AddStep("try_catch");
        Assert.Null(vm.SelectedStepInspector);
    }

    [Fact]
    public void ReplacePayloadWithDraftOriginShowsGuidanceUntilDismissed()
    {
        var vm = Builder();
        // Replacing the payload with an AiDraftOrigin shows the draft guidance banner.
        vm.ReplacePayload(new WorkflowDefinitionPayload { Name = "Draft" }, true, new AiDraftOrigin("model.gguf", "small", "abcdef"));
        Assert.True(vm.IsAiDraftGuidanceVisible);
        // Dismissing the guidance is not an undo entry: the single Undo that follows reverts the
        // replacement itself, bringing back "Forest health".
        vm.DismissGuidance();
        Assert.False(vm.IsAiDraftGuidanceVisible);
        vm.Undo();
        Assert.Equal("Forest health", vm.Payload.Name);
    }
}
