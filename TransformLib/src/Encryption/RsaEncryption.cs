namespace TransformLib.Encryption
{
    using System.Security.Cryptography;

    /// <summary>
    /// RSA signature checks against a public key given as RSA key XML.
    /// </summary>
    public static class RsaEncryption
    {
        /// <summary>
        /// Version 1 signatures: SHA-1, PKCS#1 v1.5.
        /// </summary>
        public static bool Verify(byte[] data, byte[] signature, string publicKey)
        {
            return Verify(data, signature, publicKey, HashAlgorithmName.SHA1);
        }

        /// <summary>
        /// Version 2 signatures: SHA-256, PKCS#1 v1.5.
        /// </summary>
        public static bool VerifyV2(byte[] data, byte[] signature, string publicKey)
        {
            return Verify(data, signature, publicKey, HashAlgorithmName.SHA256);
        }

        private static bool Verify(byte[] data, byte[] signature, string publicKey, HashAlgorithmName hash)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKey);
                return rsa.VerifyData(data, signature, hash, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
