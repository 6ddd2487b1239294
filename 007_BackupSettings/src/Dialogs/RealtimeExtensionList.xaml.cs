/*
 * Edits the list of file extensions used for realtime protection, with rollback on cancel.
 * PromptUserForExtensions snapshots the list file to a temp path before showing the dialog, then
 * deletes the snapshot when the dialog is accepted or moves it back over the list otherwise. The
 * embedded Popup_ExtensionList holds the edits; Add and Remove pass it a "*."-prefixed pattern
 * from the text box, and OK writes them out only when it reports a change.
 */
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace BackupSettings.Dialogs
{
    public partial class RealtimeExtensionList : Window
    {
        Popup_ExtensionList mExtTree;
        /// <summary>
        /// Static, so it is read once, when the class is first used.
        /// </summary>
        static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public
        RealtimeExtensionList()
        {
            this.InitializeComponent();
            mExtTree = new BackupSettings.Controls.Popup_ExtensionList();
            Grid.SetRow(mExtTree, 1);
            Grid.SetColumn(mExtTree, 1);
            ExtGrid.Children.Add(mExtTree);
            FocusManager.SetFocusedElement(this, tbxExt);
        }
        private void
        Window_Loaded(object sender, RoutedEventArgs e)
        {
            Window w = Application.Current.MainWindow;
            // Runs on Loaded so ActualWidth and ActualHeight are measured values, centring the
            // dialog over the main window.
            this.Left = w.Left + ((w.Width - this.ActualWidth) / 2);
            this.Top = w.Top + ((w.Height - this.ActualHeight) / 2);
        }
        public bool
        PromptUserForExtensions()
        {
            // If only the temp copy survives, it is restored as the list before a fresh snapshot
            // is taken.
            if(!File.Exists(Logging.GetCdpExtensionListPath()) && File.Exists(Logging.GetCdpExtensionListTempPath()))
            {
                File.Copy(Logging.GetCdpExtensionListTempPath(), Logging.GetCdpExtensionListPath());
            }
            File.Delete(Logging.GetCdpExtensionListTempPath());
            // Snapshot of the list as it was before editing; the rollback branch below restores
            // it.
            File.Copy(Logging.GetCdpExtensionListPath(), Logging.GetCdpExtensionListTempPath());
            if (ShowDialog() == true)
            {
                File.Delete(Logging.GetCdpExtensionListTempPath());
                return true;
            }
            else
            {
                // Rollback also runs when OK was pressed with no change, which restores an
                // identical copy.
                if (File.Exists(Logging.GetCdpExtensionListTempPath()))
                {
                    File.Delete(Logging.GetCdpExtensionListPath());
                    File.Move(Logging.GetCdpExtensionListTempPath(), Logging.GetCdpExtensionListPath());
                }
                return false;
            }
        }
        private void
        Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
        private void
        Ok_ClickHandler(object sender, RoutedEventArgs e)
        {
            // The change flag is static on the control class, not tied to mExtTree.
            if (BackupSettings.Controls.Popup_ExtensionList.WasChangeMade)
            {
                mExtTree.FlushSelectionChanges();
                this.DialogResult = true;
            }
            else
            this.DialogResult = false;
        }
        private void
        Cancel_ClickHandler(object sender, RoutedEventArgs e)
        { 

            this.DialogResult = false; 
        }
        private void
        Add_ClickHandler(object sender, RoutedEventArgs e)
        {
            // The user types only the extension; e.g. "log" becomes "*.log".
            mExtTree.AddExtension("*." + tbxExt.Text);
            tbxExt.Text = string.Empty;
            FocusManager.SetFocusedElement(this, tbxExt);
        }
        private void
        Remove_ClickHandler(object sender, RoutedEventArgs e)
        {
            mExtTree.RemoveExtension("*." + tbxExt.Text);
            tbxExt.Text = string.Empty;
            FocusManager.SetFocusedElement(this, tbxExt);
        }
        private void
        tbxExt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Removes the last character when any invalid file-name character is present, then
            // puts the caret back at the end and beeps.
            if (tbxExt.Text.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                tbxExt.Text = tbxExt.Text.Substring(0, tbxExt.Text.Length - 1);
                tbxExt.Select(tbxExt.Text.Length, 0);
                System.Console.Beep();
            }
            // Add and Remove are enabled only while the box holds text, so an empty "*." pattern
            // is never passed on.
            if (tbxExt.Text == "")
            {
                btnAdd.IsEnabled = false;
                btnRemove.IsEnabled = false;
                return;
            }
            else
            {
                btnAdd.IsEnabled = true;
                btnRemove.IsEnabled = true;
            }
        }
    }
}
