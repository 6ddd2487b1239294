namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using RestoreData.TreeBrowser.Controllers;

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
