using Encryption;
using FreedomPlatform;
using Xunit;

namespace Freedom.Tests
{
    public class StoredTokenTests
    {
        private const string Token = "a1b2c3-access-token";

        [Fact]
        public void TokenStoredAtLoginDecryptsAtStart()
        {
            string stored = AESThenHMAC.SimpleEncryptWithPassword(Token, SessionManager.OAuthTokenPassword);

            Assert.NotEqual(Token, stored);
            Assert.Equal(Token, AESThenHMAC.SimpleDecryptWithPassword(stored, SessionManager.OAuthTokenPassword));
        }

        [Fact]
        public void WrongPasswordOrChangedTextGivesNull()
        {
            string stored = AESThenHMAC.SimpleEncryptWithPassword(Token, SessionManager.OAuthTokenPassword);
            char[] changed = stored.ToCharArray();
            changed[30] = changed[30] == 'A' ? 'B' : 'A';

            Assert.Null(AESThenHMAC.SimpleDecryptWithPassword(stored, "another password"));
            Assert.Null(AESThenHMAC.SimpleDecryptWithPassword(new string(changed), SessionManager.OAuthTokenPassword));
        }
    }
}
