namespace ZALNERO.Atlas.Interface
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;

    /// <summary>
    /// Context class.
    /// </summary>
    /// <seealso cref="ZALNERO.Atlas.Interface.IContext" />
    public class Context : IContext, INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="Context" /> class.
        /// </summary>
        public Context()
        {
            // Instantiate the subcontext collection
            this.SubContexts = new ObservableCollection<IContext>();

            // Subscribe to collection event notification
            this.SubContexts.CollectionChanged += (sender, args) =>
            {
                // Notify property has changed
                this.OnPropertyChanged("SubContexts");
            };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Context" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="queryObjectType">Type of the query object.</param>
        /// <param name="subContexts">The sub contexts.</param>
        public Context(Guid id, string name, Type queryObjectType, ObservableCollection<IContext> subContexts)
            : this(id, name, queryObjectType, subContexts, (IEnumerable<Tuple<string, string>>)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Context" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="queryObjectType">Type of the query object.</param>
        /// <param name="subContexts">The sub contexts.</param>
        /// <param name="orderBy">The order by.</param>
        public Context(
            Guid id,
            string name,
            Type queryObjectType,
            ObservableCollection<IContext> subContexts,
            string orderBy)
            : this(id, name, queryObjectType, subContexts, new List<Tuple<string, string>> { new Tuple<string, string>(orderBy, "Descending") }, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Context" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="queryObjectType">Type of the query object.</param>
        /// <param name="subContexts">The sub contexts.</param>
        /// <param name="orderBy">The order by.</param>
        public Context(
            Guid id,
            string name,
            Type queryObjectType,
            ObservableCollection<IContext> subContexts,
            IEnumerable<Tuple<string, string>> orderBy)
            : this(id, name, queryObjectType, subContexts, orderBy, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Context" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="queryObjectType">Type of the query object.</param>
        /// <param name="subContexts">The sub contexts.</param>
        /// <param name="orderBy">The order by.</param>
        /// <param name="where">The where.</param>
        public Context(
            Guid id,
            string name,
            Type queryObjectType,
            ObservableCollection<IContext> subContexts,
            IEnumerable<Tuple<string, string>> orderBy,
            string where)
            : this(id, name, queryObjectType, subContexts, orderBy, where, DynamicContext.None)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Context" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="queryObjectType">Type of the query object.</param>
        /// <param name="subContexts">The sub contexts.</param>
        /// <param name="orderBy">The order by.</param>
        /// <param name="where">The where.</param>
        /// <param name="dynamicContext">The dynamic context.</param>
        public Context(
            Guid id,
            string name,
            Type queryObjectType,
            ObservableCollection<IContext> subContexts,
            IEnumerable<Tuple<string, string>> orderBy,
            string where,
            DynamicContext dynamicContext)
            : this()
        {
            // The parameterless constructor runs first, so SubContexts has already been created
            // and its CollectionChanged handler attached before these assignments.
            this.Id = id;
            this.Name = name;
            this.QueryObjectType = queryObjectType;
            // A null argument keeps the empty collection that this() created and hooked, so
            // SubContexts is never null after construction. A given collection is hooked here.
            if (subContexts != null)
            {
                this.SubContexts = subContexts;
                this.SubContexts.CollectionChanged += (sender, args) => this.OnPropertyChanged("SubContexts");
            }
            // A null argument becomes an empty list, so callers can enumerate OrderBy without a
            // null check. Each tuple holds a column name in Item1 and a direction in Item2. The
            // single-string overload passes "Descending" as the direction.
            this.OrderBy = orderBy ?? new List<Tuple<string, string>>();
            this.Where = where;
            // The overloads that take no dynamic context pass DynamicContext.None.
            this.DynamicContext = dynamicContext;

            // Set the node properties
            this.IsSelected = false;
            // These are plain auto-properties. Setting them, or any other property, raises no
            // PropertyChanged. Within this class, PropertyChanged is raised only by the
            // SubContexts collection handler, and always with the name "SubContexts".
            this.IsExpanded = false;
        }

        #region Properties

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the sub contexts.
        /// </summary>
        /// <value>
        /// The sub contexts.
        /// </value>
        public ObservableCollection<IContext> SubContexts { get; set; }

        /// <summary>
        /// Gets or sets the where.
        /// </summary>
        /// <value>
        /// The where.
        /// </value>
        public string Where { get; set; }

        /// <summary>
        /// Gets or sets the order by.
        /// </summary>
        /// <value>
        /// The order by.
        /// </value>
        public IEnumerable<Tuple<string, string>> OrderBy { get; set; }

        /// <summary>
        /// Gets or sets the dynamic context.
        /// </summary>
        /// <value>
        /// The dynamic context.
        /// </value>
        public DynamicContext DynamicContext { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is expanded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is expanded; otherwise, <c>false</c>.
        /// </value>
        public bool IsExpanded { get; set; }

        /// <summary>
        /// Gets or sets the search text.
        /// </summary>
        /// <value>
        /// The search text.
        /// </value>
        public string SearchText { get; set; }

        /// <summary>
        /// Gets or sets the type of the query object.
        /// </summary>
        /// <value>
        /// The type of the query object.
        /// </value>
        public Type QueryObjectType { get; set; }

        #endregion

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The delegate is copied to a local first. A subscriber that unsubscribes between the
            // null check and the call then cannot cause a NullReferenceException.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
