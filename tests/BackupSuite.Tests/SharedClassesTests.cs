/*
 * Tests shared helpers: BackupConfig reading a jobs XML file and writing an element back, trial
 * day counting, site licence file parsing, string and error-code helpers, and AESThenHMAC
 * decryption. Each test instance gets its own temporary folder, made in the constructor and
 * deleted with its contents in Dispose; xUnit builds a new instance for every test, so tests never
 * share files. LoadJobs wraps the given job elements in a backupjobs root, writes them into that
 * folder and loads them into a new BackupConfig.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BackupUtilities;
using Xunit;

namespace BackupSuite.Tests
{
    public class SharedClassesTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "SharedClassesTests-" + Guid.NewGuid().ToString("N"));

        public SharedClassesTests()
        {
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        private static readonly Guid SystemJob = new Guid("11111111-2222-3333-4444-555555555555");
        private static readonly Guid VhdJob = new Guid("66666666-7777-8888-9999-aaaaaaaaaaaa");

        private BackupConfig LoadJobs(string jobs)
        {
            string path = Path.Combine(mFolder, "BackupJobs.xml");
            File.WriteAllText(path, "<backupjobs>" + jobs + "</backupjobs>");
            // Settings.xml is never written here; only the jobs file is filled.
            BackupConfig config = new BackupConfig(Path.Combine(mFolder, "Settings.xml"), path);
            config.LoadJobs();
            return config;
        }

        [Fact]
        public void JobsFileIsReadAndAnEditedJobReadsBack()
        {
            BackupConfig config = LoadJobs(
                "<job><id>" + SystemJob + "</id><name>System</name><sourcesignature>0x1234ABCD</sourcesignature>" +
                "<targetsignature>0x87654321</targetsignature><schedule><option>SystemBackup</option></schedule>" +
                "<itemcount>2</itemcount><item><source>C:\\</source><target>0x87654321-0\\Backups</target></item>" +
                "<item><source>D:\\</source><target>0x87654321-1\\Backups</target></item></job>" +
                "<job><id>" + VhdJob + "</id><name>Vhd</name><schedule><option>vhdsystembackup</option></schedule></job>");

            BackupConfig.JobData job = config[SystemJob];
            Assert.Equal("System", job.JobName);
            Assert.Equal("0x87654321", job.targetSigniture);
            Assert.True(job.Schedule.IsSystemBackup);
            Assert.False(job.Schedule.IsDataBackup);
            Assert.Equal(new[] { 0, 1 }, config.GetBackupJobItems(SystemJob).Select(item => item.mItemNum));
            Assert.Equal("D:\\", config.GetBackupJobItems(job)[1].mSourcePath);
            // The job whose option is SystemBackup becomes mSysJobGuid, and the one with
            // vhdsystembackup, spelled in lower case, becomes mSysVhdJobGuid.
            Assert.Equal(SystemJob, config.mSysJobGuid);
            Assert.Equal(VhdJob, config.mSysVhdJobGuid);
            // An unknown id gives null from the indexer and an empty list from GetBackupJobItems,
            // not an exception.
            Assert.Null(config[Guid.NewGuid()]);
            Assert.Empty(config.GetBackupJobItems(Guid.NewGuid()));

            config.UpdateJobElement(SystemJob, "targetsignature", "0x0BADF00D");
            config.LoadJobs();
            // The new value shows only after LoadJobs reads the jobs again, and both items are
            // still there.
            Assert.Equal("0x0BADF00D", config[SystemJob].targetSigniture);
            Assert.Equal(2, config.GetBackupJobItems(SystemJob).Count);
        }

        [Fact]
        public void ScheduleSlotsHoldHourAndMinuteAndMaskBitsMarkFullRuns()
        {
            // Daily at 23:00, Monday (slot 2) at 14:30 as a full run, the 15th (slot 22) at 00:05.
            BackupConfig config = LoadJobs(
                "<job><id>" + SystemJob + "</id><schedule><fullbackupmask>4</fullbackupmask>" +
                "<trigger slot=\"0\">5888</trigger><trigger slot=\"2\">3614</trigger><trigger slot=\"22\">6149</trigger></schedule></job>");

            // Each trigger keeps the hour above the low byte and the minute in the low byte: 3614
            // is 14 × 256 + 30, so Monday runs at 14:30, and 5888 is 23 × 256 with minute 0.
            BackupConfig.BackupSchedule schedule = config[SystemJob].Schedule;
            // Slot 0 is the daily trigger and the day-of-month slots follow the weekday slots, the
            // 15th at 7 + 15 = 22; a slot with no trigger element reads 0, as Sunday's does.
            Assert.Equal(39, schedule.triggers.Length);
            Assert.Equal(23, schedule.triggers[0] >> 8);
            Assert.Equal(14, schedule.triggers[(int)BackupConfig.JobScheduleDayOfWeek.MONDAY] >> 8);
            Assert.Equal(30, schedule.triggers[(int)BackupConfig.JobScheduleDayOfWeek.MONDAY] & 255);
            Assert.Equal(5, schedule.triggers[7 + 15] & 255);
            Assert.Equal(0, schedule.triggers[(int)BackupConfig.JobScheduleDayOfWeek.SUNDAY]);
            // A fullbackupmask of 4 is 1 << 2, so only the bit for Monday's slot is set and the
            // daily slot's bit 0 stays clear.
            Assert.True((schedule.fullBackupMask & (1UL << (int)BackupConfig.JobScheduleDayOfWeek.MONDAY)) != 0);
            Assert.True((schedule.fullBackupMask & 1UL) == 0);
        }

        [Fact]
        public void ExclusionsMatchFileNamesFoldersAndWildcardPaths()
        {
            BackupConfig config = LoadJobs(
                "<job><id>" + SystemJob + "</id><exclusion>*.tmp</exclusion><exclusion>C:\\Users\\Me\\OneDrive\\</exclusion></job>");
            config.mWatcherList.Add("C:\\Busy\\*.*");
            config.mDriveExclusions.Add("C:\\Windows\\Temp");
            BackupConfig.ExclusionData exclusions = config[SystemJob].Exclusions;

            Assert.True(exclusions.LookupExclusion("a.TMP", "C:\\Data\\a.TMP", false, true));
            // A folder entry ending in a backslash matches that folder's own path given with an
            // empty file name.
            Assert.True(exclusions.LookupExclusion("", "C:\\Users\\Me\\OneDrive\\", false, true));
            Assert.True(exclusions.LookupExclusion("x.log", "C:\\Windows\\Temp\\x.log", false, true));
            // Drive exclusions match whole folder names, so C:\Windows\Temporary is not caught by
            // C:\Windows\Temp.
            Assert.False(exclusions.LookupExclusion("x.log", "C:\\Windows\\Temporary\\x.log", false, true));
            // The watcher list entry excludes the file only under the flags (true, false) of the
            // next call; with (false, true) the same file is kept.
            Assert.False(exclusions.LookupExclusion("f.db", "C:\\Busy\\f.db", false, true));
            Assert.True(exclusions.LookupExclusion("f.db", "C:\\Busy\\f.db", true, false));
        }

        [Fact]
        public void TrialDaysCountFromTheRecordedStart()
        {
            // A start 10 days before today leaves 30 - 10 = 20; a start more than 30 days back
            // stops at 0 rather than going negative; an empty code means no start yet, so all 30
            // days remain; an unreadable date gives 0.
            DateTime today = new DateTime(2024, 3, 20);
            Assert.Equal(30, SoftwareTrial.DaysRemaining(string.Empty, 30, today));
            Assert.Equal(20, SoftwareTrial.DaysRemaining("T20240310", 30, today));
            Assert.Equal(0, SoftwareTrial.DaysRemaining("T20240101", 30, today));
            // A start after today (a clock set back, an edited code) leaves no days.
            Assert.Equal(0, SoftwareTrial.DaysRemaining("T20240401", 30, today));
            Assert.Equal(0, SoftwareTrial.DaysRemaining("Tgarbage", 30, today));
        }

        [Fact]
        public void SiteInfoFileSetsTheSiteLicenceOptions()
        {
            string path = Path.Combine(mFolder, "SiteInfo.ini");
            // Key=value lines; repeated Exclusion keys are collected in file order, and the values
            // 1 and 0 read as true and false.
            File.WriteAllLines(path, new[] { "DatabasePath=\\\\server\\db", "OptionSchedule=1", "OptionRansome=0",
                "Exclusion=C:\\Scratch", "Exclusion=D:\\Cache", "LicensedTo=Zentevik Ltd" });

            SiteLicenseConfig site = new SiteLicenseConfig(path);
            Assert.True(site.SiteLicenseEnabled);
            Assert.Equal("\\\\server\\db", site.DatabasePath);
            Assert.True(site.OptionSchedule);
            Assert.False(site.OptionRansome);
            Assert.Equal(new[] { "C:\\Scratch", "D:\\Cache" }, site.SiteExclusions);
            Assert.True(site.IsLicensedToZentevik);

            // A missing file is not an error: the licence stays disabled and DatabasePath is
            // empty, not null.
            SiteLicenseConfig none = new SiteLicenseConfig(Path.Combine(mFolder, "missing.ini"));
            Assert.False(none.SiteLicenseEnabled);
            Assert.Equal(string.Empty, none.DatabasePath);
        }

        [Fact]
        public void StringHelpersFollowTheirCallers()
        {
            // ReplaceAll replaces every character listed in the second argument with the third, so
            // comma, dot and space vanish here, and & becomes a space in the time text.
            Assert.Equal("1234567", BackupUtil.ReplaceAll("1,234.567", ",. ", ""));
            Assert.Equal("00:01:02 PM", BackupUtil.ReplaceAll("00:01:02&PM", "&", " "));
            Assert.Equal(BackupUtil.Win32ErrorCode.ERROR_DEVICE_NOT_CONNECTED, BackupUtil.GetErrorCode(0x0007048F));
            Assert.True(BackupUtil.IsIllegalCharacter("a?b"));
            Assert.False(BackupUtil.IsIllegalCharacter("Backups 2024"));
            string model = "  SanDisk   Cruzer\0 ";
            // CleanupDeviceString drops the NUL, collapses runs of spaces to one and trims the
            // ends, and also writes the result back through the ref argument.
            Assert.Equal("SanDisk Cruzer", BackupUtil.CleanupDeviceString(ref model));
            Assert.Equal("SanDisk Cruzer", model);
        }

        [Fact]
        public void AesThenHmacDecryptsWhatStandardPrimitivesEncryptedAndRejectsTampering()
        {
            const string password = "Example Backup Software";
            byte[] payload = { 9, 9 };
            byte[] cryptSalt = Enumerable.Range(1, 8).Select(i => (byte)i).ToArray();
            byte[] authSalt = Enumerable.Range(11, 8).Select(i => (byte)i).ToArray();
            byte[] iv = Enumerable.Range(21, 16).Select(i => (byte)i).ToArray();
            // Both keys come from the password through PBKDF2 with 10000 iterations and 32 bytes,
            // each with its own salt, which the decrypt side rebuilds from the salts carried in
            // the message.
            byte[] cryptKey = new Rfc2898DeriveBytes(password, cryptSalt, 10000).GetBytes(32);
            byte[] authKey = new Rfc2898DeriveBytes(password, authSalt, 10000).GetBytes(32);

            byte[] cipher;
            using (Aes aes = Aes.Create())
            {
                // Aes.Create defaults to CBC with PKCS7 padding, so the 12 plaintext bytes become
                // one 16-byte block.
                cipher = aes.CreateEncryptor(cryptKey, iv).TransformFinalBlock(Encoding.UTF8.GetBytes("drive secret"), 0, 12);
            }
            // Layout: the clear payload bytes, crypt salt (8), auth salt (8), IV (16) and
            // ciphertext, then an HMAC-SHA256 tag over all of that; the decrypt call's last
            // argument gives the payload length.
            byte[] body = payload.Concat(cryptSalt).Concat(authSalt).Concat(iv).Concat(cipher).ToArray();
            byte[] message = body.Concat(new HMACSHA256(authKey).ComputeHash(body)).ToArray();

            Assert.Equal("drive secret", AESThenHMAC.SimpleDecryptWithPassword(Convert.ToBase64String(message), password, payload.Length));
            // Flipping one bit of the last ciphertext byte breaks the tag, and the decrypt returns
            // null instead of text.
            message[body.Length - 1] ^= 1;
            Assert.Null(AESThenHMAC.SimpleDecryptWithPassword(Convert.ToBase64String(message), password, payload.Length));
        }
    }
}
