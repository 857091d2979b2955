/*
 * Serves PDF documents to a web client through ASP.NET using the DynamicPDF rasterizer. One method
 * reports a document's page count as a short text reply, and the other renders a single page as an
 * image. Both read the current request and session through HttpContext.Current. Local file names
 * are resolved by documentPath against the folder in the ts_doc_folder session value. Page counts
 * go out as "afPageCount=N;isJPEGTIFF=0;", and -4 stands for a document that could not be opened
 * or read.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Net;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;


using ceTe.DynamicPDF.Rasterizer;

namespace  QualaRix
{
    public class TIFFServerRender
    {
        /// <summary>
        /// The full path of the local file that FN names, a full path or one relative to the
        /// ts_doc_folder setting's folder. A file outside that folder is refused.
        /// </summary>
        private static string documentPath(string fn)
        {
            // The folder is normalized to end in exactly one separator so that StartsWith compares
            // whole directory names. For example, C:\docs becomes C:\docs\, and C:\docs2\a.pdf
            // then does not match it.
            string folder = Path.GetFullPath(HttpContext.Current.Session["ts_doc_folder"].ToString()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments before the prefix test, and Combine returns fn
            // unchanged when fn is already rooted.
            string path = Path.GetFullPath(Path.Combine(folder, fn));
            if (!path.StartsWith(folder, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("The file is outside the documents folder.");
            }
            return path;
        }

        /// <summary>
        /// Writes the page count of doc, which is either an http(s) URL or a name for documentPath,
        /// and picks one of three branches. URLs are streamed over HTTP, the "CUSTOM"
        /// ts_net_backend and other backends both open a local file, and a failure in any branch is
        /// reported as -4.
        /// </summary>
        public static void renderPCFromFile(String doc)
        {

            bool blnRemote = false;
            try
            {
                // A doc shorter than four characters throws here and ends in the outer catch's -4
                // reply.
                if (doc.Substring(0, 4) == "http")
                    blnRemote = true;
                else
                    blnRemote = false;

                int pageCount = 0;
                if (blnRemote == true)
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(doc);
                    webRequest.Credentials = CredentialCache.DefaultCredentials;
                    webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                    // Only the count is read from the remote PDF; the response stream is handed
                    // straight to InputPdf without buffering.
                    HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                    try
                    {

                        ceTe.DynamicPDF.Rasterizer.InputPdf pdfDocument = new ceTe.DynamicPDF.Rasterizer.InputPdf(response.GetResponseStream());

                        // Get the page count of the PDF document
                        pageCount = pdfDocument.Pages.Count;
                        pdfDocument.Dispose();

                        response.Close();
                    }
                    catch (Exception er)
                    {
                        response.Close();
                        HttpContext.Current.Response.ContentType = "text/html";
                        HttpContext.Current.Response.Write("afPageCount=-4;isJPEGTIFF=0;");
                        HttpContext.Current.Response.End();
                        return;
                    }

                    // Response.End raises ThreadAbortException, which is why the outer catch
                    // filters that exception out instead of rewriting the reply as -4.
                    HttpContext.Current.Response.ContentType = "text/html";
                    HttpContext.Current.Response.Write("afPageCount=" + pageCount + ";isJPEGTIFF=0;");
                    HttpContext.Current.Response.End();
                }
                else if (HttpContext.Current.Session["ts_net_backend"].ToString() == "CUSTOM")
                {

                    try
                    {
                        // Create a new input PDF document
                        ceTe.DynamicPDF.Rasterizer.InputPdf pdfDocument = new ceTe.DynamicPDF.Rasterizer.InputPdf(documentPath(doc));

                        // Get the page count of the PDF document
                        pageCount = pdfDocument.Pages.Count;
                        pdfDocument.Dispose();
                    }
                    catch (Exception er)
                    {
                        HttpContext.Current.Response.ContentType = "text/html";
                        HttpContext.Current.Response.Write("afPageCount=-4;isJPEGTIFF=0;");
                        HttpContext.Current.Response.End();
                        return;
                    }

                    HttpContext.Current.Response.ContentType = "text/html";
                    HttpContext.Current.Response.Write("afPageCount="+pageCount+";isJPEGTIFF=0;");
                    HttpContext.Current.Response.End();
                }
                else
                {
                    pageCount = 0;
                    // Any failure opening or reading the file is swallowed here, so pageCount
                    // stays 0 and falls through to the -4 reply below.
                    try
                    {
                        ceTe.DynamicPDF.Rasterizer.InputPdf pdfDocument = new ceTe.DynamicPDF.Rasterizer.InputPdf(documentPath(doc));
                        pageCount = pdfDocument.Pages.Count;
                        pdfDocument.Dispose();

                    }
                    catch (Exception er)
                    {
                    }

                    if (pageCount > 0)
                    {
                        HttpContext.Current.Response.ContentType = "text/html";
                        HttpContext.Current.Response.Write("afPageCount=" + pageCount + ";isJPEGTIFF=0;");
                        // This success path returns without calling Response.End, unlike the other
                        // replies.
                        return;
                    }

                    HttpContext.Current.Response.ContentType = "text/html";
                    HttpContext.Current.Response.Write("afPageCount=-4;isJPEGTIFF=0;");
                    HttpContext.Current.Response.End();
                }

            }
            catch (Exception er) when (!(er is System.Threading.ThreadAbortException))
            {
                HttpContext.Current.Response.ContentType = "text/html";
                HttpContext.Current.Response.Write("afPageCount=-4;isJPEGTIFF=0;");
                HttpContext.Current.Response.End();

            }

        }
        /// <summary>
        /// Renders page PN of a PDF to the response, reading FN, PC, PN, RO, WI and HI from the
        /// request. It prefers path when that file exists. PC=Y returns the page count text instead
        /// of an image; otherwise RO=0 gives PNG bytes and any other RO gives a JPEG.
        /// </summary>
        public static void renderImage(string dpi_s, string resize_quality_s, string path, Boolean isLicensed)
        {

            
            // Get the requested file name and page number
            String fn = "";
            String pc = "";
            String wi = "";
            String hi = "";
            int pageNumber = 0;
            int ro = 0;

            // Progress marker that is echoed in the error reply to show how far processing got
            // before an exception.
            int step = 0;
            ceTe.DynamicPDF.Rasterizer.InputPdf inputPdf = null;
            ceTe.DynamicPDF.Rasterizer.PdfRasterizer pdfRasterizer = null;

            try
            {
                // Clears anything already buffered so the body holds only the image bytes or the
                // count text.
                HttpContext.Current.Response.Clear();
                fn = HttpContext.Current.Request["FN"].ToString();
                if (HttpContext.Current.Request["PC"] != null)
                {
                    pc = HttpContext.Current.Request["PC"].ToString();
                }
                if (HttpContext.Current.Request["PN"] != null)
                {
                    try
                    {
                        // PN is 1-based in the request and 0-based here; a missing or unparsable
                        // PN leaves page index 0, the first page.
                        pageNumber = int.Parse(HttpContext.Current.Request["PN"]) - 1;
                    }
                    catch
                    {
                    }
                }
                if (HttpContext.Current.Request["RO"] != null)
                {
                    try
                    {
                        ro = int.Parse(HttpContext.Current.Request["RO"]);
                    }
                    catch
                    {
                    }
                }
                if (HttpContext.Current.Request["WI"] != null)
                {
                    wi = HttpContext.Current.Request["WI"];
                }
                if (HttpContext.Current.Request["HI"] != null)
                {
                    hi = HttpContext.Current.Request["HI"];
                }
                



                // A caller-supplied path is used only when it names an existing file; otherwise FN
                // is resolved under the documents folder.
                if (path == null || !File.Exists(path))
                {
                    path = documentPath(fn);
                }
                step = 2;
                // Create the input PDF document 
                inputPdf = new ceTe.DynamicPDF.Rasterizer.InputPdf(path);
                step = 3;

                // Create the rasterizer
                pdfRasterizer = new ceTe.DynamicPDF.Rasterizer.PdfRasterizer(inputPdf);
                ceTe.DynamicPDF.Rasterizer.PdfRasterizer.AddLicense("YOUR-DYNAMICPDF-LICENSE-KEY");
                step = 1;// Check if we just need the page count
                if (pc == "Y")
                {
                    step = 4;
                    HttpContext.Current.Response.ContentType = "text/html";
                    HttpContext.Current.Response.Write("afPageCount=" + pdfRasterizer.Pages.Count + ";isJPEGTIFF=0;");
                }
                else
                {
                    // Create an image format
                    step = 5;
                    ceTe.DynamicPDF.Rasterizer.PngImageFormat imageFormat =
                        new ceTe.DynamicPDF.Rasterizer.PngImageFormat(ceTe.DynamicPDF.Rasterizer.PngColorFormat.Rgb);

                    ceTe.DynamicPDF.Rasterizer.BmpImageFormat imageFormatComp = new ceTe.DynamicPDF.Rasterizer.BmpImageFormat(ceTe.DynamicPDF.Rasterizer.BmpColorFormat.Rgb);

                    int imageWidth = 0;
                    try
                    {
                        // WI and HI may carry decimals, which are truncated toward zero; a missing
                        // or bad value leaves 0, meaning "derive from the other side".
                        imageWidth = (int)Decimal.Parse(wi);
                    }
                    catch
                    {
                    }
                    int imageHeight = 0;
                    try
                    {
                        imageHeight = (int)Decimal.Parse(hi);
                    }
                    catch
                    {
                    }
                    if (imageWidth == 0)
                    {
                        // Derives the width from the height at the page's proportions, scaled by
                        // 1000 to keep precision before the final integer division. For example, a
                        // 612x792 page with HI=396 gives 396000/792 = 500, then 612*500/1000 =
                        // 306.
                        imageWidth = (int)(inputPdf.Pages[pageNumber].Width * (imageHeight * 1000 / inputPdf.Pages[pageNumber].Height)) / 1000;
                    }
                    if (imageHeight == 0)
                    {
                        imageHeight = (int)(inputPdf.Pages[pageNumber].Height * (imageWidth * 1000 / inputPdf.Pages[pageNumber].Width)) / 1000;
                    }


                    // Fits the requested box to the page's aspect ratio. If the box is relatively
                    // narrower than the page, the width binds and the height is recomputed;
                    // otherwise the height binds. For example, with WI=800 and HI=600 on a 612x792
                    // page, 1.333 is not below 0.773, so the width becomes 612*(600000/792)/1000 =
                    // 463, giving 463x600.
                    double aspectPage = inputPdf.Pages[pageNumber].Width / inputPdf.Pages[pageNumber].Height;
                    double aspectActual = (double)imageWidth / imageHeight;

                    if (aspectActual < aspectPage)
                    {
                        imageHeight = (int)(inputPdf.Pages[pageNumber].Height * (imageWidth * 1000 / inputPdf.Pages[pageNumber].Width)) / 1000;
                    }
                    else
                    {
                        imageWidth = (int)(inputPdf.Pages[pageNumber].Width * (imageHeight * 1000 / inputPdf.Pages[pageNumber].Height)) / 1000;
                    }

                    step = 6;
                    ceTe.DynamicPDF.Rasterizer.FixedImageSize fixedImageSize = new ceTe.DynamicPDF.Rasterizer.FixedImageSize(imageWidth, imageHeight);
                    ceTe.DynamicPDF.Rasterizer.MaxImageSize maxImageSize = new ceTe.DynamicPDF.Rasterizer.MaxImageSize(imageWidth, imageHeight);

                    if (ro == 0)
                    {

                        // Unrotated pages are drawn straight to PNG bytes within the fitted size.
                        HttpContext.Current.Response.BinaryWrite(pdfRasterizer.Pages[pageNumber].Draw(imageFormat, maxImageSize));
                    }
                    else
                    {

                        // Rotated output goes through a GDI+ bitmap so that RotateFlip can turn
                        // it. Sizes are fitted before rotation, so at 90 or 270 degrees the width
                        // and height end up swapped.
                        Bitmap drawn = pdfRasterizer.Pages[pageNumber].DrawToBitmap(
                        ceTe.DynamicPDF.Rasterizer.BitmapColorFormat.Rgb,
                        maxImageSize, false);
                        // Copies the rasterizer's bitmap into a new Bitmap, so the copy stays
                        // usable after the original is disposed on the next line.
                        Bitmap b = new Bitmap(drawn);
                        drawn.Dispose();

                        // Only 90, 180 and 270 rotate; any other nonzero RO still takes this JPEG
                        // path but keeps its original orientation.
                        if (ro == 90)
                        {
                            b.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
                          
                         }
                        else if (ro == 180)
                            {
                            b.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone); 
                    
                            }
                        else if (ro == 270)
                        {
                            b.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
                        
                        }


                        b.Save(HttpContext.Current.Response.OutputStream, ImageFormat.Jpeg);
                        b.Dispose();
                    }

                }


                // Reached only when nothing above threw; the catch below disposes whichever of the
                // two objects was created.
                inputPdf.Dispose();
                pdfRasterizer.Dispose();
            }
            catch (Exception er)
            {
                if (pdfRasterizer != null)
                {
                    pdfRasterizer.Dispose();
                }
                if (inputPdf != null)
                {
                    inputPdf.Dispose();
                }
                // The error reply carries the step reached, the exception message and the stack
                // trace, separated by <BR>.
                HttpContext.Current.Response.Write("STEP "+step+"<BR>"+er.Message + "<BR>" + er.StackTrace);
                System.Web.HttpContext.Current.Response.End();

            }
            // Ends a successful reply; Response.End raises ThreadAbortException after the try
            // block, so the catch above does not see it.
            HttpContext.Current.Response.End();
        }
    }
}
