namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using BackupUtilities;
    using RestoreData.TreeBrowser.Controllers;
    using Shared;

    #endregion

    /// <summary>
    /// Interaction logic for StatusVhd.xaml: a VHD of the VHD system job, which can be attached to
    /// browse it, detached, made the boot menu entry or deleted.
    /// </summary>
    public partial class StatusVhd : UserControl
    {
        private readonly DirectoryDisplayItem mItem;
        private readonly Vhds mVhd;
        private bool mIsDeleting;

        public StatusVhd(DirectoryDisplayItem item)
        {
            InitializeComponent();

            mItem = item;
            mVhd = (Vhds)item.mObj;
            tbVhdName.Text = item.Name;
            tbVhdPath.Text = mVhd.VhdPath;
            tbCapacity.Text = mVhd.VhdCapacity.ToFileSize(2);
            ShowState();
        }

        private bool IsBootMenuVhd
        {
            get { return BackupConfig.Instance.StartupBootMenuDevice == mVhd.VhdPath; }
        }

        private void ShowState()
        {
            tbAttached.Text = mVhd.IsVhdAttached ? "Attached" : "Detached";
            btnAttach.Content = mVhd.IsVhdAttached ? "Detach" : "Attach";
            btnBootMenu.Content = IsBootMenuVhd ? "Remove Boot Menu" : "Create Boot Menu";
            btnAttach.IsEnabled = mVhd.IsVhdAvailable;
        }

        private void Send(PipeServer.MessageFlag id, string text)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            IsEnabled = false;
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = id;
            message.message = text;
            MainWindow.Instance.mServicePipe.SendMessage(message);
            MainWindow.Instance.mAppLog.LogText("StatusVhd: SendMessage=" + id + " " + text);
        }

        private void btnAttach_Click(object sender, RoutedEventArgs e)
        {
            if (mVhd.IsVhdAttached)
                Send(PipeServer.MessageFlag.DetachVhd, "/VHDPATH \"" + mVhd.VhdPath + "\"");
            else
                Send(PipeServer.MessageFlag.AttachVhd, "/RESTORE /VHDPATH \"" + mVhd.VhdPath + "\"");
        }

        private void btnBootMenu_Click(object sender, RoutedEventArgs e)
        {
            if (IsBootMenuVhd)
                Send(PipeServer.MessageFlag.RemoveStartupBootMenu, "/MENU " + SkinSettingsAccess.ProductName);
            else
                Send(PipeServer.MessageFlag.CreateStartupBootMenu, "/MENU " + SkinSettingsAccess.ProductName + " /VHD \"" + mVhd.VhdPath + "\"");
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.gridControlDock.Children.Add(new StatusPrompt(false));
        }

        /// <summary>
        /// Detaches the VHD and deletes its file; DetachVhdDone then removes it from the tree.
        /// </summary>
        public void DeleteVhd()
        {
            mIsDeleting = true;
            Send(PipeServer.MessageFlag.DetachVhd, "/DEL /VHDPATH \"" + mVhd.VhdPath + "\"");
        }

        /// <summary>
        /// The reply to an attach (attached true) or a detach: the VHD list and the VHD's volumes in
        /// the tree are read again.
        /// </summary>
        public void ActionComplete(bool attached)
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;

            VhdRepository.Instance.LoadVhds();
            foreach (Vhds vhd in VhdRepository.Instance.GetVhdBackups())
            {
                if (vhd.VhdPath == mVhd.VhdPath)
                    mVhd.VhdAttachStatus = vhd.VhdAttachStatus;
            }
            MainWindow.Instance.BrowserUpdateDriveList();

            if (mIsDeleting)
            {
                mItem.mParent.ChildItems.Remove(mItem);
                MainWindow.Instance.gridControlDock.Children.Clear();
                return;
            }

            // The volumes are listed again the next time the VHD is expanded.
            mItem.ChildItems.Clear();
            mItem.ChildItems.Add(DirectoryDisplayItem.CreateDummy());
            mItem.ContainsDummyItems = true;
            mItem.IsExpanded = false;
            ShowState();
            tbStatus.Text = attached ? "The VHD is attached." : "The VHD is detached.";
        }

        /// <summary>
        /// The reply to a boot menu change; removed tells which one it was.
        /// </summary>
        public void StartMenuCreated(bool error, bool removed)
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
            ShowState();
            tbStatus.Foreground = error ? new SolidColorBrush(Colors.Maroon) : new SolidColorBrush(Colors.Green);
            tbStatus.Text = removed ? (error ? "Remove boot menu failed!" : "Boot menu removed.") : (error ? "Create boot menu failed!" : "Boot menu created.");
        }
    }
}
