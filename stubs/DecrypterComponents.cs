// Stand-in for the decrypter framework (namespace DecrypterComponents), which is not part of
// this source: only the members that SynAckRsaDecrypter calls, the crypto handed on to .NET.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace DecrypterComponents
{
    public class BaseConfig
    {
    }

    public abstract class BaseDecrypter
    {
        protected BaseDecrypter(BaseConfig config) { }

        public abstract bool FileIsSupported(string filepath);

        public abstract bool IsValidRansomNote(string file);

        public abstract BaseBruteforcer.Params GetParams(string encryptedFilePath, string originalFilePath, string ransomNoteFilePath);

        public abstract void DecryptStream(Stream inputStream, Stream outputStream, string encryptedFilePath, BaseKeyFile keyFile);
    }

    public abstract class BaseBruteforcer
    {
        public class Params
        {
            public byte[] Key;
            public byte[] ID;
            public object Object;
        }
    }

    /// <summary>
    /// The key material that a decrypter reads back by name.
    /// </summary>
    public class BaseKeyFile : Dictionary<string, byte[]>
    {
    }

    public class DecryptFailedException : Exception
    {
        public DecryptFailedException(string message) : base(message) { }
    }

    public static class Tools
    {
        public static byte[] ReadPartOfFile(string path, long offset, int count)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    // A negative offset counts from the end of the file.
                    long start = offset < 0 ? stream.Length + offset : offset;
                    if (start < 0 || start + count > stream.Length) return null;
                    byte[] part = new byte[count];
                    stream.Seek(start, SeekOrigin.Begin);
                    stream.ReadExactly(part);
                    return part;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static uint ReadDword(Stream stream)
        {
            byte[] dword = new byte[4];
            stream.ReadExactly(dword);
            return BinaryPrimitives.ReadUInt32LittleEndian(dword);
        }

        // Convert skips the line breaks between the lines of the block.
        public static byte[] Base64DecodeBytes(string text) => Convert.FromBase64String(text);
    }

    public static class Crypto
    {
        // The RSA helpers answer null, never throw, for a key that won't load or doesn't fit, so
        // that the caller can go on to the next key.
        public static byte[] DecryptCryptoRSA(byte[] block, byte[] cspBlob)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportCspBlob(cspBlob);
                    return rsa.Decrypt(block, RSAEncryptionPadding.Pkcs1);
                }
            }
            catch { return null; }
        }

        public static byte[] DecryptRsaAsn1(byte[] block, byte[] derKey)
        {
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportRSAPrivateKey(derKey, out _);
                    return rsa.Decrypt(block, RSAEncryptionPadding.Pkcs1);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Decrypts the whole blocks within the first limit bytes from the input's position and
        /// copies the rest of the input as it is.
        /// </summary>
        public static void DecryptSymmetricAlgorithmWithLimit(Stream input, Stream output, ICryptoTransform decryptor, long limit, int blockSize)
        {
            long whole = Math.Min(limit, input.Length - input.Position) / blockSize * blockSize;
            byte[] encrypted = new byte[whole];
            input.ReadExactly(encrypted);
            output.Write(decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length));
            input.CopyTo(output);
        }

        public static byte[] DecryptSymmetricAlgorithm(byte[] data, ICryptoTransform decryptor, int maxLength)
        {
            return decryptor.TransformFinalBlock(data, 0, data.Length).Take(maxLength).ToArray();
        }
    }
}
