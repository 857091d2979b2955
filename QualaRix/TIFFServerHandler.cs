using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;

namespace QualaRix
{
    /// <summary>
    /// The request handler that web.config registers: copies the settings the render and audit
    /// code read from Session, logs the request, then answers a page count (PC=Y) or a page image.
    /// </summary>
    public class TIFFServerHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Session["ts_audit_file"] = WebConfigurationManager.AppSettings["ts_audit_file"] ?? "";
            context.Session["ts_net_backend"] = WebConfigurationManager.AppSettings["ts_net_backend"] ?? "";
            context.Session["ts_doc_folder"] = WebConfigurationManager.AppSettings["ts_doc_folder"] ?? "";
            FenmeVio.TIFFServerAudit.logAction("VIEW");
            if (context.Request["PC"] == "Y")
            {
                TIFFServerRender.renderPCFromFile(context.Request["FN"]);
            }
            else
            {
                TIFFServerRender.renderImage(null, null, null, false);
            }
        }
    }
}
