CREATE TABLE IF NOT EXISTS workflow_iteration_checkpoints (
    id TEXT PRIMARY KEY,
    contract_version INTEGER NOT NULL DEFAULT 1,
    workspace_id TEXT NOT NULL,
    workflow_definition_id TEXT NOT NULL,
    workflow_definition_revision_id TEXT NOT NULL,
    workflow_definition_revision_sha256 TEXT NOT NULL,
    run_id TEXT NOT NULL,
    loop_step_id TEXT NOT NULL,
    run_kind TEXT NOT NULL DEFAULT 'baseline',
    scenario_id TEXT,
    iteration_index INTEGER NOT NULL,
    iteration_variables_json TEXT NOT NULL DEFAULT '{}',
    iteration_variables_sha256 TEXT NOT NULL,
    execution_fingerprint_json TEXT NOT NULL,
    execution_fingerprint_sha256 TEXT NOT NULL,
    attempt_number INTEGER NOT NULL DEFAULT 1,
    status TEXT NOT NULL DEFAULT 'preparing',
    required_output_artifact_ids_json TEXT NOT NULL DEFAULT '[]',
    next_input_artifact_id TEXT,
    artifact_set_sha256 TEXT,
    checksum_algorithm TEXT,
    parent_run_id TEXT,
    source_run_id TEXT,
    source_checkpoint_id TEXT,
    error_code TEXT,
    error_message TEXT,
    idempotency_key TEXT NOT NULL,
    resume_claim_run_id TEXT,
    resume_claim_token_sha256 TEXT,
    resume_claimed_at TEXT,
    resume_claim_expires_at TEXT,
    resume_claim_consumed_at TEXT,
    created_at TEXT NOT NULL,
    committed_at TEXT,
    failed_at TEXT,
    invalidated_at TEXT,
    created_by TEXT,
    created_by_product TEXT NOT NULL,
    created_by_version TEXT NOT NULL,
    invalidated_reason TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_workflow_iteration_checkpoints_idempotency
    ON workflow_iteration_checkpoints (idempotency_key);
CREATE UNIQUE INDEX IF NOT EXISTS ux_workflow_iteration_checkpoints_run_loop_iteration_attempt
    ON workflow_iteration_checkpoints (run_id, loop_step_id, iteration_index, attempt_number);
CREATE INDEX IF NOT EXISTS idx_workflow_iteration_checkpoints_run_status
    ON workflow_iteration_checkpoints (run_id, status);
CREATE INDEX IF NOT EXISTS idx_workflow_iteration_checkpoints_workspace_status
    ON workflow_iteration_checkpoints (workspace_id, status);
CREATE INDEX IF NOT EXISTS idx_workflow_iteration_checkpoints_definition_revision
    ON workflow_iteration_checkpoints (workflow_definition_id, workflow_definition_revision_id);
CREATE INDEX IF NOT EXISTS idx_workflow_iteration_checkpoints_source
    ON workflow_iteration_checkpoints (source_checkpoint_id, source_run_id);
CREATE INDEX IF NOT EXISTS idx_workflow_iteration_checkpoints_resume_claim
    ON workflow_iteration_checkpoints (resume_claim_run_id, resume_claim_expires_at);

CREATE TABLE IF NOT EXISTS workflow_run_resume_sources (
    child_run_id TEXT PRIMARY KEY,
    source_checkpoint_id TEXT NOT NULL,
    source_run_id TEXT NOT NULL,
    parent_run_id TEXT NOT NULL,
    workspace_id TEXT NOT NULL,
    workflow_definition_id TEXT NOT NULL,
    workflow_definition_revision_id TEXT NOT NULL,
    execution_fingerprint_sha256 TEXT NOT NULL,
    created_at TEXT NOT NULL,
    created_by TEXT,
    created_by_product TEXT NOT NULL,
    created_by_version TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_workflow_run_resume_sources_checkpoint_child
    ON workflow_run_resume_sources (source_checkpoint_id, child_run_id);
CREATE INDEX IF NOT EXISTS idx_workflow_run_resume_sources_parent
    ON workflow_run_resume_sources (parent_run_id, source_run_id);
