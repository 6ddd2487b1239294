using System.Windows;
using System.Windows.Controls;
using BackupSettings.TreeBrowser.Controllers;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// The advanced exclusions of the reduce-transfer page: the full folder tree (the caller sets
    /// DirectorySelectorController.mFullTree). Checked items count through the controller's
    /// mDataSelectedCallback, so the page's totals and Next button follow the dialog.
    /// </summary>
    public partial class FolderList : Window
    {
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        private static FolderList mInst;

        /// <summary>
        /// Set after the dialog was shown: the next Inst builds a new window and tree.
        /// </summary>
        public static bool mReset;

        public DirectorySelectorController Controller { get; set; }

        public static FolderList Inst
        {
            get
            {
                if (mInst == null || mReset)
                {
                    mInst = new FolderList();
                    mReset = false;
                }
                return mInst;
            }
        }

        private FolderList()
        {
            Controller = new DirectorySelectorController();
            Controller.DataSource = Controller.mRootItemSaved;
            Controller.FontType = MainWindowBindingSettings.Instance.FontType;
            DataContext = Controller;

            InitializeComponent();
            Title = mMainWin.GetTitle();

            FolderTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(Controller.ItemExpanded));
            FolderTree.AddHandler(TreeView.SelectedItemChangedEvent, new RoutedEventHandler(Controller.ItemSelected));
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
