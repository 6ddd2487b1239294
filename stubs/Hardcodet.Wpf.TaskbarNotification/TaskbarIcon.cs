// Stands in for the Hardcodet WPF NotifyIcon library (Hardcodet.Wpf.TaskbarNotification), which is
// not served on NuGet. Only what 004_BackupMonitor uses: TaskbarIcon with TrayLeftMouseDown,
// TrayRightMouseDown, IconSource, ToolTipText, IsTaskbarIconCreated, ShowBalloonTip, and
// BalloonIcon.Info. The tray icon itself is H.NotifyIcon.Wpf's TaskbarIcon, held inside and handed
// DataContext, Visibility, IconSource and ToolTipText.
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using H.NotifyIcon.Core;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info
    }

    public class TaskbarIcon : FrameworkElement
    {
        private readonly H.NotifyIcon.TaskbarIcon icon = new H.NotifyIcon.TaskbarIcon();

        public event RoutedEventHandler TrayLeftMouseDown;
        public event RoutedEventHandler TrayRightMouseDown;

        // Like the original, the icon is put in the tray as soon as the object is made, even when
        // it only sits in a resource dictionary. A failure leaves IsTaskbarIconCreated false.
        public TaskbarIcon()
        {
            icon.SetBinding(DataContextProperty, new Binding("DataContext") { Source = this });
            icon.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = this });
            icon.SetBinding(H.NotifyIcon.TaskbarIcon.IconSourceProperty, new Binding("IconSource") { Source = this });
            icon.SetBinding(H.NotifyIcon.TaskbarIcon.ToolTipTextProperty, new Binding("ToolTipText") { Source = this });
            icon.TrayLeftMouseDown += (s, e) => TrayLeftMouseDown?.Invoke(this, e);
            icon.TrayRightMouseDown += (s, e) => TrayRightMouseDown?.Invoke(this, e);
            try
            {
                icon.ForceCreate(false);
            }
            catch (Exception)
            {
            }
        }

        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(TaskbarIcon));
        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register("ToolTipText", typeof(string), typeof(TaskbarIcon));

        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        public string ToolTipText
        {
            get { return (string)GetValue(ToolTipTextProperty); }
            set { SetValue(ToolTipTextProperty, value); }
        }

        public bool IsTaskbarIconCreated
        {
            get { return icon.IsCreated; }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            icon.ShowNotification(title, message, NotificationIcon.Info);
        }
    }
}
