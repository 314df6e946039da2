CREATE TABLE IF NOT EXISTS activity_events (
    id TEXT PRIMARY KEY,
    contract_version INTEGER NOT NULL DEFAULT 1,
    workspace_id TEXT,
    study_id TEXT,
    analysis_id TEXT,
    task_id TEXT,
    result_id TEXT,
    run_id TEXT,
    kind TEXT NOT NULL,
    summary TEXT NOT NULL DEFAULT '',
    before_json TEXT,
    after_json TEXT,
    created_at TEXT NOT NULL,
    created_by TEXT,
    product TEXT NOT NULL,
    emds_version TEXT NOT NULL
);
