using System;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.InteropServices;

namespace SecurityHelper
{
    /// <summary>
    /// COM-accessible wrapper class for security and cryptography functions
    /// Provides methods for encryption, hashing, and certificate management
    /// </summary>
    [ComVisible(true)]
    [ProgId("FoxServer.SecurityHelper")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("2559b2b2-d66d-450c-ae57-88b2baa21d9f")]
    public class ComSecurityHelper
    {
        /// <summary>
        /// Encrypts text using AES encryption with the configured key
        /// </summary>
        /// <param name="text">Plain text to encrypt</param>
        /// <returns>Base64 encoded encrypted text</returns>
        public string Encrypt(string text)
        {
            // Output is Base64 of a random IV followed by the ciphertext, so the same text gives a
            // different string on each call. Compare decrypted values, not ciphertexts.
            return Cryptography.Encrypt(text);
        }

        /// <summary>
        /// Decrypts text that was encrypted with the Encrypt method
        /// </summary>
        /// <param name="encryptedText">Base64 encoded encrypted text</param>
        /// <returns>Plain text</returns>
        public string Decrypt(string encryptedText)
        {
            // Accepts only the layout that Encrypt produces. Errors from bad Base64, a different
            // key or broken padding are rethrown to the COM caller.
            return Cryptography.Decrypt(encryptedText);
        }

        /// <summary>
        /// Creates a cryptographic hash of a password with a salt
        /// </summary>
        /// <param name="password">Password text</param>
        /// <param name="salt">Salt text to combine with password</param>
        /// <returns>Base64 encoded hash string</returns>
        public string CreatePasswordHash(string password, string salt)
        {
            // Returns an empty string instead of throwing when either argument is null or empty.
            return Cryptography.CreatePasswordHash(password, salt);
        }

        /// <summary>
        /// Generates a random salt string for use with password hashing
        /// </summary>
        /// <returns>Random salt string (32 characters)</returns>
        public string GenerateSalt()
        {
            return Cryptography.GenerateSalt();
        }

        /// <summary>
        /// Verifies if a password matches a stored hash
        /// </summary>
        /// <param name="password">Password to verify</param>
        /// <param name="salt">Salt used when creating the hash</param>
        /// <param name="storedHash">Hash to compare against</param>
        /// <returns>True if password matches hash, false otherwise</returns>
        public bool VerifyPassword(string password, string salt, string storedHash)
        {
            // Returns false for any empty argument or internal error and never throws to the
            // caller.
            return Cryptography.VerifyPassword(password, salt, storedHash);
        }

        /// <summary>
        /// Creates a simple checksum of the provided text
        /// </summary>
        /// <param name="text">Text to create checksum for</param>
        /// <returns>Checksum as a string</returns>
        public string Checksum(string text)
        {
            // Null and empty text both give "0". Any other text gives a decimal digit string.
            return Cryptography.CreateChecksum(text);
        }

        /// <summary>
        /// Checks if OpenSSL is installed on the system
        /// </summary>
        /// <returns>True if OpenSSL is available, false otherwise</returns>
        public bool CheckOpenSSL()
        {
            return Cryptography.CheckOpenSSL();
        }

        /// <summary>
        /// Creates a self-signed certificate for SSL/TLS encryption
        /// </summary>
        /// <param name="dnsName">DNS name for the certificate</param>
        /// <param name="password">Password to protect the certificate</param>
        /// <param name="path">File path to save the certificate</param>
        public void CreateCertificate(string dnsName, string password, string path)
        {
            // Writes the certificate to the LocalMachine store, so the process needs rights to
            // that store. Every failure arrives as an Exception whose message carries the
            // PowerShell error text.
            Cryptography.CreateCertificate(dnsName, password, path);
        }

        /// <summary>
        /// Gets the current version of the security helper
        /// </summary>
        /// <returns>Version string</returns>
        public string Version()
        {
            // Returned as a literal, independent of the assembly version.
            return "1.0.1";
        }
    }
}
