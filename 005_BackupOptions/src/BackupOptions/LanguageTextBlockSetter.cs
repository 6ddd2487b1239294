/*
 * Picks a font variant number from the current culture's locale ID once, when constructed: ID 1041
 * gives 1, ID 1033 gives 2 when OSVersionInfo.IsWinXp32or64 is true and 0 otherwise, and every
 * other ID gives 0.
 */
using System.Globalization;

namespace BackupOptions
{
   public class LanguageTextBlockSetter
   {
      /// <summary>
      /// Not recomputed after construction, so a later culture change leaves it as it was; the
      /// public setter can still overwrite it.
      /// </summary>
      public int FontType { get; set; }

      public LanguageTextBlockSetter()
      {
         switch (CultureInfo.CurrentCulture.LCID)
         {
            case 1033:
               if (OSVersionInfo.IsWinXp32or64)
                  FontType = 2;
               else
                  FontType = 0;

               break;

            case 1041:
               FontType = 1;
               break;

            default:
               FontType = 0;
               break;

         }

      }
   }
}
