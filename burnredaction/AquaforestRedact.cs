/*
 * Loads the redaction elements once, then for each directory of the input reads the page as a
 * top-left-oriented raster, zeroes the pixels inside that page's rectangles and writes the page
 * again as 8-bit RGB with LZW, copying the resolution tags when present.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;

namespace AquaforestRedact
{
    /// <summary>
    /// Burns redactions into a TIFF. The annotation file is the viewer's annotation document:
    /// <c>&lt;ts_annot&gt;&lt;redaction page="1" left="10" top="20" width="100" height="40"/&gt;&lt;/ts_annot&gt;</c>,
    /// in pixels, pages numbered from 1 as the viewer's PN. Only redaction elements are burned,
    /// each filled with black and clipped to its page.
    /// </summary>
    public class AquaforestRedact
    {
        /// <summary>
        /// Reads every page of tiffFile and writes them all, in order and each at its own size,
        /// to outputFile as a multi-page RGB TIFF with the redaction rectangles filled.
        /// </summary>
        public void redactTIFFFile(string tiffFile, string annFile, string outputFile)
        {
            // Only direct children of the root named redaction are kept, so other annotation kinds
            // such as highlight are never burned.
            XElement[] redactions = XDocument.Load(annFile).Root.Elements("redaction").ToArray();
            using (Tiff input = Tiff.Open(tiffFile, "r"))
            using (Tiff output = Tiff.Open(outputFile, "w"))
            {
                short pages = input.NumberOfDirectories();
                for (short page = 0; page < pages; page++)
                {
                    input.SetDirectory(page);
                    int width = input.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                    int height = input.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                    // One packed pixel per int, row-major from the top-left, so pixel (x, y) sits
                    // at y * width + x.
                    int[] raster = new int[width * height];
                    input.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT);

                    // The directory index is zero-based and the attribute one-based, so page="2"
                    // matches directory 1.
                    foreach (XElement r in redactions.Where(r => (int)r.Attribute("page") == page + 1))
                    {
                        int left = (int)r.Attribute("left");
                        int top = (int)r.Attribute("top");
                        // Right and bottom are exclusive and cut at the page edge, and the loops
                        // start no lower than 0: left=30, width=100 on a 40-pixel page covers x
                        // from 30 to 39.
                        int right = Math.Min(width, left + (int)r.Attribute("width"));
                        int bottom = Math.Min(height, top + (int)r.Attribute("height"));
                        for (int y = Math.Max(0, top); y < bottom; y++)
                        {
                            for (int x = Math.Max(0, left); x < right; x++)
                            {
                                // Zero clears red, green and blue; the alpha it also clears is
                                // dropped, since only RGB is written.
                                raster[y * width + x] = 0;
                            }
                        }
                    }

                    output.SetField(TiffTag.IMAGEWIDTH, width);
                    output.SetField(TiffTag.IMAGELENGTH, height);
                    output.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                    output.SetField(TiffTag.BITSPERSAMPLE, 8);
                    output.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    output.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    output.SetField(TiffTag.COMPRESSION, Compression.LZW);
                    // DefaultStripSize(0) lets the library choose the rows per strip.
                    output.SetField(TiffTag.ROWSPERSTRIP, output.DefaultStripSize(0));
                    output.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    output.SetField(TiffTag.PAGENUMBER, page, pages);
                    // Resolution tags are copied only when the input page has them, so the output
                    // keeps the page's DPI.
                    foreach (TiffTag tag in new[] { TiffTag.XRESOLUTION, TiffTag.YRESOLUTION, TiffTag.RESOLUTIONUNIT })
                    {
                        FieldValue[] value = input.GetField(tag);
                        if (value != null)
                        {
                            output.SetField(tag, value[0].Value);
                        }
                    }

                    byte[] row = new byte[width * 3];
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int pixel = raster[y * width + x];
                            row[x * 3] = (byte)Tiff.GetR(pixel);
                            row[x * 3 + 1] = (byte)Tiff.GetG(pixel);
                            row[x * 3 + 2] = (byte)Tiff.GetB(pixel);
                        }

                        output.WriteScanline(row, y);
                    }

                    // Closes this page, so the next SetField calls start a new directory.
                    output.WriteDirectory();
                }
            }
        }
    }
}
