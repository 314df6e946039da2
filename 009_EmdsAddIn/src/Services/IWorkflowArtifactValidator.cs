/*
 * Synchronously validates a DataTable against a workflow artifact and returns the outcome.
 */
using System.Data;

namespace Emds.AddIn.Services
{
    public interface IWorkflowArtifactValidator
    {
        WorkflowArtifactTableValidation Validate(Emds.Core.Domain.WorkflowArtifact artifact, DataTable table);
    }
}
