/*
 * Returns the MD5 of a byte array as lowercase hex without dashes, the form the download tests
 * pass as their checksum.
 */
using System;
using System.Security.Cryptography;

namespace Tests.Download
{
    internal static class Md5
    {
        public static string Of(byte[] data)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
