namespace ZALNERO.Atlas.Interface
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Category
    /// </summary>
    /// <seealso cref="T:System.Object" />
    /// <seealso cref="T:ZALNERO.Atlas.Interface.ICategory" />
    public class Category : ICategory
    {
        /// <summary>
        /// The view
        /// </summary>
        private UserControl view;

        /// <summary>
        /// Initializes a new instance of the <see cref="Category" /> class.
        /// </summary>
        public Category()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Category" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="image">The image.</param>
        public Category(Guid id, string name, DrawingBrush image)
            : this(id, name, image, typeof(UserControl), Guid.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Category" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="image">The image.</param>
        /// <param name="typeOfView">The type of view.</param>
        public Category(Guid id, string name, DrawingBrush image, Type typeOfView)
            : this(id, name, image, typeOfView, Guid.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Category" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="image">The image.</param>
        /// <param name="typeOfView">The type of view.</param>
        /// <param name="contextId">The context identifier.</param>
        public Category(Guid id, string name, DrawingBrush image, Type typeOfView, Guid contextId)
        {
            // The shorter constructors delegate here with TypeOfView set to UserControl and
            // ContextId set to Guid.Empty. The parameterless constructor leaves TypeOfView null.
            this.Id = id;
            this.Name = name;
            this.Image = image;
            this.TypeOfView = typeOfView;
            this.ContextId = contextId;
        }

        #region Properties

        /// <summary>
        /// The Type of View. This value needs to be set prior to calling View.
        /// </summary>
        public Type TypeOfView { get; set; }

        /// <summary>
        /// Gets or sets the parent category.
        /// </summary>
        /// <value>The parent category.</value>
        public ICategory ParentCategory { get; set; }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the image.
        /// </summary>
        /// <value>The image.</value>
        public DrawingBrush Image { get; set; }

        /// <summary>
        /// Gets or sets the context identifier.
        /// </summary>
        /// <value>The context identifier.</value>
        public Guid ContextId { get; set; }

        /// <summary>
        /// Gets or sets the view.
        /// </summary>
        /// <value>The view.</value>
        public UserControl View
        {
            get
            {
                // The view is built on the first read and then reused. TypeOfView must be set
                // before that read and needs a public parameterless constructor. A null type makes
                // Activator throw, and a type that is not a UserControl fails the cast. Changing
                // TypeOfView later has no effect while a view is cached.
                return this.view ?? (this.view = (UserControl)Activator.CreateInstance(this.TypeOfView));
            }

            set
            {
                // Assigning null clears the cache, so the next read builds a fresh view from the
                // current TypeOfView.
                this.view = value;
            }
        }
        #endregion
    }
}
