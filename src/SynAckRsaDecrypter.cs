/*
 * Recovers files from a scheme that wraps an AES key with RSA. Each encrypted file carries a fixed
 * 794-byte footer at its end, and the ransom note holds a base64 key block. GetKeyBlock unwraps
 * the note's key block with the built-in master RSA keys and returns a per-victim private key and
 * key ID, which GetParams passes to the caller. DecryptStream takes a private key and ID from the
 * key file and checks that ID against the footer's key ID. It then unwraps the footer's RSA block
 * into an AES-256 key and a size, and AES-ECB decrypts the body starting at offset 0. Both stages
 * go through DecryptRsaBlock, so they share one magic/key/size layout.
 */
using DecrypterComponents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SynACK
{
    class SynAckRsaDecrypter : BaseDecrypter
    {
        /// <summary>
        /// The footer is 4 dwords (16 bytes), then a 522-byte UTF-16 file name, then a 256-byte RSA
        /// block, so 16 + 522 + 256 = 794.
        /// </summary>
        const int FILE_BLOCK_LEN = 794, RSA_BLOCK_LEN = 256, KEY_BLOCK_MIN = 1536;
        const int RSA_DECRYPTED_LEN = 128, FILENAME_LEN = 522;
        const uint RSA_BLOCK_MAGIC = 0xFA3EC9D8, FILE_BLOCK_MAGIC1 = 0xAE871C35, FILE_BLOCK_MAGIC2 = 0x8FEC21D9;
        const string KEY_BLOCK_BASE64 = @"((?:[a-zA-Z0-9\/+=]{4,80}[\r\n]+){4,})";
        /// <summary>
        /// These are FILE_BLOCK_MAGIC1 and then FILE_BLOCK_MAGIC2 with each one's bytes reversed.
        /// They sit at the footer's first 8 bytes, where ReadFileBlock reads dwMagic1 and dwMagic2.
        /// </summary>
        readonly byte[] MagicBytes = { 0x35, 0x1C, 0x87, 0xAE, 0xD9, 0x21, 0xEC, 0x8F };

        public SynAckRsaDecrypter(BaseConfig config) : base(config) { }

        public override bool FileIsSupported(string filepath)
        {
            // Reads 8 bytes starting 794 bytes before the end of the file, which is the start of
            // the footer. A null result makes the file count as unsupported.
            byte[] magic = Tools.ReadPartOfFile(filepath, -FILE_BLOCK_LEN, MagicBytes.Length);
            return (null != magic) && MagicBytes.SequenceEqual(magic);
        }

        public override bool IsValidRansomNote(string file)
        {
            // Any failure counts as an invalid note, whether it is unreadable text, no base64
            // match, no master key that decrypts, or a bad magic.
            try
            {
                GetKeyBlock(file, MasterRsaKeys);
                return true;
            }
            catch { return false; }
        }

        public override BaseBruteforcer.Params GetParams(string encryptedFilePath, string originalFilePath, string ransomNoteFilePath)
        {
            KEY_BLOCK KeyBlock = GetKeyBlock(ransomNoteFilePath, MasterRsaKeys);
            // Runs the full note decryption again and packs the recovered private key and its
            // 4-byte key ID into the parameters.
            return new BaseBruteforcer.Params { Key = KeyBlock.PrivateKey, ID = BitConverter.GetBytes(KeyBlock.dwKeyID), Object = 1U };
        }

        public override void DecryptStream(Stream inputStream, Stream outputStream, string encryptedFilePath, BaseKeyFile keyFile)
        {
            FILE_BLOCK FileBlock = ReadFileBlock(inputStream);

            // A file footer written under another key ID is rejected before any RSA work is done.
            if (FileBlock.dwKeyID != BitConverter.ToUInt32(keyFile["ID"], 0))
                throw new DecryptFailedException("Wrong ID");

            RSA_BLOCK RsaBlock = DecryptRsaBlock(FileBlock.Block, new List<byte[]> { keyFile["Key"] });

            // ReadFileBlock leaves the position at the end of the file, and the encrypted content
            // starts at offset 0.
            inputStream.Seek(0, SeekOrigin.Begin);

            using (AesManaged aes = new AesManaged
            {
                Key = RsaBlock.AesKey,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.None
            }) Crypto.DecryptSymmetricAlgorithmWithLimit(inputStream, outputStream, aes.CreateDecryptor(), RsaBlock.dwSize, aes.BlockSize / 8);
            // Cuts the footer off the output. For example, a 10,794-byte encrypted file yields
            // 10,000 bytes.
            outputStream.SetLength(inputStream.Length - FILE_BLOCK_LEN);
        }

        /// <summary>
        /// Returns the 40 leading bytes of the RSA plaintext as a 4-byte magic, a 32-byte AES key
        /// and a 4-byte size. Both the file footer and the note's trailing 256 bytes use this
        /// layout.
        /// </summary>
        protected RSA_BLOCK DecryptRsaBlock(byte[] block, List<byte[]> keyBlobs)
        {
            var RsaBlock = new RSA_BLOCK
            {
                AesKey = new byte[32]
            };
            byte[] decrypted = null;

            foreach (byte[] k in keyBlobs)
            {
                // A key blob whose first byte is 0x30 (the DER SEQUENCE tag) takes the ASN.1 path,
                // and any other blob takes the CryptoAPI path. The first key that gives a non-null
                // result wins, and the keys after it are not tried.
                decrypted = k[0] == 0x30 ? Crypto.DecryptRsaAsn1(block, k) : Crypto.DecryptCryptoRSA(block, k);
                if (null != decrypted) break;
            }
            if (null == decrypted) throw new DecryptFailedException("Invalid RSA key");
            using (var ms = new MemoryStream(decrypted))
            {
                RsaBlock.dwMagic = Tools.ReadDword(ms);
                ms.Read(RsaBlock.AesKey, 0, RsaBlock.AesKey.Length);
                RsaBlock.dwSize = Tools.ReadDword(ms);
            }

            // A key can decrypt without error and still give wrong bytes. The magic check turns
            // that case into a failure instead of a garbage AES key.
            if (RsaBlock.dwMagic != RSA_BLOCK_MAGIC)
                throw new DecryptFailedException("Invalid decryption of the RSA block");

            return RsaBlock;
        }

        protected FILE_BLOCK ReadFileBlock(Stream stream)
        {
            var FileBlock = new FILE_BLOCK
            {
                Block = new byte[RSA_BLOCK_LEN]
            };

            // Positions the stream at the footer start. This works only when the stream can seek
            // and is at least 794 bytes long.
            stream.Seek(-FILE_BLOCK_LEN, SeekOrigin.End);
            FileBlock.dwMagic1 = Tools.ReadDword(stream);
            FileBlock.dwMagic2 = Tools.ReadDword(stream);
            FileBlock.dwKeyID = Tools.ReadDword(stream);
            FileBlock.dwBlockSize = Tools.ReadDword(stream);

            byte[] tempArray = new byte[FILENAME_LEN];
            stream.Read(tempArray, 0, tempArray.Length);
            // The name field is fixed-width UTF-16, so trailing NUL padding is trimmed off.
            FileBlock.wszFileName = Encoding.Unicode.GetString(tempArray).TrimEnd('\0');

            stream.Read(FileBlock.Block, 0, FileBlock.Block.Length);

            // Besides both magics, the declared block size must be exactly 256, matching the
            // buffer read just above.
            if (FileBlock.dwMagic1 != FILE_BLOCK_MAGIC1 || FileBlock.dwMagic2 != FILE_BLOCK_MAGIC2 || FileBlock.dwBlockSize != RSA_BLOCK_LEN)
                throw new DecryptFailedException("Invalid file footer");

            return FileBlock;
        }

        protected KEY_BLOCK GetKeyBlock(string ransomNotePath, List<byte[]> keyBlobs)
        {
            // Takes the first run of at least four lines, each 4 to 80 base64 characters ending in
            // line breaks.
            var match = Regex.Match(File.ReadAllText(ransomNotePath), KEY_BLOCK_BASE64);
            if (!match.Success) throw new DecryptFailedException("Unable to extract encrypted key block");

            byte[] keyBlock = Tools.Base64DecodeBytes(match.Groups[0].Value);
            // The last 256 bytes of the decoded block are the RSA block, which holds the AES key
            // for the data in front of it.
            var RsaBlock = DecryptRsaBlock(keyBlock.Skip(keyBlock.Length - RSA_BLOCK_LEN).ToArray(), keyBlobs);
            byte[] decryptedKeyBlock;

            // Zero padding is used, so decrypting a tail that is not block-aligned leaves trailing
            // zeros and does not throw.
            using (var aes = new AesManaged
            {
                Key = RsaBlock.AesKey,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.Zeros
            }) decryptedKeyBlock = Crypto.DecryptSymmetricAlgorithm(keyBlock.Take(keyBlock.Length - RSA_BLOCK_LEN).ToArray(), aes.CreateDecryptor(), 10000000);

            var KeyBlock = new KEY_BLOCK
            {
                PrivateKey = new byte[1412]
            };

            // The fields are read in a fixed layout: 32 + 32 + 42 + 21 + 1 + 4 + 4 + 4 + 1412 + 4
            // bytes, 1,556 bytes in total.
            using (var ms = new MemoryStream(decryptedKeyBlock))
            {
                byte[] temp = new byte[48];
                ms.Read(temp, 0, 32);
                KeyBlock.wszDomainName = Encoding.Unicode.GetString(temp).TrimEnd('\0');
                ms.Read(temp, 0, 32);
                KeyBlock.wszComputerName = Encoding.Unicode.GetString(temp).TrimEnd('\0');
                ms.Read(temp, 0, 42);
                KeyBlock.wszUserName = Encoding.Unicode.GetString(temp).TrimEnd('\0');
                ms.Read(temp, 0, 21);
                // The build ID is decoded as UTF-8 from exactly the 21 bytes just read, while the
                // three fields before it are UTF-16.
                KeyBlock.szBuildID = Encoding.UTF8.GetString(temp, 0, 21).TrimEnd('\0');
                KeyBlock.WindowsVersion = (byte)ms.ReadByte();
                KeyBlock.ipAddress = Tools.ReadDword(ms);
                KeyBlock.dwTimeStamp = Tools.ReadDword(ms);
                KeyBlock.dwKeyID = Tools.ReadDword(ms);
                ms.Read(KeyBlock.PrivateKey, 0, KeyBlock.PrivateKey.Length);
                KeyBlock.cbPrivateKey = Tools.ReadDword(ms);
                // Cuts the fixed 1,412-byte buffer down to the stated length. For example,
                // cbPrivateKey = 1172 keeps 1,172 bytes. A length above 1,412 keeps all 1,412.
                KeyBlock.PrivateKey = KeyBlock.PrivateKey.Take((int)KeyBlock.cbPrivateKey).ToArray();
            }

            return KeyBlock;
        }

        /// <summary>
        /// The footer fields appear here in the same order ReadFileBlock reads them from the
        /// stream.
        /// </summary>
        public struct FILE_BLOCK
        {
            public uint dwMagic1;
            public uint dwMagic2;
            public uint dwKeyID;
            public uint dwBlockSize;
            public string wszFileName;
            public byte[] Block;
        }

        /// <summary>
        /// Holds the decrypted note block. Only PrivateKey and dwKeyID feed into decryption,
        /// through GetParams.
        /// </summary>
        public struct KEY_BLOCK
        {
            public string wszDomainName;
            public string wszComputerName;
            public string wszUserName;
            public string szBuildID;
            public byte WindowsVersion;
            public uint ipAddress;
            public uint dwTimeStamp;
            public uint dwKeyID;
            public byte[] PrivateKey;
            public uint cbPrivateKey;
        }

        /// <summary>
        /// Only the first 40 bytes of the 128-byte RSA plaintext fill these fields, and the rest is
        /// ignored.
        /// </summary>
        public struct RSA_BLOCK
        {
            public uint dwMagic;
            public byte[] AesKey;
            public uint dwSize;
        }

        /// <summary>
        /// These are the keys GetKeyBlock passes to DecryptRsaBlock, tried in list order until one
        /// yields a non-null result.
        /// </summary>
        protected static List<byte[]> MasterRsaKeys = new List<byte[]>()
        {
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_01_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_02_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_03_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_04_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_05_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_06_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_07_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_08_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_09_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_10_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_11_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_12_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_13_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_14_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_15_PLACEHOLDER"),
            Encoding.ASCII.GetBytes("MASTER_RSA_KEY_16_PLACEHOLDER"),
            // A stand-in master key made for this project; the real master keys go where the placeholders are.
            Convert.FromBase64String("BwIAAACkAABSU0EyAAgAAAEAAQDbwDzP5E9EglUlEc7i4m6r8Zs7hDnyOOaloluPyXVXSHuV3pFX8JkTtFaB6+ruEDWD9m2gXbb26hsssuhkyGi+bFKaVoClZ84gG63qZltd/PubTU4vlGm4eciYWbOis+QYULT8NgB1sK2ALc0QiCaUOZP6TWH6T0rkSG9IpuLe6XjGIHlC1caV2U5CHMezY5wPIORe1gMNb+XCnBPhTZmHr7qrtoSLI4rzzNepc0O9/NGj+smKVu4bLJ7NW3uV3LU/2azJUMr1DiZmL1A+Ndedrk8nxOq5M27Q/yFtnQ4MsDed6shEfBy78jfSW5+erwZZUlroj+upbcXvS0+ypnKZ53u3Q4a+KU3f4ikGOLAgsEh8b2F1BM/EWZ1Em2iJUMV5aDa0Ii9988QPpp0WamkAkExHqyd7p/gDyNTIOa0JeOEbuWTI+KK7K2aZGgJw7fyeUI+hh2tkXTbTr8gi9bo1QKzKb9g2/eGRkbQ4DVLEDH+UBIsjz2qO2JOcdEyaCtTtFKfDjW7zVypnP9NjXEzOa+Ipdu4QumeF01axgEZ4+gQ17P1+PHW8M6E6wDgZvwvsDTkrVUeyYPSHwi9a/Kw4kGGBhnmdn7IQxPRhf+/S6Hd462ep5z//oQcLIK1SKVPTJyP2sDFMyNoAJuYIcjakDD1Rgtac6n0iAn94jWNCubd0ql0d3ypT3rKbfkSSrGEjnVxFfXWXBtW8wdEISXDHTu4DZW7fjl4rInNsg4ILqC2Ax6oKdnwpievGtBchT15q8Wmcc91FqtOf45FxMNGkokHwTna7y/AyhX+s8TWzWYgFNheK9PXGUzqZwTAqfiwFZdyXeKCFMzBZSKAtBc5S3eJaFBfGnfR/QXp8XFWscNez/gWvhS0oZ3NM5FMXe33192ay+uC5Q6nQRoxkXqVCiq+EBCQN1yLUt0ML1P3D3UVIQhbv/Kx6BGhVqNyNDUIzVtAgQsArMzjWEfmXS8WS4tu/CHGpItarf12l4LfjBB+dPWTgZKJ0WMreNbDOsSRLge3fr+CaTkuSgs7QsKbfMcxVvdH5abmW++DtUHZPC3rPFxypejHXKKZ5VuROS+b2/8S775p53mXA0oW2m7Lc/0dJozy5RRfsUCybCYD0gL0kJRvjQYfvvZN+FLqdjHFKPr+4umF/5evOozCVsQ74vTc0d1pgCQFjquxEsozDMVl7oEMd7CDMWzVokTM4YBiw0shU0Q7Fzx8Iz6IYGIcr+ygtu9s3GEHGAVwKwPusRBnx+MH79Clqf+Jp9ByThEiunGUgSVny7Q+JzgSaJKIn4Cu9FZHrjQEKkQUgz+NCp8yt9QXea7XatBKmdD73f7KDVJbr4M8Cl98VUSg1CJclhizbe3Uhsi8YOD4OQn6zwfLAslRXF3TcCnrUi7l64rNZOFqsVj4VHdBlqoq2AqEfgW1mf53WADRZ/OFkf9KE6pZxvSkB3sMbMXBldbrjJKVuzbImOu3pP2RGzdDA2E2ElAIEqPn5Fd3/9V4vZIMCL3zMi1UVGLfImwRMJeWtbw4=")
        };
    }
}
