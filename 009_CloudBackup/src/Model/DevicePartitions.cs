/*
 * Holds one partition's fields as typed properties and builds them from the string values read
 * from a partition list file. CreatePartition does the conversions, parsing some numbers as
 * decimal and others as hexadecimal. The protected constructor leaves the static factories as the
 * way to create instances outside subclasses. IDataErrorInfo and IsValid both route property names
 * through GetValidationError, which only consults names listed in ValidatedProperties.
 */
using System;
using System.ComponentModel;

namespace CloudBackup.Model {
    public class DevicePartitions : System.ComponentModel.IDataErrorInfo {
        public static DevicePartitions CreateNewPartitionList() {
            return new DevicePartitions();
        }

        /// <summary>
        /// partNum and partTableNum are decimal, while start, hidden, length, type and GPT
        /// attribute strings are hexadecimal, so startBlock "800" gives 2048. An empty drive letter
        /// becomes '\0'; otherwise its first character is uppercased, so "d" gives 'D'. Flags are
        /// true only for the exact text "1", so "true" or "01" give false. Text that does not parse
        /// or does not fit throws FormatException or OverflowException to the caller.
        /// </summary>
        public static DevicePartitions CreatePartition(string partNum, string partTableNum, string driveLetter, string format, string startBlock, string hidBlocks,
                string partLength, string partType, string primary, string active, string maint, string staticSize, string label,
                string gptName, string gptAttrib, string gptId, string gptType) {
            return new DevicePartitions {
                PartitionNumber = Convert.ToUInt16(partNum),
                PartitionTableNumber = Convert.ToUInt16(partTableNum),
                DriveLetter = driveLetter == string.Empty ? '\0' : driveLetter.ToUpper()[0],
                Format = format,
                StartBlock = Convert.ToUInt64(startBlock, 16),
                HiddenBlocks = Convert.ToUInt64(hidBlocks, 16),
                PartitionLength = Convert.ToUInt64(partLength, 16),
                PartitionType = Convert.ToUInt16(partType, 16),
                PrimaryPartition = (primary == "1") ? true : false,
                ActivePartition = (active == "1") ? true : false,
                Maintenance = (maint == "1") ? true : false,
                StaticSize = (staticSize == "1") ? true : false,
                VolumeLabel = label,
                GptName = gptName,
                GptAttributes = Convert.ToUInt64(gptAttrib, 16),
                GptId = gptId,
                GptType = gptType
            };
        }

        protected DevicePartitions() { }

        public UInt16 PartitionNumber { get; set; }
        public UInt16 PartitionTableNumber { get; set; }
        public string Format { get; set; }
        public char DriveLetter { get; set; }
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

        // IDataErrorInfo members
        string IDataErrorInfo.Error {
            // No object-level error is reported; checks happen per property through the indexer.
            get { return null; }
        }

        string IDataErrorInfo.this[string propertyName] {
            get { return GetValidationError(propertyName); }
        }

        // IsValid
        public bool IsValid {
            get {
                // Stops at the first validated property that reports an error.
                foreach (string propName in ValidatedProperties)
                    if (GetValidationError(propName) != null)
                        return false;

                return true;
            }
        }

        #region Validation

        private string GetValidationError(string propertyName) {
            // Not a validated property
            if (Array.IndexOf(ValidatedProperties, propertyName) < 0)
                return null;

            string error = null;
            switch (propertyName) {
                case "partionnumber":
                    error = ValidatePartitionNumber();
                    break;
                case "partiontablenumber":
                    error = ValidatePartitionTableNumber();
                    break;
            }
            return error;
        }

        // Validations
        private string ValidatePartitionNumber() {
            return null;
        }

        private string ValidatePartitionTableNumber() {
            return null;
        }
        // Helpers
        private static bool IsStringMissing(string value) {
            return
                String.IsNullOrEmpty(value) ||
                value.Trim() == String.Empty;
        }

        // Properties to validate
        private static readonly string[] ValidatedProperties =
        {
                "partionnumber",
                "partiontablenumber",
        };
        #endregion
    }
}
