/*
 * Reads the eDIS service, retry, certificate and CDSL key settings from appSettings on every
 * access, and encrypts or decrypts text with AES under a passphrase. AESEncodeDecode turns any
 * passphrase into a 32-byte key by hashing it, puts the IV in front of the cipher text when
 * encrypting, and splits it off again when decrypting, so text decrypts only with the same
 * passphrase and that layout.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FT.GenericBL
{
    /// <summary>
    /// The eDIS settings of web.config's appSettings, and the AES that the CDSL request and the stored broker keys use.
    /// </summary>
    public static class ConfigManager
    {
        public static string EDIS_NSDL_SERVICE_URL { get { return ConfigurationManager.AppSettings["EDIS_NSDL_SERVICE_URL"]; } }
        public static string EDIS_CDSL_SERVICE_URL { get { return ConfigurationManager.AppSettings["EDIS_CDSL_SERVICE_URL"]; } }
        public static string EDIS_CDSL_API_VERSION { get { return ConfigurationManager.AppSettings["EDIS_CDSL_API_VERSION"]; } }
        public static string EDIS_DP_CHECK_MODE { get { return ConfigurationManager.AppSettings["EDIS_DP_CHECK_MODE"]; } }
        public static string EDIS_NSDL_MULTI_ISIN_SERVICE_URL { get { return ConfigurationManager.AppSettings["EDIS_NSDL_MULTI_ISIN_SERVICE_URL"]; } }
        public static string EDIS_NEWNETNET_EDIS_URL { get { return ConfigurationManager.AppSettings["EDIS_NEWNETNET_EDIS_URL"]; } }
        /// <summary>
        /// Retry counts and intervals come back as raw strings, or null when the key is missing, so
        /// callers parse them.
        /// </summary>
        public static string EDIS_MULTI_ISIN_RESP_RETRY_TRIES { get { return ConfigurationManager.AppSettings["EDIS_MULTI_ISIN_RESP_RETRY_TRIES"]; } }
        public static string EDIS_MULTI_ISIN_RESP_RETRY_INTERVAL_MS { get { return ConfigurationManager.AppSettings["EDIS_MULTI_ISIN_RESP_RETRY_INTERVAL_MS"]; } }
        public static string SSL_CERT_NAME { get { return ConfigurationManager.AppSettings["SSL_CERT_NAME"]; } }
        public static string SSL_CERT_PWD { get { return ConfigurationManager.AppSettings["SSL_CERT_PWD"]; } }
        public static string EDIS_CDSL_ENCRDECR_KEY { get { return ConfigurationManager.AppSettings["EDIS_CDSL_ENCRDECR_KEY"]; } }

        /// <summary>
        /// AES-256-CBC with the SHA-256 of strKey as key: 'E' encrypts strText to Base64 (the IV before the cipher text),
        /// 'D' decrypts such Base64. Empty when there is no text or no key.
        /// </summary>
        public static string AESEncodeDecode(string strText, char chMode, string strKey)
        {
            // Null or empty input gives an empty string instead of an exception, in either mode.
            if (string.IsNullOrEmpty(strText) || string.IsNullOrEmpty(strKey))
            {
                return string.Empty;
            }
            using (Aes aes = Aes.Create())
            using (SHA256 sha256 = SHA256.Create())
            {
                aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(strKey));
                // Any mode other than 'E' decrypts.
                if (chMode == 'E')
                {
                    byte[] bytPlain = Encoding.UTF8.GetBytes(strText);
                    // The default CBC mode with PKCS7 padding pads 5 plain bytes to 16, so the
                    // result is Base64 of 32 bytes once the IV is added.
                    byte[] bytCipher = aes.CreateEncryptor().TransformFinalBlock(bytPlain, 0, bytPlain.Length);
                    // Aes.Create makes a fresh random IV, so the same text gives different output
                    // on each call.
                    return Convert.ToBase64String(aes.IV.Concat(bytCipher).ToArray());
                }
                byte[] bytData = Convert.FromBase64String(strText);
                aes.IV = bytData.Take(16).ToArray();
                // Decryption starts at offset 16, past the IV that encryption stored in the first
                // 16 bytes.
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytData, 16, bytData.Length - 16));
            }
        }
    }
}
