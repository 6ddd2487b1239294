/*
 * Sets FontType once, at construction, from the current culture's LCID: 1041 gives 1, 1033 gives 2
 * when OSVersionInfo.IsWinXp32or64 is true and 0 otherwise, and every other culture gives 0.
 */
namespace MessageWindow
{
	using System.Globalization;
	using System.Windows;

	public class LanguageTextBlockSetter
	{
		public LanguageTextBlockSetter()
		{
			var cultureInfo = CultureInfo.CurrentCulture;

			switch (cultureInfo.LCID)
			{
				case 1033:
					if (OSVersionInfo.IsWinXp32or64)
					{
						this.FontType = 2;
					}
					else
					{
						this.FontType = 0;
					}

					break;
				case 1041:
					this.FontType = 1;
					break;
				default:
					this.FontType = 0;
					break;
			}
		}

		public int FontType { get; set; }
	}
}
