/*
 * Deletes folder memberships that no longer fit their folder's owner, then duplicate memberships
 * per owner, then empty folders. The statements run in that order on the caller's connection and
 * optional transaction, because removing memberships can leave folders empty.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace Norrebex.Core.Services;

public static class FolderInvariants
{
    public static void Enforce(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        connection.Execute(DeleteStaleMembershipsSql, transaction: transaction);
        connection.Execute(DeleteDuplicateMembershipsSql, transaction: transaction);
        // Removing an empty leaf folder can leave its parent empty, so the delete repeats until a
        // pass deletes nothing.
        while (connection.Execute(DeleteEmptyFoldersSql, transaction: transaction) > 0)
        {
        }
    }

    /// <summary>
    /// A membership is kept only if the item is a child or detached child of the folder's task, or
    /// a root of the folder's project.
    /// </summary>
    private const string DeleteStaleMembershipsSql = @"
        DELETE FROM FolderItems
        WHERE NOT EXISTS (
            SELECT 1 FROM Folders f
            WHERE f.id = FolderItems.folder_id
              AND ((f.task_id IS NOT NULL
                    AND (EXISTS (SELECT 1 FROM Tasks t WHERE t.id = FolderItems.item_id AND t.parent_task_id = f.task_id)
                      OR EXISTS (SELECT 1 FROM DetachedChildren d
                                 WHERE d.task_id = FolderItems.item_id AND d.parent_task_id = f.task_id)))
                OR (f.project_id IS NOT NULL
                    AND EXISTS (SELECT 1 FROM ProjectRoots r WHERE r.project_id = f.project_id AND r.task_id = FolderItems.item_id))))";

    /// <summary>
    /// IS treats two nulls as equal, so folders with the same project and task pair match, and the
    /// lowest rowid for an item survives.
    /// </summary>
    private const string DeleteDuplicateMembershipsSql = @"
        DELETE FROM FolderItems
        WHERE EXISTS (
            SELECT 1 FROM FolderItems o
            JOIN Folders fo ON fo.id = o.folder_id
            JOIN Folders f ON f.id = FolderItems.folder_id
            WHERE o.item_id = FolderItems.item_id AND o.rowid < FolderItems.rowid
              AND fo.project_id IS f.project_id AND fo.task_id IS f.task_id)";

    private const string DeleteEmptyFoldersSql = @"
        DELETE FROM Folders
        WHERE NOT EXISTS (SELECT 1 FROM FolderItems i WHERE i.folder_id = Folders.id)
          AND NOT EXISTS (SELECT 1 FROM Folders c WHERE c.parent_folder_id = Folders.id)";
}
