-- One row per setting. The device id row starts empty and is filled once at start.
CREATE TABLE IF NOT EXISTS app_settings (
    key TEXT PRIMARY KEY,
    value TEXT,
    last_modified TEXT NOT NULL DEFAULT (datetime('now'))
);
INSERT OR IGNORE INTO app_settings (key, value, last_modified) VALUES ('device_id', '', datetime('now'));
