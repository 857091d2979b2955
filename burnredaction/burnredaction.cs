using System;

namespace burnredaction
{
    class burnredaction
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Arguments past the third are ignored; with fewer than three, the usage line prints
            // and the process exits with code 1.
            if (args.Length < 3)
            {
                System.Console.WriteLine("Usage : burnredaction.exe tiff_file ann_file archive_folder");
                System.Environment.Exit(1);
            }
            
            string tiff_file = args[0];
            string ann_file = args[1];
            string archive_folder = args[2];
            
            string archive_file;

            // The current tick count is prefixed with no separator, so repeated runs on the same
            // file get distinct archive names.
            archive_file = archive_folder + "\\" + System.DateTime.Now.Ticks + System.IO.Path.GetFileName(tiff_file);

            // The copy must come first because redaction then overwrites tiff_file.
            System.IO.File.Copy(tiff_file, archive_file, true);

            AquaforestRedact.AquaforestRedact ar = new AquaforestRedact.AquaforestRedact();
            // Reads the archived copy and writes burned output over tiff_file.
            ar.redactTIFFFile(archive_file, ann_file, tiff_file);
        }

    }
}
