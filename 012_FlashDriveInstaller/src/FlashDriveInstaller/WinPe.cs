using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BackupUtilities;

namespace FlashDriveInstaller
{
    /// <summary>
    /// Gets Microsoft's Windows ADK and WinPE add-on, installs them and builds the WinPE files in
    /// WinPeFolder (its Media folder is what Logging.GetWinPeIsoPath gives this program). Each of
    /// the four steps drives one progress row of the install page.
    /// </summary>
    public class WinPe
    {
        // The folder Logging.GetWinPeIsoPath looks for "Media" in, on the Windows drive.
        public static string WinPeFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0] + @":\ZendeRex";

        const string AdkUrl = "https://go.microsoft.com/fwlink/?linkid=2196127";
        const string WinPeAddOnUrl = "https://go.microsoft.com/fwlink/?linkid=2196224";

        static string mAdkSetup = Path.Combine(Path.GetTempPath(), "adksetup.exe");
        static string mWinPeSetup = Path.Combine(Path.GetTempPath(), "adkwinpesetup.exe");
        static string mKitFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Windows Kits\10\Assessment and Deployment Kit";

        /// <summary>
        /// Blocks until the WinPE files are built; false when a step failed (it is logged).
        /// isAosUi is logged only: what the skin changed here is not known.
        /// </summary>
        public bool DownloadAdk(bool isAosUi)
        {
            MainWindow.mAppLog.LogText("DownloadAdk: Started, AOS=" + isAosUi);
            try
            {
                // A kit already installed is used as it is.
                if (!File.Exists(mKitFolder + @"\Windows Preinstallation Environment\copype.cmd"))
                {
                    if (!Download(AdkUrl, mAdkSetup, 1)
                        || !RunStep(mAdkSetup, "/quiet /norestart /ceip off /features OptionId.DeploymentTools", 2)
                        || !Download(WinPeAddOnUrl, mWinPeSetup, 3)
                        || !RunStep(mWinPeSetup, "/quiet /norestart /ceip off /features OptionId.WindowsPreinstallationEnvironment", 3))
                        return false;
                }

                // copype refuses a folder that exists already.
                if (Directory.Exists(WinPeFolder))
                    BackupUtil.DelTree(WinPeFolder);

                return RunStep(Environment.GetEnvironmentVariable("ComSpec"), "/c \"\"" + mKitFolder + "\\Deployment Tools\\DandISetEnv.bat\" && copype amd64 \"" + WinPeFolder + "\"\"", 4)
                    && Directory.Exists(WinPeFolder + @"\Media");
            }
            catch (Exception e)
            {
                MainWindow.mAppLog.LogError("DownloadAdk: Exception error=" + e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the WinPE add-on and then the kit with the setups downloaded for them.
        /// </summary>
        public void UninstallAdk()
        {
            try
            {
                foreach (string setup in new string[] { mWinPeSetup, mAdkSetup })
                {
                    if (File.Exists(setup))
                    {
                        Process process = Process.Start(setup, "/quiet /uninstall");
                        process.WaitForExit();
                        MainWindow.mAppLog.LogText("UninstallAdk: " + Path.GetFileName(setup) + " exit code=" + process.ExitCode);
                        File.Delete(setup);
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.mAppLog.LogError("UninstallAdk: Exception error=" + e.Message);
            }
        }

        bool Download(string url, string file, int stage)
        {
            DateTime start = DateTime.Now;
            using (WebClient client = new WebClient())
            {
                client.DownloadProgressChanged += (s, e) => ShowProgress(stage, e.ProgressPercentage, start);
                client.DownloadFileTaskAsync(new Uri(url), file).Wait();
            }
            MainWindow.mAppLog.LogText("DownloadAdk: Downloaded " + url + " to " + file);
            return true;
        }

        /// <summary>
        /// Runs a step whose progress is unknown: the row shows the time it takes. Exit code 3010
        /// (restart needed) counts as success.
        /// </summary>
        bool RunStep(string program, string arguments, int stage)
        {
            DateTime start = DateTime.Now;
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (Process process = Process.Start(info))
            {
                ShowProgress(stage, 0, start);
                while (!process.WaitForExit(1000))
                    ShowProgress(stage, -1, start);

                MainWindow.mAppLog.LogText("DownloadAdk: " + Path.GetFileName(program) + " " + arguments + " exit code=" + process.ExitCode);
                ShowProgress(stage, 100, start);
                return process.ExitCode == 0 || process.ExitCode == 3010;
            }
        }

        /// <summary>
        /// Sets progress row 1-4 of the install page; percent -1 shows a running bar.
        /// </summary>
        static void ShowProgress(int stage, int percent, DateTime start)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(delegate
            {
                CtrlInstall page = CtrlInstall.mMainWin.mInstallPage;
                ProgressBar bar = (ProgressBar)page.FindName("progStage" + stage);
                bar.IsIndeterminate = percent < 0;
                if (percent >= 0)
                {
                    bar.Value = percent;
                    ((TextBlock)page.FindName("tbPercent" + stage)).Text = percent + "%";
                }
                ((TextBlock)page.FindName("tbTimer" + stage)).Text = (DateTime.Now - start).ToString(@"mm\:ss");
            }));
        }
    }
}
