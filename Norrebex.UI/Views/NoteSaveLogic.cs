/*
 * Saves a note's HTML, writing task notes through the project service, then queues a history
 * snapshot. It returns false when there is no note id or the task write throws; otherwise it
 * returns true, even when the snapshot fails.
 */
using System;
using System.Threading.Tasks;
using Norrebex.Core.Services;

namespace Norrebex.UI.Views
{
    internal static class NoteSaveLogic
    {
        // Two-phase save: the note content first, then the history snapshot.
        // A failed snapshot does not make the note unsaved, so its exception is logged,
        // not propagated.
        internal static async Task<bool> SaveAsync(
            string? parentType,
            int? noteId,
            string html,
            bool isManualSave,
            string? changeDescription,
            ProjectService? projects,
            NoteHistoryService history,
            Action<string, Exception> log)
        {
            if (noteId is not int id)
            {
                return false;
            }

            // Other parent types, or a missing project service, go straight to the snapshot.
            if (parentType == "task" && projects != null)
            {
                try
                {
                    projects.UpdateTaskNotes(id, html);
                }
                catch (Exception ex)
                {
                    log($"Saving the note of task {id} failed", ex);
                    // Returning here means no snapshot is queued for content that was not stored.
                    return false;
                }
            }

            try
            {
                await history.QueueSnapshot(
                    parentType!,
                    id,
                    html,
                    isManualSave,
                    changeDescription);
            }
            catch (Exception ex)
            {
                log($"Saving a history snapshot of note {id} failed", ex);
            }
            return true;
        }
    }
}
