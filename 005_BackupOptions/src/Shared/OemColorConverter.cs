/*
 * Turns a skin color name, passed as the binding's converter parameter, into a WPF Brush for XAML
 * bindings. Convert matches the parameter against a fixed list of names and reads the color text
 * stored under the matching key in SkinSettingsAccess.resourceMap. It then parses that text with
 * BrushConverter, so the colors are whatever the map holds when the binding evaluates. Names not
 * in the list fall back to the first primary color. The bound value plays no part, and converting
 * back is not supported, so bindings using this converter must be one-way.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Shared
{
   [ValueConversion(typeof(string), typeof(string))]
   public class OemColorConverter : IValueConverter
   {
      /// <summary>
      /// Each call builds a new BrushConverter and parses the map text again, so a binding
      /// re-evaluated after the map changes gets the new color. Text that BrushConverter cannot
      /// read as a color makes ConvertFromString throw instead of returning a fallback brush.
      /// </summary>
      public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         var colorDescription = string.Empty;

         // The parameter is cast, not converted. A non-string parameter throws
         // InvalidCastException, while a null one passes the cast and matches no case.
         switch ((string)parameter)
         {
            // The five PrimaryN names are the only ones shorter than their key, which adds a
            // "Color" prefix: "Primary3" reads resourceMap["ColorPrimary3"].
            case "Primary1":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorPrimary1"]);

            case "Primary2":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorPrimary2"]);

            case "Primary3":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorPrimary3"]);

            case "Primary4":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorPrimary4"]);

            case "Primary5":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorPrimary5"]);

            // From here on the parameter must equal the map key exactly; for example,
            // "ColorMainBorder" reads resourceMap["ColorMainBorder"]. A new skin color needs both
            // a case here and that key in the map, or it silently gets the default color.
            case "ColorButtonForeground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonForeground"]);

            case "ColorButtonBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonBackground"]);

            case "ColorButtonBorder":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonBorder"]);

            case "ColorButtonOverBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonOverBackground"]);

            case "ColorButtonOverForeground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonOverForeground"]);

            case "ColorButtonAltBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonAltBackground"]);

            case "ColorButtonAltForeground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonAltForeground"]);

            case "ColorButtonAlt2Border":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonAlt2Border"]);

            case "ColorPopupBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorPopupBackground"]);

            case "ColorButtonRoundForeground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonRoundForeground"]);

            case "ColorButtonRoundBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorButtonRoundBackground"]);

            case "ColorRestoreBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorRestoreBackground"]);

            case "ColorRestoreViewBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorRestoreViewBackground"]);

            case "ColorRestoreHighlight":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorRestoreHighlight"]);

            case "ColorDataBrowserBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorDataBrowserBackground"]);

            case "ColorMainBorder":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorMainBorder"]);

            case "ColorLicenseLogoBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorLicenseLogoBackground"]);

            case "ColorCompanyForeground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorCompanyForeground"]);

            case "ColorFormatterSourceCaption":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorFormatterSourceCaption"]);

            case "ColorFormatterTargetCaption":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorFormatterTargetCaption"]);

            case "ColorLauncherBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorLauncherBackground"]);

            case "ColorLogoBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorLogoBackground"]);

            case "ColorMainBackground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorMainBackground"]);

            case "ColorTrialForeground":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorTrialForeground"]);
               
            case "ColorMessageBorder":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorMessageBorder"]);

            case "ColorTransferFlyover":
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorTransferFlyover"]);

            // Unlisted names, null, or a casing mismatch such as "primary1" all end up here and
            // get the ColorPrimary1 brush, because string switch matching is case-sensitive. So a
            // typo in XAML shows the primary color rather than raising an error.
            default:
               return (Brush)new BrushConverter().ConvertFromString(colorDescription = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
         }
      }

      /// <summary>
      /// Throws on any write-back, so a TwoWay binding through this converter fails as soon as the
      /// target value changes.
      /// </summary>
      public object ConvertBack(object value, System.Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotImplementedException();
      }
   }

}
