/*
 * Encrypts and decrypts a text with a password into Base64, so the supply file can only be read
 * with the password. EncryptString draws a random salt, has SetKeys derive both the AES key and
 * the HMAC key from password and salt, then encrypts with a new IV and appends an HMAC over salt,
 * IV and ciphertext. DecryptString splits the same layout back apart, derives the keys again from
 * the stored salt, and checks the HMAC before it decrypts. Aes.Create defaults to CBC with PKCS7
 * padding, and a 32-byte key makes it AES-256.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VetLabUtils
{
    //a kutyasupply.etx titkosítása jelszóval: AES-256-CBC, PBKDF2 (SHA-256) kulcs, HMAC-SHA256 hitelesítés, Base64 szöveg
    //felépítés: só (16) | IV (16) | titkosított szöveg | HMAC (32)
    public class Encrypt
    {
        /// <summary>
        /// Salt and IV are one 16-byte AES block each, and 32 is the size of a SHA-256 HMAC.
        /// </summary>
        private const int saltLength = 16;
        private const int ivLength = 16;
        private const int macLength = 32;
        /// <summary>
        /// Both directions must use the same count, or the derived keys differ and every MAC check
        /// fails.
        /// </summary>
        private const int iterations = 10000;

        public static string EncryptString(string text, string password)
        {
            byte[] salt = new byte[saltLength];
            // A new salt on each call gives new keys and a different output for the same text and
            // password.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            using (Aes aes = Aes.Create())
            {
                // This must run before CreateEncryptor, because SetKeys is what sets aes.Key.
                byte[] macKey = SetKeys(aes, password, salt);
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] body;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    // Padding rounds the ciphertext up to whole blocks, so a 20-byte UTF-8 text
                    // gives 32 bytes and a 64-byte body.
                    body = salt.Concat(aes.IV).Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                }
                // The MAC also covers salt and IV, so a change to either is caught; for the
                // 64-byte example, 96 bytes become 128 Base64 characters.
                return Convert.ToBase64String(body.Concat(Mac(macKey, body)).ToArray());
            }
        }

        //kivételt dob, ha a szöveg üres, sérült vagy más jelszóval titkosították
        public static string DecryptString(string text, string password)
        {
            byte[] data = Convert.FromBase64String(text);
            // The minimum is 64 bytes; an empty string decodes to zero bytes and is rejected here,
            // while text that is not Base64 already throws FormatException above.
            if (data.Length < saltLength + ivLength + macLength)
            {
                throw new CryptographicException("The encrypted text is too short.");
            }
            byte[] body = data.Take(data.Length - macLength).ToArray();
            using (Aes aes = Aes.Create())
            {
                byte[] macKey = SetKeys(aes, password, body.Take(saltLength).ToArray());
                // The MAC is checked before decryption, so a wrong password or an altered byte
                // never reaches the decryptor.
                if (!Mac(macKey, body).SequenceEqual(data.Skip(body.Length)))
                {
                    throw new CryptographicException("The encrypted text was altered or the password is wrong.");
                }
                aes.IV = body.Skip(saltLength).Take(ivLength).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // The ciphertext starts after salt and IV, at offset 32, and runs to the end
                    // of the body.
                    int start = saltLength + ivLength;
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, start, body.Length - start));
                }
            }
        }

        //a jelszóból és a sóból kapott első 32 bájt az AES kulcsa, a második 32 a HMAC-é
        private static byte[] SetKeys(Aes aes, string password, byte[] salt)
        {
            // The two GetBytes calls must stay in this order on both sides, or files written
            // earlier can no longer be read.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
            {
                aes.Key = derive.GetBytes(32);
                return derive.GetBytes(32);
            }
        }

        private static byte[] Mac(byte[] macKey, byte[] body)
        {
            using (HMACSHA256 hmac = new HMACSHA256(macKey))
            {
                return hmac.ComputeHash(body);
            }
        }
    }
}
