using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// The new-item form's rules, kept apart from the popover so they test without a view: the
/// header per kind, which parts show, which profile is chosen and when Create may run.
/// </summary>
internal static class NewItemLogic
{
    internal static string Title(NewItemKind kind) => kind switch
    {
        NewItemKind.TodoList => Language.NewItemTitleTodo,
        NewItemKind.Kanban => Language.NewItemTitleKanban,
        _ => Language.NewItemTitleTask,
    };

    /// <summary>Only a board is shaped by a profile.</summary>
    internal static bool ShowsProfiles(NewItemKind kind) => kind == NewItemKind.Kanban;

    /// <summary>
    /// "Under the parent" is offered whenever the form was opened against a parent: every kind
    /// (task, to-do list, board) can be created as a child, so the kind never takes it away. The
    /// host passes no parent where children can't go (a board or a card).
    /// </summary>
    internal static bool OffersUnder(NewItemKind kind, NewItemParent? parent) => parent is not null;

    /// <summary>
    /// The wanted profile when it still exists, else the first one; null when there are none.
    /// </summary>
    internal static int? SelectProfile(IReadOnlyList<KanbanProfile> profiles, int? wanted) =>
        profiles.Any(p => p.Id == wanted) ? wanted : profiles.FirstOrDefault()?.Id;

    /// <summary>The profile's stages as one line, in board order.</summary>
    internal static string StagesLine(KanbanProfile profile) => string.Join(" → ", profile.Stages);

    /// <summary>A name is needed, and a board also needs a profile.</summary>
    internal static bool CanCreate(NewItemKind kind, string? name, int? profileId) =>
        DialogInputLogic.NormalizeRequiredText(name) is not null
        && (!ShowsProfiles(kind) || profileId is not null);

    /// <summary>
    /// The request the form stands for, or null while it can't be created. The parent is kept
    /// only when "under" is chosen and offered; the profile only for a board.
    /// </summary>
    internal static NewItemRequest? BuildRequest(NewItemKind kind, string? name, string? description,
        bool under, NewItemParent? parent, int? profileId)
    {
        if (!CanCreate(kind, name, profileId))
            return null;
        int? parentId = under && OffersUnder(kind, parent) ? parent!.Id : null;
        return new NewItemRequest(kind, DialogInputLogic.NormalizeRequiredText(name)!,
            DialogInputLogic.NormalizeOptionalText(description), parentId,
            ShowsProfiles(kind) ? profileId : null);
    }
}
