/*
 * Pure helpers that turn a newest-first snapshot list and a selected id into display choices for a
 * note history view: card state, description and size text, selection toggling, and the next-older
 * snapshot id. Nothing is stored between calls; each result depends only on the arguments.
 */
using System.Collections.Generic;
using System.Globalization;
using Norrebex.Core.Models;

namespace Norrebex.UI.Views
{
    internal readonly record struct NoteHistorySelectionResult(int? SelectedId, bool WasDeselected);

    internal static class NoteHistoryViewLogic
    {
        internal static NoteSnapshotCardState GetCardState(
            NoteSnapshot snapshot,
            IReadOnlyList<NoteSnapshot> snapshots)
        {
            // The list is newest first, and only its first snapshot counts as current: it holds the
            // note as it stands. An empty list has no current card, and the current card cannot be
            // clicked or restored.
            var isCurrent = snapshots.Count > 0
                && snapshots[0].Id == snapshot.Id;

            // The current card always gets the tertiary background, even when it was a manual
            // save; older cards are split by manual versus automatic save.
            var backgroundKey = isCurrent
                ? "BgTertiary"
                : snapshot.IsManualSave ? "ManualSaveBg" : "BgOverlay";

            return new NoteSnapshotCardState(
                IsCurrent: isCurrent,
                IsClickable: !isCurrent,
                BackgroundKey: backgroundKey);
        }

        internal static string GetDescriptionText(
            string? changeDescription,
            string autoSaveLabel)
        {
            // Only null falls back to the label; an empty description is shown as it is.
            return changeDescription ?? autoSaveLabel;
        }

        internal static string FormatSnapshotSize(long size)
        {
            // Example: 1536 bytes gives "(1.5 KB)"; invariant culture keeps the dot as the decimal
            // separator in every locale.
            return $"({(size / 1024.0).ToString("F1", CultureInfo.InvariantCulture)} KB)";
        }

        internal static NoteHistorySelectionResult ToggleSelection(
            int? currentSelectedId,
            int clickedSnapshotId)
        {
            // Clicking the selected card clears the selection and sets WasDeselected; with no
            // selection (null) the clicked card is selected.
            return currentSelectedId == clickedSnapshotId
                ? new NoteHistorySelectionResult(null, true)
                : new NoteHistorySelectionResult(clickedSnapshotId, false);
        }

        internal static int? GetPreviousSnapshotId(
            int snapshotId,
            IReadOnlyList<NoteSnapshot> snapshots)
        {
            var index = IndexOfSnapshot(snapshotId, snapshots);

            // Newest first means index + 1 is the next older snapshot; an unknown id or the oldest
            // entry gives null.
            return index < 0 || index + 1 >= snapshots.Count
                ? null
                : snapshots[index + 1].Id;
        }

        internal static bool IsCardActive(int selectedId, int snapshotId)
        {
            // A negative selectedId means nothing is selected, so no card is active.
            return selectedId >= 0 && selectedId == snapshotId;
        }

        private static int IndexOfSnapshot(
            int snapshotId,
            IReadOnlyList<NoteSnapshot> snapshots)
        {
            for (var index = 0; index < snapshots.Count; index++)
            {
                if (snapshots[index].Id == snapshotId)
                {
                    return index;
                }
            }

            return -1;
        }
    }
}
