/*
 * A node of a context tree. Its children sit in an observable collection, so bound WPF views
 * follow changes. Each node also carries a Where text, sort pairs, a query type, and selection,
 * expansion and search state.
 */
namespace ZALNERO.Atlas.Interface
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// A node of the context tree.
    /// </summary>
    public interface IContext
    {
        Guid Id { get; set; }

        string Name { get; set; }

        ObservableCollection<IContext> SubContexts { get; set; }

        string Where { get; set; }

        IEnumerable<Tuple<string, string>> OrderBy { get; set; }

        DynamicContext DynamicContext { get; set; }

        bool IsSelected { get; set; }

        bool IsExpanded { get; set; }

        string SearchText { get; set; }

        Type QueryObjectType { get; set; }
    }
}
