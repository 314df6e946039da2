/*
 * Twelve kinds of workspace tree node; Workspace is the zero default value.
 */
namespace Emds.AddIn.ViewModels
{
    public enum WorkspaceTreeNodeKind
    {
        Workspace,
        Study,
        Analysis,
        Task,
        Result,
        Run,
        Pipeline,
        Workflow,
        Report,
        Geodatabase,
        Folder,
        TaskInput
    }
}
