-- Schema of main.db and archive.db (the archive holds the same tables). Every statement can run
-- again on an existing file; later columns are added by DatabaseService's migrations.
CREATE TABLE IF NOT EXISTS Projects (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    emoji TEXT NOT NULL DEFAULT '',
    name TEXT NOT NULL,
    description TEXT,
    created_date TEXT NOT NULL,
    last_update TEXT NOT NULL,
    computed_status INTEGER DEFAULT 0,
    display_order INTEGER,
    archived_date DATETIME,
    md_repo_path TEXT,
    uid TEXT
);

-- project_id is the project a task was created in, children included; a task's place in a
-- project's list is its ProjectTasks row (or, for older rows, a top-level task of project_id).
CREATE TABLE IF NOT EXISTS Tasks (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    project_id INTEGER,
    parent_task_id INTEGER,
    name TEXT NOT NULL,
    description TEXT,
    notes TEXT,
    status INTEGER NOT NULL DEFAULT 0,
    computed_status INTEGER DEFAULT 0,
    created_date TEXT NOT NULL,
    last_update TEXT NOT NULL,
    display_order INTEGER NOT NULL DEFAULT 0,
    is_collapsed INTEGER NOT NULL DEFAULT 0,
    task_type TEXT NOT NULL DEFAULT 'simple',
    task_subtype TEXT,
    kanban_profile_id INTEGER,
    dod_steps TEXT,
    stages_snapshot TEXT,
    source_path TEXT,
    uid TEXT
);
CREATE INDEX IF NOT EXISTS idx_tasks_parent ON Tasks(parent_task_id);
CREATE INDEX IF NOT EXISTS idx_tasks_project ON Tasks(project_id);

-- The top-level tasks of each project; one task can head several projects.
CREATE TABLE IF NOT EXISTS ProjectTasks (
    project_id INTEGER NOT NULL,
    task_id INTEGER NOT NULL,
    display_order INTEGER NOT NULL DEFAULT 0,
    UNIQUE (project_id, task_id)
);
CREATE INDEX IF NOT EXISTS idx_projecttasks_task ON ProjectTasks(task_id);

CREATE TABLE IF NOT EXISTS Attachments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    parent_type TEXT NOT NULL,
    parent_id INTEGER NOT NULL,
    filename TEXT NOT NULL,
    file_data BLOB,
    file_size INTEGER NOT NULL DEFAULT 0,
    mime_type TEXT,
    created_date TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_attachments_parent ON Attachments(parent_type, parent_id);

-- The roots of each project: its ProjectTasks rows, plus older top-level tasks that have no
-- ProjectTasks row at all and so still belong to the project they were created in.
CREATE VIEW IF NOT EXISTS ProjectRoots AS
    SELECT project_id, task_id, display_order FROM ProjectTasks
    UNION ALL
    SELECT t.project_id, t.id, t.display_order FROM Tasks t
    WHERE t.parent_task_id IS NULL AND t.project_id IS NOT NULL
      AND NOT EXISTS (SELECT 1 FROM ProjectTasks pt WHERE pt.task_id = t.id);

-- Every task of every project: the roots and everything under them.
CREATE VIEW IF NOT EXISTS ProjectTaskIndex AS
    WITH RECURSIVE member(task_id, project_id) AS (
        SELECT task_id, project_id FROM ProjectRoots
        UNION
        SELECT t.id, m.project_id FROM Tasks t JOIN member m ON t.parent_task_id = m.task_id)
    SELECT task_id, project_id FROM member;
