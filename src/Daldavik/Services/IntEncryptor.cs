/*
 * Packs two ints into an AES-encrypted Base64 token and unpacks them again. IntEncryptor derives a
 * 128-bit key from a passphrase. EncryptInts encrypts 8 random bytes followed by the two ints
 * under a fresh random IV and prepends that IV. DecryptInts splits off the IV, decrypts the rest
 * and reads the ints from the last 8 plaintext bytes. IntEncryptorService reads the passphrase
 * from configuration and forwards calls to one IntEncryptor.
 */
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Daldavik.Services
{
    public class IntEncryptor
    {
        private readonly byte[] _key;

        public IntEncryptor(string key)
        {
            using var sha = SHA256.Create();
            // Keeps the first 16 of SHA-256's 32 bytes; the same passphrase always yields the same
            // key, so any instance built from the same configuration can decrypt tokens made by
            // another.
            _key = sha.ComputeHash(Encoding.UTF8.GetBytes(key))[..16]; // 128-bit AES key
        }

        public string EncryptInts(int valueA, int valueB)
        {
            // Generate 8-byte random salt
            byte[] salt = new byte[8];
            // The random prefix and the random IV make two encryptions of the same pair produce
            // different tokens.
            RandomNumberGenerator.Fill(salt);

            // Convert ints to bytes
            byte[] intA = BitConverter.GetBytes(valueA);
            // BitConverter uses the machine's byte order, and DecryptInts reads with the same
            // order.
            byte[] intB = BitConverter.GetBytes(valueB);

            // Combine salt + intA + intB
            byte[] plainBytes = new byte[salt.Length + intA.Length + intB.Length];
            Buffer.BlockCopy(salt, 0, plainBytes, 0, salt.Length);
            Buffer.BlockCopy(intA, 0, plainBytes, salt.Length, intA.Length);
            Buffer.BlockCopy(intB, 0, plainBytes, salt.Length + intA.Length, intB.Length);

            using var aes = Aes.Create();
            aes.Key = _key;
            aes.GenerateIV();

            using var encryptor = aes.CreateEncryptor();
            // With Aes.Create defaults (CBC, PKCS7 padding), the 16-byte plaintext fills one block
            // exactly, so a full padding block is added, giving 32 cipher bytes.
            byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            // Prepend IV to encrypted output
            byte[] finalBytes = new byte[aes.IV.Length + cipherBytes.Length];
            Buffer.BlockCopy(aes.IV, 0, finalBytes, 0, aes.IV.Length);
            Buffer.BlockCopy(cipherBytes, 0, finalBytes, aes.IV.Length, cipherBytes.Length);

            // 16 IV bytes plus 32 cipher bytes is 48 bytes, which encodes to 64 Base64 characters.
            return Convert.ToBase64String(finalBytes);
        }

        public (int valueA, int valueB) DecryptInts(string base64)
        {
            if (string.IsNullOrEmpty(base64))
                throw new InvalidDataException( "Value is empty string" );

            // Estimates the decoded size from the text length. For 64 characters with no '=',
            // (192+3)/4 = 48 bytes; one or two trailing '=' subtract 1 or 2.
            int maxOutputLength = (base64.Length * 3 + 3) / 4 - (base64.EndsWith("=") ? (base64.EndsWith("==") ? 2 : 1) : 0);
            var buffer = new byte[maxOutputLength];
            if (!Convert.TryFromBase64String(base64, buffer, out _))
                throw new InvalidDataException("Value is not a valid base64 string" );

            byte[] iv = new byte[16]; // AES IV size
            // A decoded value shorter than 16 bytes gives a negative length here and throws.
            byte[] cipherBytes = new byte[buffer.Length - 16];

            Buffer.BlockCopy(buffer, 0, iv, 0, 16);
            Buffer.BlockCopy(buffer, 16, cipherBytes, 0, cipherBytes.Length);

            using var aes = Aes.Create();
            aes.Key = _key;
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            // A wrong key or altered token can fail the padding check and throw
            // CryptographicException.
            byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

            // Extract the ints after the 8-byte salt
            byte[] intABytes = new byte[4];
            byte[] intBBytes = new byte[4];

            // Reads from the end rather than at offset 8; for the 16-byte plaintext both are the
            // same: bytes 8–11 hold valueA and bytes 12–15 hold valueB.
            Buffer.BlockCopy(plainBytes, plainBytes.Length - 8, intABytes, 0, 4);
            Buffer.BlockCopy(plainBytes, plainBytes.Length - 4, intBBytes, 0, 4);

            int valueA = BitConverter.ToInt32(intABytes, 0);
            int valueB = BitConverter.ToInt32(intBBytes, 0);

            return (valueA, valueB);
        }

    }
    public class IntEncryptorService
    {
        private readonly IntEncryptor _encryptor;

        public IntEncryptorService(IConfiguration config)
        {
            // A missing or whitespace-only key stops construction, so the service cannot exist
            // without a key.
            string key = config["Encryption:Key"];
            if (string.IsNullOrWhiteSpace(key))
                throw new InvalidOperationException("Encryption key not configured");

            _encryptor = new IntEncryptor(key);
        }

        public string Encrypt(int valueA, int valueB)
        {
            return _encryptor.EncryptInts(valueA, valueB);
        }

        public (int, int) Decrypt(string token)
        {
            return _encryptor.DecryptInts(token);
        }
    }

}
