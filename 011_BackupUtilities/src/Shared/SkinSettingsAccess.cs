using System;
using BackupUtilities;
using System.Collections.Generic;
using System.Resources;

namespace Shared {
    /// <summary>
    /// Loads the necessary settings required to skin our product.
    /// </summary>
    public class SkinSettingsAccess {

        /// <summary>
        /// Resource map holding our SkinSettings values accessible in the SkinSettingsAccess class.
        /// </summary>
        public static Dictionary<string, string> resourceMap = new Dictionary<string, string>();

        /// <summary>
        /// Boolean value that returns whether this UI is the main brand skin.
        /// </summary>
        public static bool IsTaldarenUi = false;

        /// <summary>
        /// Boolean value which returns whether this UI is a partner brand skin.
        /// </summary>
        public static bool IsCbsUi = false;

        /// <summary>
        /// Boolean value which returns whether this UI is RescueDrive.
        /// </summary>
        public static bool IsResDrUi = false;

        /// <summary>
        /// Boolean value which returns whether this UI is MyRansomShield.
        /// </summary>
        public static bool IsMyRsUi = false;

        /// <summary>
        /// Boolean value which returns whether this UI is ABackupDesk.
        /// </summary>
        public static bool IsAbdUi = false;

        /// <summary>
        /// Boolean value which returns whether this UI is the second partner brand skin.
        /// </summary>
        public static bool IsAosUi = false;

        /// <summary>
        /// A public accessible static string value holding the product publisher (company name).
        /// </summary>
        public static string ProductPublisher = string.Empty;

        /// <summary>
        /// A public accessible static string value holding the product name without any levels attached.
        /// </summary>
        public static string ProductAppName = string.Empty;

        /// <summary>
        /// A public accessible static string value holding the full product name with the level attached.
        /// </summary>
        public static string ProductName = string.Empty;

        /// <summary>
        /// A public accessible static string value holding the name of the product software level.
        /// </summary>
        public static string ProductLevel = string.Empty;

        /// <summary>
        /// A public accessible static string value holding the full product name of the product.
        /// </summary>
        public static string ProductFullName = string.Empty;

        /// <summary>
        /// Gets the product trial days.
        /// </summary>
        public static uint TrialDays = 0;

        /// <summary>
        /// A public accessible static string value holding the product trial activation link.
        /// </summary>
        public static string TrialActivateLink = string.Empty;

        /// <summary>
        /// A public accessible static string value holding the product trial coupon code.
        /// </summary>
        public static string TrialCouponCode = string.Empty;

        /// <summary>
        /// A public accessible static string value holding the product trial discount.
        /// </summary>
        public static string TrialDiscount = string.Empty;

        /// <summary>
        /// A public accessible static string value holding transfer path to trial registration link.
        /// </summary>
        public static string TransferRegLink = string.Empty;

        /// <summary>
        /// Collects the settings in SkinSettings.<br/>
        /// Fills in the required fields needed to show skins.
        /// </summary>
        public static void ReadSettings() {
            // The reader is opened and disposed on every call, even when the map is already filled
            // and the method returns at once; the path must exist or the constructor throws
            // outside the try block.
            using (ResourceReader settings = new ResourceReader(Logging.GetSkinSettingsPath())) {
                try {
                    // Runs only once per process: the map is static and never cleared, so a second
                    // call keeps the first values, and a repeat Add of the same key would throw.
                    if (resourceMap.Count > 0)
                        return;
                    foreach (System.Collections.DictionaryEntry resource in settings)
                        resourceMap.Add(resource.Key.ToString(), resource.Value.ToString());
                    // Brand flags come from substrings of the about-box link; if that key is
                    // missing, the lookup throws and every later field keeps its empty or zero
                    // default.
                    IsTaldarenUi = resourceMap["StringAboutBoxWebLink"].IndexOf("brand-one.example") != -1;
                    IsAosUi = resourceMap["StringAboutBoxWebLink"].IndexOf("brand-two.example") != -1;
                    IsMyRsUi = resourceMap["StringAboutBoxWebLink"].IndexOf("brand-three.example") != -1;
                    // A match on the third brand also sets this flag, so it is true for either the
                    // third or the fourth brand.
                    IsResDrUi = (IsMyRsUi || (resourceMap["StringAboutBoxWebLink"].IndexOf("brand-four.example") != -1));
                    // The partner flag is derived and never set from the link directly; it follows
                    // the third and fourth brand flags only.
                    IsCbsUi = (IsMyRsUi || IsResDrUi);
                    ProductPublisher = resourceMap["StringAppPublisher"];
                    ProductAppName = resourceMap["StringAppName"];
                    // Starts equal to the app name; the level is appended below.
                    ProductName = resourceMap["StringAppName"];

                    // Order matters: the first true config flag wins, so when several are set, the
                    // earlier branch decides the level, and none set leaves the level empty.
                    if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
                        ProductLevel = resourceMap["StringAppLevel1"];
                    else if (BackupUtilities.BackupConfig.Instance.ConfigProfessionalSoftware)
                        ProductLevel = resourceMap["StringAppLevel3"];
                    else if (BackupUtilities.BackupConfig.Instance.ConfigExecutiveSoftware)
                        ProductLevel = resourceMap["StringAppLevel4"];
                    else if (BackupUtilities.BackupConfig.Instance.ConfigExpressSoftware)
                        ProductLevel = resourceMap["StringAppLevel5"];
                    else if (BackupUtilities.BackupConfig.Instance.ConfigSystemAnalyzer)
                        ProductLevel = resourceMap["StringAppLevel6"];
                    else if (BackupUtilities.BackupConfig.Instance.ConfigSurvivalSoftware)
                        ProductLevel = resourceMap["StringAppLevel7"];
                    else if (BackupUtilities.BackupConfig.Instance.ConfigFlashInstallerSoftware)
                        ProductLevel = resourceMap["StringAppLevel8"];

                    // With name "Backup" and level "Pro" this gives "Backup Pro"; an empty level
                    // leaves the name alone, so no trailing space.
                    ProductName = (ProductLevel.Length == 0) ? ProductName : ProductName + ' ' + ProductLevel;
                    ProductFullName = ProductPublisher + ' ' + ProductName;
                    // Trial keys carry the partner id as a suffix, for example
                    // "StringTrialLinkPartner3"; a missing key gives an empty value, not an
                    // exception.
                    string strTrial = "StringTrialLinkPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
                    TrialActivateLink = resourceMap.ContainsKey(strTrial) ? resourceMap[strTrial] : string.Empty;
                    strTrial = "StringTrialCouponPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
                    TrialCouponCode = resourceMap.ContainsKey(strTrial) ? resourceMap[strTrial] : string.Empty;
                    strTrial = "StringTrialDiscountPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
                    TrialDiscount = resourceMap.ContainsKey(strTrial) ? resourceMap[strTrial] : string.Empty;
                    // A missing key or a value that is not a non-negative whole number throws
                    // here; the catch then leaves the trial days at zero.
                    TrialDays = Convert.ToUInt32(resourceMap["StringTrialDays"]);
                } catch (Exception) {
                    // Ignore all exceptions...
                }
            }
        }

        /// <summary>
        /// Returns the settings value based on its key identifier.
        /// </summary>
        /// <param name="resourceId">The settings key id.</param>
        /// <returns>Returns the settings value based on its key id.</returns>
        public string GetResource(string resourceId) {
            // Throws KeyNotFoundException for an unknown key and reads the shared static map, so
            // it only works after ReadSettings has filled it.
            return resourceMap[resourceId];
        }
    }
}
