/*
 * A user control that asks the user to confirm permanent deletion of the item the tree browser
 * currently shows: a VHD, a version folder or file, a folder, or a file. Each constructor records
 * the folder flag (true, false or null) and calls Initialize, which picks the prompt text, header,
 * icon and icon margin. These choices come from those fields and from static state on
 * DirectorySelectorController.mCurrentControl, StatusFolder and StatusFile. No removes the control
 * from its parent Panel, and Yes sends the deletion to the current control according to its
 * runtime type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BackupUtilities;
using RestoreData.TreeBrowser.Controllers;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for StatusPrompt.xaml
    /// </summary>
    public partial class StatusPrompt : UserControl
    {
        /// <summary>
        /// Tri-state flag: prompt wording compares it with true, so null and false both get file
        /// wording, while the icon logic gives null its own version icon.
        /// </summary>
        private bool? mIsFolder = false;
        
        /// <summary>
        /// A field initializer runs before either constructor body, so the VHD decision for the
        /// text and icon is taken once, when the prompt is created; btnYes_Click checks
        /// mCurrentControl again when clicked.
        /// </summary>
        private bool mIsVhd = (DirectorySelectorController.mCurrentControl as StatusVhd) != null;
        
        private string mPath = string.Empty;
        
        /// <summary>
        /// Only the two-argument constructor can set this, through the ref argument of
        /// RemoveVersionFolder; otherwise it stays false.
        /// </summary>
        private bool mIsVersionFolder = false;


        public StatusPrompt(bool? isFolder, string path)
        {
            mIsFolder = isFolder;
            
            // The displayed path is the value returned by BackupUtil.RemoveVersionFolder, which
            // also writes mIsVersionFolder through ref; that flag then selects the version wording
            // in Initialize.
            mPath = BackupUtil.RemoveVersionFolder(path, ref mIsVersionFolder);
            
            Initialize();
        }
        

        /// <summary>
        /// This overload leaves mPath empty and mIsVersionFolder false, so tbPath shows empty text
        /// and the version-folder wording is never used.
        /// </summary>
        public StatusPrompt(bool? isFolder)
        {
            mIsFolder = isFolder;
            
            Initialize();
        }


        /// <summary>
        /// Initialize the UI Control.
        /// </summary>
        public void Initialize()
        {
            // Must run first: the named XAML elements (gridName, tbPath, tbPrompt, tbHdr, imgIcon)
            // are not created until InitializeComponent has loaded the markup.
            InitializeComponent();

            // Hidden by default; only the VHD branch leaves it hidden, because every other branch
            // below makes it visible.
            gridName.Visibility = Visibility.Hidden;
            tbPath.Text = mPath;

            switch (mIsVhd)
            {
                case true :
                    tbPrompt.Text = "Are you sure you want to permanantly delete this VHD?";
                    break;
                default :
                    // The version flag is checked before the plain folder/file case, so a version
                    // item never gets the ordinary folder or file wording.
                    switch (mIsVersionFolder)
                    {
                        case true :
                            // Folder or file version.
                            gridName.Visibility = Visibility.Visible;
                            
                            // For example, mIsFolder null or false gives "File:" here, and only
                            // true gives "Folder:".
                            tbHdr.Text = (mIsFolder == true) ? "Folder:" : "File:";

                            tbPrompt.Text = (mIsFolder == true) ? "Are you sure you want to permanantly delete this version folder from your backup?" :
                                                                    "Are you sure you want to permanantly delete this version file from your backup?";
                            break;
                        default :
                            switch (mIsFolder)
                            {
                                case true :
                                    // Tell the user this folder will be permanantly deleted.
                                    tbPrompt.Text = "Are you sure you want to permanantly delete this folder?";
                                    
                                    // Folder.
                                    gridName.Visibility = Visibility.Visible;
                                    
                                    tbHdr.Text = "Folder:";
                                    break;
                                default :
                                    // Tell the user this file will be permanantly deleted.
                                    tbPrompt.Text = "Are you sure you want to permanantly delete this file?";
                                    
                                    // File.
                                    gridName.Visibility = Visibility.Visible;
                                    
                                    tbHdr.Text = "File:";
                                    break;
                            }
                            break;
                    }
                    break;
            }

            // Load App Images...
            switch (mIsVhd)
            {
                case true :
                    imgIcon.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreVHD.png"));
                    break;
                default :
                    // For non-VHD items the icon depends only on mIsFolder and the static status
                    // flags; mIsVersionFolder is not consulted here.
                    switch (mIsFolder)
                    {
                        // File version.
                        case null :
                            imgIcon.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreVersion.png"));
                            break;
                        default :
                            switch (mIsFolder)
                            {
                                // Folder.
                                case true :
                                    // Drive check.
                                    switch (StatusFolder.mIsDrive)
                                    {
                                        // A drive takes precedence over the cloud check and gets
                                        // the job-item icon.
                                        case true :
                                            imgIcon.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreJobItem.png"));
                                            break;
                                        default :
                                            // Folder icon choice rests on the static
                                            // StatusFolder.mIsCloudFolder flag, which must already
                                            // describe the current folder.
                                            imgIcon.Source = (StatusFolder.mIsCloudFolder) ? 
                                                                    new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreCloud.png")) :
                                                                    new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreFolder.png"));
                                            break;
                                    }
                                    break;
                                default :
                                    // File.
                                    imgIcon.Source = StatusFile.mFileIcon;
                                    // The icon object is taken as-is from StatusFile's static
                                    // field, so a file prompt shows whatever icon StatusFile last
                                    // stored.
                                    break;
                            }
                            break;
                    }
                    break;
            }
            
            // Adjust the image position to account for the drive / folder / file header text.
            switch (StatusFolder.mIsDrive)
            {
                // StatusFolder.mIsDrive is checked before mIsFolder, so a set drive flag gives a
                // 17.5 top margin even for a file or VHD prompt.
                case true :
                    imgIcon.Margin = new Thickness(0, 17.5, 0, 0);
                    break;
                default :
                    // Only false (a file) moves the icon down 5.5; true and null keep the margin
                    // defined in the XAML.
                    switch (mIsFolder)
                    {
                        case false :
                            imgIcon.Margin = new Thickness(0, 5.5, 0, 0);
                            break;
                    }
                    break;
            }
        }


        /// <summary>
        /// Cancel permanant deletion of the dir / file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // Remove the User Control.
            ((Panel)Parent).Children.Remove(this);
        }


        /// <summary>
        /// Permanantly delete the dir / file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // Vhd, version folder, folder or file.
            switch (DirectorySelectorController.mCurrentControl is StatusVhd)
            {
                // Only this branch removes the prompt itself; the other branches leave the prompt
                // in the panel after calling their delete method.
                case true :
                    ((StatusVhd)DirectorySelectorController.mCurrentControl).DeleteVhd();
                    
                    // Remove the User Control.
                    ((Panel)Parent).Children.Remove(this);
                    break;
                default :
                    // Type tests run in order VHD, StatusVersion, StatusFolder; any other control
                    // type reaches the StatusFile cast in the last branch.
                    switch (DirectorySelectorController.mCurrentControl is StatusVersion)
                    {
                        case true :
                            ((StatusVersion)DirectorySelectorController.mCurrentControl).DeleteFolder();
                            break;
                        default :
                            switch (DirectorySelectorController.mCurrentControl is StatusFolder)
                            {
                                case true :
                                    ((StatusFolder)DirectorySelectorController.mCurrentControl).DeleteFolder(false);
                                    break;
                                default :
                                    ((StatusFile)DirectorySelectorController.mCurrentControl).DeleteFile(false);
                                    break;
                            }
                            break;
                    }
                    break;
            }
        }
    }
}
