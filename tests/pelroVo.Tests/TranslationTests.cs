using System.Globalization;
using System.Reflection;
using pelroVo.Translation;
using Xunit;

namespace pelroVo.Tests
{
    public class TranslationTests
    {
        [Fact]
        public void Smoke()
        {
            Assert.NotNull(typeof(Strings));
        }
    }
}
