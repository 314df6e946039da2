/*
 * Workspace is the root record that owns a workspace's studies, workflow definitions,
 * field-mapping presets and layer symbologies, along with its name, project file, chosen input
 * layers and metadata, the latter two held as JSON strings. Every child list starts empty, so
 * items can be added without a null check.
 */
using System;
using System.Collections.Generic;

namespace Emds.Core.Domain
{
    public class Workspace
    {
        public Guid WorkspaceId { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string ProjectFile { get; set; } = string.Empty;
        /// <summary>
        /// JSON array of the input layer(s) chosen in the
        /// New Workspace wizard, e.g. ["pollution.shp"].
        /// </summary>
        public string InputLayers { get; set; } = "[]";
        /// <summary>
        /// Serialized JSON: <c>{"crs":"EPSG:4326","extent":{...},"duckdb_path":"...",...}</c>
        /// </summary>
        public string? Metadata { get; set; }
        /// <summary>
        /// Each default takes its own UtcNow reading, so the two may differ by a tick; nothing here
        /// updates UpdatedAt.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        public List<Study> Studies { get; set; } = new();
        public List<WorkflowDefinition> WorkflowDefinitions { get; set; } = new();
        public List<FieldMappingPreset> FieldMappingPresets { get; set; } = new();
        public List<LayerSymbology> LayerSymbologies { get; set; } = new();
    }
}
