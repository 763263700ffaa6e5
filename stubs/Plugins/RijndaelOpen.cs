// Stand-in for CryptoNet.RijndaelOpen: Rijndael with a 128-bit block is AES, so it hands on to
// System.Security.Cryptography.Aes (CBC, PKCS7).
using System;
using System.Security.Cryptography;

namespace CryptoNet
{
    public class RijndaelOpen : IDisposable
    {
        private readonly Aes mAes = Aes.Create();

        public ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) { return mAes.CreateEncryptor(key, iv); }

        public ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) { return mAes.CreateDecryptor(key, iv); }

        public void Dispose() { mAes.Dispose(); }
    }
}
