using System.Security.Cryptography;
using System.Text;

namespace jalmevio.BusinessLayer
{
    public static class EncryptionHelper
    {
        private static readonly byte[] _Key = SHA256.HashData(Encoding.UTF8.GetBytes("torbelix/jalmevio Datalake Loader"));

        /// <summary>
        /// Encrypts with the program's own key (AES-GCM); the result is Base64.
        /// </summary>
        public static string EncryptAES(string data) => Convert.ToBase64String(Seal(_Key, Encoding.UTF8.GetBytes(data), []));

        /// <summary>
        /// Reverses EncryptAES; throws for any text that is not its output.
        /// </summary>
        public static string DecryptAES(string data) => Encoding.UTF8.GetString(Open(_Key, Convert.FromBase64String(data), []));

        public static (string publicKey, string privateKey) CreateKeyPair()
        {
            using var rsa = RSA.Create(2048);
            return (Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()));
        }

        /// <summary>
        /// Encrypts licence data for the holder of the private key: a fresh AES key, sealed with RSA, encrypts the data, with the secret bound in.
        /// </summary>
        public static string EncryptForCustomer(string data, string publicKey, string secret)
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            var key = RandomNumberGenerator.GetBytes(32);
            return Convert.ToBase64String([.. rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256), .. Seal(key, Encoding.UTF8.GetBytes(data), Encoding.UTF8.GetBytes(secret))]);
        }

        /// <summary>
        /// Reads a licence request made by ILicenseServer.GetNecassaryLicenseInformation.
        /// </summary>
        public static string DecryptForTORBELIX(string data) => DecryptAES(data);

        private static byte[] Seal(byte[] key, byte[] plain, byte[] associated)
        {
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            var cipher = new byte[plain.Length];
            using var aes = new AesGcm(key, tag.Length);
            aes.Encrypt(nonce, plain, cipher, tag, associated);
            return [.. nonce, .. tag, .. cipher];
        }

        private static byte[] Open(byte[] key, byte[] data, byte[] associated)
        {
            int nonceSize = AesGcm.NonceByteSizes.MaxSize, tagSize = AesGcm.TagByteSizes.MaxSize;
            if (data.Length < nonceSize + tagSize)
                throw new CryptographicException("Data is not encrypted");
            var plain = new byte[data.Length - nonceSize - tagSize];
            using var aes = new AesGcm(key, tagSize);
            aes.Decrypt(data.AsSpan(0, nonceSize), data.AsSpan(nonceSize + tagSize), data.AsSpan(nonceSize, tagSize), plain, associated);
            return plain;
        }
    }
}
