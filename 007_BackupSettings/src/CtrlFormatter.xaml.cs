/*
 * Applies a size and label chosen for the partition slot at the current close column to the target
 * partition layout drawn as grid columns, then adds a free-space entry after it for the capacity
 * left in that column. Sizes of other resizable partitions are first rescaled from their column
 * widths, so the pixel-to-capacity mapping and the partition list must agree before the call. The
 * method shares its state with the rest of the control: the partition lists, the part count, the
 * close column and the pixel totals. It ends by moving the close button and asking
 * DisplayTargetPartitionStructure to redraw.
 */
using System.Windows;
using System.Windows.Controls;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlFormatter.xaml.
    /// </summary>
    public partial class CtrlFormatter : UserControl
    {
        /// <summary>
        /// Creates a new partition.
        /// </summary>
        /// <param name="volumeSize">Size of the volume.</param>
        /// <param name="volumeLabel">The volume label.</param>
        public void CreateNewPartition(ulong volumeSize, string volumeLabel)
        {
            // PartitionNumber is compared with the close column plus one, so it is treated as
            // one-based while columns are zero-based; the slot being edited and static-size
            // partitions keep their lengths.
            foreach (Model.DevicePartitions eachPart in this.mTargetPartitions)
            {
                if ((eachPart.PartitionNumber != this.mCurrentCloseColumn + 1) && (!eachPart.StaticSize))
                {
                    // The width beyond the minimum grid size is taken as a share of the available
                    // pixels, applied to the usable capacity; for example 200 px wide, minimum 20,
                    // 800 available and 1000000 usable gives 180 / 800 * 1000000 = 225000.
                    ulong tpartSize = (ulong)((this.grdTab5TrgParts.ColumnDefinitions[eachPart.PartitionNumber - 1].ActualWidth - this.mMinimumGridSize) / this.mAvailDisplayPixels * (this.mDeviceCapacity - this.mMinimumPartitionCapacity));
                    // A column no wider than the minimum truncates to zero, so the partition
                    // instead gets the minimum volume size divided by 512.
                    if (tpartSize == 0)
                    {
                        tpartSize = this.mMinimumVolumeSize / 512;
                    }

                    eachPart.PartitionLength = tpartSize;
                }
            }

            Model.DevicePartitions myOrigPart = null;
            // Only slots that existed in the original layout have an original partition to inherit
            // attributes from.
            if (this.mCurrentCloseColumn < this.mPartCountOrig)
            {
                myOrigPart = this.mTargetPartitionsOrig[(int)this.mCurrentCloseColumn];
            }

            ulong hiddenBlocks = 0;

            // Defaults for a slot with no original: MBR type 0x07, NTFS, and the GPT basic data
            // type with a fresh GUID.
            ushort partitionType = 0x07;
            bool primaryPartition = false;
            bool activePartition = false;
            bool maintenance = false;
            bool staticSize = false;
            string format = "NTFS";
            string gptName = "Basic data partition";
            ulong gptAttributes = 0;
            string gptId = System.Guid.NewGuid().ToString();
            string gptType = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";

            if (myOrigPart != null)
            {
                partitionType = myOrigPart.PartitionType;
                primaryPartition = myOrigPart.PrimaryPartition;
                activePartition = myOrigPart.ActivePartition;
                maintenance = myOrigPart.Maintenance;
                staticSize = myOrigPart.StaticSize;
                format = myOrigPart.Format;
                gptName = myOrigPart.GptName;
                gptAttributes = myOrigPart.GptAttributes;
                gptId = myOrigPart.GptId;
                gptType = myOrigPart.GptType;
            }

            ulong startBlock = 0;
            // A close column at or past the part count means the slot has no entry yet, so one is
            // appended right after the previous partition and numbered one higher.
            if (this.mCurrentCloseColumn >= this.mPartCount)
            {
                startBlock = this.mTargetPartitions[(int)this.mCurrentCloseColumn - 1].StartBlock + this.mTargetPartitions[(int)this.mCurrentCloseColumn - 1].PartitionLength;
                Model.DevicePartitions newPartition = Model.DevicePartitions.CreatePartition((this.mTargetPartitions[(int)this.mCurrentCloseColumn - 1].PartitionNumber + 1).ToString(), (this.mTargetPartitions[(int)this.mCurrentCloseColumn - 1].PartitionNumber + 1).ToString(), string.Empty, format, startBlock.ToString("X16"), hiddenBlocks.ToString("X16"), volumeSize.ToString("X16"), partitionType.ToString("X2"), primaryPartition.ToString(), activePartition.ToString(), maintenance.ToString(), staticSize.ToString(), volumeLabel, gptName, gptAttributes.ToString("x16"), gptId, gptType);
                this.mTargetPartitions.Add(newPartition);
                this.mPartCount++;
            }
            else
            {
                // An existing entry is overwritten in place, keeping its start block and number.
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].PartitionLength = volumeSize;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].VolumeLabel = volumeLabel;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].HiddenBlocks = hiddenBlocks;

                this.mTargetPartitions[(int)this.mCurrentCloseColumn].PartitionType = partitionType;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].PrimaryPartition = primaryPartition;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].ActivePartition = activePartition;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].Maintenance = maintenance;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].StaticSize = staticSize;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].Format = format;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].GptName = gptName;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].GptAttributes = gptAttributes;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].GptId = gptId;
                this.mTargetPartitions[(int)this.mCurrentCloseColumn].GptType = gptType;
            }

            ulong currentBlockCapacity = 0;
            // A column spanning every available pixel maps to the whole device capacity; otherwise
            // the width share is applied to the usable capacity.
            if (this.grdTab5TrgParts.ColumnDefinitions[(int)this.mCurrentCloseColumn].ActualWidth == this.mAvailDisplayPixels)
            {
                currentBlockCapacity = this.mDeviceCapacity;
            }
            else
            {
                currentBlockCapacity = (ulong)(this.grdTab5TrgParts.ColumnDefinitions[(int)this.mCurrentCloseColumn].ActualWidth / this.mAvailDisplayPixels * (this.mDeviceCapacity - this.mMinimumPartitionCapacity));
            }

            // What remains of the column after the new volume becomes the size of the trailing
            // free-space entry.
            currentBlockCapacity -= volumeSize;
            // The new column costs one minimum grid size of pixels; both totals are clamped at
            // zero.
            this.mTotalDiskPixelSize = this.mMinimumGridSize > this.mTotalDiskPixelSize ? 0 : this.mTotalDiskPixelSize - this.mMinimumGridSize;
            this.mAvailDisplayPixels = this.mMinimumGridSize > this.mAvailDisplayPixels ? 0 : this.mAvailDisplayPixels - this.mMinimumGridSize;

            startBlock = this.mTargetPartitions[(int)this.mCurrentCloseColumn].StartBlock + this.mTargetPartitions[(int)this.mCurrentCloseColumn].PartitionLength;
            // The free-space entry starts where the edited partition ends, carries the free-space
            // label from the app strings and has empty format and GPT fields.
            Model.DevicePartitions myNewPartStruct = Model.DevicePartitions.CreatePartition((this.mTargetPartitions[(int)this.mCurrentCloseColumn].PartitionNumber + 1).ToString(), (this.mTargetPartitions[(int)this.mCurrentCloseColumn].PartitionNumber + 1).ToString(), string.Empty, string.Empty, startBlock.ToString("X16"), 0.ToString("X16"), currentBlockCapacity.ToString("X16"), 0.ToString("X2"), 0.ToString(), 0.ToString(), 0.ToString(), 0.ToString(), BackupSettings.Resources.AppStrings.CreateVol_FreeSpace, string.Empty, 0.ToString(), string.Empty, string.Empty);
            this.mTargetPartitions.Add(myNewPartStruct);

            // The close button moves to the column after the last real partition.
            if (this.mPartCount >= 1)
            {
                Grid.SetColumn(this.btnClose, (int)this.mPartCount);
            }

            this.mCurrentCloseColumn = this.mPartCount + 1;

            // Redraws the grid from the updated lists so the column widths match the new sizes.
            this.DisplayTargetPartitionStructure(2);
        }
    }
}
