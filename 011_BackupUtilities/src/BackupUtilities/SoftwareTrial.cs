using System;
using System.Globalization;

namespace BackupUtilities
{
    /// <summary>
    /// The trial state, kept as the "trialcode" setting in Settings.xml. The first launch of the
    /// trial records its start as the code "T" + yyyyMMdd; activation in LicenseAgreement
    /// (/ACTIVATETRIAL) replaces it with the licence code. The trial lasts the skin's
    /// StringTrialDays from that start.
    /// </summary>
    public static class SoftwareTrial
    {
        private const string TrialPrefix = "T";
        private const string DateFormat = "yyyyMMdd";
        private static string mTrialCode;

        /// <summary>
        /// The code this process works with; read from the settings when first needed and
        /// refreshed by assigning AccessTrialCode.
        /// </summary>
        public static string TrialCode
        {
            get
            {
                if (mTrialCode == null)
                {
                    mTrialCode = BackupConfig.Instance.ReadSetting("trialcode");
                }
                return mTrialCode;
            }
            set
            {
                mTrialCode = value;
            }
        }

        /// <summary>
        /// The stored code; when there is none yet, today is stored as the start of the trial.
        /// An activation stores its licence code here.
        /// </summary>
        public static string AccessTrialCode
        {
            get
            {
                string code = BackupConfig.Instance.ReadSetting("trialcode");
                if (code == string.Empty)
                {
                    code = TrialPrefix + DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);
                    BackupConfig.Instance.WriteSetting("trialcode", code);
                }
                return code;
            }
            set
            {
                BackupConfig.Instance.WriteSetting("trialcode", value);
            }
        }

        /// <summary>
        /// True until an activation has replaced the trial code.
        /// </summary>
        public static bool IsTrial
        {
            get { return TrialCode == string.Empty || TrialCode.StartsWith(TrialPrefix, StringComparison.Ordinal); }
        }

        public static int TrialDaysRemaining
        {
            get
            {
                global::Shared.SkinSettingsAccess.ReadSettings();
                return DaysRemaining(TrialCode, global::Shared.SkinSettingsAccess.TrialDays, DateTime.Today);
            }
        }

        public static bool IsTrialExpired
        {
            get { return IsTrial && TrialDaysRemaining <= 0; }
        }

        /// <summary>
        /// Days left of trialDays counted from the start in the code; a trial not yet started has
        /// all of them, a code whose start cannot be read or lies after today none.
        /// </summary>
        internal static int DaysRemaining(string trialCode, uint trialDays, DateTime today)
        {
            DateTime start = today;
            if (trialCode != string.Empty &&
                (!DateTime.TryParseExact(trialCode.Substring(TrialPrefix.Length), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out start) ||
                 start.Date > today.Date))
            {
                return 0;
            }
            return Math.Max(0, Math.Min((int)trialDays, (int)trialDays - (today - start.Date).Days));
        }
    }
}
