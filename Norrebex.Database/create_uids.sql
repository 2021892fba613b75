-- Every project and task carries a uid, so a package exported from here can be merged back into
-- the same rows. Rows written without one (a new task, a project imported as new) get a fresh one.
UPDATE Projects SET uid = lower(hex(randomblob(16))) WHERE uid IS NULL;
UPDATE Tasks SET uid = lower(hex(randomblob(16))) WHERE uid IS NULL;
CREATE UNIQUE INDEX IF NOT EXISTS idx_projects_uid ON Projects(uid);
CREATE UNIQUE INDEX IF NOT EXISTS idx_tasks_uid ON Tasks(uid);
CREATE TRIGGER IF NOT EXISTS trg_projects_uid AFTER INSERT ON Projects WHEN NEW.uid IS NULL
BEGIN
    UPDATE Projects SET uid = lower(hex(randomblob(16))) WHERE id = NEW.id;
END;
CREATE TRIGGER IF NOT EXISTS trg_tasks_uid AFTER INSERT ON Tasks WHEN NEW.uid IS NULL
BEGIN
    UPDATE Tasks SET uid = lower(hex(randomblob(16))) WHERE id = NEW.id;
END;
