-- Folders group the tasks of one list: a project's top level (project_id) or one task's
-- subtasks (task_id).
CREATE TABLE IF NOT EXISTS Folders (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    project_id INTEGER,
    task_id INTEGER,
    parent_folder_id INTEGER,
    name TEXT NOT NULL,
    display_order INTEGER NOT NULL DEFAULT 0,
    is_collapsed INTEGER NOT NULL DEFAULT 0,
    created_date TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_folders_project ON Folders(project_id);
CREATE INDEX IF NOT EXISTS idx_folders_task ON Folders(task_id);

CREATE TABLE IF NOT EXISTS FolderItems (
    folder_id INTEGER NOT NULL,
    item_type TEXT NOT NULL CHECK (item_type IN ('task', 'subtask')),
    item_id INTEGER NOT NULL,
    display_order INTEGER NOT NULL DEFAULT 0,
    UNIQUE (folder_id, item_id),
    FOREIGN KEY (folder_id) REFERENCES Folders(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_folderitem_folder ON FolderItems(folder_id);
CREATE INDEX IF NOT EXISTS idx_folderitem_item ON FolderItems(item_id);

-- Subtasks that left their parent's list but keep their place in one of its folders.
CREATE TABLE IF NOT EXISTS DetachedChildren (
    task_id INTEGER NOT NULL,
    parent_task_id INTEGER NOT NULL,
    UNIQUE (task_id, parent_task_id)
);
