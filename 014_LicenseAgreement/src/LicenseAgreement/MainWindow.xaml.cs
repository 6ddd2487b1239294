/*
 * Runs the licence window in one of two modes, chosen by the command line. The agreement screen
 * loads Eula.rtf, and Accept clears the first-run flag and starts BackupSettings.exe. The
 * /ACTIVATETRIAL screen sends the typed key to the SOAP activation service and records a
 * successful activation in the licence database. The constructor picks the mode, and the button
 * handlers then share mArgumentList, mBackupConfig and mLog. Errors are logged, not raised, and
 * every path closes the window except a failed activation, which shows its message and stays open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using BackupUtilities;
using LicenseAgreement.TALDARENLicenseActivationService;
using Shared;
using SRLicDB1;

namespace LicenseAgreement
{
    /// <summary>
    /// Shows the licence agreement on first run, or with /ACTIVATETRIAL takes a licence key and
    /// activates it.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Encrypted connection strings of the licence databases (LicInfoTbl, Activated), and the
        /// vendor id the activation service knows; their values are not part of the sources.
        /// </summary>
        public static readonly string mCode1 = string.Empty;
        public static readonly string mCode2 = string.Empty;
        private static readonly string mVendorGuid = string.Empty;

        private BackupConfig mBackupConfig = BackupConfig.Instance;
        private Logging mLog = new Logging(Logging.LogFile.Activate);
        /// <summary>
        /// Arguments after the program path, joined with spaces: the switches /A and /B give "/A
        /// /B". The string serves both as the mode test and as what Accept passes on.
        /// </summary>
        private string mArgumentList = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));

        public MainWindow()
        {
            InitializeComponent();

            try
            {
                SkinSettingsAccess.ReadSettings();
                Title = SkinSettingsAccess.ProductName;
            }
            catch (Exception error)
            {
                mLog.LogError("MainWindow: skin settings error=" + error.Message);
            }

            // This is a case-sensitive substring test on the joined arguments. The activation view
            // returns before the agreement is loaded, so the text box stays empty in that mode.
            if (mArgumentList.IndexOf("/ACTIVATETRIAL") != -1)
            {
                rtbLicense.Visibility = Visibility.Collapsed;
                btnAccept.Visibility = Visibility.Collapsed;
                btnDecline.Visibility = Visibility.Collapsed;
                stackActivate.Visibility = Visibility.Visible;
                btnActivate.Visibility = Visibility.Visible;
                return;
            }

            string eulaFilePath = Logging.GetAppPath(true) + @"\Eula.rtf";
            // A missing or unreadable file is only logged; the window still opens and Accept still
            // works.
            try
            {
                using (FileStream fStream = new FileStream(eulaFilePath, FileMode.Open, FileAccess.Read))
                {
                    new TextRange(rtbLicense.Document.ContentStart, rtbLicense.Document.ContentEnd).Load(fStream, DataFormats.Rtf);
                }
            }
            catch (Exception error)
            {
                mLog.LogError("MainWindow: Eula file " + eulaFilePath + " error=" + error.Message);
            }
        }

        /// <summary>
        /// Ends the first-run state and goes on to the settings, passing on this program's switches.
        /// </summary>
        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is cleared before the launch, so it stays cleared even when starting
                // BackupSettings.exe throws.
                mBackupConfig.IsInstallationJustStarted = false;

                Process settingsProc = new Process();
                settingsProc.StartInfo.FileName = Logging.GetAppPath(false) + @"\BackupSettings.exe";
                // /LicenseOK comes first, followed by this program's own switches unchanged.
                settingsProc.StartInfo.Arguments = "/LicenseOK " + mArgumentList;
                settingsProc.StartInfo.WorkingDirectory = Logging.GetAppPath(false);
                settingsProc.Start();
            }
            catch (Exception error)
            {
                mLog.LogError("MainWindow: accept error=" + error.Message);
            }
            // This sits outside the try, so the window closes whether or not the launch succeeded.
            Close();
        }

        private void btnDecline_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            string message;
            if (ActivateKey(tbKey.Text.Trim(), out message))
            {
                Close();
                return;
            }
            tbStatus.Text = message;
        }

        /// <summary>
        /// The activation service must give a key for this machine and the brand's licence table
        /// must hold the serial; the activation is then recorded there and the service's key
        /// replaces the trial code.
        /// </summary>
        private bool ActivateKey(string key, out string message)
        {
            // This text is returned on every failure that has no service message, including a
            // failed database check and any exception.
            message = "The licence key could not be activated.";
            try
            {
                // The MAC address is the machine id both for the service and in the database
                // record written below.
                string machineId = mBackupConfig.mPublisherCode.MacAddress;
                ActivationSoapClient client = new ActivationSoapClient();
                Result result = client.Activate(new ActivateRequest { VendorGUID = mVendorGuid, MachineID = machineId, SecureKey = key }).ActivateResult;
                client.Close();
                // No key means the key was not activated; the service's message, when it has one,
                // replaces the default text.
                if (result == null || string.IsNullOrEmpty(result.Key))
                {
                    if (result != null && !string.IsNullOrEmpty(result.Message))
                    {
                        message = result.Message;
                    }
                    return false;
                }

                AddLicDB licDb = new AddLicDB();
                int count = 0;
                // count comes back through ref from the brand's table chosen by IsTaldarenUi. A
                // serial missing there fails with the default message, even after the service has
                // returned a key.
                if (!licDb.DoesRecordExist(key, ref count, SkinSettingsAccess.IsTaldarenUi))
                {
                    return false;
                }
                // The record stores the next count, so a count of 2 is written as 3.
                licDb.AddLicData(machineId, mBackupConfig.mPublisherCode.LicenseCode, key, count + 1, SkinSettingsAccess.IsTaldarenUi);
                // The service's key, not the typed one, becomes the stored code; MessageWindow
                // reads it back once this process exits.
                SoftwareTrial.AccessTrialCode = result.Key;
                return true;
            }
            catch (Exception error)
            {
                mLog.LogError("MainWindow: activation error=" + error.Message);
                return false;
            }
        }
    }
}
