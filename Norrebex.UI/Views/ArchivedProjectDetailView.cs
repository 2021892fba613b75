/*
 * Builds the whole view once in the constructor: a scrollable vertical panel holding an optional
 * branch-origin link, the archive date, the description, and a row of restore, export and delete
 * buttons. Each button passes the project's Id to a command on the view model or a helper on the
 * window. Delete asks for confirmation first. The shown controls are filled from the project as it
 * was when the view was created and are not refreshed afterwards.
 */
using System;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.UI.ViewModels;

namespace Norrebex.UI.Views;

/// <summary>
/// Read-only detail view for an archived project with restore, export and delete actions.
/// </summary>
internal sealed class ArchivedProjectDetailView : UserControl
{
    internal ArchivedProjectDetailView(Project project, MainViewModel vm,
        MainWindow win)
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(24, 20, 24, 24), Spacing = 12 };

        // When GetOrigin returns null there is no origin, and the link is left out.
        var origin = App.ProjectService.Branches.GetOrigin(project.Id);
        if (origin != null)
        {
            panel.Children.Add(BranchOriginLink.Create(origin, win.OpenLinkedProject,
                new Avalonia.Thickness(0, 2)));
        }

        // The date is converted to local time and shown to the minute; a project with no archive
        // date shows no date line.
        if (project.ArchivedDate.HasValue)
            panel.Children.Add(new TextBlock
            {
                Text = Language.ArchivedOn(
                    project.ArchivedDate.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")),
                FontSize = 13, Foreground = AppTheme.Brush("FgSecondary"),
            });

        // A null or empty description adds nothing, so the button row comes straight after the
        // date.
        if (!string.IsNullOrEmpty(project.Description))
            panel.Children.Add(new TextBlock
            {
                Text = project.Description, FontSize = 14,
                Foreground = AppTheme.Brush("NorrebexWhiteDot"), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });

        var restoreBtn = new Button
        {
            Content = Language.BtnRestore, Background = AppTheme.Brush("BtnPositive"),
            Foreground = AppTheme.Brush("BtnPositiveFg"), BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(4), Padding = new Avalonia.Thickness(16, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Restore passes only the Id and runs without asking for confirmation.
        restoreBtn.Click += (_, _) => { vm.RestoreProjectCommand.Execute(project.Id); };

        var deleteBtn = new Button
        {
            Content = Language.DeleteProject, Background = AppTheme.Brush("BtnDanger"),
            Foreground = AppTheme.Brush("FgPrimary"), BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(4), Padding = new Avalonia.Thickness(16, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        deleteBtn.Click += async (_, _) =>
        {
            // If the user declines, the handler returns before the command runs, so nothing is
            // deleted.
            if (!await win.Confirm(Language.DeleteProject,
                $"{Language.ConfirmDelete} \"{project.Name}\"?", Language.BtnDelete))
                return;
            vm.DeleteArchivedProjectCommand.Execute(project.Id);
        };

        var exportBtn = new Button
        {
            Content = Language.ExportProject, Background = AppTheme.Brush("ButtonBg"),
            Foreground = AppTheme.Brush("FgPrimary"), BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(4), Padding = new Avalonia.Thickness(16, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        exportBtn.Click += async (_, _) =>
            await win.ExportProjectAsync(project.Id, project.Name, isArchived: true);

        // The order in which buttons are added sets their left-to-right order: restore, export,
        // delete.
        var btnRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        btnRow.Children.Add(restoreBtn);
        btnRow.Children.Add(exportBtn);
        btnRow.Children.Add(deleteBtn);
        panel.Children.Add(btnRow);

        // The ScrollViewer lets a long, wrapped description scroll instead of being clipped.
        Content = new ScrollViewer { Content = panel };
    }
}
