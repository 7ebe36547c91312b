/*
 * Checks the ransom note given as the first argument, takes the victim's key and ID from it, and
 * decrypts each later argument into the same path with .decrypted appended. The note check has to
 * come first: GetParams throws DecryptFailedException for a note it cannot read, and nothing in
 * Main catches that. The exit code is 1 for too few arguments or a refused note. It is 0 once the
 * files are processed, even if some were skipped or failed.
 */
using DecrypterComponents;
using System;
using System.IO;
using System.Linq;

namespace SynACK
{
    /// <summary>
    /// Does the framework's part: checks the ransom note, takes the victim's key from it and
    /// decrypts each encrypted file into FILE.decrypted beside it.
    /// </summary>
    static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project src -- RANSOM_NOTE FILE...");
                return 1;
            }

            var decrypter = new SynAckRsaDecrypter(new BaseConfig());
            if (!decrypter.IsValidRansomNote(args[0]))
            {
                Console.Error.WriteLine($"{args[0]}: not a ransom note with a key block for the master keys");
                return 1;
            }

            // Only the note path is passed, because the keys come from the note and not from any
            // file.
            BaseBruteforcer.Params keys = decrypter.GetParams(null, null, args[0]);
            // DecryptStream reads the key material back under exactly these two names.
            var keyFile = new BaseKeyFile { ["Key"] = keys.Key, ["ID"] = keys.ID };

            foreach (string file in args.Skip(1))
            {
                if (!decrypter.FileIsSupported(file))
                {
                    Console.WriteLine($"{file}: skipped, not an encrypted file");
                    continue;
                }

                string decrypted = file + ".decrypted";
                try
                {
                    // File.Create overwrites an existing .decrypted file of the same name.
                    using (var input = File.OpenRead(file))
                    using (var output = File.Create(decrypted))
                    {
                        // DecryptStream throws DecryptFailedException for a file that does not
                        // match the key or ID. The catch below turns that into a message so the
                        // loop goes on.
                        decrypter.DecryptStream(input, output, file, keyFile);
                    }
                    Console.WriteLine($"{file}: decrypted to {decrypted}");
                }
                catch (DecryptFailedException e)
                {
                    // A half-written file would pass for a decrypted one.
                    File.Delete(decrypted);
                    Console.WriteLine($"{file}: {e.Message}");
                }
            }
            return 0;
        }
    }
}
