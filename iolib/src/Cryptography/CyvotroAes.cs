using System.Linq;
using System.Security.Cryptography;

namespace iolib.Cryptography
{
    /// <summary>
    /// AES-256 in CBC mode for the encrypted data blocks of the binary protocol. A block is padded
    /// to whole 16-byte blocks (PKCS7: 16 - Size % 16 bytes), as BasicBinaryDevice.ReadCommand
    /// expects. Until a device's SetAesKey succeeds the library key and the default salt (the IV)
    /// are used; after it, the key derived from the library key and the device's serial bytes.
    /// </summary>
    public static class CyvotroAes
    {
        private static readonly byte[] LibraryKey =
        {
            0xA1, 0x6C, 0x76, 0xFA, 0x3D, 0xE3, 0x36, 0xC5, 0x81, 0xA1, 0x8A, 0x2C, 0x23, 0x18, 0xBA, 0xA9,
            0xDB, 0xE4, 0xDF, 0x2E, 0xF5, 0x2B, 0x9F, 0x99, 0x7A, 0x8E, 0x5E, 0x04, 0xDC, 0x24, 0xFF, 0x91
        };

        private static readonly byte[] DefaultSalt =
        {
            0x54, 0x72, 0x4E, 0xEC, 0x37, 0x18, 0x08, 0xAA, 0x17, 0xBC, 0xB6, 0x60, 0x6D, 0x01, 0xC4, 0x49
        };

        private static byte[] s_key = LibraryKey;
        private static byte[] s_iv = DefaultSalt;

        public static byte[] GetAesKey()
        {
            return (byte[])LibraryKey.Clone();
        }

        public static byte[] GetAesDefaultSalt()
        {
            return (byte[])DefaultSalt.Clone();
        }

        /// <summary>Session key of a device: SHA-256 of the key followed by the device's salt.</summary>
        public static byte[] DeriveKey(byte[] key, byte[] salt)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(key.Concat(salt).ToArray());
            }
        }

        public static void SetKey(byte[] key, byte[] iv)
        {
            s_key = key;
            s_iv = iv;
        }

        public static byte[] EncryptDataBlock(byte[] data)
        {
            using (var aes = Create(PaddingMode.PKCS7))
            using (var encryptor = aes.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Decrypts the first count bytes of data (whole blocks, padding left in place) and returns
        /// the first size bytes of the result.
        /// </summary>
        public static byte[] DecryptDataBlock(int size, int count, byte[] data)
        {
            using (var aes = Create(PaddingMode.None))
            using (var decryptor = aes.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(data, 0, count).Take(size).ToArray();
            }
        }

        private static Aes Create(PaddingMode padding)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = padding;
            aes.Key = s_key;
            aes.IV = s_iv;
            return aes;
        }
    }
}
