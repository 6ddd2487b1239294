using System.Text.RegularExpressions;
using BackupUtilities;

namespace BackupServer
{
    /// <summary>
    /// Reads the switches of a client's request text, e.g. "/GUID g /VHD \"E:\x.vhd\" /shutdown",
    /// and builds the reply texts that carry more than one value.
    /// </summary>
    public static class MessageText
    {
        /// <summary>
        /// Matches only where an even number of quotes stands before, so a switch's name inside a
        /// quoted value (a password, say) is not taken for the switch.
        /// </summary>
        private const string OutsideQuotes = "(?<=^[^\"]*(?:\"[^\"]*\"[^\"]*)*)";

        /// <summary>
        /// The value after a switch: the text inside the quotes when quoted (a doubled quote stands
        /// for one quote in it), else the text up to the next '/', trimmed. Empty when the switch
        /// is missing.
        /// </summary>
        public static string GetArgument(string text, string name)
        {
            Match match = Regex.Match(text, OutsideQuotes + Regex.Escape(name) + "\\s+(?:\"((?:[^\"]|\"\")*)\"|([^\"/]*))");
            return !match.Success ? string.Empty : match.Groups[1].Success ? match.Groups[1].Value.Replace("\"\"", "\"") : match.Groups[2].Value.Trim();
        }

        /// <summary>
        /// True when the switch stands on its own, so "/R" is not found in "/RESTORE".
        /// </summary>
        public static bool HasSwitch(string text, string name)
        {
            return Regex.IsMatch(text, OutsideQuotes + Regex.Escape(name) + "(?![\\w-])");
        }

        /// <summary>
        /// DefaultPartitions' drive exclusions "/EXC C:\ 1024 ... /X-EXC" as sent, null without any.
        /// </summary>
        public static string GetExclusions(string text)
        {
            int start = text.IndexOf("/EXC ");
            int end = text.IndexOf("/X-EXC");
            return start == -1 || end == -1 ? null : text.Substring(start, end + 6 - start);
        }

        /// <summary>
        /// EncryptGetDeviceStatusDone: "status autoUnlock letterStatus" (a digit per drive letter), e.g. "2 0 21".
        /// </summary>
        public static string EncryptStatus(BackupConfig.BitLockerStatus status, bool autoUnlock, string letters)
        {
            return (int)status + " " + (autoUnlock ? "1" : "0") + " " + letters;
        }

        /// <summary>
        /// Restore items are local paths ("E:\..." or "\\server\...") or cloud items, which start
        /// with their cloud id.
        /// </summary>
        public static bool IsCloudItem(string source)
        {
            return !source.Contains(":\\") && !source.StartsWith("\\\\");
        }

        /// <summary>
        /// Where a restored file goes: the item's name and the file's path below it, joined to the
        /// target without the backup's version folder.
        /// </summary>
        public static string RestoreDestination(string source, string target, string relative)
        {
            string item = source.TrimEnd('\\');
            // A drive root ("F:\") goes to a folder named by its letter, as the engine lays drives out.
            string path = target.TrimEnd('\\') + "\\" + item.Substring(item.LastIndexOf('\\') + 1).TrimEnd(':');
            return BackupUtil.RemoveVersionFolder(relative == string.Empty ? path : path + "\\" + relative);
        }
    }
}
