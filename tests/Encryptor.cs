using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SynACK.Tests
{
    /// <summary>
    /// Makes inputs as the encrypting side would, so that the decrypter meets the real layout.
    /// </summary>
    static class Encryptor
    {
        const uint RSA_BLOCK_MAGIC = 0xFA3EC9D8;

        public static readonly RSACryptoServiceProvider Victim = new RSACryptoServiceProvider(2048);

        static byte[] RsaBlock(RSA publicKey, byte[] aesKey, uint size, uint magic = RSA_BLOCK_MAGIC)
        {
            byte[] block = BitConverter.GetBytes(magic).Concat(aesKey).Concat(BitConverter.GetBytes(size)).ToArray();
            return publicKey.Encrypt(block, RSAEncryptionPadding.Pkcs1);
        }

        /// <summary>
        /// AES-256-ECB over the whole blocks of the content, the tail left plain, then the
        /// 794-byte footer.
        /// </summary>
        public static byte[] EncryptFile(byte[] content, RSA victim, uint keyId, uint magic = RSA_BLOCK_MAGIC)
        {
            using (Aes aes = Aes.Create())
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                int whole = content.Length / 16 * 16;
                writer.Write(aes.EncryptEcb(content.AsSpan(0, whole), PaddingMode.None));
                writer.Write(content, whole, content.Length - whole);
                writer.Write(0xAE871C35);
                writer.Write(0x8FEC21D9);
                writer.Write(keyId);
                writer.Write(256);
                writer.Write(Encoding.Unicode.GetBytes("report.docx".PadRight(261, '\0')));
                writer.Write(RsaBlock(victim, aes.Key, (uint)content.Length, magic));
                return stream.ToArray();
            }
        }

        public static string TempFile(byte[] bytes)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Writes a note: the 1556-byte key block for the victim's private key, AES-encrypted with
        /// zero padding, its RSA block for the master key behind it, in base64 lines between
        /// lines of prose.
        /// </summary>
        public static string WriteNote(RSA master, byte[] victimKey, uint keyId)
        {
            byte[] layout = new byte[1556];
            Encoding.Unicode.GetBytes("WORKGROUP").CopyTo(layout, 0);
            Encoding.Unicode.GetBytes("DESKTOP-4711").CopyTo(layout, 32);
            Encoding.Unicode.GetBytes("Administrator").CopyTo(layout, 64);
            Encoding.UTF8.GetBytes("build-7").CopyTo(layout, 106);
            BitConverter.GetBytes(keyId).CopyTo(layout, 136);
            victimKey.CopyTo(layout, 140);
            BitConverter.GetBytes(victimKey.Length).CopyTo(layout, 1552);

            using (Aes aes = Aes.Create())
            {
                byte[] keyBlock = aes.EncryptEcb(layout, PaddingMode.Zeros).Concat(RsaBlock(master, aes.Key, 1556)).ToArray();
                string lines = string.Concat(Convert.ToBase64String(keyBlock).Chunk(64).Select(line => new string(line) + "\r\n"));
                return TempFile(Encoding.ASCII.GetBytes("All your files are encrypted.\r\n\r\n" + lines + "\r\nSend this key to us.\r\n"));
            }
        }
    }
}
