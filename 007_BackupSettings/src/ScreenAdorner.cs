/*
 * Dims the window with an overlay adorner that paints a brush over a fixed 840x600 area and draws
 * a text at its top-left corner. If an exclude element is set, the overlay is painted as four
 * bands around that element's bounds, leaving it uncovered. The bounds are computed in the
 * coordinates of ExcludeItemParent. The colour, border and text settings are dependency properties
 * with defaults, and the default colour comes from the skin resource map. ScreenAdorner itself
 * only contains LoadingAdorner.
 */
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BackupSettings
{
    public class ScreenAdorner
    {
        public ScreenAdorner()
        {
            ;
        }

        public class LoadingAdorner : Adorner
        {
            /// <summary>
            /// The default brush is parsed once, when the static fields initialise, from the string
            /// stored under ColorScreenAdorner. Later changes to the map do not change this
            /// default.
            /// </summary>
            public static readonly DependencyProperty ColorProperty
                       = DependencyProperty.Register("Color", typeof(Brush), typeof(LoadingAdorner),
                                                     new PropertyMetadata(
                                                         (Brush)(new BrushConverter())
                                                             .ConvertFromString(global::Shared.SkinSettingsAccess.resourceMap["ColorScreenAdorner"])));

            /// <summary>
            /// A zero-thickness pen, so by default the rectangles have no visible outline.
            /// </summary>
            public static readonly DependencyProperty BorderProperty
                      = DependencyProperty.Register("Border", typeof(Pen), typeof(LoadingAdorner),
                          new UIPropertyMetadata(new Pen(Brushes.Gray, 0)));

            /// <summary>
            /// When this is null, OnRender covers the whole 840x600 area. Otherwise it leaves a
            /// hole the size of this element.
            /// </summary>
            private UIElement mExcludeElement = null;
            public UIElement ExcludeItem
            {
                get { return mExcludeElement; }
                set { mExcludeElement = value; }
            }

            /// <summary>
            /// The hole's corner is computed relative to this element, so the hole lines up only
            /// where its origin matches the adorner's own origin.
            /// </summary>
            private UIElement mExcludeElementParent = null;
            public UIElement ExcludeItemParent
            {
                get { return mExcludeElementParent; }
                set { mExcludeElementParent = value; }
            }

            /// <summary>
            /// Turns on hit testing, so the painted areas take part in mouse hit tests.
            /// </summary>
            public LoadingAdorner(UIElement adornerElement) : base(adornerElement)
            {
                this.IsHitTestVisible = true;
            }

            public Brush Color
            {
                get
                {
                    return (Brush)this.GetValue(ColorProperty);
                }
                set
                {
                    this.SetValue(ColorProperty, value);
                }
            }

            public Pen Border
            {
                get
                {
                    return (Pen)this.GetValue(BorderProperty);
                }
                set
                {
                    this.SetValue(BorderProperty, value);
                }
            }

            /// <summary>
            /// The text defaults are empty text, black, size 10 and Verdana. With empty text,
            /// DrawText shows nothing.
            /// </summary>
            public static readonly DependencyProperty OverlayedTextProperty =
            DependencyProperty.Register("OverlayedText", typeof(string),
            typeof(LoadingAdorner), new UIPropertyMetadata(""));

            public static readonly DependencyProperty ForeGroundProperty =
            DependencyProperty.Register("ForeGround", typeof(Brush),
            typeof(LoadingAdorner), new UIPropertyMetadata(Brushes.Black));

            public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register("FontSize", typeof(double),
            typeof(LoadingAdorner), new UIPropertyMetadata(10.0));

            public static readonly DependencyProperty TypefaceProperty =
            DependencyProperty.Register("Typeface", typeof(Typeface),
            typeof(LoadingAdorner), new UIPropertyMetadata(new Typeface("Verdana")));

            /// <summary>
            /// The shared origin for the full overlay, the top band and the text.
            /// </summary>
            private static readonly Point startPoint = new Point(0, 0);

            public string OverlayedText
            {
                get
                {
                    return (string)this.GetValue(OverlayedTextProperty);
                }
                set
                {
                    this.SetValue(OverlayedTextProperty, value);
                }
            }

            public Brush ForeGround
            {
                get
                {
                    return (Brush)this.GetValue(ForeGroundProperty);
                }
                set
                {
                    this.SetValue(ForeGroundProperty, value);
                }
            }

            public double FontSize
            {
                get
                {
                    return (double)this.GetValue(FontSizeProperty);
                }
                set
                {
                    this.SetValue(FontSizeProperty, value);
                }
            }

            public Typeface Typeface
            {
                get
                {
                    return (Typeface)this.GetValue(TypefaceProperty);
                }
                set
                {
                    this.SetValue(TypefaceProperty, value);
                }
            }

            /// <summary>
            /// The text is formatted on each render with the current thread's UI culture and
            /// left-to-right flow.
            /// </summary>
            protected override void OnRender(DrawingContext drawingContext)
            {
                FormattedText f = new FormattedText(OverlayedText,
                Thread.CurrentThread.CurrentUICulture,
                FlowDirection.LeftToRight,
                Typeface,
                FontSize,
                ForeGround);

                if (mExcludeElement == null)
                {
                    drawingContext.DrawRectangle(
                                    Color,
                                    Border,
                                    new Rect(startPoint, new Point(840, 600)));
                }
                else
                {
                    Point topLeft = mExcludeElement.TranslatePoint(new Point(0, 0), mExcludeElementParent);

                    // ActualHeight and ActualWidth exist only on FrameworkElement, so an exclude
                    // item of another UIElement type throws InvalidCastException here.
                    double height = ((FrameworkElement)mExcludeElement).ActualHeight;
                    double width = ((FrameworkElement)mExcludeElement).ActualWidth;

                    // For example, an element at (100,200) that is 300 wide and 50 high gives
                    // these bands: top 0–840 by 0–200, bottom 0–840 by 250–600, left 0–100 by
                    // 200–250, right 400–840 by 200–250. This leaves 100–400 by 200–250 undimmed.
                    drawingContext.DrawRectangle(
                                    Color,
                                    Border,
                                    new Rect(startPoint, new Point(840, topLeft.Y)));

                    drawingContext.DrawRectangle(
                                    Color,
                                    Border,
                                    new Rect(new Point(0, topLeft.Y + height), new Point(840, 600)));

                    drawingContext.DrawRectangle(
                                    Color,
                                    Border,
                                    new Rect(new Point(0, topLeft.Y), new Point(topLeft.X, topLeft.Y + height)));

                    drawingContext.DrawRectangle(
                                    Color,
                                    Border,
                                    new Rect(new Point(topLeft.X + width, topLeft.Y), new Point(840, topLeft.Y + height)));
                }

                // Drawn last, so the text stays on top of the dimming rectangles.
                drawingContext.DrawText(f, startPoint);

                // The base rendering runs after the overlay has been drawn.
                base.OnRender(drawingContext);
            }
        }
    }
}
