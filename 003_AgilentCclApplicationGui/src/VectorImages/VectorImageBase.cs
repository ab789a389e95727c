namespace Agilent.Ccl.Application.Gui.VectorImages
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Base class for parameterized vector image controls.
    /// </summary>
    public class VectorImageBase : Image
    {
        /// <summary>
        /// The default background <see cref="Color"/>.
        /// </summary>
        public static readonly Color DefaultBackgroundColor = Colors.Black;

        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="Background"/>.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(Brush), typeof(VectorImageBase),
            new PropertyMetadata(new SolidColorBrush(DefaultBackgroundColor)));

        /// <summary>
        /// Gets or sets the <see cref="Brush"/> used for the background of the element.
        /// </summary>
        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { this.SetValue(BackgroundProperty, value); }
        }

        /// <summary>
        /// Gets a string containing the name of the image.
        /// </summary>
        public string ImageName
        {
            get { return this.GetType().Name; }
        }

        /// <summary>
        /// Resets any settable colors in all DependencyProperties localy applied to the value
        /// or style defined colors.
        /// </summary>
        public virtual void ResetColors()
        {
            this.ClearValue(BackgroundProperty);
        }
    }
}
