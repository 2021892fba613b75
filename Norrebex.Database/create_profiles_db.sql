-- Kanban board profiles; stages, dod_steps and wip_limits are JSON text.
CREATE TABLE IF NOT EXISTS KanbanProfiles (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    description TEXT,
    stages TEXT NOT NULL DEFAULT '[]',
    dod_steps TEXT NOT NULL DEFAULT '[]',
    wip_limits TEXT,
    created_date TEXT NOT NULL,
    last_modified TEXT NOT NULL
);
