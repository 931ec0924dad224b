// Stand-in for the texconv tool: `texconv.exe -nologo -ft png -vflip -o DIR "FILE.dds"` writes
// DIR/FILE.PNG, flipped upside down as -vflip asks. Decoding is handed to Pfim.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

class Texconv
{
    static int Main(string[] args)
    {
        string outDir = ".", file = null;
        bool flip = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-o") outDir = args[++i];
            else if (args[i] == "-ft") i++;
            else if (args[i] == "-vflip") flip = true;
            else if (!args[i].StartsWith("-")) file = args[i];
        }
        if (file == null || !File.Exists(file))
        {
            Console.Error.WriteLine("texconv: no input file");
            return 1;
        }
        Bitmap image = new Paloma.TargaImage(file).Image;
        if (flip) image.RotateFlip(RotateFlipType.RotateNoneFlipY);
        Directory.CreateDirectory(outDir);
        image.Save(Path.Combine(outDir, Path.GetFileNameWithoutExtension(file) + ".PNG"), ImageFormat.Png);
        return 0;
    }
}
