/*
 * Integration tests that run the web app as a real server and query it over HTTP, checking page
 * counts, rendered page images, the audit log and which files it will read. WebAppHost copies the
 * site into a temporary folder, points two web.config settings at that folder, starts start.sh on
 * two free loopback ports and polls until the server answers. xUnit builds one WebAppHost for all
 * tests in WebAppTests through IClassFixture. Each test's constructor writes a two-page PDF, built
 * in memory, into the host's folder. Dispose sends SIGTERM to the start script and waits for it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Starts the web app the README's way (site/start.sh: nginx and fastcgi-mono-server4) on free
/// loopback ports, from its own copy of the site whose web.config turns the audit log on and
/// whose documents folder is Dir.
/// </summary>
public class WebAppHost : IDisposable
{
    /// <summary>
    /// A new folder per host, named with a GUID, holding the site copy, the audit log and the test
    /// PDFs; web.config makes it the documents folder.
    /// </summary>
    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "web" + Guid.NewGuid().ToString("N"))).FullName;
    public readonly string Url;
    private readonly Process server;

    public WebAppHost()
    {
        // Walks four levels up from the test output directory, so this depends on the build output
        // layout.
        string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "QualaRix", "site");
        foreach (string file in Directory.GetFiles(site, "*", SearchOption.AllDirectories))
        {
            // The extra 1 drops the separator after the site path, keeping each file's relative
            // path under Dir/site.
            string copy = Path.Combine(Dir, "site", file.Substring(site.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string config = Path.Combine(Dir, "site", "web.config");
        // Each Replace only matches that exact attribute text; if the text differs, web.config is
        // written back unchanged.
        File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"ts_audit_file\" value=\"\"", "key=\"ts_audit_file\" value=\"" + AuditFile + "\"")
            .Replace("key=\"ts_doc_folder\" value=\"/srv/tiffserver\"", "key=\"ts_doc_folder\" value=\"" + Dir + "\""));

        int port = FreePort(), fastcgiPort = FreePort();
        Url = "http://127.0.0.1:" + port + "/TIFFServer.axd?";
        server = Process.Start(new ProcessStartInfo("bash", Path.Combine(Dir, "site", "start.sh") + " " + port + " " + fastcgiPort) { UseShellExecute = false });
        // Retries every 500 ms; WebException is swallowed only until the 60-second deadline, after
        // which it escapes and the fixture fails. Any successful response ends the loop.
        for (DateTime until = DateTime.Now.AddSeconds(60); ; Thread.Sleep(500))
        {
            try
            {
                Get("FN=&PC=Y");
                break;
            }
            catch (WebException) when (DateTime.Now < until)
            {
            }
        }
    }

    public string AuditFile => Path.Combine(Dir, "audit.log");

    public static int FreePort()
    {
        // Binding to port 0 lets the OS pick an unused port, which is read back and released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public byte[] Get(string query)
    {
        // DownloadData throws WebException on connection failure or a non-success status, which
        // the startup loop relies on.
        using (var client = new WebClient())
        {
            return client.DownloadData(Url + query);
        }
    }

    public void Dispose()
    {
        // Signals the bash process running start.sh, then waits up to 20 s for it to exit.
        Process.Start("kill", "-TERM " + server.Id).WaitForExit();
        server.WaitForExit(20000);
    }
}

public class WebAppTests : IClassFixture<WebAppHost>
{
    private readonly WebAppHost host;
    private readonly string pdf;

    public WebAppTests(WebAppHost host)
    {
        this.host = host;
        pdf = Path.Combine(host.Dir, "two.pdf");
        // Page 1 is 612×792 points and page 2 is 400×200 points.
        File.WriteAllBytes(pdf, Pdf(new Size(612, 792), new Size(400, 200)));
    }

    /// <summary>A PDF with one page of each size (in points), each with a filled rectangle.</summary>
    private static byte[] Pdf(params Size[] pages)
    {
        // Objects are numbered 1 catalog, 2 page tree, then page i as 3+2i and its contents as
        // 4+2i; for two pages that is 3, 4, 5, 6. The 25-byte stream paints a blue 50×50 square at
        // (10,10).
        var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (3 + 2 * i) + " 0 R")) + "] /Count " + pages.Length + " >>" }
            .Concat(pages.SelectMany((p, i) => new[] {
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + p.Width + " " + p.Height + "] /Contents " + (4 + 2 * i) + " 0 R >>",
                "<< /Length 25 >>\nstream\n0 0 1 rg 10 10 50 50 re f\nendstream" })).ToArray();
        var text = new StringBuilder("%PDF-1.4\n");
        // Each offset is taken before its object is appended; since the text is ASCII, character
        // counts equal byte offsets.
        var offsets = objects.Select((o, i) => { int at = text.Length; text.Append(i + 1).Append(" 0 obj\n").Append(o).Append("\nendobj\n"); return at; }).ToArray();
        int xref = text.Length;
        // Entry 0 is the free-list head; every entry is 20 bytes, with the offset padded to ten
        // digits.
        text.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (int offset in offsets)
        {
            text.Append(offset.ToString("D10")).Append(" 00000 n \n");
        }
        text.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    private string GetText(string query) => Encoding.UTF8.GetString(host.Get(query));

    private Bitmap GetImage(string query, ImageFormat format)
    {
        var image = new Bitmap(new MemoryStream(host.Get(query)));
        // Checks the format the server actually sent, not just that the bytes decode.
        Assert.Equal(format, image.RawFormat);
        return image;
    }

    [Fact]
    public void PageCountOfLocalAndRemotePdf()
    {
        Assert.Equal("afPageCount=2;isJPEGTIFF=0;", GetText("PC=Y&FN=" + Uri.EscapeDataString(pdf)));

        var listener = new HttpListener();
        string remote = "http://127.0.0.1:" + WebAppHost.FreePort() + "/";
        listener.Prefixes.Add(remote);
        listener.Start();
        // Only one context is requested, so the listener serves a single download.
        listener.BeginGetContext(result =>
        {
            HttpListenerResponse response = listener.EndGetContext(result).Response;
            byte[] body = File.ReadAllBytes(pdf);
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }, null);
        try
        {
            Assert.Equal("afPageCount=2;isJPEGTIFF=0;", GetText("PC=Y&FN=" + Uri.EscapeDataString(remote + "two.pdf")));
        }
        finally
        {
            listener.Close();
        }
    }

    [Fact]
    public void PageImageIsPngFittedToTheWidth()
    {
        using (Bitmap page = GetImage("PN=2&WI=300&FN=" + Uri.EscapeDataString(pdf), ImageFormat.Png))
        {
            Assert.InRange(page.Width, 299, 300);
            // 400×200 points at width 300 gives about 150 pixels high, allowing one pixel either
            // way.
            Assert.InRange(page.Height, page.Width * 200 / 400 - 1, page.Width * 200 / 400 + 1);
            // Point (20,20) lies inside the square; at width 300 that is x = 15, and y is flipped
            // because PDF's origin is bottom-left: 150 − 1 − 15 = 134.
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), page.GetPixel(page.Width * 20 / 400, page.Height - 1 - page.Height * 20 / 200).ToArgb());
            Assert.Equal(Color.White.ToArgb(), page.GetPixel(page.Width / 2, page.Height / 2).ToArgb());
        }
    }

    [Fact]
    public void RotatedPageIsJpegWithSidesSwapped()
    {
        using (Bitmap page = GetImage("PN=2&WI=300&FN=" + Uri.EscapeDataString(pdf), ImageFormat.Png))
        using (Bitmap turned = GetImage("PN=2&WI=300&RO=90&FN=" + Uri.EscapeDataString(pdf), ImageFormat.Jpeg))
        {
            // A 90° turn swaps width and height; this request also expects JPEG instead of PNG.
            Assert.Equal(new Size(page.Height, page.Width), turned.Size);
        }
    }

    [Fact]
    public void OnlyPageCountRequestsAreAudited()
    {
        // Counts zero while the log is absent, so the first audited request still yields exactly
        // one new line.
        int Lines() => File.Exists(host.AuditFile) ? File.ReadAllLines(host.AuditFile).Length : 0;
        int before = Lines();
        GetText("PC=Y&FN=" + Uri.EscapeDataString(pdf));
        string added = Assert.Single(File.ReadAllLines(host.AuditFile).Skip(before));
        Assert.Contains(",VIEW,OK," + pdf + ",", added);

        before = Lines();
        host.Get("PN=1&WI=50&FN=" + Uri.EscapeDataString(pdf));
        Assert.Equal(before, Lines());
    }

    [Fact]
    public void OnlyFilesInTheDocumentsFolderAreRead()
    {
        // A bare name is resolved against the documents folder.
        Assert.Equal("afPageCount=2;isJPEGTIFF=0;", GetText("PC=Y&FN=two.pdf"));
        string outside = Path.Combine(Path.GetTempPath(), "outside" + Guid.NewGuid().ToString("N") + ".pdf");
        File.Copy(pdf, outside);
        // Tries an absolute path outside the folder and one escaping it through "..".
        foreach (string fn in new[] { outside, Path.Combine(host.Dir, "..", Path.GetFileName(outside)) })
        {
            // −4 is the same count returned for a missing file, and image requests answer with
            // text starting "STEP ".
            Assert.Equal("afPageCount=-4;isJPEGTIFF=0;", GetText("PC=Y&FN=" + Uri.EscapeDataString(fn)));
            Assert.StartsWith("STEP ", GetText("PN=1&WI=100&FN=" + Uri.EscapeDataString(fn)));
        }
    }

    [Fact]
    public void MissingFileAnswersOneFailure()
    {
        string missing = Uri.EscapeDataString(Path.Combine(host.Dir, "missing.pdf"));
        Assert.Equal("afPageCount=-4;isJPEGTIFF=0;", GetText("PC=Y&FN=" + missing));
        Assert.StartsWith("STEP ", GetText("PN=1&WI=100&FN=" + missing));
    }
}
