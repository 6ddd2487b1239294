/*
 * Hosts the file list. The constructor creates a FileSelectorController and sets it as DataContext
 * before InitializeComponent, so bindings in the markup resolve against it from the start.
 */
namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System.Resources;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using BackupUtilities;
    using RestoreData.Resources;
    using RestoreData.TreeBrowser;
    using RestoreData.TreeBrowser.Commands;
    using RestoreData.TreeBrowser.Controllers;

    #endregion
    /// <summary>
    /// Interaction logic for FileSelectorView.xaml
    /// </summary>
    public partial class FileSelectorView : UserControl
    {
        public FileSelectorController Controller { get; set; }
        public FileSelectorView()
        {
            Controller = new FileSelectorController();
            DataContext = Controller;
            InitializeComponent();

            // PreviewMouseDown tunnels, so the controller sees a press in FileTree before the
            // elements inside it handle it.
            FileTree.AddHandler(ListView.PreviewMouseDownEvent, new RoutedEventHandler(Controller.MouseClick));
        }
    }
}
