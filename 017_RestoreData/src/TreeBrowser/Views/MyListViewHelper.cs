/*
 * Exposes a read-only attached bool that is true only on the ListViewItem directly under the
 * mouse, not on items that merely contain it. On any mouse enter or leave of a ListViewItem,
 * OnMouseTransition clears the tracked item and raises UpdateOverItem from Mouse.DirectlyOver. The
 * event bubbles to the nearest ListViewItem, whose class handler records that item and stops the
 * event. The value itself comes from the coerce callback, so invalidating an item recomputes it
 * against _currentItem.
 */
namespace RestoreData.TreeBrowser.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public static class MyListViewHelper
    {
        #region Data Members...

        /// <summary>
        /// Shared by every ListView in the application, so at most one item at a time reads true.
        /// </summary>
        private static ListViewItem _currentItem = null;
        private static readonly DependencyPropertyKey IsMouseDirectlyOverItemKey;
        public static readonly DependencyProperty IsMouseDirectlyOverItemProperty;

        private static readonly RoutedEvent UpdateOverItemEvent;

        #endregion

        #region Behaviors...

        public static bool GetIsMouseDirectlyOverItem(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsMouseDirectlyOverItemProperty);
        }

        #endregion

        static MyListViewHelper()
        {
            // The null here is the change callback, so only the coerce callback decides the value.
            IsMouseDirectlyOverItemKey =
                DependencyProperty.RegisterAttachedReadOnly("IsMouseDirectlyOverItem", typeof(bool), typeof(MyListViewHelper),
                new FrameworkPropertyMetadata(null,
                    new CoerceValueCallback(CalculateIsMouseDirectlyOverItem)));

            IsMouseDirectlyOverItemProperty = IsMouseDirectlyOverItemKey.DependencyProperty;

            UpdateOverItemEvent = EventManager.RegisterRoutedEvent("UpdateOverItem", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(MyListViewHelper));

            // handledEventsToo is true, so enter and leave are seen even after another handler
            // marks them handled.
            EventManager.RegisterClassHandler(typeof(ListViewItem), UIElement.MouseEnterEvent,
                new MouseEventHandler(OnMouseTransition), true);
            EventManager.RegisterClassHandler(typeof(ListViewItem), UIElement.MouseLeaveEvent,
                new MouseEventHandler(OnMouseTransition), true);
            EventManager.RegisterClassHandler(typeof(ListViewItem), UpdateOverItemEvent,
                new RoutedEventHandler(OnUpdateOverItem));
        }

        private static object CalculateIsMouseDirectlyOverItem(DependencyObject item, object value)
        {
            return item == _currentItem;
        }

        /// <summary>
        /// Marking the event handled stops it at the innermost ListViewItem, so an outer item in a
        /// nested list is not recorded.
        /// </summary>
        static void OnUpdateOverItem(object sender, RoutedEventArgs args)
        {
            _currentItem = sender as ListViewItem;
            _currentItem.InvalidateProperty(IsMouseDirectlyOverItemProperty);
            args.Handled = true;
        }

        static void OnMouseTransition(object sender, MouseEventArgs args)
        {
            lock (IsMouseDirectlyOverItemProperty)
            {
                // The field is cleared before invalidating, so the old item's coercion now yields
                // false.
                if (_currentItem != null)
                {
                    ListViewItem lvi = _currentItem;
                    _currentItem = null;
                    lvi.InvalidateProperty(IsMouseDirectlyOverItemProperty);
                }
                // If the element under the mouse is not inside a ListViewItem, nothing handles the
                // event and _currentItem stays null.
                IInputElement mouseOver = Mouse.DirectlyOver;
                if (mouseOver != null)
                {
                    RoutedEventArgs routedEventArgs = new RoutedEventArgs(UpdateOverItemEvent);
                    mouseOver.RaiseEvent(routedEventArgs);
                }
            }
        }
    }
}
