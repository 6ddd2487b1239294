namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using RestoreData.TreeBrowser.Controllers;
    using FolderViewModel = FolderBrowser.FolderViewModel;

    #endregion

    /// <summary>
    /// Interaction logic for TargetRootView.xaml: the drive list and the folder tree a restore
    /// goes to.
    /// </summary>
    public partial class TargetRootView : UserControl
    {
        public static TargetRootController Controller { get; set; }

        private readonly TargetSelectorController mSelector;

        public TargetRootView()
        {
            mSelector = new TargetSelectorController();
            Controller = new TargetRootController();
            DataContext = Controller;
            InitializeComponent();

            lbTargets.ItemsSource = mSelector.mRestoreTargets;
            // The selector rebuilds its list when a device comes or goes.
            mSelector.DeviceConnectedRoutine += () => lbTargets.ItemsSource = mSelector.mRestoreTargets;

            TargetTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(Controller.ItemExpanded));
            TargetTree.SelectedItemChanged += (s, e) => Controller.ItemSelected(s, e);
            Controller.mCreateFolderCallback = CreateFolder;
            Controller.mExpandTargetPathCallback = ExpandTargetPath;
            Controller.mEnableSystemPane = EnableSystemPane;

            // A new drive's tree selects its root, so the drive is the target until a folder is
            // picked (TargetRootController.ItemSelected sets TargetPath). The network root is no
            // target and is left to be expanded.
            TargetTree.ItemContainerGenerator.StatusChanged += (s, e) =>
            {
                if (TargetTree.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated && TargetTree.Items.Count > 0 &&
                    (TargetTree.Items[0] as TargetDisplayItem)?.NodeType == FolderViewModel.BrowserNodeType.LogicalDrive)
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    {
                        TreeViewItem root = TargetTree.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                        if (root != null)
                            root.IsSelected = true;
                    }));
            };
        }

        /// <summary>
        /// Selects the folders of the target path from the drive root down; each selection expands
        /// its folder, and the last one becomes the target path.
        /// </summary>
        private void ExpandTargetPath(string target, int tabCount)
        {
            ItemsControl parent = TargetTree;
            TreeViewItem node;
            do
            {
                parent.UpdateLayout();
                node = null;
                foreach (DirectoryDisplayItem item in parent.Items)
                {
                    string path = item.Path == null ? null : item.Path.TrimEnd('\\');
                    if (path != null && (target.Equals(path, StringComparison.OrdinalIgnoreCase) || target.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)))
                        node = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                }

                if (node != null)
                {
                    node.IsSelected = true;
                    parent = node;
                }
            }
            while (node != null);
        }

        /// <summary>
        /// A system location as the target shows its path in the warning colour.
        /// </summary>
        private void EnableSystemPane(bool enable)
        {
            tbTargetPath.Foreground = enable ? Brushes.Maroon : SystemColors.ControlTextBrush;
        }

        /// <summary>
        /// Asks for the new folder's name under the selected folder.
        /// </summary>
        private void CreateFolder(TargetDisplayItem tdi)
        {
            if (tdi == null)
                return;

            tbNewFolder.Text = "New Folder";
            tbNewFolder.Visibility = Visibility.Visible;
            tbNewFolder.Focus();
            tbNewFolder.SelectAll();
        }

        private void tbNewFolder_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Escape)
                return;

            tbNewFolder.Visibility = Visibility.Collapsed;
            if (e.Key == Key.Enter && tbNewFolder.Text.Trim() != string.Empty)
                Mediator.NotifyColleagues("createTargetRootFolder", tbNewFolder.Text.Trim());
        }
    }
}
