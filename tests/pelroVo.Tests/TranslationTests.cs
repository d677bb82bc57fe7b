/*
 * Checks that every public static string in Strings is non-empty under French and English. It also
 * checks that SUBMIT takes the expected text in each culture and that both support mail strings
 * parse as mail addresses.
 */
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using pelroVo.Translation;
using Xunit;

namespace pelroVo.Tests
{
    public class TranslationTests
    {
        // Every string resolves in French (neutral resources) and in English (the en satellite).
        [Theory]
        [InlineData("fr-FR", "Valider")]
        [InlineData("en-US", "Sign in")]
        public void EveryStringResolves(string culture, string signIn)
        {
            // Culture is static shared state, so the finally block resets it to null to keep other
            // tests on the default culture.
            Strings.Culture = new CultureInfo(culture);
            try
            {
                var props = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
                    .Where(p => p.PropertyType == typeof(string)).ToList();
                // Pinning the count at 188 makes any added or removed resource string fail here
                // until the number is updated.
                Assert.Equal(188, props.Count);
                foreach (var p in props)
                    Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name);
                Assert.Equal(signIn, Strings.SUBMIT);
                // The MailAddress constructor throws FormatException on a malformed address, which
                // fails the test.
                new MailAddress(Strings.MAIL_SUPPORT_FROM);
                new MailAddress(Strings.MAIL_SUPPORT_TO);
            }
            finally { Strings.Culture = null; }
        }
    }
}
