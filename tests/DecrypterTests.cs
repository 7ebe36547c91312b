using DecrypterComponents;
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace SynACK.Tests
{
    public class DecrypterTests
    {
        const uint KeyId = 0x12345678;

        static readonly byte[] Content = RandomNumberGenerator.GetBytes(10007);

        readonly SynAckRsaDecrypter Decrypter = new SynAckRsaDecrypter(new BaseConfig());

        static BaseKeyFile KeyFile(byte[] key, uint keyId)
        {
            return new BaseKeyFile { ["Key"] = key, ["ID"] = BitConverter.GetBytes(keyId) };
        }

        internal static byte[] Decrypt(SynAckRsaDecrypter decrypter, byte[] encrypted, BaseKeyFile keyFile)
        {
            using (var input = new MemoryStream(encrypted))
            using (var output = new MemoryStream())
            {
                decrypter.DecryptStream(input, output, "report.docx", keyFile);
                return output.ToArray();
            }
        }

        [Fact]
        public void FileIsSupportedTellsAnEncryptedFileFromOthers()
        {
            string encrypted = Path.GetTempFileName(), plain = Path.GetTempFileName(), small = Path.GetTempFileName();
            File.WriteAllBytes(encrypted, Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId));
            File.WriteAllBytes(plain, Content);
            File.WriteAllBytes(small, new byte[100]);

            Assert.True(Decrypter.FileIsSupported(encrypted));
            Assert.False(Decrypter.FileIsSupported(plain));
            Assert.False(Decrypter.FileIsSupported(small));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DecryptStreamGivesBackTheOriginal(bool derKey)
        {
            byte[] key = derKey ? Encryptor.Victim.ExportRSAPrivateKey() : Encryptor.Victim.ExportCspBlob(true);
            byte[] encrypted = Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId);

            Assert.Equal(Content, Decrypt(Decrypter, encrypted, KeyFile(key, KeyId)));
        }

        [Fact]
        public void DecryptStreamRefusesWhatDoesNotFit()
        {
            byte[] key = Encryptor.Victim.ExportCspBlob(true);
            byte[] encrypted = Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId);
            byte[] brokenFooter = (byte[])encrypted.Clone();
            brokenFooter[brokenFooter.Length - 794] ^= 1;

            void Fails(string message, byte[] file, BaseKeyFile keyFile)
            {
                Assert.Equal(message, Assert.Throws<DecryptFailedException>(() => Decrypt(Decrypter, file, keyFile)).Message);
            }
            Fails("Wrong ID", encrypted, KeyFile(key, KeyId + 1));
            Fails("Invalid file footer", brokenFooter, KeyFile(key, KeyId));
            Fails("Invalid RSA key", encrypted, KeyFile(Encryptor.NewKey().ExportCspBlob(true), KeyId));
            Fails("Invalid decryption of the RSA block", Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId, 0xDEADBEEF), KeyFile(key, KeyId));
        }
    }
}
