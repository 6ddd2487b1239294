/*
 * Checks wildcard matching, the text fields of PublisherCode, the marshalled sizes of the pipe
 * structs, and the cloud root catalog kept in a temporary SQLite file. The catalog test builds the
 * table through the Finisar.SQLite types, then drives SQLiteCloudRoot without running its
 * constructor.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using BackupUtilities;
using Finisar.SQLite;
using SqlItemQueue;
using Xunit;

namespace BackupSuite.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void WildcardMatchFollowsStarAndQuestionMarkRules()
        {
            // A third argument of true ignores case; *.* also matches a name with no dot.
            Assert.True(FileRoutines.WildcardMatch("NODOT", "*.*", false));
            Assert.True(FileRoutines.WildcardMatch("Report.DOCX", "*.docx", true));
            Assert.False(FileRoutines.WildcardMatch("Report.DOCX", "*.docx", false));
            // ? stands for exactly one character, so file12.tmp fails.
            Assert.True(FileRoutines.WildcardMatch("file1.tmp", "file?.tmp", false));
            Assert.False(FileRoutines.WildcardMatch("file12.tmp", "file?.tmp", false));
            // A star may span any run of characters, but the text after it must end the name.
            Assert.True(FileRoutines.WildcardMatch("abcXYZdef", "abc*def", false));
            Assert.False(FileRoutines.WildcardMatch("abcXYZde", "abc*def", false));
        }

        [Fact]
        public void PublisherCodeSplitsItsBitRanges()
        {
            var code = new PublisherCode(0x01002003_00020302UL);
            Assert.Equal("Fabrikam Software Co", code.Publisher);
            Assert.Equal("Flash", code.Edition);
            Assert.Equal("Download", code.Features);
            Assert.Equal("1.2.3", code.Build);
            // LicenseCode is the value written as 16 upper-case hex digits.
            Assert.Equal("0100200300020302", code.LicenseCode);
            Assert.Equal("None", new PublisherCode(0x0F).Publisher);
        }

        [Fact]
        public void PipeMessagesHaveTheirWireSizes()
        {
            // Pinning the marshalled sizes makes any change to the structs' field layout fail
            // here.
            Assert.Equal(1002, Marshal.SizeOf(typeof(PipeServer.MessageStruct)));
            Assert.Equal(1029, Marshal.SizeOf(typeof(PipeServer.ProgressStruct)));
        }

        [Fact]
        public void CloudRootCatalogListsOneComputerInOrderAndRemovesWhatItIsAsked()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (SQLiteConnection conn = new SQLiteConnection { ConnectionString = "Data Source=" + path + ";Version=3" })
            {
                conn.Open();
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE [message_queue] ( [pcid] text, [cloudid] text, [name] text, [pcname] text, [type] integer, [size] integer, [starttime] integer, [endtime] integer, [files] integer, [folders] integer, [bytes] integer)";
                    cmd.ExecuteNonQuery();
                }
            }
            // The constructor's File.Exists goes through AlphaFS, so the catalog is opened on its path directly.
            SQLiteCloudRoot root = (SQLiteCloudRoot)FormatterServices.GetUninitializedObject(typeof(SQLiteCloudRoot));
            // GetUninitializedObject skips the constructor, so the private mDbPath of the
            // SQLiteDatabase base is set by reflection before any call.
            typeof(SQLiteDatabase).GetField("mDbPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(root, path);
            // Two of the three rows belong to pc1, and c3 is added after c1.
            foreach (string[] backup in new[] { new[] { "pc1", "c1" }, new[] { "pc2", "c2" }, new[] { "pc1", "c3" } })
                root.AccessDatabase(new SQLiteCloudRootItem { ComputerId = backup[0], CloudId = backup[1], FileName = backup[1] + ".db3", PcName = backup[0], Type = 1 }, DatabaseAccessType.DatabaseAdd);

            List<string> listed = new List<string>();
            root.mCallback = item => { listed.Add(item.CloudId); return 0; };
            int count = 0;
            root.GetSqlItem("pc1", 1, DatabaseQueryOrder.Descending, ref count);
            // The row for pc2 is left out, and the descending order puts c3 before c1.
            Assert.Equal(new[] { "c3", "c1" }, listed);

            // An item with only CloudId set is enough to remove c3.
            root.AccessDatabase(new SQLiteCloudRootItem { CloudId = "c3" }, DatabaseAccessType.DatabaseRemove);
            Assert.Equal(new[] { "c1" }, root.GetRootBackupItems("pc1").ConvertAll(item => item.CloudId));
            // Called with no item, the remove empties the catalog, so no computers are left.
            root.AccessDatabase(DatabaseAccessType.DatabaseRemove);
            Assert.Empty(root.GetRootPcs());
            Assert.True(root.Clear());

            // A zero-byte file has no message_queue table, and Clear then returns false.
            File.WriteAllBytes(path, new byte[0]);
            Assert.False(root.Clear());
        }
    }
}
