namespace Agilent.Ccl.Application.Gui.Extensions
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Extension methods for <see cref="UIElement"/> and its derived classes.
    /// </summary>
    public static class WpfExtensions
    {
        /// <summary>
        /// Gets the collection of child elements  in a <see cref="Grid"/> for the row and column specified.
        /// </summary>
        /// <typeparam name="TElement">The type of the element.</typeparam>
        /// <param name="grid">The grid.</param>
        /// <param name="row">The row.</param>
        /// <param name="column">The column.</param>
        /// <returns>All of the child elements that have the specified row and column that are also of the specified type.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="grid"/> is <see langword="null"/></exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "CodeAnalysis doesn't fully get Code Contracts yet.")]
        public static Collection<TElement> GetElements<TElement>(this Grid grid, int row, int column) where TElement : UIElement
        {
            if (grid == null)
            {
                throw new ArgumentNullException("grid");
            }

            if (grid.Children == null)
            {
                throw new ArgumentException("grid.Childrenn is null");
            }

            if (row < 0 || row >= grid.RowDefinitions.Count)
            {
                throw new ArgumentOutOfRangeException("row", row, "Must be >= 0 and < " + grid.RowDefinitions.Count);
            }

            if (column < 0 || column >= grid.ColumnDefinitions.Count)
            {
                throw new ArgumentOutOfRangeException("column", column, "Must be >= 0 and < " + grid.ColumnDefinitions.Count);
            }

            var elements = from UIElement element in grid.Children
                           where element is TElement && Grid.GetRow(element) == row && Grid.GetColumn(element) == column
                           select element as TElement;
            return new Collection<TElement>(elements.ToList());
        }
    }
}
