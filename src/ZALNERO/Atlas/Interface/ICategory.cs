/*
 * A node of a category tree, linked upward through ParentCategory, carrying a WPF view, the view's
 * type, a drawing-brush image and a context id.
 */
namespace ZALNERO.Atlas.Interface
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// A category with its view.
    /// </summary>
    public interface ICategory
    {
        Type TypeOfView { get; set; }

        ICategory ParentCategory { get; set; }

        Guid Id { get; set; }

        string Name { get; set; }

        DrawingBrush Image { get; set; }

        Guid ContextId { get; set; }

        UserControl View { get; set; }
    }
}
