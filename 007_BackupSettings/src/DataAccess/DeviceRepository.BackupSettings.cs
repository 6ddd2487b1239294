using System.Windows;
using System.Xml;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;
using Shared;

namespace BackupSettings.DataAccess
{
    /// <summary>
    /// The settings program's part of DeviceRepository.
    /// </summary>
    public partial class DeviceRepository
    {
        /// <summary>
        /// The device being made a rescue flash drive, empty when none.
        /// </summary>
        public string mFlashDeviceId = string.Empty;

        public DeviceRepository() : this(MainWindow.mAppLog)
        {
        }

        partial void OnNoDeviceList()
        {
            new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Errors_NoDeviceList, false).ShowDialog();
        }

        partial void OnNoDevicesConnected(bool noDevicesConnected)
        {
            // The device page does not exist yet while the main window is being built.
            CtrlBootTarget page = (Application.Current.MainWindow as MainWindow)?.mBootTargetPage;
            if (page != null)
            {
                page.NoDevicesConnected = noDevicesConnected;
            }
        }

        private partial bool IsCreateFlashDriveNow()
        {
            return MainWindow.ArgsIsCreateFlashDriveNow;
        }

        /// <summary>
        /// Records the size the VHDs may take on their host device (vhdhostcap in DeviceList.xml).
        /// </summary>
        public void SetVhdHostCapacity(string signature, ulong capacity)
        {
            using (new SingleGlobalInstance("DeviceList", 7000))
            {
                XmlDocument devList = new XmlDocument();
                devList.Load(Logging.GetDeviceListPath());
                foreach (XmlElement child in devList.DocumentElement.SelectNodes("device"))
                {
                    if (child["signature"].InnerText == signature)
                    {
                        child["vhdhostcap"].InnerText = "0x" + capacity.ToString("X16");
                    }
                }
                devList.Save(Logging.GetDeviceListPath());
            }

            if (mAllDeviceSigLookup.ContainsKey(signature))
            {
                mAllDeviceSigLookup[signature].VhdHostCapacity = capacity;
            }
            mAppLog.LogText("SetVhdHostCapacity: " + signature + "=" + capacity);
        }
    }
}
