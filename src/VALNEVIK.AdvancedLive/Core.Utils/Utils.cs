/*
 * Tools.Replace wraps string.Replace with a comparison mode. RSACryptoUtils encrypts UTF-8 text
 * with the embedded public key using OAEP with SHA-256 and returns Base64. Null or empty input
 * comes back unchanged. Input longer than the key allows makes Encrypt throw.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace VALNEVIK.AdvancedLive.Core.Utils
{
    public static class Tools
    {
        public static string Replace(string text, string oldValue, string newValue, StringComparison comparison) => text.Replace(oldValue, newValue, comparison);
    }

    public static class RSACryptoUtils
    {
        private const string PublicKey = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwDWnROj6aMLIRltTli2+
pSMhWAn66YATMrNyJ1sxRCCjqnv7rIEXa5YSPQWC9vWPvge5DOa6FQfFY2HiDaYR
PS72g3NYQ0TAA1eIfUu6xuVY2PR2P3xlu0u6UkAaHvlM7Khl9l52drC/gQD2N7wq
8rIcF6kEf1eA7SIpdFnNY6wK4UxL5aLNcZZXp5UZJH4m7+AFEMix5G9VYLV0eQWS
PEw+0R8RI7Wz63EOgn++u1bi3rKakqogPllY5BDL94blpD9ZS4DdTl6xKpMhfK+L
LbLPdudYSp3GYKwOvnWUOJ/xPDVxZflzJWRAM9iqa+ZzQV4OiSgyOVL6gUXeVViR
xQIDAQAB
-----END PUBLIC KEY-----";

        public static string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKey);
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.OaepSHA256));
        }
    }
}
