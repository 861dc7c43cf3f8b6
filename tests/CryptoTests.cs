/*
 * Checks NativeCrypto's round trip of Unicode text, that each encryption of the same text differs,
 * that a wrong key or altered ciphertext throws, and that its key derivation and bundle format
 * agree with PBKDF2-SHA256 and with a bundle made by another implementation.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BriveVio.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void EncryptionIsFreshEachTimeAndDecryptsBack()
        {
            EncryptedBundle first = NativeCrypto.Encrypt("héllo ✓", "key-1");
            EncryptedBundle second = NativeCrypto.Encrypt("héllo ✓", "key-1");
            // Two encryptions of the same text under the same key must differ in both IV and
            // ciphertext.
            Assert.NotEqual(first.ciphertext, second.ciphertext);
            Assert.NotEqual(first.iv, second.iv);
            // Accented letters and a symbol check that the text is handled as Unicode both ways.
            Assert.Equal("héllo ✓", NativeCrypto.Decrypt(first, "key-1"));
            Assert.Equal("héllo ✓", NativeCrypto.Decrypt(second, "key-1"));
        }

        [Fact]
        public void WrongKeyOrAChangedByteThrows()
        {
            EncryptedBundle bundle = NativeCrypto.Encrypt("secret text", "key-1");
            // Any exception counts; the test does not pin its type.
            Assert.ThrowsAny<Exception>(() => NativeCrypto.Decrypt(bundle, "key-2"));
            byte[] data = Convert.FromBase64String(bundle.ciphertext);
            // Flips the lowest bit of the fourth ciphertext byte; decryption must then fail rather
            // than return altered text.
            data[3] ^= 1;
            bundle.ciphertext = Convert.ToBase64String(data);
            Assert.ThrowsAny<Exception>(() => NativeCrypto.Decrypt(bundle, "key-1"));
        }

        [Fact]
        public void KeyIsPbkdf2Sha256AndABundleFromAnotherImplementationDecrypts()
        {
            byte[] salt = Encoding.ASCII.GetBytes("0123456789abcdef");
            // The reference is .NET's own PBKDF2 with the same password, salt, 100000 iterations
            // and SHA-256; DeriveKey must equal its first 32 bytes.
            using (var reference = new Rfc2898DeriveBytes("päss", salt, 100000, HashAlgorithmName.SHA256))
            {
                Assert.Equal(reference.GetBytes(32), NativeCrypto.DeriveKey("päss", salt));
            }

            // Made once with Python's cryptography package (PBKDF2HMAC SHA256, 100000 iterations; AESGCM).
            var bundle = new EncryptedBundle
            {
                iv = "ZGVmZ2hpamtsbW5v",
                salt = "AAECAwQFBgcICQoLDA0ODw==",
                ciphertext = "qDynN4iHXx9VcwqBDfjh84XxusGNM3+x0N6UEjQQOqjR8Jn7Pvr7IX/n437I"
            };
            // A fixed bundle with its own IV and salt must decrypt under the room key, so both
            // sides share one format.
            Assert.Equal("Hello from another device ✓", NativeCrypto.Decrypt(bundle, "room-key"));
        }
    }
}
