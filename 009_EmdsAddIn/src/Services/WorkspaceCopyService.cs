/*
 * Enums for copy outcomes and confirmation kinds, plus a provisioner that copies a workspace plan
 * into a folder and reports on it. RollbackAsync takes that report back and returns a list of
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Emds.AddIn.Services
{
    public enum WorkspaceCopyOutcome { AllCopied, Partial, Nothing, Cancelled }

    public enum WorkspaceCopyConfirm { Bytes, Features, NetworkFeatures }

    public interface IGeodatabaseProvisioner
    {
        Task<GeodatabaseProvisioningReport> CopyAsync(string workspaceFolder, WorkspaceCopyPlan plan,
            IProgress<string> progress = null, CancellationToken ct = default);
        Task<IReadOnlyList<string>> RollbackAsync(GeodatabaseProvisioningReport report);
    }
}
