namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using RestoreData.TreeBrowser.Controllers;

    #endregion

    /// <summary>
    /// Interaction logic for DirectorySelectorView.xaml
    /// </summary>
    public partial class DirectorySelectorView : UserControl
    {
        /// <summary>
        /// Gives the focus back to the tree; with true the selected node's panel is shown again.
        /// </summary>
        public static Action<bool> FocusDirectoryTreeCallback;

        public DirectorySelectorController Controller { get; set; }

        public DirectorySelectorView()
        {
            Controller = new DirectorySelectorController();
            DataContext = Controller;
            InitializeComponent();

            DirectoryTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(Controller.ItemExpanded));
            DirectoryTree.SelectedItemChanged += (s, e) => Controller.ItemSelected(s, e);
            FocusDirectoryTreeCallback = FocusDirectoryTree;

            // The progress panel goes below the views once the main window has built them.
            Loaded += (s, e) =>
            {
                if (DirectorySelectorController.mProgressControl.Parent == null)
                    MainWindow.Instance.gridProgressDock.Children.Add(DirectorySelectorController.mProgressControl);
            };
        }

        private void FocusDirectoryTree(bool showStatus)
        {
            DirectoryTree.Focus();
            if (showStatus && DirectorySelectorController.mSelectedTreeItem != null)
                DirectorySelectorController.ShowStatus(DirectorySelectorController.mSelectedTreeItem);
        }
    }
}
