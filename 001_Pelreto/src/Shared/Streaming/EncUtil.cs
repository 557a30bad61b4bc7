using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Pelreto.Shared.Streaming
{
    /// <summary>
    /// Key material for the encrypted streams. Callers lock Singleton around their calls.
    /// </summary>
    internal sealed class EncUtil
    {
        internal static readonly EncUtil Singleton = new EncUtil();

        private const int Iterations = 10000;

        private EncUtil() { }

        /// <summary>
        /// cb bytes derived from the password by PBKDF2 over SHA-256; the salt is the two values
        /// as 16 little-endian bytes.
        /// </summary>
        internal byte[] DeriveBytes(int cb, string pwd, ulong s1, ulong s2)
        {
            byte[] salt = new byte[16];
            BinaryPrimitives.WriteUInt64LittleEndian(new Span<byte>(salt, 0, 8), s1);
            BinaryPrimitives.WriteUInt64LittleEndian(new Span<byte>(salt, 8, 8), s2);
            return Rfc2898DeriveBytes.Pbkdf2(pwd, salt, Iterations, HashAlgorithmName.SHA256, cb);
        }

        /// <summary>
        /// Fills the array with cryptographically strong random bytes.
        /// </summary>
        internal void RandBytes(byte[] data)
        {
            RandomNumberGenerator.Fill(data);
        }
    }
}
