/*
 * Streams a file through MD5 in 100000-byte chunks and returns the digest as 32 lowercase hex
 * characters, or an empty string if anything throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace EzParts5Updater
{
    static class MD5Calc
    {
        public static string Calculate(string FileName)
        {
            try
            {
                HashAlgorithm MD5 = new MD5CryptoServiceProvider();

                using (Stream inputStream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                {
                    byte[] buffer = new byte[100000];
                    byte[] buffer2 = new byte[100000];
                    int bytesRead;
                    while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        MD5.TransformBlock(buffer, 0, bytesRead, buffer2, 0);
                    }
                    // The zero-length final block completes the digest, and Hash can only be read
                    // after it.
                    MD5.TransformFinalBlock(buffer, 0, 0);
                    // BitConverter writes bytes 0x9E 0x10 as "9E-10", which becomes "9e10".
                    return BitConverter.ToString(MD5.Hash).Replace("-", "").ToLower();
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
