/*
 * Shows the cloud selection results. The constructor fills the selected and remaining totals from
 * the shared exclusion scan and binds the caption to a flashing-caption object. UpdateDeviceInfo
 * copies the main window's current device details into the target fields each time it is called.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.DataAccess;
using BackupUtilities;

namespace BackupSettings
{
    public partial class CtrlCloudResults : UserControl
    {
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();
        private static BackupConfig mBackupConfig = BackupConfig.Instance;
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public CtrlCloudResults()
        {
            InitializeComponent();
            CloudCaption.DataContext = mFlashingTextBinding;

            tbCloudTotal.Text  = Shared.ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize();
            // The remaining total is source minus selected; for example, 500 GB of source with 120
            // GB selected shows 380 GB.
            tbSystemTotal.Text = (Shared.ScanningForDataExclusion.Inst.mSourceDataTotal - Shared.ScanningForDataExclusion.Inst.mSelectedTotal).ToFileSize();
        }

        public void UpdateDeviceInfo()
        {
            imgTarget.DataContext   = mMainWin.mDevice;
            tbModel.Text            = mMainWin.mDevice.DeviceModel;
            tbCapacity.Text         = mMainWin.mDevice.DeviceCapacityStr;
            tbUsedSpace.Text        = (mMainWin.mDevice.DeviceUsedSpace * 512).ToFileSize();
        }
    }
}
