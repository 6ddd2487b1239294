/*
 * Supplies the flash drive installer's answers to DeviceRepository's partial hooks: it lets
 * disconnected devices be listed, shows a popup when there is no device list, passes the
 * no-devices state to the boot target page and reports the create-now flag held by MainWindow.
 */
using System.Windows;
using FlashDriveInstaller;
using FlashDriveInstaller.Dialogs;
using FlashDriveInstaller.Resources;
using Shared;

namespace BackupSettings.DataAccess
{
    /// <summary>
    /// The flash drive installer's part of DeviceRepository.
    /// </summary>
    public partial class DeviceRepository
    {
        /// <summary>
        /// Set when the repository is built; if the main window is not a MainWindow it is null and
        /// OnNoDevicesConnected fails.
        /// </summary>
        public MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        partial void OnLoadDevices(ref bool allowDisconnected)
        {
            allowDisconnected = true; // always show all devices for making a source
        }

        partial void OnNoDeviceList()
        {
            var popupDialog = new PopupDialog(SkinSettingsAccess.ProductName, FlashStrings.Errors_NoDeviceList, false);
            // With yesNo false only OK is shown, and ShowDialog blocks until it is pressed.
            popupDialog.ShowDialog();
        }

        partial void OnNoDevicesConnected(bool noDevicesConnected)
        {
            mMainWin.mBootTargetPage.NoDevicesConnected = noDevicesConnected;
        }

        private partial bool IsCreateFlashDriveNow()
        {
            return MainWindow.ArgsIsCreateFlashDriveNow;
        }
    }
}
