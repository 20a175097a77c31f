/*
 * Builds deterministic GUIDs: the namespace bytes, put into network order, and the UTF-8 name are
 * hashed together with SHA-1, and the first 16 hash bytes become the GUID once its version and
 * variant bits are set, so equal inputs always give the same GUID.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Elnero.Playback.Shared.Helpers
{
    /// <summary>
    /// Name-based GUIDs (RFC 4122, version 5: SHA-1 of the namespace and the UTF-8 name).
    /// </summary>
    public static class GuidUtility
    {
        public static readonly Guid UrlNamespace = new Guid("6ba7b811-9dad-11d1-80b4-00c04fd430c8");

        public static Guid Create(Guid namespaceId, string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            byte[] namespaceBytes = namespaceId.ToByteArray();
            SwapByteOrder(namespaceBytes);
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);

            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                sha1.TransformBlock(namespaceBytes, 0, namespaceBytes.Length, null, 0);
                sha1.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
                hash = sha1.Hash;
            }

            var guidBytes = new byte[16];
            Array.Copy(hash, 0, guidBytes, 0, 16);
            // Keeps the low nibble of byte 6 and writes version 5 into the high nibble, e.g. 0xA7
            // becomes 0x57.
            guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | (5 << 4));
            // Keeps the low six bits of byte 8 and sets the top two to 10, e.g. 0xFF becomes 0xBF.
            guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);
            // Swaps back into Guid's little-endian field layout so the constructor reads the
            // hashed bytes in the intended order.
            SwapByteOrder(guidBytes);
            return new Guid(guidBytes);
        }

        // Guid.ToByteArray keeps the first three fields little-endian; RFC 4122 hashes them big-endian.
        private static void SwapByteOrder(byte[] guid)
        {
            Array.Reverse(guid, 0, 4);
            Array.Reverse(guid, 4, 2);
            Array.Reverse(guid, 6, 2);
        }
    }
}
