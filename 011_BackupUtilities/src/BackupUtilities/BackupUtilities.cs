/*
 * Formats byte counts as readable sizes such as "1.5 MB". The ToFileSize extensions build a
 * composite format of "{0:fs}" or "{0:fs:p}" and pass it, with a new FileSizeFormatProvider, to
 * string.Format. The provider returns itself as the ICustomFormatter, so Format receives every
 * placeholder. Format divides by the largest unit the value exceeds and prints it with an N
 * format. BackupConfig.Instance.ConfigHddCapacities chooses between 1000-based and 1024-based
 * units.
 */
using System;

namespace BackupUtilities
{
    public static class ExtensionMethods
    {
        public static string ToFileSize(this UInt64 l)
        {
            return string.Format(new FileSizeFormatProvider(false), "{0:fs}", l);
        }

        /// <summary>
        /// The precision p goes into the placeholder: p = 2 gives "{0:fs:2}", which Format turns
        /// into the N2 numeric format.
        /// </summary>
        public static string ToFileSize(this UInt64 l, uint p)
        {
            string myFormat = "{0:fs:" + p + "}";
            return string.Format(new FileSizeFormatProvider(false), myFormat, l);
        }

        /// <summary>
        /// displayInTB only lets values above one terabyte be shown in TB; without it the largest
        /// unit is GB.
        /// </summary>
        public static string ToFileSize(this UInt64 l, bool displayInTB)
        {
            return string.Format(new FileSizeFormatProvider(displayInTB), "{0:fs}", l);
        }

        public static string ToFileSize(this UInt64 l, uint p, bool displayInTB)
        {
            string myFormat = "{0:fs:" + p + "}";
            return string.Format(new FileSizeFormatProvider(displayInTB), myFormat, l);
        }
    }

    public class FileSizeFormatProvider : IFormatProvider, ICustomFormatter
    {
        /// <summary>
        /// Static, so each constructor call overwrites it for every instance, and Format reads
        /// whichever value was set most recently.
        /// </summary>
        static bool m_DisplayInTB = false;

        /// <summary>
        /// The Hd constants are 1000-based units, used when ConfigHddCapacities is set; the Ms
        /// constants below are 1024-based units, used otherwise.
        /// </summary>
        public static readonly decimal OneKiloByteHd = 1000M;
        public static readonly decimal OneMegaByteHd = 1000M * 1000M;
        public static readonly decimal OneGigaByteHd = 1000M * 1000M * 1000M;
        public static readonly decimal OneTeraByteHd = 1000M * 1000M * 1000M * 1000M;

        public static readonly decimal OneKiloByteMs = 1024M;
        public static readonly decimal OneMegaByteMs = 1024M * 1024M;
        public static readonly decimal OneGigaByteMs = 1024M * 1024M * 1024M;
        public static readonly decimal OneTeraByteMs = 1024M * 1024M * 1024M * 1024M;

        private const string fileSizeFormat = "fs";

        public FileSizeFormatProvider(bool displayInTB)
        {
            m_DisplayInTB = displayInTB;
        }
        public object GetFormat(Type formatType)
        {
            // Returning itself for ICustomFormatter makes string.Format send each placeholder,
            // including non-"fs" ones, through Format below.
            if (formatType == typeof(ICustomFormatter)) return this;
            return null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            // Null formats and formats not starting with "fs" go to the argument's own formatting,
            // so a mixed format string still works.
            if (format == null || !format.StartsWith(FileSizeFormatProvider.fileSizeFormat))
            {
                return defaultFormat(format, arg, formatProvider);
            }

            if (arg is string)
            {
                return defaultFormat(format, arg, formatProvider);
            }

            decimal size;

            // Any numeric type becomes a decimal here; arguments that cannot be converted fall
            // back to default formatting.
            try
            {
                size = Convert.ToDecimal(arg);
            }
            catch (InvalidCastException)
            {
                return defaultFormat(format, arg, formatProvider);
            }

            // Bare "fs" means one decimal place; for "fs:3" the text after the three-character
            // prefix, "3", becomes the precision.
            string fileSizeFormat = "1";
            if (!format.Equals(FileSizeFormatProvider.fileSizeFormat))
            {
                fileSizeFormat = format.Substring(3);
            }

            string suffix = " B";
            // Comparisons are strictly greater-than, so exactly 1000 bytes stays in B. For
            // 1,500,000 bytes, 1000-based units give 1.5 → "1.5 MB"; 1024-based units give
            // 1,500,000 / 1,048,576 ≈ 1.43 → "1.4 MB".
            if (BackupConfig.Instance.ConfigHddCapacities)
            {
                // The TB branch overrides any requested precision with two decimals.
                if (m_DisplayInTB && size > FileSizeFormatProvider.OneTeraByteHd)
                {
                    size /= FileSizeFormatProvider.OneTeraByteHd;
                    suffix = " TB";
                    fileSizeFormat = "2";
                }
                else if (size > OneGigaByteHd)
                {
                    size /= OneGigaByteHd;
                    suffix = " GB";
                }
                else if (size > OneMegaByteHd)
                {
                    size /= OneMegaByteHd;
                    suffix = " MB";
                }
                else if(size > OneKiloByteHd)
                {
                    size /= OneKiloByteHd;
                    suffix = " KB";
                }
            }
            else
            {
                if (m_DisplayInTB && size > FileSizeFormatProvider.OneTeraByteMs)
                {
                    size /= FileSizeFormatProvider.OneTeraByteMs;
                    suffix = " TB";
                    fileSizeFormat = "2";
                }
                else if (size > OneGigaByteMs)
                {
                    size /= OneGigaByteMs;
                    suffix = " GB";
                }
                else if (size > OneMegaByteMs)
                {
                    size /= OneMegaByteMs;
                    suffix = " MB";
                }
                else if (size > OneKiloByteMs)
                {
                    size /= OneKiloByteMs;
                    suffix = " KB";
                }
            }

            // This inner String.Format uses the current culture, so group and decimal separators
            // follow it: for example 1234.5 with N1 becomes "1,234.5" under English settings.
            return String.Format("{0:N" + fileSizeFormat + "}{1}", size, suffix);

        }

        private static string defaultFormat(string format, object arg, IFormatProvider formatProvider)
        {
            // IFormattable arguments keep the format and provider; any other argument falls back
            // to plain ToString.
            IFormattable formattableArg = arg as IFormattable;
            if (formattableArg != null)
            {
                return formattableArg.ToString(format, formatProvider);
            }
            return arg.ToString();
        }

    }
}
