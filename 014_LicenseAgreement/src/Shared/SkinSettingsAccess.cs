/*
 * Loads a skin's string resources into a process-wide static dictionary and derives product
 * naming, UI variant flags and partner-specific trial and transfer values from them. ReadSettings
 * must run before GetResource or the static fields are read, since they all start empty or false
 * and only ReadSettings fills them. The dictionary is filled once per process: later calls return
 * early, though the resource file is still opened first.
 */
using System;
using System.Collections.Generic;
using System.Resources;

namespace Shared
{
   public class SkinSettingsAccess
   {
        /// <summary>
        /// Shared by every instance; keys are resource names, values the string form of each
        /// resource.
        /// </summary>
        public static Dictionary<string, string> resourceMap = new Dictionary<string, string>();
        
        public static bool IsTaldarenUi = false;
        public static bool IsCbsUi = false;
        public static bool IsAbdUi = false;
        public static bool IsAosUi = false;
        
        public static string ProductPublisher = string.Empty;
        public static string ProductAppName = string.Empty;
        public static string ProductName = string.Empty;
        public static string ProductLevel = string.Empty;
        public static string ProductFullName = string.Empty;
        public static string TrialActivateLink = string.Empty;
        public static string TrialCouponCode = string.Empty;
        public static string TrialDiscount = string.Empty;
        public static string TransferRegLink = string.Empty;

        /// <summary>
        /// Any exception inside the try, such as a missing required key or a duplicate key, is
        /// swallowed, leaving the fields and the dictionary as filled so far; because a non-empty
        /// dictionary causes an early return, a partly failed load is not retried. Opening the
        /// resource file happens outside the try, so a missing or unreadable file throws to the
        /// caller.
        /// </summary>
        public static void ReadSettings()
        {
            using(ResourceReader reader = new ResourceReader(Logging.GetSkinSettingsPath()))
            {
                try
                {
                    // Checked inside the using, so the file is opened and closed even on calls
                    // that load nothing.
                    if (resourceMap.Count > 0) return;

                    foreach(System.Collections.DictionaryEntry dentry in reader )
                    {
                        resourceMap.Add(dentry.Key.ToString(), dentry.Value.ToString());
                    }

                    // The flags come from substring tests on the about-box link, so more than one
                    // can be true; if this key is missing the load stops here.
                    IsTaldarenUi = resourceMap["StringAboutBoxWebLink"].IndexOf("partner-one.example") != -1;
                    IsAosUi = resourceMap["StringAboutBoxWebLink"].IndexOf("partner-two.example") != -1; 
                    IsCbsUi = resourceMap["StringAboutBoxWebLink"].IndexOf("partner-three.example") != -1;

                    ProductPublisher = resourceMap["StringAppPublisher"];
                    ProductAppName = resourceMap["StringAppName"];
                    // ProductName starts as the bare app name and gets the level appended further
                    // down.
                    ProductName = resourceMap["StringAppName"];

                    // Takes the level from the first true flag in the order cloning, professional,
                    // executive, express, system analyzer, survival, flash installer, mapping to
                    // levels 1, 3, 4, 5, 6, 7 and 8; if none is true ProductLevel keeps its
                    // earlier value, empty on first load.
                    switch (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
                    {
                        case true:
                            ProductLevel = resourceMap["StringAppLevel1"];
                            break;
                        default:
                            switch (BackupUtilities.BackupConfig.Instance.ConfigProfessionalSoftware)
                            {
                                case true:
                                    ProductLevel = resourceMap["StringAppLevel3"];
                                    break;
                                default:
                                    switch (BackupUtilities.BackupConfig.Instance.ConfigExecutiveSoftware)
                                    {
                                        case true:
                                            ProductLevel = resourceMap["StringAppLevel4"];
                                            break;
                                        default:
                                            switch (BackupUtilities.BackupConfig.Instance.ConfigExpressSoftware)
                                            {
                                                case true:
                                                    ProductLevel = resourceMap["StringAppLevel5"];
                                                    break;
                                                default:
                                                    switch (BackupUtilities.BackupConfig.Instance.ConfigSystemAnalyzer)
                                                    {
                                                        case true:
                                                            ProductLevel = resourceMap["StringAppLevel6"];
                                                            break;
                                                        default:
                                                            switch (BackupUtilities.BackupConfig.Instance.ConfigSurvivalSoftware)
                                                            {
                                                                case true:
                                                                    ProductLevel = resourceMap["StringAppLevel7"];
                                                                    break;
                                                                default:
                                                                    switch (BackupUtilities.BackupConfig.Instance.ConfigFlashInstallerSoftware)
                                                                    {
                                                                        case true:
                                                                            ProductLevel = resourceMap["StringAppLevel8"];
                                                                            break;
                                                                    }
                                                                    break;
                                                            }
                                                            break;
                                                    }
                                                    break;
                                            }
                                            break;
                                    }
                                    break;
                            }
                            break;
                    }

                    // With app name "App" and no level this gives "App " with a trailing space;
                    // with level "Pro" it gives "App Pro".
                    ProductName = ProductName + " " + ProductLevel;

                    ProductFullName = ProductPublisher + " " + ProductName;

                    // Partner keys end in the partner id, so partner 7 looks up
                    // "StringTrialLinkPartner7"; an absent key yields an empty string rather than
                    // an exception.
                    string linkKey = "StringTrialLinkPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
                    TrialActivateLink = resourceMap.ContainsKey(linkKey) ? resourceMap[linkKey] : string.Empty;

                    linkKey = "StringTrialCouponPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
                    TrialCouponCode = resourceMap.ContainsKey(linkKey) ? resourceMap[linkKey] : string.Empty;
                    
                    linkKey = "StringTrialDiscountPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
                    TrialDiscount = resourceMap.ContainsKey(linkKey) ? resourceMap[linkKey] : string.Empty;

                    linkKey = "StringTransferLinkPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
                    TransferRegLink = resourceMap.ContainsKey(linkKey) ? resourceMap[linkKey] : string.Empty;
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Instance method over the static dictionary; throws KeyNotFoundException for an unknown
        /// id, which is every id when ReadSettings has loaded nothing.
        /// </summary>
        public string GetResource(string resourceId)
        {
            return resourceMap[resourceId];
        }
   }
} /* eon */
