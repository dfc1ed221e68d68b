using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;

namespace SecurityHelper
{
    /// <summary>
    /// Provides cryptographic functions
    /// Uses AES 256 encryption for text
    /// </summary>
    public static class Cryptography
    {
        // Encryption key from the SECURITYHELPER_KEY environment variable (32 characters);
        // the sample key stands in while it is unset - set it for production use
        private static string KEY => Environment.GetEnvironmentVariable("SECURITYHELPER_KEY") ?? "01234567890123456789012345678901";

        /// <summary>
        /// Encrypts a text string using AES 256 encryption
        /// </summary>
        /// <param name="text">The text to encrypt</param>
        /// <returns>Base64 encoded encrypted text</returns>
        public static string Encrypt(string text)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    // The key is the UTF-8 bytes of KEY. AES accepts only 16, 24 or 32 bytes, so
                    // 32 ASCII characters select AES-256, and any other byte length makes this
                    // assignment throw.
                    aes.Key = Encoding.UTF8.GetBytes(KEY);
                    aes.Padding = PaddingMode.PKCS7;
                    // Padding and mode must match the settings in Decrypt.
                    aes.Mode = CipherMode.CBC;

                    // Create a random IV for this encryption
                    aes.GenerateIV();

                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] textBytes = Encoding.UTF8.GetBytes(text);
                        // PKCS7 always adds padding. For example, 5 bytes of text become 16 cipher
                        // bytes, and 16 bytes become 32.
                        byte[] encryptedBytes = encryptor.TransformFinalBlock(textBytes, 0, textBytes.Length);

                        // Combine the IV and encrypted data into a single array
                        byte[] result = new byte[aes.IV.Length + encryptedBytes.Length];
                        // The layout is the 16-byte IV, then the ciphertext. Decrypt reads the IV
                        // from the front, so this order must stay. For example, 5 bytes of text
                        // give 16 + 16 = 32 bytes, which is 44 Base64 characters.
                        aes.IV.CopyTo(result, 0);
                        encryptedBytes.CopyTo(result, aes.IV.Length);

                        // Convert to Base64
                        return Convert.ToBase64String(result);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Encryption error: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Decrypts a text string that was encrypted with the Encrypt method
        /// </summary>
        /// <param name="encryptedText">The Base64 encoded encrypted text</param>
        /// <returns>The decrypted text</returns>
        public static string Decrypt(string encryptedText)
        {
            try
            {
                // Non-Base64 input throws FormatException here, which is then logged and rethrown.
                byte[] encryptedData = Convert.FromBase64String(encryptedText);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes(KEY);
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Mode = CipherMode.CBC;

                    // Extract IV from the encrypted data
                    byte[] iv = new byte[aes.IV.Length];
                    // Input shorter than the 16-byte IV makes this length negative, which throws.
                    byte[] encryptedBytes = new byte[encryptedData.Length - iv.Length];

                    Array.Copy(encryptedData, 0, iv, 0, iv.Length);
                    Array.Copy(encryptedData, iv.Length, encryptedBytes, 0, encryptedBytes.Length);

                    // Must be set before CreateDecryptor, which uses the key and IV current at
                    // that moment.
                    aes.IV = iv;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // A different key or altered data usually fails the PKCS7 padding check
                        // here and throws CryptographicException.
                        byte[] decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                        return Encoding.UTF8.GetString(decryptedBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Encryption error: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Creates a unique hash based on the provided text
        /// </summary>
        /// <param name="text">The text to create a hash for</param>
        /// <returns>A short unique hash identifier</returns>
        public static string CreateChecksum(string text)
        {
            try
            {
                // If empty string, return a default
                if (string.IsNullOrEmpty(text))
                {
                    return "0";
                }

                // Use SHA256 to create a hash
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] textBytes = Encoding.UTF8.GetBytes(text);
                    byte[] hashBytes = sha256.ComputeHash(textBytes);

                    // Convert a part of the hash to a number as checksum
                    long hashValue = BitConverter.ToInt64(hashBytes, 0);
                    // These are the first 8 bytes of the SHA-256 hash, read as Int64 in machine
                    // byte order. Math.Abs throws OverflowException for long.MinValue, and the
                    // catch then returns the fallback checksum instead.
                    return Math.Abs(hashValue).ToString();
                }
            }
            catch (Exception)
            {
                // If there's an error, use a simple checksum method as fallback
                int simpleChecksum = text.Length * 31;
                // The fallback is length * 31 plus each of the first 11 characters weighted by
                // position 1 to 11. For example, "ab" gives 2*31 + 97*1 + 98*2 = 355.
                for (int i = 0; i <= Math.Min(text.Length - 1, 10); i++)
                {
                    simpleChecksum += text[i] * (i + 1);
                }
                return Math.Abs(simpleChecksum).ToString();
            }
        }

        /// <summary>
        /// Creates a self-signed certificate for SSL/TLS
        /// </summary>
        /// <param name="dnsName">DNS name of the certificate</param>
        /// <param name="password">Password to protect the certificate</param>
        /// <param name="path">Path where the certificate will be saved</param>
        public static void CreateCertificate(string dnsName, string password, string path)
        {
            try
            {
                // Create self-signed certificate
                string command = $"New-SelfSignedCertificate -DnsName $env:CERT_DNS_NAME -CertStoreLocation 'cert:\\\\LocalMachine\\\\My' " +
                                $"-NotAfter (Get-Date).AddYears(1) -KeyUsage KeyEncipherment,DigitalSignature -KeySpec KeyExchange |" +
                                $" Select-Object -ExpandProperty Thumbprint";

                // This first run creates the certificate and prints only its thumbprint on
                // standard output.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -Command \"{command}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // Pass user values through the environment instead of the command text
                psi.EnvironmentVariables["CERT_DNS_NAME"] = dnsName ?? "";

                // dnsName reaches PowerShell only through CERT_DNS_NAME, so its text is never
                // parsed as part of the command.
                Process process = new Process { StartInfo = psi };
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // Exceptions thrown here are rewrapped by the outer catch, which keeps only the
                // message.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"Error creating certificate: {error}");
                }

                // Export certificate with password
                string thumbprint = ExtractThumbprint(output);

                // Check if we got a valid thumbprint
                if (string.IsNullOrEmpty(thumbprint))
                {
                    // Without a thumbprint the export step cannot locate the new certificate in
                    // the store.
                    throw new Exception($"Failed to extract the certificate thumbprint. Output was: {output}");
                }

                // The thumbprint holds only hex digits matched by the regex, so it goes directly
                // into the command text. The path and password go through environment variables
                // instead.
                string exportCommand = $"Export-PfxCertificate -Cert (Get-Item Cert:\\\\LocalMachine\\\\My\\\\{thumbprint}) " +
                                      $"-FilePath $env:CERT_FILE_PATH -Password (ConvertTo-SecureString -String $env:CERT_PASSWORD -Force -AsPlainText)";

                // The same psi is reused, so CERT_DNS_NAME is still set for the export run, and
                // only the arguments are replaced.
                psi.EnvironmentVariables["CERT_FILE_PATH"] = path ?? "";
                psi.EnvironmentVariables["CERT_PASSWORD"] = password ?? "";
                psi.Arguments = $"-NoProfile -Command \"{exportCommand}\"";
                process = new Process { StartInfo = psi };
                process.Start();
                output = process.StandardOutput.ReadToEnd();
                error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // If the export fails, the certificate created by the first run remains in
                // LocalMachine\My.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"Error exporting certificate: {error}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error exporting certificate: {ex.Message}");
            }
        }

        /// <summary>
        /// Extracts the thumbprint from PowerShell output
        /// </summary>
        /// <param name="output">PowerShell command output</param>
        /// <returns>The thumbprint string</returns>
        private static string ExtractThumbprint(string output)
        {
            // Takes the first run of 40 hex digits, which is the length of a SHA-1 thumbprint. Any
            // earlier 40-digit hex text in the output would be matched first.
            Match match = Regex.Match(output, "[A-Fa-f0-9]{40}");
            if (match.Success)
            {
                return match.Value;
            }
            return null;
        }

        /// <summary>
        /// Checks if OpenSSL is installed on the system
        /// </summary>
        /// <returns>True if OpenSSL is installed, false otherwise</returns>
        public static bool CheckOpenSSL()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "openssl",
                    Arguments = "version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                Process process = new Process { StartInfo = psi };
                // If openssl cannot be started, Start throws, and the catch turns that into false.
                process.Start();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return process.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a password hash using SHA256 with salt
        /// </summary>
        /// <param name="password">The password to hash</param>
        /// <param name="salt">The salt to combine with password</param>
        /// <returns>Base64-encoded hash</returns>
        public static string CreatePasswordHash(string password, string salt)
        {
            try
            {
                // Null or empty input gives "" instead of throwing. VerifyPassword checks these
                // inputs first, so it never compares against "".
                if (string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(password))
                {
                    // Return empty on missing params
                    return "";
                }

                // Combine password and salt before hashing
                string combineValue = password + salt;
                using (SHA256 sha256 = SHA256.Create())
                {
                    // This is SHA-256 over the UTF-8 bytes of the password followed by the salt,
                    // so swapping the order changes the hash. The 32 bytes become a 44-character
                    // Base64 string.
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combineValue));
                    return Convert.ToBase64String(hashBytes);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Hash creation failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Generates a random salt value for password hashing
        /// </summary>
        /// <returns>Random alphanumeric salt string</returns>
        public static string GenerateSalt()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

            StringBuilder salt = new StringBuilder();
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                // Builds 32 characters from the 62-character alphabet. Each one comes from 4
                // random bytes reduced modulo 62.
                for (int i = 0; i < 32; i++)
                {
                    random.GetBytes(buffer);
                    uint value = BitConverter.ToUInt32(buffer, 0);
                    salt.Append(chars[(int)(value % (uint)chars.Length)]);
                }
            }

            return salt.ToString();
        }

        /// <summary>
        /// Verifies a password against a stored hash
        /// </summary>
        /// <param name="password">Plain-text password to check</param>
        /// <param name="salt">Salt used for the original hash</param>
        /// <param name="storedHash">Stored hash to compare against</param>
        /// <returns>True if password matches hash</returns>
        public static bool VerifyPassword(string password, string salt, string storedHash)
        {
            try
            {
                if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(storedHash))
                {
                    return false;
                }

                // The inputs are already known to be non-empty, so this returns a 44-character
                // Base64 hash, not "".
                string computedHash = CreatePasswordHash(password, salt);

                // Compare the computed hash with the stored hash, ignoring surrounding whitespace
                return string.Equals(computedHash?.Trim(), storedHash?.Trim(), StringComparison.Ordinal);
            }
            catch (Exception)
            {
                // Return false on any error during verification
                return false;
            }
        }
    }
}
