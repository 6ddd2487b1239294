/*
 * Shows the scanned size of a tree folder by looking up its path in the folder buckets collected
 * by ScanningForDataExclusion, and shows an empty string when the value is not a
 * DirectoryDisplayItem or the folder has no bucket.
 */
using System;
using System.Windows.Data;
using BackupSettings.TreeBrowser.Controllers;
using BackupUtilities;
using BackupSettings.Shared;

namespace BackupSettings.TreeBrowser.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class FolderSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DirectoryDisplayItem tmp = value as DirectoryDisplayItem;
            if (tmp != null)
            {
                // Bucket keys are upper-case paths with a trailing backslash, so "c:\Users" is
                // looked up as "C:\USERS\".
                if ((tmp.Path != null) && ScanningForDataExclusion.Inst.mFolderBuckets.Contains(tmp.Path.ToUpper() +"\\"))
                {
                    return (ScanningForDataExclusion.Inst.mFolderBuckets[tmp.Path.ToUpper() + "\\"] as ScanningForDataExclusion.DictFolderBucket).Size.ToFileSize();
                }
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException("Cannot convert back");
        }
    }
}
