/*
 * Turns a binding's ConverterParameter into a Brush taken from the skin's colour table. The
 * parameter picks a key in SkinSettingsAccess.resourceMap, and WPF's BrushConverter parses the
 * colour string stored there. The bound value itself is never read, so the binding only chooses
 * which skin colour to show. Conversion runs one way only, because ConvertBack refuses every call.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Shared
{
    [ValueConversion(typeof(String), typeof(String))]
    public class OemColorConverter : IValueConverter
    {
        /// <summary>
        /// Each call builds a fresh BrushConverter and a new brush from the stored string; for a
        /// stored value such as "#FF336699" the result is a SolidColorBrush of that colour. Casting
        /// parameter throws InvalidCastException if a non-string is passed.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = string.Empty;
            // Matching is exact and case-sensitive, so "primary1" goes to the default case. A null
            // parameter also lands in the default case.
            switch ((string)parameter)
            {
                // The five Primary parameters are short forms: "Primary1" to "Primary5" map to
                // keys with a "Color" prefix, e.g. "Primary2" reads "ColorPrimary2".
                case "Primary1":
                    // A key missing from the map is not sent to the default case; only parameters
                    // with no matching case fall back to ColorPrimary1.
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
                case "Primary2":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorPrimary2"]);
                case "Primary3":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorPrimary3"]);
                case "Primary4":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorPrimary4"]);
                case "Primary5":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorPrimary5"]);
                // From here on the parameter is already the full key name and is looked up
                // unchanged.
                case "ColorButtonForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonForeground"]);
                case "ColorButtonBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonBackground"]);
                case "ColorButtonBorder":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonBorder"]);
                // The button keys come in plain, Over and Alt variants, and each parameter reads
                // exactly the key of the same name.
                case "ColorButtonOverBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonOverBackground"]);
                case "ColorButtonOverForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonOverForeground"]);
                case "ColorButtonAltBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonAltBackground"]);
                case "ColorButtonAltForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonAltForeground"]);
                // Alt2 has only a border case; a parameter such as "ColorButtonAlt2Background" has
                // no case and gets the default brush.
                case "ColorButtonAlt2Border":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonAlt2Border"]);
                case "ColorPopupBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorPopupBackground"]);
                case "ColorButtonRoundForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonRoundForeground"]);
                case "ColorButtonRoundBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorButtonRoundBackground"]);
                case "ColorRestoreBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorRestoreBackground"]);
                case "ColorRestoreViewBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorRestoreViewBackground"]);
                case "ColorRestoreHighlight":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorRestoreHighlight"]);
                case "ColorDataBrowserBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorDataBrowserBackground"]);
                case "ColorMainBorder":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorMainBorder"]);
                case "ColorLicenseLogoBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorLicenseLogoBackground"]);
                case "ColorCompanyForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorCompanyForeground"]);
                // Source and target captions use separate keys, so the two captions can be given
                // different colours.
                case "ColorFormatterSourceCaption":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorFormatterSourceCaption"]);
                case "ColorFormatterTargetCaption":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorFormatterTargetCaption"]);
                case "ColorLauncherBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorLauncherBackground"]);
                case "ColorLogoBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorLogoBackground"]);
                case "ColorMainBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorMainBackground"]);
                case "ColorTrialForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorTrialForeground"]);
                case "ColorMessageBorder":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorMessageBorder"]);
                case "ColorTransferFlyover":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorTransferFlyover"]);

                // Any unmatched parameter quietly yields the ColorPrimary1 brush instead of
                // failing, so a misspelt key in XAML shows up as the primary colour rather than as
                // an error.
                default:
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
            }
        }
        /// <summary>
        /// Writing a value back through this converter is not supported, so bindings that use it
        /// only work from source to target.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
