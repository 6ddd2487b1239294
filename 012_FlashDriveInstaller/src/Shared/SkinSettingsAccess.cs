/*
 * Loads a skin .resources file once into a shared static string map and derives branding fields
 * from it: UI flags, the product name and level, and links and codes chosen by partner. The
 * product level comes from the first enabled flag on BackupUtilities.BackupConfig.Instance, and
 * the trial and transfer entries come from its PartnerId. ReadSettings must run before
 * OemColorConverter or GetResource read the map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System;

namespace Shared
{
	public class SkinSettingsAccess
	{
		/// <summary>
		/// Keys and values are stored in their ToString forms, and only ReadSettings adds entries.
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
		/// The reader is created outside the try, so an error opening the file reaches the caller.
		/// Later errors, such as a missing key, are swallowed and leave the remaining fields at
		/// their earlier values.
		/// </summary>
		public static void ReadSettings()
		{
			using (IResourceReader reader = new ResourceReader(Logging.GetSkinSettingsPath()))
			{
				try
				{
					// The map is never reloaded once it holds any entry, even an incomplete one
					// left by an earlier failed load.
					if (resourceMap.Count > 0)
					{
						return;
					}

					foreach (DictionaryEntry entry in reader)
					{
						resourceMap.Add(entry.Key.ToString(), entry.Value.ToString());
					}

					// Each flag is true when the about-box link contains its text, and the checks
					// are independent. If this key is missing, the throw skips every field set
					// after this point.
					IsTaldarenUi = resourceMap["StringAboutBoxWebLink"].IndexOf("partner-one.example") == -1 ? false : true;
					IsAosUi = resourceMap["StringAboutBoxWebLink"].IndexOf("partner-two.example") == -1 ? false : true;
					IsCbsUi = resourceMap["StringAboutBoxWebLink"].IndexOf("partner-three.example") == -1 ? false : true;
					ProductPublisher = resourceMap["StringAppPublisher"];
					ProductAppName = resourceMap["StringAppName"];
					ProductName = resourceMap["StringAppName"];

					// Only the first enabled flag in this chain applies. If none is set,
					// ProductLevel keeps its earlier value, which is empty on a first load, and
					// the name then ends with a space.
					if (BackupUtilities.BackupConfig.Instance.ConfigCloningSoftware)
					{
						ProductLevel = resourceMap["StringAppLevel1"];
					}
					else if (BackupUtilities.BackupConfig.Instance.ConfigProfessionalSoftware)
					{
						ProductLevel = resourceMap["StringAppLevel3"];
					}
					else if (BackupUtilities.BackupConfig.Instance.ConfigExecutiveSoftware)
					{
						ProductLevel = resourceMap["StringAppLevel4"];
					}
					else if (BackupUtilities.BackupConfig.Instance.ConfigExpressSoftware)
					{
						ProductLevel = resourceMap["StringAppLevel5"];
					}
					else if (BackupUtilities.BackupConfig.Instance.ConfigSystemAnalyzer)
					{
						ProductLevel = resourceMap["StringAppLevel6"];
					}
					else if (BackupUtilities.BackupConfig.Instance.ConfigSurvivalSoftware)
					{
						ProductLevel = resourceMap["StringAppLevel7"];
					}
					else if (BackupUtilities.BackupConfig.Instance.ConfigFlashInstallerSoftware)
					{
						ProductLevel = resourceMap["StringAppLevel8"];
					}

					// For example, app name "Backup", level "Pro" and publisher "Pub" give
					// ProductName "Backup Pro" and ProductFullName "Pub Backup Pro".
					ProductName = ProductName + " " + ProductLevel;
					ProductFullName = ProductPublisher + " " + ProductName;

					{
						// A PartnerId of 3 forms the key "StringTrialLinkPartner3". An absent key
						// yields an empty string instead of throwing.
						string resourceString = "StringTrialLinkPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
						TrialActivateLink = resourceMap.ContainsKey(resourceString) ? resourceMap[resourceString] : string.Empty;

						resourceString = "StringTrialCouponPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
						TrialCouponCode = resourceMap.ContainsKey(resourceString) ? resourceMap[resourceString] : string.Empty;

						resourceString = "StringTrialDiscountPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
						TrialDiscount = resourceMap.ContainsKey(resourceString) ? resourceMap[resourceString] : string.Empty;

						resourceString = "StringTransferLinkPartner" + BackupUtilities.BackupConfig.Instance.PartnerId.ToString();
						TransferRegLink = resourceMap.ContainsKey(resourceString) ? resourceMap[resourceString] : string.Empty;
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// This instance method reads the shared static map and throws KeyNotFoundException for an
		/// unknown id or before the map is loaded.
		/// </summary>
		public string GetResource(string resourceId)
		{
			return resourceMap[resourceId];
		}
	}
}
