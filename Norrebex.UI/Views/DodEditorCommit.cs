/*
 * Immutable value pairing a commit error with an optional editor result.
 */
using Norrebex.Core.Models;

namespace Norrebex.UI.Views;

/// <summary>
/// Nothing here ties a null Result to any particular Error value.
/// </summary>
internal readonly record struct DodEditorCommit(
    DodEditorCommitError Error,
    DodEditorResult? Result);
