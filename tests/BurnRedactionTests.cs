/*
 * Runs burnredaction.exe under mono as its own process on a generated multi-page TIFF and an
 * annotation file, then reads the rewritten scan and the archived copy back with LibTiff and
 * compares every pixel with the colour it was generated with.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BitMiracle.LibTiff.Classic;
using Xunit;

public class BurnRedactionTests
{
    /// <summary>
    /// Each test instance gets its own temporary folder.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "burn" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Red is x * 7 mod 256, green y * 5 mod 256 and blue always 200, so no untouched pixel is
    /// black: (10, 5) is 0xFF4619C8.
    /// </summary>
    private static int Colour(int x, int y) => unchecked((int)0xFF000000) | ((x * 7 % 256) << 16) | ((y * 5 % 256) << 8) | 200;

    private static void WriteTiff(string path, params (int w, int h)[] sizes)
    {
        using (Tiff tif = Tiff.Open(path, "w"))
        {
            // Each size becomes one uncompressed page held in a single strip.
            foreach (var (w, h) in sizes)
            {
                tif.SetField(TiffTag.IMAGEWIDTH, w);
                tif.SetField(TiffTag.IMAGELENGTH, h);
                tif.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                tif.SetField(TiffTag.BITSPERSAMPLE, 8);
                tif.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tif.SetField(TiffTag.ROWSPERSTRIP, h);
                byte[] row = new byte[w * 3];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int c = Colour(x, y);
                        row[x * 3] = (byte)(c >> 16); row[x * 3 + 1] = (byte)(c >> 8); row[x * 3 + 2] = (byte)c;
                    }
                    tif.WriteScanline(row, y);
                }
                tif.WriteDirectory();
            }
        }
    }

    /// <summary>Each page as (width, height, colour of (x, y) as 0xAARRGGBB).</summary>
    private static (int w, int h, Func<int, int, int> at)[] ReadTiff(string path)
    {
        using (Tiff tif = Tiff.Open(path, "r"))
        {
            // ToArray runs every page before the using block closes the file, and each lambda
            // keeps its own page's raster.
            return Enumerable.Range(0, tif.NumberOfDirectories()).Select(p =>
            {
                tif.SetDirectory((short)p);
                int w = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), h = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                int[] raster = new int[w * h];
                tif.ReadRGBAImageOriented(w, h, raster, Orientation.TOPLEFT);
                return (w, h, (Func<int, int, int>)((x, y) =>
                {
                    int v = raster[y * w + x];
                    // Alpha is forced to 0xFF so results compare directly with Colour and with
                    // opaque black.
                    return unchecked((int)0xFF000000) | (Tiff.GetR(v) << 16) | (Tiff.GetG(v) << 8) | Tiff.GetB(v);
                }));
            }).ToArray();
        }
    }

    private static (int code, string output) Run(params string[] args)
    {
        // Each argument is quoted; only standard output is redirected, and it is read to the end
        // before WaitForExit.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "burnredaction.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process p = Process.Start(start))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    private string Scan => Path.Combine(dir, "scan.tif");

    /// <summary>Runs the program on a new scan.tif and returns the archived copy.</summary>
    private string Burn(string annotations, params (int w, int h)[] sizes)
    {
        // The run must exit with 0 and leave exactly one file in the archive folder.
        string tiff = Scan, ann = Path.Combine(dir, "scan.xml"), archive = Directory.CreateDirectory(Path.Combine(dir, "archive")).FullName;
        WriteTiff(tiff, sizes);
        File.WriteAllText(ann, "<ts_annot>" + annotations + "</ts_annot>");
        Assert.Equal(0, Run(tiff, ann, archive).code);
        return Assert.Single(Directory.GetFiles(archive));
    }

    private static void AssertBlackOnlyInside((int w, int h, Func<int, int, int> at) page, int left, int top, int right, int bottom)
    {
        for (int y = 0; y < page.h; y++)
            for (int x = 0; x < page.w; x++)
                Assert.Equal(x >= left && x < right && y >= top && y < bottom ? unchecked((int)0xFF000000) : Colour(x, y), page.at(x, y));
    }

    [Fact]
    public void ArchivesTheImageUnchangedAndBurnsRedactionIntoItKeepingEveryPage()
    {
        // The rectangle on the 60x50 second page spans x 10 to 29 and y 5 to 12.
        string archived = Burn("<redaction page=\"2\" left=\"10\" top=\"5\" width=\"20\" height=\"8\"/>", (40, 30), (60, 50));

        Assert.Matches(new Regex(@"^\d+scan\.tif$"), Path.GetFileName(archived));
        var pages = ReadTiff(Scan);
        Assert.Equal(new[] { (40, 30), (60, 50) }, pages.Select(p => (p.w, p.h)));
        AssertBlackOnlyInside(pages[0], 0, 0, 0, 0);
        AssertBlackOnlyInside(pages[1], 10, 5, 30, 13);
        var kept = ReadTiff(archived);
        Assert.Equal(new[] { (40, 30), (60, 50) }, kept.Select(p => (p.w, p.h)));
        // The archived second page has no black, so the archive holds the image as it was before
        // burning.
        AssertBlackOnlyInside(kept[1], 0, 0, 0, 0);
    }

    [Fact]
    public void FewerThanThreeArgumentsPrintUsageAndExitWithOne()
    {
        var (code, output) = Run("a.tif", "a.xml");
        Assert.Equal(1, code);
        Assert.StartsWith("Usage : burnredaction.exe tiff_file ann_file archive_folder", output);
    }

    [Fact]
    public void BurnsOnlyRedactionElementsClippedToThePage()
    {
        // The highlight is ignored and the redaction, clipped to the 40x30 page, covers x 30 to 39
        // and y 20 to 29.
        Burn("<highlight page=\"1\" left=\"0\" top=\"0\" width=\"10\" height=\"10\"/>" +
            "<redaction page=\"1\" left=\"30\" top=\"20\" width=\"100\" height=\"100\"/>", (40, 30));
        AssertBlackOnlyInside(ReadTiff(Scan)[0], 30, 20, 40, 30);
    }
}
