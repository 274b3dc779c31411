using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace cyvavo
{
    /// <summary>
    /// Password-based stream encryption. The key comes from the password salted with X, the IV
    /// from the password salted with Y; both values can be replaced by the client through SetX
    /// and SetY. The encrypted data starts with a check value, so a wrong password throws a
    /// CryptographicException instead of giving garbage.
    /// </summary>
    public static class Cryptography
    {
        private static readonly byte[] CHECK = Encoding.ASCII.GetBytes("RBXC");
        private const int ITERATIONS = 1000;

        private static string x = "cyvavo.x.salt";
        private static string y = "cyvavo.y.salt";

        public static void SetX(string value)
        {
            x = value;
        }

        public static void SetY(string value)
        {
            y = value;
        }

        private static T CreateAlgorithm<T>(string password) where T : SymmetricAlgorithm, new()
        {
            T algorithm = new T();
            algorithm.Key = DeriveBytes(password, x, algorithm.KeySize / 8);
            algorithm.IV = DeriveBytes(password, y, algorithm.BlockSize / 8);
            return algorithm;
        }

        private static byte[] DeriveBytes(string password, string salt, int count)
        {
            // Rfc2898DeriveBytes wants a salt of at least eight bytes.
            byte[] saltBytes = Encoding.UTF8.GetBytes((salt ?? "").PadRight(8, '.'));
            using (var derive = new Rfc2898DeriveBytes(password ?? "", saltBytes, ITERATIONS))
            {
                return derive.GetBytes(count);
            }
        }

        /// <summary>
        /// Encrypts input into output and closes output. result is the caller's scratch string
        /// and is left as it is.
        /// </summary>
        public static void EncryptStream<T>(Stream input, Stream output, string password, ref string result) where T : SymmetricAlgorithm, new()
        {
            using (T algorithm = CreateAlgorithm<T>(password))
            using (var crypto = new CryptoStream(output, algorithm.CreateEncryptor(), CryptoStreamMode.Write))
            {
                crypto.Write(CHECK, 0, CHECK.Length);
                input.CopyTo(crypto);
            }
        }

        /// <summary>
        /// Decrypts input into output and closes output. Throws a CryptographicException when the
        /// password does not fit the data.
        /// </summary>
        public static void DecryptStream<T>(Stream input, Stream output, string password, ref string result) where T : SymmetricAlgorithm, new()
        {
            using (T algorithm = CreateAlgorithm<T>(password))
            using (var crypto = new CryptoStream(input, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
            {
                byte[] check = new byte[CHECK.Length];
                int read = 0;
                int n;
                while (read < check.Length && (n = crypto.Read(check, read, check.Length - read)) > 0)
                    read += n;
                for (int i = 0; i < CHECK.Length; i++)
                {
                    if (read < CHECK.Length || check[i] != CHECK[i])
                        throw new CryptographicException("The password is wrong or the data is not encrypted.");
                }
                crypto.CopyTo(output);
            }
            output.Close();
        }
    }
}
