/*
 * Tests the decrypter on files and notes that Encryptor builds in the encrypting side's layout.
 * Random content is encrypted with EncryptFile and must come back unchanged through DecryptStream.
 * Notes are checked through IsValidRansomNote and GetParams, and Program.Main is run end to end on
 * temporary files.
 */
using DecrypterComponents;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace SynACK.Tests
{
    public class DecrypterTests
    {
        const uint KeyId = 0x12345678;

        /// <summary>
        /// 10007 is 625 blocks of 16 plus 7, so every encrypted file carries a 7-byte plain tail
        /// after the AES blocks.
        /// </summary>
        static readonly byte[] Content = RandomNumberGenerator.GetBytes(10007);

        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own decrypter.
        /// </summary>
        readonly SynAckRsaDecrypter Decrypter = new SynAckRsaDecrypter(new BaseConfig());

        /// <summary>
        /// Reaches the master key list, whose stand-in entry is the last, and the parsed key block.
        /// </summary>
        class MasterKeys : SynAckRsaDecrypter
        {
            public MasterKeys() : base(new BaseConfig()) { }

            public static RSA StandIn()
            {
                var rsa = new RSACryptoServiceProvider();
                // A note encrypted for this key is one the decrypter can open, because it comes
                // from the decrypter's own master key list.
                rsa.ImportCspBlob(MasterRsaKeys.Last());
                return rsa;
            }

            /// <summary>
            /// Reading the build ID back checks the offsets of the fields that follow the user name
            /// in the parsed block.
            /// </summary>
            public string BuildId(string note) => GetKeyBlock(note, MasterRsaKeys).szBuildID;
        }

        static BaseKeyFile KeyFile(byte[] key, byte[] id)
        {
            return new BaseKeyFile { ["Key"] = key, ["ID"] = id };
        }

        byte[] Decrypt(byte[] encrypted, BaseKeyFile keyFile)
        {
            using (var input = new MemoryStream(encrypted))
            using (var output = new MemoryStream())
            {
                // The name matches the one EncryptFile stores in the footer. The bytes themselves
                // come only from the stream.
                Decrypter.DecryptStream(input, output, "report.docx", keyFile);
                return output.ToArray();
            }
        }

        [Fact]
        public void FileIsSupportedTellsAnEncryptedFileFromOthers()
        {
            Assert.True(Decrypter.FileIsSupported(Encryptor.TempFile(Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId))));
            Assert.False(Decrypter.FileIsSupported(Encryptor.TempFile(Content)));
            Assert.False(Decrypter.FileIsSupported(Encryptor.TempFile(new byte[100])));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DecryptStreamGivesBackTheOriginal(bool derKey)
        {
            // Both key formats must work: the CSP blob and the DER-encoded RSA private key.
            byte[] key = derKey ? Encryptor.Victim.ExportRSAPrivateKey() : Encryptor.Victim.ExportCspBlob(true);
            byte[] encrypted = Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId);

            Assert.Equal(Content, Decrypt(encrypted, KeyFile(key, BitConverter.GetBytes(KeyId))));
        }

        [Fact]
        public void DecryptStreamRefusesWhatDoesNotFit()
        {
            byte[] key = Encryptor.Victim.ExportCspBlob(true), id = BitConverter.GetBytes(KeyId);
            byte[] encrypted = Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId);
            byte[] brokenFooter = (byte[])encrypted.Clone();
            // The footer is 4+4+4+4 bytes of fields, plus 261 UTF-16 characters (522 bytes), plus
            // a 256-byte RSA block: 794 bytes. So this flips a bit in the footer's first magic
            // value.
            brokenFooter[brokenFooter.Length - 794] ^= 1;

            void Fails(string message, byte[] file, BaseKeyFile keyFile)
            {
                Assert.Equal(message, Assert.Throws<DecryptFailedException>(() => Decrypt(file, keyFile)).Message);
            }
            // The right key with the ID off by one must still be refused.
            Fails("Wrong ID", encrypted, KeyFile(key, BitConverter.GetBytes(KeyId + 1)));
            Fails("Invalid file footer", brokenFooter, KeyFile(key, id));
            // A freshly generated key cannot decrypt the RSA block.
            Fails("Invalid RSA key", encrypted, KeyFile(new RSACryptoServiceProvider(2048).ExportCspBlob(true), id));
            // The RSA block decrypts, but it carries a different magic value, so its content is
            // rejected.
            Fails("Invalid decryption of the RSA block", Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId, 0xDEADBEEF), KeyFile(key, id));
        }

        [Fact]
        public void GetParamsRecoversTheVictimsKeyFromTheNote()
        {
            byte[] victimKey = Encryptor.Victim.ExportCspBlob(true);
            // The note is encrypted for the decrypter's own master key, so GetParams must recover
            // the exact victim blob and ID.
            string note = Encryptor.WriteNote(MasterKeys.StandIn(), victimKey, KeyId);

            Assert.True(Decrypter.IsValidRansomNote(note));
            var keys = Decrypter.GetParams(null, null, note);
            Assert.Equal(victimKey, keys.Key);
            Assert.Equal(BitConverter.GetBytes(KeyId), keys.ID);
            // The recovered key and ID must actually decrypt a file, not merely compare equal.
            Assert.Equal(Content, Decrypt(Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId), KeyFile(keys.Key, keys.ID)));
            // The build ID follows a longer user name in the same buffer.
            Assert.Equal("build-7", new MasterKeys().BuildId(note));
        }

        [Fact]
        public void NotesWithoutAKeyBlockForTheMasterKeysAreRefused()
        {
            // Prose alone, with no base64 key block.
            string noKeyBlock = Encryptor.TempFile(System.Text.Encoding.ASCII.GetBytes("All your files are encrypted.\r\nWrite to us.\r\n"));
            // A well-formed note, but encrypted for a master key the decrypter does not hold.
            string otherMaster = Encryptor.WriteNote(new RSACryptoServiceProvider(2048), Encryptor.Victim.ExportCspBlob(true), KeyId);

            foreach (string note in new[] { noKeyBlock, otherMaster })
            {
                Assert.False(Decrypter.IsValidRansomNote(note));
                Assert.Throws<DecryptFailedException>(() => Decrypter.GetParams(null, null, note));
            }
        }

        [Fact]
        public void TheStartDecryptsTheFilesOfAValidNote()
        {
            string note = Encryptor.WriteNote(MasterKeys.StandIn(), Encryptor.Victim.ExportCspBlob(true), KeyId);
            string encrypted = Encryptor.TempFile(Encryptor.EncryptFile(Content, Encryptor.Victim, KeyId));
            string plain = Encryptor.TempFile(Content);

            // Main still returns 0 when one of its files is skipped.
            Assert.Equal(0, Program.Main(new[] { note, encrypted, plain }));
            Assert.Equal(Content, File.ReadAllBytes(encrypted + ".decrypted"));
            // A skipped file leaves no output file behind.
            Assert.False(File.Exists(plain + ".decrypted"));
            // A file that is not a note is refused as the note, and Main exits with 1.
            Assert.Equal(1, Program.Main(new[] { plain, encrypted }));
        }
    }
}
