using System;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Dialogs;
using BackupSettings.TreeBrowser.Controllers;
using FolderViewModel = FolderBrowser.FolderViewModel;

namespace BackupSettings.TreeBrowser.Views
{
    /// <summary>
    /// One tab of the job browser: the source tree, the target drives and the target folder tree.
    /// It is built right after its JobTargetItem added a mediator table, so its three controllers
    /// register in that tab's table.
    /// </summary>
    public partial class BackupItemsView : UserControl
    {
        private readonly DirectorySelectorController mSource;
        private readonly TargetSelectorController mSelector;
        private readonly TargetRootController mTarget;

        public BackupItemsView()
        {
            mSource = new DirectorySelectorController();
            mSelector = new TargetSelectorController();
            mTarget = new TargetRootController();
            InitializeComponent();

            DirectoryTree.DataContext = mSource;
            DirectoryTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(mSource.ItemExpanded));

            lbTargets.ItemsSource = mSelector.mBackupTargets;
            // The selector rebuilds its list when a device comes or goes.
            mSelector.DeviceConnectedRoutine += () => lbTargets.ItemsSource = mSelector.mBackupTargets;

            gridTarget.DataContext = mTarget;
            TargetTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(mTarget.ItemExpanded));
            TargetTree.AddHandler(TreeView.SelectedItemChangedEvent, new RoutedEventHandler(mTarget.ItemSelected));
            mTarget.mExpandTargetPathCallback = ExpandTargetPath;
        }

        /// <summary>
        /// OK and Backup wait until a source is checked in one of the tabs.
        /// </summary>
        private void SourceItem_Click(object sender, RoutedEventArgs e)
        {
            BackupJobBrowser.IsSourceItemsChecked = Mediator.mMasterList.Exists(m => m["getSourceItems"][0].GetSourceTreeItems().Count > 0);
        }

        /// <summary>
        /// Opens the target tree down to the given folder and marks it IsRootLevel, so it is the
        /// selected folder and the path GetTargetTreePath returns. The tree is the one the drive
        /// of the path has just built.
        /// </summary>
        private void ExpandTargetPath(string target, int tabCount)
        {
            if (mTarget.mRootItem == null)
            {
                return;
            }

            string path = target.TrimEnd('\\');
            TargetDisplayItem item = null;
            TargetDisplayItem next = mTarget.mRootItem[0];
            while (next != null)
            {
                item = next;
                next = null;
                if (item.NodeType == FolderViewModel.BrowserNodeType.NetworkServer)
                    mTarget.LoadNetworkShares(item);
                else
                    mTarget.ExpandFolder(item);

                foreach (DirectoryDisplayItem child in item.ChildItems)
                {
                    string childPath = child.Path?.TrimEnd('\\');
                    if (childPath != null && (string.Equals(childPath, path, StringComparison.OrdinalIgnoreCase) ||
                        path.StartsWith(childPath + "\\", StringComparison.OrdinalIgnoreCase)))
                    {
                        next = child as TargetDisplayItem;
                        break;
                    }
                }

                if (next != null)
                {
                    item.IsExpanded = true;
                    item.IsRootLevel = false;
                }
            }
            item.IsRootLevel = true;
        }
    }
}
