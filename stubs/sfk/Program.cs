// Stand-in for sfk.exe: handles only `md5 FILE`, printing the file's MD5 in lowercase hex, two spaces and the name.
// FILE is opened with FileShare.ReadWrite, since the caller appends this output to the same file.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Sfk
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "md5")
            {
                Console.Error.WriteLine("usage: sfk md5 FILE");
                return 2;
            }
            byte[] hash;
            using (FileStream file = new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (MD5 md5 = MD5.Create())
            {
                hash = md5.ComputeHash(file);
            }
            Console.Out.Write(BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() + "  " + args[1] + "\n");
            return 0;
        }
    }
}
