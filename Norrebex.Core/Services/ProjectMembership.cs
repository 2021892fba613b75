namespace Norrebex.Core.Services;

/// <summary>
/// Membership math as SQL — one expression, so every consumer computes membership
/// IDENTICALLY (no second implementation that can drift):
///   task in project    = the task is a root row, or under one (parent chain),
///   projects of a task = the projects rooted at the task or at any of its ancestors,
/// via recursive CTEs over the parent_task_id column.
/// </summary>
internal static class ProjectMembership
{
    /// <summary>Scalar: every task in the project <paramref name="projectId"/> names.</summary>
    public static string TasksOf(string projectId = "@projectId") => $"""
        (
            WITH RECURSIVE member(task_id) AS (
                SELECT task_id FROM ProjectRoots WHERE project_id = {projectId}
                UNION
                SELECT t.id FROM Tasks t JOIN member m ON t.parent_task_id = m.task_id)
            SELECT m.task_id FROM member m JOIN Tasks t ON t.id = m.task_id)
        """;

    /// <summary>Scalar: the projects a task is in — through the task itself and its
    /// ancestor chain. A task may be a root in MANY projects (ProjectRoots is a LINK), so
    /// one task can be in several at once; the UNION dedupes shared ancestors.
    /// <paramref name="select"/> picks the selected columns, <paramref name="where"/> an
    /// optional filter.</summary>
    public static string ProjectsOf(string taskId, string select = "r.project_id", string? where = null) => $"""
        (
            WITH RECURSIVE above(task_id) AS (
                SELECT s.id FROM Tasks s WHERE s.id = {taskId}
                UNION
                SELECT t.parent_task_id FROM Tasks t JOIN above a ON t.id = a.task_id WHERE t.parent_task_id IS NOT NULL)
            SELECT {select} FROM ProjectRoots r JOIN above a ON a.task_id = r.task_id{(where == null ? "" : " WHERE " + where)})
        """;

    /// <summary>Scalar: the projects any of the tasks in <paramref name="taskIds"/> is in.</summary>
    public static string ProjectsOfAny(string taskIds) => $"""
        (
            WITH RECURSIVE above(task_id) AS (
                SELECT id FROM Tasks WHERE id IN {taskIds}
                UNION
                SELECT t.parent_task_id FROM Tasks t JOIN above a ON t.id = a.task_id WHERE t.parent_task_id IS NOT NULL)
            SELECT r.project_id FROM ProjectRoots r JOIN above a ON a.task_id = r.task_id)
        """;
}
