/*
 * Turns a file, folder or tree item into a WPF ImageSource holding its shell icon, so views can
 * bind icons straight to their items. Convert picks a path from the bound value, addToDic derives
 * a cache key and loads the image only on a miss, getImage asks GetFileIcon for the small shell
 * icon through SHGetFileInfo, and loadBitmap copies it into a BitmapSource. The cache is static,
 * so icons loaded by one converter instance are reused by all others. Every native handle created
 * on the way is released before the image is returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Drawing;
using Microsoft.Win32;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.TreeBrowser.Controllers;

namespace BackupSettings.TreeBrowser.Converters
{
    [ValueConversion(typeof(string), typeof(ImageSource))]
    public class FileToIconConverter : IValueConverter
    {
        public static MainWindow mMainWin = System.Windows.Application.Current.MainWindow as MainWindow;

        public enum IconSize : int
        {
            small = 0,
            large = 1,
            extraLarge = 2,
            jumbo = 3,
            thumbnail = 4,
        };


        #region SHGetFileInfo

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SHFILEINFO
        {
            /// <summary>
            /// Filled in by SHGetFileInfo; the icon handle belongs to the caller and must be
            /// destroyed after use.
            /// </summary>
            public IntPtr hIcon;
            public IntPtr iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        internal const uint SHGFI_ICON = 0x100;
        internal const uint SHGFI_TYPENAME = 0x400;
        internal const uint SHGFI_LARGEICON = 0x0;    // 'Large icon
        internal const uint SHGFI_SMALLICON = 0x1;    // 'Small icon
        internal const uint SHGFI_SYSICONINDEX = 0x4000;
        internal const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SHGetFileInfo(string pszPath,
                                                    uint dwFileAttributes,
                                                    ref SHFILEINFO psfi,
                                                    uint cbSizeFileInfo,
                                                    uint uFlags); 
        #endregion
        #region cache
        private static string exeFilter = ".exe,.lnk";

        /// <summary>
        /// Shared cache keyed by full path, executable name or lowercase extension.
        /// </summary>
        private static Dictionary<string, ImageSource> iconDic = new Dictionary<string, ImageSource>();
        private static Dictionary<string, ImageSource> thumbDic = new Dictionary<string, ImageSource>();

        private int defaultsize;
        public int DefaultSize { get => defaultsize; set => defaultsize = value; }

        #endregion

        /// <summary>
        /// Returns a managed copy of the small shell icon for a path, or null when the shell gives
        /// no icon or the call throws.
        /// </summary>
        internal static Icon GetFileIcon(string fileName)
        {
            SHFILEINFO shfi = new SHFILEINFO();
            uint flags = SHGFI_ICON |
                         SHGFI_SMALLICON |
                         SHGFI_SYSICONINDEX;
                         
            // A name without a colon, such as "readme.txt", is looked up by its attributes and
            // extension alone, without the shell touching the disk.
            if (fileName.IndexOf(":") == -1)
            {
                flags |= SHGFI_USEFILEATTRIBUTES;
            }

            // Under the XP check, a bare drive such as "C:" becomes "C:\" before the lookup.
            if (OSVersionInfo.IsWinXp32or64 && fileName.Length < 3)
            {
                fileName += @"\";
            }

            try
            {
                SHGetFileInfo(fileName,
                    0,
                    ref shfi,
                    (uint)Marshal.SizeOf(shfi),
                    flags);
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("GetFileIcon: Exception=" + ex.Message);
                return null;
            }

            if (shfi.hIcon != IntPtr.Zero)
            {
                // The clone keeps the icon usable after its native handle is destroyed on the next
                // line.
                Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
                DestroyIcon(shfi.hIcon);
                return icon;
            }
            else
                return null;
        }


        /// <summary>
        /// Matches the lowercase extension as a substring of the comma list, so ".exe" and ".lnk"
        /// both count as executable.
        /// </summary>
        private static bool isExecutable(string fileName)
        {
            string ext = Alphaleonis.Win32.Filesystem.Path.GetExtension(fileName).ToLower();
            if (ext == "") return false;
            return exeFilter.IndexOf(ext) != -1;

        }

        /// <summary>
        /// GetHbitmap creates a GDI bitmap that the caller owns; the finally block frees it even
        /// when the conversion throws.
        /// </summary>
        private static BitmapSource loadBitmap(Bitmap source)
        {
            IntPtr ip = source.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                       ip, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(ip);
            }
        }
        /// <summary>
        /// Key choice: "C:\Data" keeps its full path because its second character is ':',
        /// "setup.exe" keeps its name because executables each carry their own icon, and
        /// "report.PDF" shares the ".pdf" entry with every other PDF.
        /// </summary>
        private ImageSource addToDic(string fileName)
        {
            string key;
            if (fileName.Length > 1 && fileName[1] == ':') key = fileName;
            else key = isExecutable(fileName) ? fileName : Alphaleonis.Win32.Filesystem.Path.GetExtension(fileName).ToLower();
            if (!iconDic.ContainsKey(key))
            {
                lock (iconDic)
                {
                    // A null image from getImage is cached as well, so a failed lookup is not
                    // retried for that key.
                    iconDic.Add(key, getImage(fileName));
                }
            }
            return iconDic[key];
        }

        /// <summary>
        /// Returns null when no icon could be read.
        /// </summary>
        private BitmapSource getImage(string fileName)
        {
            Icon fileIcon = FileToIconConverter.GetFileIcon(fileName);
            if (fileIcon != null)
            {
                Bitmap bm = fileIcon.ToBitmap();
                return loadBitmap(bm);
            }
            return null;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // FileSystemInfo.Name holds no drive letter, so plain files fall through to extension
            // or executable keys.
            if (value is FileSystemInfo)
                return addToDic((value as FileSystemInfo).Name);
            if (value is DirectoryDisplayItem)
            {
                if ((value as DirectoryDisplayItem).Path == null)
                    return addToDic(@"  ");

                return addToDic((value as DirectoryDisplayItem).Path);
            }
         
           return addToDic(@"  ");

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("Cannot convert back");
        }
    }
}
