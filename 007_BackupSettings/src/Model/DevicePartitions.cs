/*
 * Builds disk partition records from text fields and exposes them to data binding with validation.
 * The factory parses the partition and table numbers as decimal, parses block, length, type and
 * GPT attribute fields as hexadecimal, and treats a flag as true only when it is exactly "1".
 * Validation goes through IDataErrorInfo, whose indexer and IsValid both use the same key list and
 * GetValidationError.
 */
using System;
using System.ComponentModel;

namespace BackupSettings.Model
{
    public class DevicePartitions : IDataErrorInfo
    {
        public static DevicePartitions CreateNewPartitionList()
        {
            return new DevicePartitions();
        }

        /// <summary>
        /// Example: startBlock "800" becomes 2048 and partNum "3" becomes 3. Text that is not a
        /// valid number throws FormatException, and a value too large for the target type throws
        /// OverflowException. Flag strings such as "true" or "01" give false.
        /// </summary>
        public static DevicePartitions CreatePartition(string partNum, string partTableNum, string driveLetter, string format,
                                    string startBlock, string hidBlocks, string partLength,
                                    string partType, 
                                    string primary, string active, string maint, string staticSize,
                                    string label, string gptName,
                                    string gptAttrib, string gptId, string gptType)
        {
            return new DevicePartitions {
                PartitionNumber = Convert.ToUInt16(partNum),
                PartitionTableNumber = Convert.ToUInt16(partTableNum),
                DriveLetter = driveLetter,
                Format = format,
                StartBlock = Convert.ToUInt64(startBlock,16),
                HiddenBlocks = Convert.ToUInt64(hidBlocks,16),
                PartitionLength = Convert.ToUInt64(partLength,16),
                PartitionType = Convert.ToUInt16(partType,16),
                PrimaryPartition = ("1" == primary) ? true : false,
                ActivePartition = ("1" == active) ? true : false,
                Maintenance = ("1" == maint) ? true : false,
                StaticSize = ("1" == staticSize) ? true : false,
                VolumeLabel = label,
                GptName = gptName,
                GptAttributes = Convert.ToUInt64(gptAttrib,16),
                GptId = gptId,
                GptType = gptType
            };
        }

        /// <summary>
        /// Being protected, this constructor cannot be called from outside the class hierarchy, so
        /// other code has to use the static factories.
        /// </summary>
        protected DevicePartitions()
        {
        }

        public UInt16 PartitionNumber { get; set; }

        public UInt16 PartitionTableNumber { get; set; }

        public string Format { get; set; }

        public string DriveLetter { get; set; }

        public UInt64 StartBlock { get; set; }

        public UInt64 HiddenBlocks { get; set; }

        public UInt64 PartitionLength { get; set; }

        public UInt16 PartitionType { get; set; }

        public bool PrimaryPartition { get; set; }

        public bool ActivePartition { get; set; }

        public bool Maintenance { get; set; }

        public bool StaticSize { get; set; }

        public string VolumeLabel { get; set; }

        public string GptName { get; set; }

        public UInt64 GptAttributes { get; set; }

        public string GptId { get; set; }

        public string GptType { get; set; }

        //IDataErrorInfo implementation
        string IDataErrorInfo.Error { get { return null; } }

        /// <summary>
        /// The key lookup is exact and case-sensitive. Only the two listed strings reach a
        /// validator, and any other name, property names included, gives null, which means no
        /// error.
        /// </summary>
        string IDataErrorInfo.this[string propertyName] { get { return GetValidationError(propertyName); } }

        /// <summary>
        /// This one list controls both which names GetValidationError answers and what IsValid
        /// checks.
        /// </summary>
        static readonly string[] ValidatedProperties = 
        { 
            "partionnumber",
            "partiontablenumber"
        };

        /// <summary>
        /// True only when every listed key reports no error.
        /// </summary>
        public bool IsValid
        {
            get {
                foreach (string property in ValidatedProperties)
                    if (GetValidationError(property) != null)
                        return false;

                return true;
            }
        }

        private string GetValidationError(string propertyName)
        {
            // Names that are not on the list return here, before the switch runs.
            if (Array.IndexOf(ValidatedProperties, propertyName) < 0)
                return null;

            string error = null;

            switch (propertyName)
            {
                case "partionnumber":
                    error = this.ValidatePartitionNumber();
                    break;
                case "partiontablenumber":
                    error = this.ValidatePartitionTableNumber();
                    break;
            }

            return error;
        }

        /// <summary>
        /// This always returns null, so it passes for every partition number.
        /// </summary>
        private string ValidatePartitionNumber()
        {
            return null;
        }

        /// <summary>
        /// This also always returns null, so every table number passes.
        /// </summary>
        private string ValidatePartitionTableNumber()
        {
            return null;
        }

        /// <summary>
        /// True for null, empty or whitespace-only text.
        /// </summary>
        private static bool IsStringMissing(string value)
        {
            return
                string.IsNullOrEmpty(value) ||
                value.Trim() == string.Empty;
        }

    }
}
