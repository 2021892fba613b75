CREATE TABLE IF NOT EXISTS Links (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kind TEXT NOT NULL,
    source_type TEXT NOT NULL,
    source_id INTEGER NOT NULL,
    source_label TEXT NOT NULL,
    target_project_id INTEGER NOT NULL,
    created_date TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_links_source ON Links(source_id);
CREATE INDEX IF NOT EXISTS idx_links_target ON Links(target_project_id);
