namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;

    #endregion

    /// <remarks>
    /// A GridViewColumn whose width remains fixed
    /// across all ListView rows.
    /// </remarks>
    public class FixedWidthColumn : GridViewColumn
    {
        // The FixedWidth property here shadows the base
        // class' Width property
        public static readonly DependencyProperty
            FixedWidthProperty = DependencyProperty.Register(
                "FixedWidth", typeof(double), typeof(FixedWidthColumn),
                new FrameworkPropertyMetadata(double.NaN, OnFixedWidthChanged));

        /// <summary>
        /// Coercing Width against FixedWidth means any width set by the user or a layout pass snaps
        /// back.
        /// </summary>
        static FixedWidthColumn()
        {
            // Override the base class' Width property
            // so that we can coerce its value based on
            // the current value of the FixedWidth property
            WidthProperty.OverrideMetadata(typeof(FixedWidthColumn),
                new FrameworkPropertyMetadata(null, OnCoerceWidth));
        }

        // Always use the FixedWidth value as the Width
        static object OnCoerceWidth(DependencyObject o, object baseValue)
        {
            // A non-FixedWidthColumn gets width 0. The default FixedWidth of NaN leaves the column
            // auto-sized.
            FixedWidthColumn col = o as FixedWidthColumn;
            if (col != null)
                return col.FixedWidth;
            else
                return 0.0;
        }

        public double FixedWidth
        {
            get { return (double)GetValue(FixedWidthProperty); }
            set { SetValue(FixedWidthProperty, value); }
        }

        static void OnFixedWidthChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e)
        {
            // Re-runs the Width coercion so a new FixedWidth takes effect at once.
            FixedWidthColumn col = o as FixedWidthColumn;
            if (col != null)
                col.CoerceValue(WidthProperty);
        }
    }
}
