/*
 * Supplies skin colors to WPF bindings. Convert ignores the bound value and uses only the
 * ConverterParameter to choose a key in SkinSettingsAccess.resourceMap, then parses that entry's
 * string with BrushConverter into a brush. Each call creates a new BrushConverter and returns a
 * new brush, so nothing is cached and the map is read on every conversion. ConvertBack is
 * unsupported, which limits the converter to one-way bindings.
 */
namespace Shared
{
	using System;
	using System.Globalization;
	using System.Windows.Data;
	using System.Xml.Serialization;

	[ValueConversion(typeof(string), typeof(string))]
	public class OemColorConverter : IValueConverter
	{
		#region Implemented Interfaces

		#region IValueConverter

		/// <summary>
		/// value, targetType and culture are never read, so the same parameter gives the same brush
		/// whatever the source holds. ConvertFromString accepts the usual WPF color text: an entry
		/// such as "#FF336699" or "White" becomes a SolidColorBrush, while unparsable text makes it
		/// throw out of Convert.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var parmStr = string.Empty;
			// A non-string parameter makes this cast throw InvalidCastException. A null parameter
			// matches no case and goes to the default. Matching is exact and case-sensitive, so
			// "primary1" also falls to the default.
			switch ((string)parameter)
			{
				// The five PrimaryN parameters are short forms whose key adds a Color prefix:
				// parameter "Primary3" reads resourceMap["ColorPrimary3"].
				case "Primary1":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
				case "Primary2":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorPrimary2"]);
				case "Primary3":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorPrimary3"]);
				case "Primary4":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorPrimary4"]);
				case "Primary5":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorPrimary5"]);
				// From here on, the parameter and the map key are the same text; for example,
				// "ColorButtonBorder" reads resourceMap["ColorButtonBorder"]. A new skin color
				// needs both a case here and a matching map key.
				case "ColorButtonForeground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonForeground"]);
				case "ColorButtonBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonBackground"]);
				case "ColorButtonBorder":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonBorder"]);
				case "ColorButtonOverBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonOverBackground"]);
				case "ColorButtonOverForeground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonOverForeground"]);
				case "ColorButtonAltBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonAltBackground"]);
				case "ColorButtonAltForeground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonAltForeground"]);
				case "ColorButtonAlt2Border":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonAlt2Border"]);
				case "ColorPopupBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorPopupBackground"]);
				case "ColorButtonRoundForeground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonRoundForeground"]);
				case "ColorButtonRoundBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorButtonRoundBackground"]);
				case "ColorRestoreBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorRestoreBackground"]);
				case "ColorRestoreViewBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorRestoreViewBackground"]);
				case "ColorRestoreHighlight":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorRestoreHighlight"]);
				case "ColorDataBrowserBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorDataBrowserBackground"]);
				case "ColorMainBorder":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorMainBorder"]);
				case "ColorLicenseLogoBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorLicenseLogoBackground"]);
				case "ColorCompanyForeground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorCompanyForeground"]);
				case "ColorFormatterSourceCaption":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorFormatterSourceCaption"]);
				case "ColorFormatterTargetCaption":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorFormatterTargetCaption"]);
				case "ColorLauncherBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorLauncherBackground"]);
				case "ColorLogoBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorLogoBackground"]);
				case "ColorMainBackground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorMainBackground"]);
				case "ColorTrialForeground":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorTrialForeground"]);
				case "ColorMessageBorder":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorMessageBorder"]);
				case "ColorTransferFlyover":
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorTransferFlyover"]);
				// Unknown parameters and null land here, and so do the full key names of the
				// primaries, which have no case of their own: "ColorPrimary2" yields the
				// ColorPrimary1 brush. A misspelled parameter therefore shows the first primary
				// color instead of failing.
				default:
					return (new System.Windows.Media.BrushConverter()).ConvertFromString(parmStr = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
			}
		}

		/// <summary>
		/// Always throws NotSupportedException, so a TwoWay or OneWayToSource binding that uses
		/// this converter fails when the target pushes a value back.
		/// </summary>
		public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion

		#endregion
	}
}
