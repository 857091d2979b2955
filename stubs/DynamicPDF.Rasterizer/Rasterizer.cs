// Stand-in for ceTe.DynamicPDF.Rasterizer, a commercial PDF rasterizer that no registry here
// serves: only the members TIFFServerRender calls. Page counts, sizes and pixels come from the PDF,
// rendered by PDFium through Docnet.Core. AddLicense accepts no key.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace ceTe.DynamicPDF.Rasterizer
{
    public enum PngColorFormat { Rgb }

    public enum BmpColorFormat { Rgb }

    public enum BitmapColorFormat { Rgb }

    public class PngImageFormat
    {
        public PngImageFormat(PngColorFormat colorFormat)
        {
        }
    }

    public class BmpImageFormat
    {
        public BmpImageFormat(BmpColorFormat colorFormat)
        {
        }
    }

    /// <summary>The pixel size a page of the given size in points is drawn at.</summary>
    public abstract class ImageSize
    {
        protected readonly float Width;
        protected readonly float Height;

        protected ImageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        internal abstract Size For(float pageWidth, float pageHeight);
    }

    /// <summary>Exactly width x height pixels.</summary>
    public class FixedImageSize : ImageSize
    {
        public FixedImageSize(float width, float height) : base(width, height)
        {
        }

        internal override Size For(float pageWidth, float pageHeight) => new Size((int)Width, (int)Height);
    }

    /// <summary>The page fitted inside width x height pixels, its aspect kept.</summary>
    public class MaxImageSize : ImageSize
    {
        public MaxImageSize(float width, float height) : base(width, height)
        {
        }

        internal override Size For(float pageWidth, float pageHeight)
        {
            float scale = Math.Min(Width / pageWidth, Height / pageHeight);
            return new Size(Math.Max(1, (int)Math.Round(pageWidth * scale)), Math.Max(1, (int)Math.Round(pageHeight * scale)));
        }
    }

    public class InputPdfPage
    {
        internal InputPdfPage(float width, float height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>In points.</summary>
        public float Width { get; }

        /// <summary>In points.</summary>
        public float Height { get; }
    }

    public class InputPdf : IDisposable
    {
        internal readonly byte[] Bytes;

        public InputPdf(string path) : this(File.ReadAllBytes(path))
        {
        }

        public InputPdf(Stream stream) : this(ReadAll(stream))
        {
        }

        private InputPdf(byte[] bytes)
        {
            Bytes = bytes;
            var pages = new List<InputPdfPage>();
            using (var reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(1.0)))
            {
                for (int i = 0; i < reader.GetPageCount(); i++)
                {
                    using (var page = reader.GetPageReader(i))
                    {
                        pages.Add(new InputPdfPage(page.GetPageWidth(), page.GetPageHeight()));
                    }
                }
            }
            Pages = pages;
        }

        public IReadOnlyList<InputPdfPage> Pages { get; }

        private static byte[] ReadAll(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        public void Dispose()
        {
        }
    }

    public class RasterizerPage
    {
        private readonly InputPdf pdf;
        private readonly int index;

        internal RasterizerPage(InputPdf pdf, int index)
        {
            this.pdf = pdf;
            this.index = index;
        }

        /// <summary>The page as PNG bytes.</summary>
        public byte[] Draw(PngImageFormat format, ImageSize size)
        {
            using (Bitmap bitmap = DrawToBitmap(BitmapColorFormat.Rgb, size, false))
            using (var png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>The page on white, as a 24-bit bitmap; the last argument is not used here.</summary>
        public Bitmap DrawToBitmap(BitmapColorFormat colorFormat, ImageSize size, bool option)
        {
            InputPdfPage page = pdf.Pages[index];
            Size pixels = size.For(page.Width, page.Height);
            double scale = Math.Max(pixels.Width / page.Width, pixels.Height / page.Height);
            using (var reader = DocLib.Instance.GetDocReader(pdf.Bytes, new PageDimensions(scale)))
            using (var pageReader = reader.GetPageReader(index))
            using (var rendered = new Bitmap(pageReader.GetPageWidth(), pageReader.GetPageHeight(), PixelFormat.Format32bppArgb))
            {
                byte[] bgra = pageReader.GetImage();
                BitmapData data = rendered.LockBits(new Rectangle(Point.Empty, rendered.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < rendered.Height; y++)
                {
                    Marshal.Copy(bgra, y * rendered.Width * 4, data.Scan0 + y * data.Stride, rendered.Width * 4);
                }
                rendered.UnlockBits(data);

                var result = new Bitmap(pixels.Width, pixels.Height, PixelFormat.Format24bppRgb);
                using (Graphics graphics = Graphics.FromImage(result))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(rendered, 0, 0, pixels.Width, pixels.Height);
                }
                return result;
            }
        }
    }

    public class PdfRasterizer : IDisposable
    {
        public PdfRasterizer(InputPdf inputPdf)
        {
            Pages = inputPdf.Pages.Select((page, i) => new RasterizerPage(inputPdf, i)).ToList();
        }

        public IReadOnlyList<RasterizerPage> Pages { get; }

        /// <summary>This stand-in takes no licence key.</summary>
        public static bool AddLicense(string key) => false;

        public void Dispose()
        {
        }
    }
}
