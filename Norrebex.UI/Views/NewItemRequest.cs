namespace Norrebex.UI.Views;

/// <summary>
/// The task the new item goes under, as the popover names it.
/// </summary>
internal sealed record NewItemParent(int Id, string Name);

/// <summary>
/// What the new-item popover asks to create: a kind, its name and description, the parent it
/// goes under (null = at the end of the list) and, for a board, its profile.
/// </summary>
internal sealed record NewItemRequest(NewItemKind Kind, string Name, string? Description, int? ParentId, int? ProfileId);
