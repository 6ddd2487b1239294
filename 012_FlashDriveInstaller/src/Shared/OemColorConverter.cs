/*
 * Turns a binding into a WPF Brush by reading a colour string from the static skin map that
 * SkinSettingsAccess.ReadSettings fills, and parsing it with BrushConverter. The converter
 * parameter picks the map key and the bound value is ignored. If the map has not been loaded when
 * a binding first evaluates, the lookup throws KeyNotFoundException. Conversion works in one
 * direction only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Shared
{
	[ValueConversion(typeof(string), typeof(string))]
	public class OemColorConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string colorValue = string.Empty;
			// A null parameter switches to the default case, while a parameter that is not a
			// string throws InvalidCastException at this cast.
			switch ((string)parameter)
			{
				// Most cases use the parameter as the key unchanged, but "Primary1", "Primary2"
				// and "Primary5" gain a "Color" prefix. For example, "Primary2" reads the key
				// "ColorPrimary2", and a stored "#FF336699" yields a brush of that colour.
				case "Primary1":
					// ConvertFromString accepts colour names and hex forms, and stored text it
					// cannot parse throws instead of falling back to a default.
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
				case "Primary2":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary2"]);
				case "ColorButtonForeground":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonForeground"]);
				case "ColorButtonBackground":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonBackground"]);
				case "ColorButtonBorder":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonBorder"]);
				case "ColorButtonOverBackground":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonOverBackground"]);
				case "Primary5":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary5"]);
				case "ColorPopupBackground":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPopupBackground"]);
				case "ColorButtonRoundForeground":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonRoundForeground"]);
				case "ColorButtonRoundBackground":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonRoundBackground"]);
				case "ColorRestoreBackground":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorRestoreBackground"]);
				case "ColorRestoreViewBackground":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorRestoreViewBackground"]);
				case "ColorRestoreHighlight":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorRestoreHighlight"]);
				case "ColorDataBrowserBackground":
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorDataBrowserBackground"]);
				// Any unrecognised parameter, including null, gets the ColorPrimary1 brush.
				default:
					return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
			}
		}

		/// <summary>
		/// Bindings that use this converter must be one-way, since updating the source through it
		/// throws.
		/// </summary>
		public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
