/*
 * Fills a read-only summary from the list of SQLiteCloudRootItem held in the given item's mObj.
 * Bytes and file counts are summed over every item, items are tallied by Type, and the PC name is
 * read from the first item. All values are set once, in the constructor.
 */
using System.Windows.Controls;
using System.Collections.Generic;
using SqlItemQueue;
using System.Linq;
using BackupUtilities;
using RestoreData.TreeBrowser.Controllers;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for StatusCloud.xaml
    /// </summary>
    public partial class StatusCloud : UserControl
    {
        public StatusCloud(DirectoryDisplayItem ddi)
        {
            InitializeComponent();

            List<SQLiteCloudRootItem> items = (List<SQLiteCloudRootItem>)ddi.mObj;

            // Summing as decimal keeps a total of many ulong sizes from overflowing during the
            // sum; the cast back to ulong for ToFileSize needs the total to fit in a ulong.
            decimal decimalVal = items.Sum(e => (decimal)e.TotalBytes);
            tbBytes.Text = decimalVal.ToString("N0") + " (" + ((ulong)decimalVal).ToFileSize(2) + ")";

            decimalVal = items.Sum(e => (decimal)e.FileCount);
            tbFiles.Text = decimalVal.ToString("N0");

            int cntFull = 0;
            int cntInc = 0;

            foreach (SQLiteCloudRootItem item in items)
            {
                // Type 1 counts into tbFull and Type 2 into tbInc; any other value is counted in
                // neither.
                switch (item.Type)
                {
                    case 1:
                        cntFull++;
                        break;
                    case 2:
                        cntInc++;
                        break;
                }
            }

            tbFull.Text = cntFull.ToString("N0");
            tbInc.Text = cntInc.ToString("N0");

            // Reading the first element needs a non-empty list; an empty one throws here.
            tbName.Text = items[0].PcName;
        }
    }
}
