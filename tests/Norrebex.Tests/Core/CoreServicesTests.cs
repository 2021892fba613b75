/*
 * Exercises Core services directly on data made through TestData's project service. It covers
 * search across the main and archive databases, the kanban stage and light derived from DoD steps,
 * status episodes recorded on status changes, and note snapshot retention. Each test builds its
 * own TestData and disposes it at the end.
 */
using Norrebex.Core.Models;
using Norrebex.Core.Services;

namespace Norrebex.Tests.Core;

/// <summary>The existing Core services, run on rows ProjectService writes.</summary>
public sealed class CoreServicesTests
{
    [Fact]
    public void Search_finds_a_task_in_main_and_a_project_in_the_archive()
    {
        using var data = new TestData();
        var projects = data.Projects;
        // The search gets both connections, and finding the archived project below shows that it
        // reads the archive database as well.
        var search = new SearchService(data.Db.MainConnection, data.Db.ArchiveConnection, projects);
        var active = projects.CreateProject("📁", "Active", null);
        // The name carries an accent and a capital, but the query "zebra" must still find it, so
        // matching ignores both.
        var task = projects.CreateTask(active, "Plan the Zébra launch");
        // This project has to match through its description, since its name does not contain the
        // query.
        var archived = projects.CreateProject("📦", "Old", "about zebras");
        projects.ArchiveProject(archived);

        var hits = search.Search("zebra").ToList();

        Assert.Contains(hits, h => h.EntityType == "task" && h.EntityId == task && h.ProjectId == active && !h.IsArchived);
        Assert.Contains(hits, h => h.EntityType == "project" && h.EntityId == archived && h.IsArchived);
    }

    [Fact]
    public void A_cards_stage_and_light_follow_its_dod_steps()
    {
        string[] stages = ["To do", "Doing", "Done"];
        // Step i points at stages[i + 1], so the first step belongs to "Doing" and the second to
        // "Done".
        List<DodStep> Steps(params DodStepState[] states) =>
            states.Select((s, i) => new DodStep { Label = $"s{i}", Stage = stages[i + 1], State = s }).ToList();

        // Two undone steps leave the card in the first stage. One done and one blocked stop it at
        // Doing, the done step's stage, and turn it orange. Done plus canceled reaches Done and
        // green, so a canceled step counts as finished.
        Assert.Equal(("To do", NorrebexStatus.White),
            (KanbanStageDeriver.DeriveStage(stages, Steps(DodStepState.Undone, DodStepState.Undone)), KanbanStageDeriver.DeriveStatus(Steps(DodStepState.Undone))));
        Assert.Equal(("Doing", NorrebexStatus.Orange),
            (KanbanStageDeriver.DeriveStage(stages, Steps(DodStepState.Done, DodStepState.Blocked)), KanbanStageDeriver.DeriveStatus(Steps(DodStepState.Done, DodStepState.Blocked))));
        Assert.Equal(("Done", NorrebexStatus.Green),
            (KanbanStageDeriver.DeriveStage(stages, Steps(DodStepState.Done, DodStepState.Canceled)), KanbanStageDeriver.DeriveStatus(Steps(DodStepState.Done, DodStepState.Canceled))));
    }

    [Fact]
    public void Turning_orange_or_red_opens_a_status_episode_that_the_next_change_closes()
    {
        using var data = new TestData();
        var projects = data.Projects;
        var projectId = projects.CreateProject("📁", "P", null);
        var task = projects.CreateTask(projectId, "T");

        projects.UpdateTask(task, "T", null, NorrebexStatus.Orange);
        var open = projects.StatusHistory.GetOpenEpisode(task)!;
        // Saved with surrounding spaces, this value must read back trimmed in the assert below.
        projects.StatusHistory.SaveFields(open.Id, new Dictionary<string, string> { [StatusEpisodeFields.WaitingFor] = " review " });
        // Any following status change closes the open episode, here the change to Green.
        projects.UpdateTask(task, "T", null, NorrebexStatus.Green);

        Assert.Null(projects.StatusHistory.GetOpenEpisode(task));
        var episode = Assert.Single(projects.StatusHistory.GetEpisodes(task));
        Assert.Equal((NorrebexStatus.Orange, "review", false), (episode.Status, episode.Field(StatusEpisodeFields.WaitingFor), episode.IsOpen));
        // The change log keeps both transitions in order, each read by the status it went to.
        Assert.Equal([NorrebexStatus.Orange, NorrebexStatus.Green], projects.StatusHistory.GetChanges(task).Select(c => c.To));
    }

    [Fact]
    public void Note_snapshots_are_saved_pruned_by_the_retention_policy_and_read_back()
    {
        using var data = new TestData();
        var settings = data.Settings.Load();
        // No hot window and a single recent snapshot make pruning start with the second-newest
        // save.
        settings.RetentionHotHours = 0;
        settings.RetentionRecentCount = 1;
        data.Settings.Save(settings);

        foreach (var text in new[] { "<p>one</p>", "<p>two</p>", "<p>two</p>", "<p>three</p>" })
            data.History.SaveSnapshot("task", 5, text, isManualSave: false);

        // The repeat of "two" is skipped; "one" is pruned, since "two" is the newest of that day
        // outside the single recent snapshot.
        var kept = data.History.GetSnapshots("task", 5).ToList();
        Assert.Equal(2, kept.Count);
        Assert.Equal("<p>three</p>", data.History.GetSnapshotContent(kept[0].Id));
        // Snapshots come back newest first, and each one links to the snapshot before it.
        Assert.Equal(kept[1].Id, kept[0].PreviousSnapshotId);
    }
}
