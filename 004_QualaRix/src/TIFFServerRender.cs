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


        public static void renderPCFromFile(String doc)
        {

            bool blnRemote = false;
            try
            {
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
                    HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                    try
                    {

                        ceTe.DynamicPDF.Rasterizer.InputPdf pdfDocument = new ceTe.DynamicPDF.Rasterizer.InputPdf(response.GetResponseStream());

                        // Get the page count of the PDF document
                        pageCount = pdfDocument.Pages.Count;

                        response.Close();
                    }
                    catch (Exception er)
                    {
                        HttpContext.Current.Response.ContentType = "text/html";
                        HttpContext.Current.Response.Write("afPageCount=-4;isJPEGTIFF=0;");
                        HttpContext.Current.Response.End();
                        return;
                    }

                    HttpContext.Current.Response.ContentType = "text/html";
                    HttpContext.Current.Response.Write("afPageCount=" + pageCount + ";isJPEGTIFF=0;");
                    HttpContext.Current.Response.End();
                }
                else if (HttpContext.Current.Session["ts_net_backend"].ToString() == "CUSTOM")
                {

                    try
                    {
                        // Create a new input PDF document
                        ceTe.DynamicPDF.Rasterizer.InputPdf pdfDocument = new ceTe.DynamicPDF.Rasterizer.InputPdf(doc);

                        // Get the page count of the PDF document
                        pageCount = pdfDocument.Pages.Count;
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
                    try
                    {
                        ceTe.DynamicPDF.Rasterizer.InputPdf pdfDocument = new ceTe.DynamicPDF.Rasterizer.InputPdf(doc);
                        pageCount = pdfDocument.Pages.Count;

                    }
                    catch (Exception er)
                    {
                    }

                    if (pageCount > 0)
                    {
                        HttpContext.Current.Response.ContentType = "text/html";
                        HttpContext.Current.Response.Write("afPageCount=" + pageCount + ";isJPEGTIFF=0;");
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
        public static void renderImage(string dpi_s, string resize_quality_s, string path, Boolean isLicensed)
        {

            
            // Get the requested file name and page number
            String fn = "";
            String pc = "";
            String wi = "";
            String hi = "";
            int pageNumber = 0;
            int ro = 0;

            int step = 0;

            try
            {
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
                



                if (path == null || !File.Exists(path))
                {
                    path = fn;
                }
                step = 2;
                // Create the input PDF document 
                ceTe.DynamicPDF.Rasterizer.InputPdf inputPdf = new ceTe.DynamicPDF.Rasterizer.InputPdf(path);
                step = 3;

                // Create the rasterizer
                ceTe.DynamicPDF.Rasterizer.PdfRasterizer pdfRasterizer = new ceTe.DynamicPDF.Rasterizer.PdfRasterizer(inputPdf);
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

                    ceTe.DynamicPDF.Rasterizer.BmpColorFormat bf = ceTe.DynamicPDF.Rasterizer.BmpColorFormat.Rgb;
                    ceTe.DynamicPDF.Rasterizer.BmpImageFormat imageFormatComp = new ceTe.DynamicPDF.Rasterizer.BmpImageFormat(bf);

                    int imageWidth = 0;
                    try
                    {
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
                        imageWidth = (int)(inputPdf.Pages[pageNumber].Width * (imageHeight * 1000 / inputPdf.Pages[pageNumber].Height)) / 1000;
                    }
                    if (imageHeight == 0)
                    {
                        imageHeight = (int)(inputPdf.Pages[pageNumber].Height * (imageWidth * 1000 / inputPdf.Pages[pageNumber].Width)) / 1000;
                    }


                    double aspectDiff = inputPdf.Pages[pageNumber].Width / inputPdf.Pages[pageNumber].Height;
                    double aspectActual = (double)imageWidth / imageHeight;

                    if (aspectActual < aspectDiff)
                    {
                        imageHeight = (int)(inputPdf.Pages[pageNumber].Height * (imageWidth * 1000 / inputPdf.Pages[pageNumber].Width)) / 1000;
                    }
                    else
                    {
                        imageWidth = (int)(inputPdf.Pages[pageNumber].Width * (imageHeight * 1000 / inputPdf.Pages[pageNumber].Height)) / 1000;
                    }

                    step = 6;
                    ceTe.DynamicPDF.Rasterizer.FixedImageSize fixedImageSize = new ceTe.DynamicPDF.Rasterizer.FixedImageSize((float)imageWidth, (float)imageHeight);
                    ceTe.DynamicPDF.Rasterizer.MaxImageSize maxImageSize = new ceTe.DynamicPDF.Rasterizer.MaxImageSize((float)imageWidth, (float)imageHeight);

                    if (ro == 0)
                    {

                        HttpContext.Current.Response.BinaryWrite(pdfRasterizer.Pages[pageNumber].Draw(imageFormat, maxImageSize));
                    }
                    else
                    {

                        Bitmap b = new Bitmap(pdfRasterizer.Pages[pageNumber].DrawToBitmap(
                        ceTe.DynamicPDF.Rasterizer.BitmapColorFormat.Rgb,
                        maxImageSize, false));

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
                    }

                }


                inputPdf.Dispose();
                pdfRasterizer.Dispose();
            }
            catch (Exception er)
            {
                HttpContext.Current.Response.Write("STEP "+step+"<BR>"+er.Message + "<BR>" + er.StackTrace);
                System.Web.HttpContext.Current.Response.End();

            }
            HttpContext.Current.Response.End();
        }
    }
}
