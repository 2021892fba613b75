using System.Collections.ObjectModel;

namespace Norrebex.UI.Views;

/// <summary>
/// A read-only view over a list the caller built, so a record can hand it out without the list
/// being changed through it.
/// </summary>
internal sealed class ReadOnlyListView<T>(IList<T> items) : ReadOnlyCollection<T>(items);
