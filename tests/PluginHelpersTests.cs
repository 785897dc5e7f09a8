/*
 * Tests StrToDecimal. It parses with the current culture, falls back to accepting either '.' or
 * ',' as the decimal separator, and returns 0 for text that is not a number.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace Brarovo.Front.Api.UseTogglePlugin.Tests
{
    public class PluginHelpersTests
    {
        [Fact]
        public void StrToDecimalTriesTheCultureThenBothSeparators()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(12.5m, "12.5".StrToDecimal());
            Assert.Equal(12.5m, "12,5".StrToDecimal());
            // fr-FR uses a comma separator, so "12.5" parses only through the fallback.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            Assert.Equal(12.5m, "12.5".StrToDecimal());
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-CH");
            // de-CH uses a period separator, so "12,5" likewise needs the fallback.
            Assert.Equal(12.5m, "12,5".StrToDecimal());
            Assert.Equal(0m, "twelve".StrToDecimal());
        }
    }
}
