CREATE TABLE IF NOT EXISTS workflow_artifacts (
    id TEXT PRIMARY KEY,
    contract_version INTEGER NOT NULL DEFAULT 1,
    schema_version INTEGER NOT NULL,
    storage_scheme TEXT NOT NULL,
    workspace_id TEXT NOT NULL,
    study_id TEXT,
    analysis_id TEXT,
    task_id TEXT,
    run_id TEXT NOT NULL,
    producer_step_run_id TEXT,
    result_id TEXT,
    artifact_kind TEXT NOT NULL DEFAULT 'table',
    role TEXT NOT NULL,
    binding_name TEXT NOT NULL,
    logical_name TEXT NOT NULL,
    media_type TEXT NOT NULL DEFAULT 'application/vnd.emds.table',
    iteration_index INTEGER NOT NULL DEFAULT 0,
    iteration_variables_json TEXT NOT NULL DEFAULT '{}',
    scenario_id TEXT,
    schema_json TEXT NOT NULL,
    schema_sha256 TEXT NOT NULL,
    row_count INTEGER,
    column_count INTEGER,
    byte_size INTEGER,
    content_sha256 TEXT,
    checksum_algorithm TEXT,
    locator_json TEXT NOT NULL,
    state TEXT NOT NULL DEFAULT 'allocated',
    attempt_number INTEGER NOT NULL DEFAULT 1,
    idempotency_key TEXT NOT NULL,
    error_code TEXT,
    error_message TEXT,
    metadata_json TEXT,
    created_at TEXT NOT NULL,
    ready_at TEXT,
    created_by TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_workflow_artifacts_idempotency ON workflow_artifacts (idempotency_key);
CREATE INDEX IF NOT EXISTS idx_workflow_artifacts_run_iteration ON workflow_artifacts (run_id, iteration_index);
CREATE INDEX IF NOT EXISTS idx_workflow_artifacts_workspace_role ON workflow_artifacts (workspace_id, role);
CREATE INDEX IF NOT EXISTS idx_workflow_artifacts_producer ON workflow_artifacts (producer_step_run_id);
CREATE INDEX IF NOT EXISTS idx_workflow_artifacts_result ON workflow_artifacts (result_id);
CREATE INDEX IF NOT EXISTS idx_workflow_artifacts_state ON workflow_artifacts (state);
CREATE INDEX IF NOT EXISTS idx_workflow_artifacts_content ON workflow_artifacts (content_sha256);

CREATE TABLE IF NOT EXISTS workflow_artifact_bindings (
    id TEXT PRIMARY KEY,
    run_id TEXT NOT NULL,
    step_run_id TEXT NOT NULL,
    artifact_id TEXT NOT NULL,
    direction TEXT NOT NULL,
    binding_name TEXT NOT NULL,
    ordinal INTEGER NOT NULL DEFAULT 0,
    is_required INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_workflow_artifact_bindings_port ON workflow_artifact_bindings (step_run_id, direction, binding_name, ordinal);
CREATE INDEX IF NOT EXISTS idx_workflow_artifact_bindings_artifact ON workflow_artifact_bindings (artifact_id);
CREATE INDEX IF NOT EXISTS idx_workflow_artifact_bindings_run ON workflow_artifact_bindings (run_id);

CREATE TABLE IF NOT EXISTS workflow_artifact_edges (
    id TEXT PRIMARY KEY,
    run_id TEXT NOT NULL,
    from_artifact_id TEXT NOT NULL,
    to_artifact_id TEXT NOT NULL,
    step_run_id TEXT NOT NULL,
    edge_kind TEXT NOT NULL,
    input_binding TEXT NOT NULL,
    output_binding TEXT NOT NULL,
    created_at TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_workflow_artifact_edges_identity ON workflow_artifact_edges (from_artifact_id, to_artifact_id, edge_kind, step_run_id, input_binding, output_binding);
CREATE INDEX IF NOT EXISTS idx_workflow_artifact_edges_from ON workflow_artifact_edges (from_artifact_id);
CREATE INDEX IF NOT EXISTS idx_workflow_artifact_edges_to ON workflow_artifact_edges (to_artifact_id);
CREATE INDEX IF NOT EXISTS idx_workflow_artifact_edges_run ON workflow_artifact_edges (run_id);
