using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Security.Cryptography;

namespace Midanix.Plus.Security
{
    /// <summary>
    /// AES in SIC (counter) mode, with one counter for what is sent and one for what is received.
    /// No IV goes over the wire: both ends take it from the first 16 bytes of SHA-256(key).
    /// </summary>
    public class AesSic
    {
        private readonly SicBlockCipher encryptor;
        private readonly SicBlockCipher decryptor;

        public AesSic(byte[] key)
        {
            Key = key;
            byte[] iv;
            using (var sha = SHA256.Create())
            {
                iv = sha.ComputeHash(key);
            }
            encryptor = CreateCipher(key, iv);
            decryptor = CreateCipher(key, iv);
        }

        public byte[] Key { get; private set; }

        public byte[] Encrypt(byte[] data)
        {
            return Process(encryptor, data);
        }

        public byte[] Decrypt(byte[] data)
        {
            return Process(decryptor, data);
        }

        /// <summary>
        /// Rewinds decryption to the first block, so bytes decrypted on trial can be decrypted
        /// again. Encryption goes on where it was.
        /// </summary>
        public void Reset()
        {
            decryptor.Reset();
        }

        private static SicBlockCipher CreateCipher(byte[] key, byte[] iv)
        {
            var cipher = new SicBlockCipher(AesUtilities.CreateEngine());
            cipher.Init(true, new ParametersWithIV(new KeyParameter(key), iv, 0, 16));
            return cipher;
        }

        /// <summary>
        /// Output is as long as input. A last partial block uses up a whole counter block.
        /// </summary>
        private static byte[] Process(SicBlockCipher cipher, byte[] data)
        {
            var output = new byte[data.Length];
            int offset = 0;
            for (; offset + 16 <= data.Length; offset += 16)
            {
                cipher.ProcessBlock(data, offset, output, offset);
            }
            if (offset < data.Length)
            {
                var block = new byte[16];
                Array.Copy(data, offset, block, 0, data.Length - offset);
                cipher.ProcessBlock(block, 0, block, 0);
                Array.Copy(block, 0, output, offset, data.Length - offset);
            }
            return output;
        }
    }
}
