/*
 * Looks up and stores field mapping presets under a four-part key of workspace, engine, model
 * identifier and input table. FindAsync returns a nullable preset, so callers must handle the case
 * where no preset is found.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Emds.Core.Domain;

namespace Emds.AddIn.ViewModels.Wizards
{
    public interface IFieldMappingPresetSource
    {
        Task<FieldMappingPreset?> FindAsync(
            Guid workspaceId,
            string engine,
            string modelIdentifier,
            string inputTable,
            CancellationToken ct);

        Task SaveAsync(
            Guid workspaceId,
            string engine,
            string modelIdentifier,
            string inputTable,
            IEnumerable<FieldMappingRow> rows,
            CancellationToken ct);

        /// <summary>
        /// Saves a preset from JSON text that is already serialized rather than from typed rows,
        /// under the same four-part key.
        /// </summary>
        Task SaveRawPayloadAsync(
            Guid workspaceId,
            string engine,
            string modelIdentifier,
            string inputTable,
            string rawJsonPayload,
            CancellationToken ct);
    }
}
