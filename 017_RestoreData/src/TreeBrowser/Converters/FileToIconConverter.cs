/*
 * Turns items bound in the restore tree into images. File system entries and file display items
 * are looked up through the shell's SHGetFileInfo as small icons and converted from GDI icons to
 * WPF BitmapSource objects. Those images are kept in a static cache that all converter instances
 * share. Directory display items are first tested against node flags in a fixed order, each
 * mapping to a packed application image, and only nodes that match none of them fall through to
 * the shell lookup. Any other value gets the shell's icon for a name with no extension.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Alphaleonis.Win32.Filesystem;
using RestoreData.TreeBrowser.Controllers;

namespace RestoreData.TreeBrowser.Converters
{
    // Assumes value given will be of type string representing a full path,
    // Directory or File.
    [ValueConversion(typeof(string), typeof(ImageSource))]
    public class FileToIconConverter : IValueConverter
    {
        /// <summary>
        /// Read once, when the type is first initialised; it is null if the main window is not a
        /// MainWindow at that moment.
        /// </summary>
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public enum IconSize
        {
            small = 0,
            large = 1,
            extraLarge = 2,
            jumbo = 3,
            thumbnail = 4
        };


        /// <summary>
        /// The layout must match the Win32 SHFILEINFO structure, including the fixed 260- and
        /// 80-character inline buffers, because SHGetFileInfo writes into it directly and is given
        /// its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SHFILEINFO
        {
            public IntPtr hIcon;
            public IntPtr iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        internal const uint SHGFI_ICON = 0x100;
        internal const uint SHGFI_TYPENAME = 0x0400;
        internal const uint SHGFI_LARGEICON = 0x0;    // 'Large icon
        internal const uint SHGFI_SMALLICON = 0x1;    // 'Small icon
        internal const uint SHGFI_SYSICONINDEX = 0x4000;
        internal const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;


        private int defaultsize;
        /// <summary>
        /// Comma-separated extensions, searched as a substring by isExecutable. Files with these
        /// extensions get one cache entry per name instead of one per extension.
        /// </summary>
        private static string exeFilter = ".exe,.lnk";

        /// <summary>
        /// The cache is static, so it outlives any single converter instance; entries are never
        /// removed here.
        /// </summary>
        private static Dictionary<string, ImageSource> iconDic = new Dictionary<string, ImageSource>();
        private static Dictionary<string, ImageSource> thumbDic = new Dictionary<string, ImageSource>();

        public int DefaultSize
        {
            get
            {
                return defaultsize;
            }
            set
            {
                defaultsize = value;
            }
        }

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SHGetFileInfo(
            string pszPath,
            uint dwFileAttributes,
            ref SHFILEINFO psfi,
            uint cbSizeFileInfo,
            uint uFlags
        );

        /// <summary>
        /// Returns a managed copy of the small shell icon for the name, or null when the shell call
        /// throws or returns no icon handle.
        /// </summary>
        internal static Icon GetFileIcon(string fileName)
        {
            SHFILEINFO shfi = new SHFILEINFO();

            uint flag = SHGFI_SMALLICON | SHGFI_ICON | SHGFI_SYSICONINDEX;

            // Only uses the name to determine the file type
            if (fileName.IndexOf(":") == -1)
            {
                // With this flag and attributes of 0 the shell does not open the item, so a bare
                // name such as "report.pdf" or "  " still yields the generic icon for its type.
                // Names that contain ":" are looked up as real paths.
                flag |= SHGFI_USEFILEATTRIBUTES;
            }

            //The way to let windows work for folder icon under WExp windows service pack2
            if (OSVersionInfo.IsWinXp32or64)
            {
                // For example "C:" becomes "C:\", so the call refers to the drive root.
                if (fileName.Length < 3) fileName = fileName + "\\";
            }

            try
            {
                SHGetFileInfo(fileName, 0, ref shfi, (uint)Marshal.SizeOf(shfi), flag);
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetFileIcon: Exception=" + ex.Message);

                return null;
            }

            if (!shfi.hIcon.Equals(IntPtr.Zero))
            {
                // Icon.FromHandle does not take ownership of the handle, so the icon is cloned
                // before the shell's handle is destroyed. Without the clone, the returned icon
                // would point at a freed handle.
                Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
                DestroyIcon(shfi.hIcon);
                return icon;
            }

            return null;
        }

        private static bool isExecutable(string fileName)
        {
            string ext = Path.GetExtension(fileName).ToLower();
            // Without this check the empty extension would match, because IndexOf of an empty
            // string returns 0.
            if (ext == "")
            {
                return false;
            }
            return (!(exeFilter.IndexOf(ext) == -1));
        }

        private static BitmapSource loadBitmap(System.Drawing.Bitmap source)
        {
            // GetHbitmap creates a GDI bitmap that the caller must free; the finally block deletes
            // it whether or not the WPF conversion succeeds.
            IntPtr ip = source.GetHbitmap();

            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip,
                          IntPtr.Zero, Int32Rect.Empty,
                          System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(ip);
            }
        }

        private ImageSource addToDic(string fileName)
        {
            string key;
            // Examples of the key choice: "C:\Data" is keyed by the whole name, "tool.exe" by its
            // own name, "A.DOCX" and "b.docx" share ".docx", and every name without an extension
            // shares "".
            if (fileName.Length > 1 && fileName[1] == ':')
            {
                key = fileName;
            }
            else
            {
                key = isExecutable(fileName) ? fileName : Path.GetExtension(fileName).ToLower();
            }

            // A null image from getImage is cached too, so a failed lookup is not retried for that
            // key while the cache lives.
            if (iconDic.ContainsKey(key) == false)
            {
                lock (iconDic)
                {
                    iconDic.Add(key, getImage(fileName));
                }
            }
            return iconDic[key];
        }

        private BitmapSource getImage(string fileName)
        {
            Icon icon = GetFileIcon(fileName);
            if (icon != null)
            {
                return loadBitmap(icon.ToBitmap());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes the image at the given pixel width; because only the width is set, WPF keeps the
        /// aspect ratio when choosing the height.
        /// </summary>
        BitmapImage GetBitmapImage(string uriPath, int width)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(uriPath, UriKind.Absolute);
            image.DecodePixelWidth = width;
            image.EndInit();

            return image;
        }


        #region IValueConverter Members


        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // FileSystemInfo.Name carries no drive, so these entries are cached by extension
            // unless they are executables.
            if (value is FileSystemInfo)
            {
                return addToDic((value as FileSystemInfo).Name);
            }
            else if (value is DirectoryDisplayItem)
            {
                DirectoryDisplayItem node = value as DirectoryDisplayItem;

                // Node flags are tested in this order and the first true flag wins; a node flagged
                // as both a system job and a cloud job shows the system image.
                if (node.IsSystemJob)
                {
                    // Job images are decoded at a fixed width of 45 pixels (40 for data jobs),
                    // while the other packed images load at their own size.
                    return GetBitmapImage("pack://application:,,,/AppImages;component/Images/RestoreSystem.png", 45);
                }
                else if (node.IsVhdJob)
                {
                    return GetBitmapImage("pack://application:,,,/AppImages;component/Images/RestoreVHD.png", 45);
                }
                else if (node.IsDataJob)
                {
                    return GetBitmapImage("pack://application:,,,/AppImages;component/Images/RestoreData.png", 40);
                }
                else if (node.IsCloudJob)
                {
                    return GetBitmapImage("pack://application:,,,/AppImages;component/Images/RestoreCloud.png", 45);
                }
                else if (node.IsCloudBackup)
                {
                    return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreCloudRoot.png", UriKind.Absolute)); 
                }
                else if (node.IsCloudPath)
                {
                    // Only cloud folders whose parent is not a cloud job and whose path is longer
                    // than three characters get the folder image; a three-character path such as
                    // "X:\" gets the cloud root image.
                    if (!node.mParent.IsCloudJob && node.Path.Length > 3)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreCloudFolder.png", UriKind.Absolute));
                    }
                    else
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreCloudRoot.png", UriKind.Absolute));
                    }
                }
                else if (node.IsTarget || node.Path == null)
                {
                    return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreJobItem.png", UriKind.Absolute));
                }
                else if (node.IsVhd)
                {
                    if (BackupUtilities.BackupConfig.Instance.StartupBootMenuDevice == node.Path)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreVHDMenu.png", UriKind.Absolute));
                    }
                    else
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreVHDPath.png", UriKind.Absolute));
                    }
                }
                else if (node.IsVersion)
                {
                    return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreVersionSmall.png", UriKind.Absolute));
                }
                else if (node.mParent != null)
                {
                    // When the parent is neither a version nor a cloud job, nothing is returned
                    // here and control falls through to the shell icon for the node's path.
                    if (node.mParent.IsVersion || node.mParent.IsCloudJob)
                    {
                        return new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreJobItem.png", UriKind.Absolute));
                    }
                }
                else if (node.Path == null)
                {
                    return addToDic("  ");
                }
                // A path that starts with a drive letter is cached under the full path, so each
                // such folder gets its own shell lookup.
                return addToDic((value as DirectoryDisplayItem).Path);
            }
            else if (value is FileDisplayItem)
            {
                return addToDic((value as FileDisplayItem).Name);
            }
            else
            {
                // Two spaces contain no extension and no colon, so this resolves to the shell's
                // generic icon, cached under the shared key "".
                return addToDic("  ");  //get default icon for unknown file type
            }
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("Cannot convert back");
        }

        #endregion
    }
}
