using System.Globalization;
using System.Threading;
using AboutBox;
using Xunit;

namespace BackupSuite.Tests
{
    public class SmallProgramsTests
    {
        [Fact]
        public void AboutBoxPicksTheJapaneseFontForJapaneseAndSegoeUiForOtherCultures()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
                Assert.Equal(1, new LanguageTextBlockSetter().FontType);
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(0, new LanguageTextBlockSetter().FontType);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
