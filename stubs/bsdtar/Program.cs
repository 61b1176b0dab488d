// Stand-in for bsdtar.exe: handles only `-cf ARCHIVE --format=ustar FILE...`, the call that Make makes.
// Each FILE is stored under its file name alone; a FILE that does not exist is named on stderr and skipped.
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;

namespace BsdTar
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "-cf")
            {
                Console.Error.WriteLine("usage: bsdtar -cf ARCHIVE --format=ustar FILE...");
                return 2;
            }
            int exitCode = 0;
            using (TarOutputStream tar = new TarOutputStream(File.Create(args[1]), Encoding.ASCII))
            {
                for (int i = 2; i < args.Length; i++)
                {
                    string file = args[i];
                    if (file.StartsWith("--format="))
                    {
                        continue;
                    }
                    if (!File.Exists(file))
                    {
                        Console.Error.WriteLine("bsdtar: {0}: Cannot stat: No such file or directory", file);
                        exitCode = 1;
                        continue;
                    }
                    TarEntry entry = TarEntry.CreateEntryFromFile(file);
                    entry.Name = Path.GetFileName(file);
                    tar.PutNextEntry(entry);
                    using (FileStream source = File.OpenRead(file))
                    {
                        source.CopyTo(tar);
                    }
                    tar.CloseEntry();
                }
            }
            return exitCode;
        }
    }
}
