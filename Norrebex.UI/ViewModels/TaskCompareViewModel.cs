/*
 * Builds fixed per-task column data for the Compare window and collects the columns in an
 * observable collection for binding. Each column copies scalar task fields once at construction.
 * It gets its status from TaskRollup and hands notes and attachments to TaskCompareLogic.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Norrebex.Core.Models;
using Norrebex.Core.Services;

namespace Norrebex.UI.ViewModels
{
    /// <summary>
    /// Represents a single task in the Compare window comparison.
    /// </summary>
    public sealed class TaskCompareColumnViewModel
    {
        public int TaskId { get; }
        public int ProjectId { get; }
        public string Name { get; }
        public string Description { get; }
        public NorrebexStatus Status { get; }
        public DateTime LastUpdate { get; }
        public string? NotesHtml { get; }
        public bool HasChildren { get; }
        public IReadOnlyList<Attachment> Attachments { get; }

        public TaskCompareColumnViewModel(Core.Models.Task task)
        {
            TaskId = task.Id;
            ProjectId = task.ProjectId;
            Name = task.Name;
            Description = task.Description;
            // Status comes from TaskRollup.RollupTask rather than being copied straight from the
            // task.
            Status = TaskRollup.RollupTask(task);
            LastUpdate = task.LastUpdate;
            // The notes are kept as sanitized HTML, and the property is declared nullable.
            NotesHtml = Views.TaskCompareLogic.ExtractSanitizedNotesHtml(task.Notes);
            // Only whether children exist is recorded, not the children themselves.
            HasChildren = task.Children.Count > 0;
            Attachments = Views.TaskCompareLogic.BuildAttachmentSummaries(task.Attachments);
        }
    }

    /// <summary>
    /// Root view model for the Compare window.
    /// </summary>
    public sealed class TaskCompareViewModel
    {
        public ObservableCollection<TaskCompareColumnViewModel> Columns { get; }

        public TaskCompareViewModel(IEnumerable<TaskCompareColumnViewModel> columns)
        {
            // The columns are copied into a new collection once, so later changes to the source
            // sequence do not show here.
            Columns = new ObservableCollection<TaskCompareColumnViewModel>(columns);
        }
    }
}
