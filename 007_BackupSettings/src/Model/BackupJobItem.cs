using System;

namespace BackupSettings.Model
{
    /// <summary>
    /// BackupJobItem class
    /// </summary>
    public class BackupJobItem
    {
        /// <summary>
        /// creates a single job item (doesn't imply job complete)
        /// </summary>
        /// <param name="sourcePath">path of unprocessed source (e.g. C:\\, D:\\)</param>
        /// <param name="targetPath">device instance id of attached,orphaned -or- simple path to output</param>
        public static BackupJobItem CreateJobItem(string sourcePath, string targetPath, uint itemNumber, uint jobNumber)
        {
            // The target may be a device instance id or a plain output path, so it is stored as
            // given and not checked here.
            return new BackupJobItem {
                SourcePath = sourcePath,
                TargetPath = targetPath,
                ItemNumber = itemNumber,
                JobNumber = jobNumber
            };
        }

        public BackupJobItem()
        {
        }

        public string SourcePath { get; set; }

        public string TargetPath { get; set; }

        public uint ItemNumber { get; set; }

        public uint JobNumber { get; set; }

        public string GetTargetPathSignature
        {
            // Takes the text ending two characters before the first backslash, e.g. "ABCDEF\\x"
            // has its backslash at 6 and gives "ABCD". Throws ArgumentOutOfRangeException when
            // there is no backslash or it is at index 0 or 1.
            get { return this.TargetPath.Substring(0, this.TargetPath.IndexOf('\\') - 2); }
        }

        public bool IsTargetNormalized
        {
            get {
                // True for drive-letter paths ("C:\\...") and UNC paths ("\\\\server"); any other
                // target text gives false.
                return TargetPath.Contains(":\\") || TargetPath.StartsWith("\\\\");
            }
        }

    }

}
