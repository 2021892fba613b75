/*
 * Drives KanbanBoardView in a headless Avalonia session against a board built from the seeded
 * Software Feature profile. It checks the columns, moving cards forward through their DoD steps,
 * the card panel and the DoD editor dialog. The nested Board fixture creates the data folder,
 * project and board, loads the view, and reads cards again from the database each time, so
 * assertions see what was saved rather than stale objects. Column membership is read off the
 * logical tree, which ties the helpers to the view's layout.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Norrebex.Core.Models;
using Norrebex.Core.Services;
using Norrebex.UI;
using Norrebex.UI.Views;
using Task = Norrebex.Core.Models.Task;

namespace Norrebex.Tests.Kanban;

public sealed class KanbanBoardViewTests
{
    /// <summary>A board made from the seeded "Software Feature" profile (Backlog, Ready,
    /// In Progress, Review, Done), shown in the board view.</summary>
    private sealed class Board : IDisposable
    {
        public readonly TestData Data = new();
        public readonly KanbanProfileService Profiles;
        public readonly KanbanProfile Profile;
        public readonly KanbanBoardView View = new();
        public readonly int ProjectId;
        public readonly int BoardId;

        public Board()
        {
            // Profiles live on their own database connection, separate from the main one used for
            // tasks.
            Profiles = new KanbanProfileService(Data.Db.ProfilesConnection);
            Profile = Profiles.GetAll().Single(p => p.Name == "Software Feature");
            ProjectId = Data.Projects.CreateProject("📁", "Work");
            // The board is created from the profile, and the view loads that board task together
            // with both services.
            BoardId = Data.Projects.CreateKanbanBoard(ProjectId, null, "Features", null, Profile);
            View.Load(Data.Projects.GetTaskInProject(BoardId, ProjectId)!, Data.Projects, Profiles);
        }

        /// <summary>
        /// Reads the board again on every call, so a card shows its latest saved name, steps and
        /// status.
        /// </summary>
        public Task Card(string name) =>
            Data.Projects.GetTaskInProject(BoardId, ProjectId)!.Children.Single(c => c.Name == name);

        /// <summary>The stage title of the column that shows the card named <paramref name="name"/>.</summary>
        public string ColumnOf(string name)
        {
            var cardText = View.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == name);
            // The outermost Border around the card text is taken as the column, and its first
            // TextBlock as the column title.
            var column = cardText.GetLogicalAncestors().OfType<Border>().Last();
            return column.GetLogicalDescendants().OfType<TextBlock>().First().Text!;
        }

        /// <summary>
        /// Single makes the test fail if no card panel is shown or if more than one is.
        /// </summary>
        public KanbanCardPanel Panel => View.GetLogicalDescendants().OfType<KanbanCardPanel>().Single();

        public void Dispose() => Data.Dispose();
    }

    [AvaloniaFact]
    public void The_board_shows_its_stages_as_columns_and_a_new_card_lands_in_the_first()
    {
        using var board = new Board();
        board.View.AddCard("Login page");

        var texts = board.View.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // Every stage of the profile appears as a column title.
        Assert.All(board.Profile.Stages, stage => Assert.Contains(stage, texts));
        Assert.Contains("0 / 3", texts);
        Assert.Equal("Backlog", board.ColumnOf("Login page"));
        // A new card gets the profile's DoD steps, twelve for this profile.
        Assert.Equal(12, DodStep.ParseList(board.Card("Login page").DodStepsJson).Count);
    }

    [AvaloniaFact]
    public void Advancing_a_card_lists_the_pending_steps_and_the_approved_steps_move_it()
    {
        using var board = new Board();
        board.View.AddCard("Login page");
        var card = board.Card("Login page");

        var dialog = board.View.CreateAdvanceDialog(card, "Ready");
        Assert.NotNull(dialog);
        // Moving the card to Ready lists the three steps of that stage that are still pending.
        Assert.Equal(3, dialog.StepsStack.Children.Count);

        var steps = DodStep.ParseList(card.DodStepsJson);
        foreach (var step in steps.Where(s => s.Stage == "Ready"))
            step.State = DodStepState.Done;
        // Marking those steps done and saving moves the card to Ready and turns it green.
        board.View.SaveSteps(card.Id, steps);

        Assert.Equal("Ready", board.ColumnOf("Login page"));
        Assert.Equal(NorrebexStatus.Green, board.Card("Login page").Status);
    }

    [AvaloniaFact]
    public void A_selected_card_opens_its_panel_where_it_is_renamed_and_deleted()
    {
        using var board = new Board();
        board.View.AddCard("Login page");
        var selections = 0;
        board.View.CardSelectionChanged += (_, _) => selections++;

        board.View.SelectCard(board.Card("Login page").Id);
        var panel = board.Panel;
        Assert.Equal(12, panel.StepsStack.Children.Count);
        panel.CardTitle.Text = "Sign-in page";
        // The title is committed when it loses focus, so the lost-focus event is raised by hand.
        panel.CardTitle.RaiseEvent(new FocusChangedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal("Sign-in page", board.View.SelectedCard!.Name);

        board.View.DeleteSelectedCard();
        Assert.Empty(board.Data.Projects.GetTaskInProject(board.BoardId, board.ProjectId)!.Children);
        Assert.Null(board.View.SelectedCard);
        // One change comes from the select and one from the delete.
        Assert.Equal(2, selections);
    }

    [AvaloniaFact]
    public void A_title_being_typed_is_saved_when_another_card_is_selected()
    {
        using var board = new Board();
        board.View.AddCard("Login page");
        board.View.AddCard("Logout");
        var window = new Window { Content = board.View };
        window.Show();
        board.View.SelectCard(board.Card("Login page").Id);
        // The shown panel is laid out before its title can take focus.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Focus makes the title count as being typed, and the text is then set without losing
        // focus.
        board.Panel.CardTitle.Focus();
        Assert.True(board.Panel.CardTitle.IsFocused);
        board.Panel.CardTitle.Text = "Sign-in page";

        // Selecting another card must commit the focused title before the panel switches.
        board.View.SelectCard(board.Card("Logout").Id);
        // Closed before the data goes, so the shown panel stops following theme changes.
        window.Close();

        Assert.Contains(board.Data.Projects.GetTaskInProject(board.BoardId, board.ProjectId)!.Children,
            c => c.Name == "Sign-in page");
        // The same panel now shows the newly selected card.
        Assert.Equal("Logout", board.Panel.CardTitle.Text);
    }

    [AvaloniaFact]
    public void A_subtask_is_added_from_the_card_panel()
    {
        using var board = new Board();
        board.View.AddCard("Login page");
        board.View.SelectCard(board.Card("Login page").Id);

        var panel = board.Panel;
        panel.NewSubtaskBox.Text = "Password reset";
        // Raising the click event runs the button's handler without any layout or input.
        panel.AddSubtaskBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var subtask = Assert.Single(board.Card("Login page").Children);
        Assert.Equal(("Password reset", TaskType.Card), (subtask.Name, subtask.TaskType));
        // The new subtask also appears in the panel's list.
        Assert.Single(panel.SubtasksStack.Children);
    }

    [AvaloniaFact]
    public void The_dod_editor_shows_why_it_wont_save_an_unassigned_step_and_saves_a_repeated_column_once()
    {
        // Two stages, a limit of 3 on Doing, and one step assigned to Doing.
        var dialog = new KanbanDodEditorDialog("Edit", ["Todo", "Doing"], new() { ["Doing"] = 3 }, [new DodStepTemplate("Spec", "Doing")]);
        object? saved = null;
        dialog.OnComplete = result => saved = result;
        // Removing the step's column leaves the step unassigned.
        dialog.StagesStack.GetLogicalDescendants().OfType<Button>().Where(b => Equals(b.Content, "✕")).Last()
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        dialog.SaveBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A refused save never calls OnComplete and shows the unassigned-step error instead.
        Assert.Null(saved);
        Assert.True(dialog.ErrorBlock.IsVisible);
        Assert.Equal(Language.KanbanValidationUnassigned, dialog.ErrorBlock.Text);

        // A stage list that names Doing twice still saves a single limit entry for it.
        dialog = new KanbanDodEditorDialog("Edit", ["Doing", "Doing"], new() { ["Doing"] = 3 }, [new DodStepTemplate("Spec", "Doing")]);
        dialog.OnComplete = result => saved = result;
        dialog.SaveBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(new Dictionary<string, int> { ["Doing"] = 3 }, Assert.IsType<DodEditorResult>(saved).WipLimits);
    }

    [AvaloniaFact]
    public void An_edited_profile_reshapes_the_board_and_shapes_a_new_board()
    {
        using var board = new Board();
        var opened = new List<int>();
        board.View.NavigateToKanbanTask += (_, id) => opened.Add(id);

        // Adds a Shipped stage with a step of its own on top of the profile's existing stages and
        // steps.
        board.View.SaveProfile(new DodEditorResult([.. board.Profile.Stages, "Shipped"], null,
            [.. board.Profile.DodSteps, new DodStepTemplate("Announced", "Shipped")]));
        Assert.Contains(board.View.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Shipped");

        // The profile is read back from the service so the new board uses the saved edit, and
        // creating the board raises NavigateToKanbanTask with its id.
        board.View.CreateBoard(board.Profiles.GetById(board.Profile.Id)!, "Next features");
        var created = board.Data.Projects.GetTaskInProject(Assert.Single(opened), board.ProjectId)!;
        Assert.Equal((TaskType.Kanban, board.Profile.Id), (created.TaskType, created.KanbanProfileId));
        // The board keeps its own copy of the stages, and that copy includes the new one.
        Assert.Contains("Shipped", created.StagesSnapshot);
    }
}
