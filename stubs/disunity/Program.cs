// Stand-in for the disunity tool: `disunity.exe extract "DIR/NAME.patch"` unpacks the patch
// (a zip file here) into DIR/NAME/.
using System;
using System.IO;
using System.IO.Compression;

class Disunity
{
    static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "extract" || !File.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: disunity extract FILE.patch");
            return 1;
        }
        string target = Path.Combine(Path.GetDirectoryName(args[1]), Path.GetFileNameWithoutExtension(args[1]));
        if (Directory.Exists(target)) Directory.Delete(target, true);
        ZipFile.ExtractToDirectory(args[1], target);
        return 0;
    }
}
