/*
 * Shows a summary of a cloud backup root. The DirectoryDisplayItem's mObj must be a
 * SQLiteCloudRootItem or the cast throws, and its totals and type fill three text blocks.
 */
namespace RestoreData.TreeBrowser.Views
{
    #region using...
    
    using System.Windows.Controls;
    using BackupUtilities;
    using RestoreData.TreeBrowser.Controllers;

    #endregion

    /// <summary>
    /// Interaction logic for StatusCloudBackup.xaml
    /// </summary>
    public partial class StatusCloudBackup : UserControl
    {
        public StatusCloudBackup(DirectoryDisplayItem ddi)
        {
            InitializeComponent();

            SqlItemQueue.SQLiteCloudRootItem srri = (SqlItemQueue.SQLiteCloudRootItem)ddi.mObj;

            decimal d1 = srri.TotalBytes;
            // Example: 1234567 bytes shows as "1,234,567" under the current culture's grouping,
            // followed by ToFileSize's output in parentheses.
            tbBytes.Text = d1.ToString("N0") + " (" + ((ulong)d1).ToFileSize(2) + ")";

            decimal d2 = (decimal)srri.FileCount;
            tbFiles.Text = d2.ToString("N0");
            // Type 1 is shown as a full-system backup; any other value is shown as incremental.
            tbType.Text = srri.Type == 1 ? "Full-System Backup" : "Incremental System Backup";
        }
    }
}
