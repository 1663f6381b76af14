namespace TransformLib.Encryption
{
    using System;
    using System.Text;

    public static class SHA1
    {
        /// <summary>
        /// SHA-1 hash of the UTF-8 bytes of the text, as Base64.
        /// </summary>
        public static string EncodeStringToBase64(string value)
        {
            return Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(value)));
        }
    }
}
