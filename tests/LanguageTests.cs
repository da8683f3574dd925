/*
 * Checks that ResourceProvider.GetString chooses its text by CurrentUICulture and formats its
 * arguments into that text.
 */
using System.Globalization;
using DSInternals.Win32.WebAuthn.Fido2UI;
using Xunit;

namespace CredentialManager.Tests
{
    /// <summary>
    /// The texts the status log and dialogs read through ResourceProvider follow the UI culture.
    /// </summary>
    public class LanguageTests
    {
        [Fact]
        public void GetString_UnderGermanCulture_ReturnsGermanText_AndAnUnknownKeyAsItself()
        {
            CultureInfo previous = CultureInfo.CurrentUICulture;
            try
            {
                // CurrentUICulture is shared by the whole thread, so the earlier value is restored
                // in finally even when an assert fails.
                CultureInfo.CurrentUICulture = new CultureInfo("de");

                Assert.Equal("Der Benutzername alex ist verfügbar.", ResourceProvider.GetString("AddUserStatusUsernameAvailable", "alex"));
                // A key with no resource comes back unchanged instead of as null or an exception.
                Assert.Equal("NoSuchResourceKey", ResourceProvider.GetString("NoSuchResourceKey"));
            }
            finally
            {
                CultureInfo.CurrentUICulture = previous;
            }
        }
    }
}
