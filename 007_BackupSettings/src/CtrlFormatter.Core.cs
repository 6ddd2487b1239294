using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;

namespace BackupSettings
{
    /// <summary>
    /// The formatter page's state and the members its other parts build on.
    /// </summary>
    public partial class CtrlFormatter : UserControl
    {
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();
        public bool mIsTargetDevTooSmall = false;
        public bool mUserChangesMade = false;
        public bool mIsDefaultConfigChanged = false;
        public int mBailRequired = 0;

        // Partition lists as loaded by LoadPartitions; lengths and start blocks are in sectors
        private List<DevicePartitions> mTargetPartitions;
        private List<DevicePartitions> mTargetPartitionsOrig;
        private List<DevicePartitions> mSourcePartitions;
        private uint mPartCount = 0;
        private uint mPartCountOrig = 0;
        private ulong mDeviceCapacity = 0;

        // Grid geometry: mMinimumGridSize in pixels, mMinimumVolumeSize in bytes
        private int mMaxPartitions = 15;
        private ulong mMinimumGridSize = 20;
        private ulong mMinimumVolumeSize = 1048576;
        private ulong mMinimumPartitionCapacity = 0;
        private ulong mAvailDisplayCapacity = 0;
        private ulong mAvailDisplayPixels = 0;
        private ulong mTotalDiskPixelSize = 0;
        private bool mIsGpt = false;

        // [grid column] lookups filled by DisplayTargetPartitionStructure
        private int[] mColumnLookup = new int[17];
        private string[] mFormatLookup = new string[17];
        private TextBlock[] mTextBlockLookup = new TextBlock[17];
        private ulong mCurrentCloseColumn = 0;
        private int mClosedPartitionNumber = 0;
        private int mSplitterIndex = 0;
        private int mSplitterCount = 0;

        private ProgressColumn mPc1, mPc2, mPc3, mPc4, mPc5, mPc6, mPc7, mPc8;
        private ProgressColumn mPc9, mPc10, mPc11, mPc12, mPc13, mPc14, mPc15, mPc16;

        // Format progress from the service: one message at a time, answered when shown
        private ManualResetEvent mProgressLock = new ManualResetEvent(true);
        private int mProgressType = 0;
        private int mNewProgress = 0;
        private int mCurrentProgress = 0;

        public CtrlFormatter()
        {
            InitializeComponent();
            mInstance = this;
            FormatterCaption.DataContext = mFlashingTextBinding;
        }

        /// <summary>
        /// Clears the page before the service is asked for the default partitions of a new pair of
        /// drives; the calculating labels show until SetPartitionDisplay draws the new layout.
        /// </summary>
        public void ResetFormatterPage()
        {
            RemoveSplitterBars();
            grdTab5TrgParts.ColumnDefinitions.Clear();
            grdTab5SrcParts.ColumnDefinitions.Clear();
            for (int i = 1; i <= mMaxPartitions; i++)
            {
                ((ProgressBar)FindName("pbs" + i)).Visibility = Visibility.Hidden;
                ((TextBlock)FindName("tbSrcVol" + i)).Text = string.Empty;
                ((TextBlock)FindName("tbSrcCap" + i)).Text = string.Empty;
            }
            lblTab5Calculating.Visibility = Visibility.Visible;
            lblTab5SrcCalculating.Visibility = Visibility.Visible;
            stackDefaultParts.Visibility = Visibility.Hidden;
            stackDefaultParts.IsEnabled = false;
            FormatterSubCaption.Visibility = Visibility.Hidden;
            btnClose.Visibility = Visibility.Hidden;
            mCurrentCloseColumn = 0;
            mUserChangesMade = false;
            mIsDefaultConfigChanged = false;
        }

        /// <summary>
        /// Clears the format progress once the service has partitioned the drive.
        /// </summary>
        public void ResetTargetFormatter()
        {
            for (int i = 1; i <= 16; i++)
            {
                ((ProgressBar)FindName("pb" + i)).Value = 0;
                ((TextBlock)FindName("tbTab5FormatProgress" + i)).Text = string.Empty;
            }
            mNewProgress = 0;
            mCurrentProgress = 0;
            mProgressLock.Set();
        }

        /// <summary>
        /// Draws the source layout, then the default target layout and the next step on a worker
        /// (DisplayPartitionThread). The source goes first: the target layout reads its drive letters.
        /// </summary>
        public void SetPartitionDisplay()
        {
            DisplaySourcePartitionStructure();
            ThreadPool.QueueUserWorkItem(new DisplayPartitionThread().DisplayTargetPartitions);
        }

        /// <summary>
        /// The splitters are the last children of the target grid, added one after another.
        /// </summary>
        public void RemoveSplitterBars()
        {
            if (mSplitterCount > 0)
            {
                grdTab5TrgParts.Children.RemoveRange(mSplitterIndex - mSplitterCount + 1, mSplitterCount);
            }
            mSplitterCount = 0;
        }

        /// <summary>
        /// Takes the sizes the user set on the grid into the target partitions and writes them to
        /// the device's partition list, where the service reads the layout to create. The service's
        /// default layout is left as it is.
        /// </summary>
        public void VerifyTargetPartitionConfiguration()
        {
            if (!mUserChangesMade)
                return;
            try
            {
                List<DevicePartitions> parts = new List<DevicePartitions>();
                foreach (DevicePartitions part in mTargetPartitions)
                {
                    if (part.VolumeLabel == AppStrings.CreateVol_FreeSpace)
                        continue;
                    if (!part.StaticSize && part.PartitionNumber <= grdTab5TrgParts.ColumnDefinitions.Count)
                    {
                        ulong length = GetColumnCapacity(part.PartitionNumber - 1);
                        part.PartitionLength = length == 0 ? mMinimumVolumeSize / 512 : length;
                    }
                    if (parts.Count > 0)
                        part.StartBlock = parts[parts.Count - 1].StartBlock + parts[parts.Count - 1].PartitionLength;
                    parts.Add(part);
                }

                string path = Logging.GetPartitionListPath(mMainWin.mDevice.DeviceSignature);
                if (!File.Exists(path))
                {
                    MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: No partition list for " + mMainWin.mDevice.DeviceSignature);
                    return;
                }
                XmlDocument xml = new XmlDocument();
                using (XmlReader xmlRdr = new XmlTextReader(path) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                {
                    xml.Load(xmlRdr);
                }
                XmlElement root = xml.DocumentElement;
                while (root["partition"] != null)
                    root.RemoveChild(root["partition"]);
                root["itemcount"].InnerText = parts.Count.ToString();
                foreach (DevicePartitions part in parts)
                {
                    XmlElement node = xml.CreateElement("partition");
                    string[,] values =
                    {
                        { "partionnumber", part.PartitionNumber.ToString() },
                        { "partiontablenumber", part.PartitionTableNumber.ToString() },
                        { "partitionletter", part.DriveLetter },
                        { "format", part.Format },
                        { "start", part.StartBlock.ToString("X16") },
                        { "hidden", part.HiddenBlocks.ToString("X16") },
                        { "length", part.PartitionLength.ToString("X16") },
                        { "type", part.PartitionType.ToString("X2") },
                        { "primary", part.PrimaryPartition ? "1" : "0" },
                        { "active", part.ActivePartition ? "1" : "0" },
                        { "maintenance", part.Maintenance ? "1" : "0" },
                        { "staticsize", part.StaticSize ? "1" : "0" },
                        { "label", part.VolumeLabel },
                        { "gptname", part.GptName },
                        { "gptattrib", part.GptAttributes.ToString("X16") },
                        { "gptid", part.GptId },
                        { "gpttype", part.GptType }
                    };
                    for (int i = 0; i < values.GetLength(0); i++)
                    {
                        node.AppendChild(xml.CreateElement(values[i, 0])).InnerText = values[i, 1] ?? string.Empty;
                    }
                    root.AppendChild(node);
                }
                xml.Save(path);
                MainWindow.mAppLog.LogText("VerifyTargetPartitionConfiguration: " + parts.Count + " partitions written");
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("VerifyTargetPartitionConfiguration: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the partition list the service saved for a device. Returns null when there is none,
        /// and a partial list if parsing fails partway. Sets mPartCount, mPartCountOrig and
        /// mDeviceCapacity from the same file.
        /// </summary>
        private List<DevicePartitions> LoadPartitions(string devSig)
        {
            List<DevicePartitions> list = null;
            try
            {
                string filepath = Logging.GetPartitionListPath(devSig);
                if (!File.Exists(filepath))
                    return null;

                using (XmlReader xmlRdr = new XmlTextReader(filepath) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                {
                    list = new List<DevicePartitions>();
                    XmlDocument xml = new XmlDocument();
                    xml.Load(xmlRdr);
                    XmlElement root = xml.DocumentElement;

                    mDeviceCapacity = Convert.ToUInt64(root["gptusablelength"].InnerXml, 16);
                    mPartCount = Convert.ToUInt32(root["itemcount"].InnerXml);
                    mPartCountOrig = mPartCount;

                    XmlNode node = root["partition"];
                    for (int i = 0; i < mPartCount; i++)
                    {
                        if (i != 0)
                            node = node.NextSibling;
                        list.Add(DevicePartitions.CreatePartition(
                            node["partionnumber"].InnerText, node["partiontablenumber"].InnerText,
                            node["partitionletter"].InnerText, node["format"].InnerText,
                            node["start"].InnerText, node["hidden"].InnerText, node["length"].InnerText,
                            node["type"].InnerText, node["primary"].InnerText, node["active"].InnerText,
                            node["maintenance"].InnerText, node["staticsize"].InnerText, node["label"].InnerText,
                            node["gptname"].InnerText, node["gptattrib"].InnerText, node["gptid"].InnerText,
                            node["gpttype"].InnerText));
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogText("LoadPartitions: Exception error=" + ex.Message);
            }
            return list;
        }

        /// <summary>
        /// The number of the closed recovery image (fixed size, no GPT name), 0 when there is none.
        /// </summary>
        private int GetClosedPartitionNumber()
        {
            foreach (DevicePartitions part in mTargetPartitions)
            {
                if (part.GptName == string.Empty && part.PartitionLength == 8388608UL * 512)
                    return part.PartitionNumber;
            }
            return 0;
        }

        /// <summary>
        /// The target grid column under the point, -1 past the last one. clickToRight tells
        /// whether the point lies in the right half of that column.
        /// </summary>
        private int GetCell(Point point, ref bool clickToRight)
        {
            double left = 0;
            for (int i = 0; i < grdTab5TrgParts.ColumnDefinitions.Count; i++)
            {
                double width = grdTab5TrgParts.ColumnDefinitions[i].ActualWidth;
                if (point.X < left + width)
                {
                    clickToRight = point.X > left + width / 2;
                    return i;
                }
                left += width;
            }
            return -1;
        }

        /// <summary>
        /// Sectors a column's width stands for, the same share CreateNewPartition gives it.
        /// </summary>
        private ulong GetColumnCapacity(int column)
        {
            double width = grdTab5TrgParts.ColumnDefinitions[column].ActualWidth - mMinimumGridSize;
            if (width <= 0 || mAvailDisplayPixels == 0)
                return 0;
            return (ulong)(width / mAvailDisplayPixels * (mDeviceCapacity - mMinimumPartitionCapacity));
        }

        /// <summary>
        /// While a splitter is dragged, the captions of the resized volumes follow their widths.
        /// </summary>
        private void ProgressSplitter_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            for (int column = 0; column < grdTab5TrgParts.ColumnDefinitions.Count && column < 16; column++)
            {
                if (mColumnLookup[column] != column || mTextBlockLookup[column] == null || string.IsNullOrEmpty(mFormatLookup[column]))
                    continue;
                mTextBlockLookup[column].Text = (GetColumnCapacity(column) * 512).ToFileSize() + " " + mFormatLookup[column];
            }
            SetUserChange();
        }

        /// <summary>
        /// Shows the service's default layout again; the page opens with it.
        /// </summary>
        private void chkTab5DefaultParts_Checked(object sender, RoutedEventArgs e)
        {
            // Ticking the box raises this handler again, which does the work
            if (chkTab5DefaultParts.IsChecked != true)
            {
                chkTab5DefaultParts.IsChecked = true;
                return;
            }
            mUserChangesMade = false;
            mIsDefaultConfigChanged = false;
            stackDefaultParts.IsEnabled = false;
            btnClose.Visibility = Visibility.Hidden;
            DisplayTargetPartitionStructure(0);
        }

        /// <summary>
        /// Closes the last volume: it becomes free space, joined with any free space after it.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            int last = (int)mCurrentCloseColumn - 1;
            if (last < 0 || last >= mTargetPartitions.Count)
                return;

            DevicePartitions closed = mTargetPartitions[last];
            ulong length = 0;
            for (int i = last; i < mTargetPartitions.Count; i++)
                length += mTargetPartitions[i].PartitionLength;
            // One column less when trailing free space is merged in
            if (mTargetPartitions.Count > last + 1)
            {
                mTotalDiskPixelSize += mMinimumGridSize;
                mAvailDisplayPixels += mMinimumGridSize;
            }
            mTargetPartitions.RemoveRange(last, mTargetPartitions.Count - last);
            mTargetPartitions.Add(DevicePartitions.CreatePartition(closed.PartitionNumber.ToString(), closed.PartitionNumber.ToString(), string.Empty, string.Empty, closed.StartBlock.ToString("X16"), 0.ToString("X16"), length.ToString("X16"), 0.ToString("X2"), 0.ToString(), 0.ToString(), 0.ToString(), 0.ToString(), AppStrings.CreateVol_FreeSpace, string.Empty, 0.ToString(), string.Empty, string.Empty));
            mPartCount = (uint)last;

            btnClose.Visibility = Visibility.Hidden;
            SetUserChange();
            // Redrawn as after an add: the layout again ends in free space
            DisplayTargetPartitionStructure(2);
        }

        private void SetUserChange()
        {
            mUserChangesMade = true;
            mIsDefaultConfigChanged = true;
            chkTab5DefaultParts.IsChecked = false;
        }

        /// <summary>
        /// Covers the window and opens the scan of the data that could be left out, which leads on
        /// to the reduce-transfer page. With prompt the dialog first explains and waits for Next.
        /// </summary>
        private void DisplayExclusionWarningAndAdorner(bool prompt)
        {
            mMainWin.mAdroner.ExcludeItem = null;
            mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
            AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Add(mMainWin.mAdroner);
            Dialogs.ExclusionScanning dlg = new Dialogs.ExclusionScanning(prompt) { Owner = mMainWin };
            dlg.ShowDialog();
        }

        #region Format progress workers

        /// <summary>
        /// Steps the shown percentage up to the new value, from 1 when a new volume started.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            for (int percent = mCurrentProgress < mNewProgress ? mCurrentProgress + 1 : 1; percent <= mNewProgress; percent++)
            {
                worker.ReportProgress(percent);
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The progress value names the partition (1 to 16) being formatted.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressBar bar = FindName("pb" + mProgressType) as ProgressBar;
            TextBlock percent = FindName("tbTab5FormatProgress" + mProgressType) as TextBlock;
            if (bar != null)
                bar.Value = e.ProgressPercentage;
            if (percent != null)
                percent.Text = e.ProgressPercentage + "%";
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            mCurrentProgress = mNewProgress;
            mProgressLock.Set();

            PipeServer.MessageStruct response = default(PipeServer.MessageStruct);
            response.id = PipeServer.MessageFlag.ProgessUpdateResponse;
            MainWindow.mServicePipe.SendMessage(response);
            MainWindow.mAppLog.LogText("SendMessage=ProgessUpdateResponse");
        }

        #endregion

        #region Source volume figures (tooltips)

        /// <summary>
        /// Drive letter of the source volume in a grid column: empty for a volume without one, and
        /// "@!#" while the layout is still being calculated.
        /// </summary>
        public static string GetVolumeDriveLetter(int volumeIndex)
        {
            if (!mIsSourceDiskReady || mInstance == null || mInstance.mSourcePartitions == null || volumeIndex >= mInstance.mSourcePartitions.Count)
                return "@!#";
            return mInstance.mSourcePartitions[volumeIndex].DriveLetter;
        }

        /// <summary>
        /// The tooltip binding is evaluated once, while the layout is still calculated; it is read
        /// again each time the tooltip opens.
        /// </summary>
        private void SourcePartition_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            System.Windows.Data.BindingOperations.GetBindingExpression((ProgressBar)sender, ToolTipProperty)?.UpdateTarget();
        }

        public static ulong GetVolumeUsedSpace(int volumeIndex)
        {
            System.IO.DriveInfo drive = new System.IO.DriveInfo(GetVolumeDriveLetter(volumeIndex) + ":\\");
            return drive.IsReady ? (ulong)(drive.TotalSize - drive.TotalFreeSpace) : 0;
        }

        public static ulong GetVolumeFreeSpace(int volumeIndex)
        {
            System.IO.DriveInfo drive = new System.IO.DriveInfo(GetVolumeDriveLetter(volumeIndex) + ":\\");
            return drive.IsReady ? (ulong)drive.TotalFreeSpace : 0;
        }

        #endregion
    }
}
