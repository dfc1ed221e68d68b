/*
 * Tests for ComSecurityHelper covering the encryption round trip, the environment key, salts,
 * password hashes, checksums, the OpenSSL lookup through PATH, and the PFX certificate export.
 * Tests that change an environment variable restore it in a finally block. The assembly attribute
 * below runs the tests one at a time, so a changed variable is never seen by another test while it
 * is set.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Xunit;

// CheckOpenSSL changes PATH, which every test that starts a program reads
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecurityHelper.Tests
{
    public class ComSecurityHelperTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own helper.
        /// </summary>
        private readonly ComSecurityHelper helper = new ComSecurityHelper();

        [Fact]
        public void EncryptThenDecrypt_GivesTextBack_WithANewIvEachTime()
        {
            // Mixes accented letters, CJK characters and an ampersand, so the round trip has to
            // carry multi-byte UTF text intact.
            const string text = "Grüße, 世界 & FoxPro";

            string first = helper.Encrypt(text);
            string second = helper.Encrypt(text);

            // Two encryptions of the same text must differ, which the test name ties to a fresh IV
            // on each call.
            Assert.NotEqual(first, second);
            Assert.Equal(text, helper.Decrypt(first));
            Assert.Equal(text, helper.Decrypt(second));
        }

        [Fact]
        public void Encrypt_UsesTheKeyFromTheEnvironment_NotTheSampleKey()
        {
            Environment.SetEnvironmentVariable("SECURITYHELPER_KEY", "abcdefghijklmnopqrstuvwxyz012345");
            string encrypted;
            try
            {
                encrypted = helper.Encrypt("some text");
                Assert.Equal("some text", helper.Decrypt(encrypted));
            }
            finally
            {
                // Cleared in finally, so a failed assertion above cannot leave the key set for
                // later tests.
                Environment.SetEnvironmentVariable("SECURITYHELPER_KEY", null);
            }

            string withSampleKey;
            try
            {
                // With the variable gone, Decrypt uses some other key and may throw on the bad
                // padding or return other text; either outcome passes, and null stands for the
                // throw.
                withSampleKey = helper.Decrypt(encrypted);
            }
            catch (CryptographicException)
            {
                withSampleKey = null;
            }
            Assert.NotEqual("some text", withSampleKey);
        }

        [Fact]
        public void Decrypt_TextThatIsNotBase64_Throws()
        {
            // The space and the "!" are outside the Base64 alphabet, so decoding fails before any
            // decryption.
            Assert.Throws<FormatException>(() => helper.Decrypt("not base64!"));
        }

        [Fact]
        public void GenerateSalt_Gives32LettersAndDigits_NewEachCall()
        {
            string salt = helper.GenerateSalt();

            // Exactly 32 characters, drawn only from ASCII letters and digits.
            Assert.Matches("^[A-Za-z0-9]{32}$", salt);
            Assert.NotEqual(salt, helper.GenerateSalt());
        }

        [Fact]
        public void VerifyPassword_AcceptsTheHashedPasswordOnly()
        {
            string salt = helper.GenerateSalt();
            string hash = helper.CreatePasswordHash("s3cret", salt);

            Assert.True(helper.VerifyPassword("s3cret", salt, hash));
            // Only the case of the first letter differs, so the check has to be case sensitive.
            Assert.False(helper.VerifyPassword("S3cret", salt, hash));
        }

        [Fact]
        public void PasswordHash_EmptyPasswordOrSalt_GivesEmptyAndFalse()
        {
            // Empty input gives an empty string instead of throwing; Verify below gives false on
            // the same inputs.
            Assert.Equal("", helper.CreatePasswordHash("", "salt"));
            Assert.Equal("", helper.CreatePasswordHash("s3cret", ""));
            Assert.False(helper.VerifyPassword("", "salt", "hash"));
            Assert.False(helper.VerifyPassword("s3cret", "", "hash"));
        }

        [Fact]
        public void Checksum_DependsOnTheTextAlone_EmptyGivesZero()
        {
            string checksum = helper.Checksum("some text");

            Assert.Matches("^[0-9]+$", checksum);
            Assert.Equal(checksum, helper.Checksum("some text"));
            Assert.NotEqual(checksum, helper.Checksum("some text."));
            // An empty text has the checksum "0".
            Assert.Equal("0", helper.Checksum(""));
        }

        [Fact]
        public void CheckOpenSSL_FollowsPath()
        {
            // Needs an openssl program reachable on the machine's PATH.
            Assert.True(helper.CheckOpenSSL());

            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH holding only the temp directory is expected to hide the program.
            Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
            try
            {
                Assert.False(helper.CheckOpenSSL());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void CreateCertificate_WritesAPfxThatOpensWithThePassword()
        {
            // A GUID file name keeps runs from clashing with each other or with existing files.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            try
            {
                helper.CreateCertificate("my.host.test", "s3cret", path);

                // Opening the file with the password shows the export used it; HasPrivateKey shows
                // the key was included.
                var certificate = new X509Certificate2(path, "s3cret");
                Assert.Equal("CN=my.host.test", certificate.Subject);
                Assert.True(certificate.HasPrivateKey);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void CreateCertificate_EmptyDnsName_Throws()
        {
            // Assert.Throws matches the exact type, so the helper must throw a plain Exception
            // here and not a subclass.
            var error = Assert.Throws<Exception>(() => helper.CreateCertificate("", "s3cret", Path.Combine(Path.GetTempPath(), "none.pfx")));

            Assert.StartsWith("Error exporting certificate", error.Message);
        }
    }
}
