/*
 * Backs a WPF page where the user picks between a hard-disk system backup and a VHD backup, then
 * moves on to the matching next page. Initialize reloads the backup jobs and refreshes the page
 * only on the first call or when the clone-only or VHD-only flags have changed. It presets the
 * radio buttons and applies trial limits. SystemOrVhdNextHandler reads the chosen radio button and
 * asks the main window to show the boot target page or the VHD manager page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.DataAccess;
using BackupUtilities;

namespace BackupSettings
{
	public partial class CtrlSystemOrVhd : UserControl
   {
      #region Class vars and Properties

      private static  BackupConfig mBackupConfig = BackupConfig.Instance;
      /// <summary>
      /// Read once, when the type is first used; the as cast gives null if the application's main
      /// window is not a MainWindow.
      /// </summary>
      private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

      public bool OnlyCloneSysBackupExists
      {
         get
         {
            return (bool)GetValue(OnlyCloneSysBackupExistsProperty);
         }
         set
         {
            SetValue(OnlyCloneSysBackupExistsProperty, value);
         }
      }

      public bool OnlyVhdSysBackupExists
      {
         get
         {
            return (bool)GetValue(OnlyVhdSysBackupExistsProperty);
         }
         set
         {
            SetValue(OnlyVhdSysBackupExistsProperty, value);
         }
      }

      /// <summary>
      /// Both flags default to false, so before the first Initialize they read as no clone-only and
      /// no VHD-only jobs.
      /// </summary>
      public static readonly DependencyProperty OnlyCloneSysBackupExistsProperty =
         DependencyProperty.Register("OnlyCloneSysBackupExists", typeof(bool),
         typeof(CtrlSystemOrVhd), new PropertyMetadata(false));

      public static readonly DependencyProperty OnlyVhdSysBackupExistsProperty =
         DependencyProperty.Register("OnlyVhdSysBackupExists", typeof(bool),
         typeof(CtrlSystemOrVhd), new PropertyMetadata(false));

      /// <summary>
      /// Forces the first Initialize to refresh, even though both flags may still equal their false
      /// defaults.
      /// </summary>
      bool mFirstAttempt = true;

      public FlashingCaption mFlashingTextBinding = new FlashingCaption();

      #endregion


      public CtrlSystemOrVhd()
      {
         try
         {
            InitializeComponent();
         }
         catch (Exception ex)
         {
            MainWindow.mAppLog.LogError("CtrlSystemOrVhd: Exception=" + ex.Message);
         }
      }

      public void Initialize()
      {
         try
         {
            BackupJobRepository.Inst.LoadBackupJobs();
            bool aOnlyCloneSysBackupExists = BackupJobRepository.Inst.OnlyCloneSystemJobsExists;
            bool aOnlyVhdSysBackupExists = BackupJobRepository.Inst.OnlyVhdSystemJobsExists;
            // A later call with unchanged flags skips the whole block, so the user's current radio
            // choice is kept.
            if (mFirstAttempt || aOnlyCloneSysBackupExists != OnlyCloneSysBackupExists || aOnlyVhdSysBackupExists != OnlyVhdSysBackupExists)
            {
               mFirstAttempt = false;

               OnlyCloneSysBackupExists = aOnlyCloneSysBackupExists;
               OnlyVhdSysBackupExists = aOnlyVhdSysBackupExists;

               gridClone.DataContext = aOnlyCloneSysBackupExists;
               gridVhd.DataContext = aOnlyVhdSysBackupExists;

               // In a trial the VHD grid is disabled and the trial note is shown.
               gridVhd.IsEnabled = !SoftwareTrial.IsTrial;

               tbTrialOptions.Visibility = SoftwareTrial.IsTrial ? Visibility.Visible : Visibility.Hidden;

               // When only clone system jobs exist, VHD is preselected; otherwise HDD is.
               if (OnlyCloneSysBackupExists == true)
               {
                  radioHdd.IsChecked = false;
                  radioVhd.IsChecked = true;
               }
               else
               {
                  radioHdd.IsChecked = true;
                  radioVhd.IsChecked = false;
               }

               outSystemOrVhdCaption.DataContext = mFlashingTextBinding;
            }
         }
         catch (Exception ex)
         {
            MainWindow.mAppLog.LogError("CtrlSystemOrVhd: Exception=" + ex.Message);
         }
      }

      public void SystemOrVhdNextHandler()
      {
         // IsChecked is a nullable bool, so an unset HDD button counts as not checked and leads to
         // the VHD manager page.
         if (radioHdd.IsChecked == true)
         {
            mMainWin.DisplayUiPage(UiPage.BootTargetPage);
         }
         else
         {
            mMainWin.DisplayUiPage(UiPage.VhdManagerPage);
         }
      }

      void CheckNextButton()
      {
      }
   }
}
