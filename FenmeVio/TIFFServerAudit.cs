using System;
using System.Web.SessionState;
using System.IO;
using System.Web;

namespace FenmeVio
{
    /// <summary>
    /// Writes an audit line for each file action to a CSV-style file whose path comes from the
    /// session.
    /// </summary>
    public class TIFFServerAudit
    {
        /// <summary>
        /// Returns true for every file, action and user; logAction reads a false result as a
        /// denial.
        /// </summary>
        public static bool securityCheck(string fileName, string action, string AUTH_USER)
        {
            return true;
        }
        public static void logAction(string action)
        {
            // Any exception inside this block is swallowed, so a logging failure does not surface
            // to the caller.
            try
            {
                string result = "OK";
                // If the session lacks this entry, ToString throws and the catch below silently
                // skips logging.
                string ts_audit_file = HttpContext.Current.Session["ts_audit_file"].ToString();
                //Logging is disabled
                if ((ts_audit_file == null) || (ts_audit_file == "")) return;

                // FN is the default file name; the action branches below replace it from other
                // request fields.
                string filename = HttpContext.Current.Request["FN"];
                //Added for PDF Conversion
                string PDFConversion = HttpContext.Current.Request["PC"];
                string AUTH_USER = HttpContext.Current.Request.ServerVariables["AUTH_USER"];
                string host = HttpContext.Current.Request.ServerVariables["REMOTE_HOST"];
                if ((action == "EDIT") || ((action == "SAVEEDIT")))
                {
                    filename = HttpContext.Current.Request["filename"];
                }
                else if (action == "GETANNOTATIONS")
                {
                    // Annotation requests carry a URL, so it is mapped to a physical server path
                    // before logging.
                    filename = HttpContext.Current.Server.MapPath(HttpContext.Current.Request["an_url"]);
                }
                else if (action == "SAVEANNOTATIONS")
                {
                    filename = HttpContext.Current.Request["anfile"];
                }
                if (securityCheck(filename, action, AUTH_USER) == false)
                {
                    if (action == "GETANNOTATIONS")
                    {
                        // Denied annotation requests get an empty ts_annot element.
                        HttpContext.Current.Response.Write("<ts_annot></ts_annot>");
                        HttpContext.Current.Response.End();
                    }
                    //Added for PDF Conversion
                    if (PDFConversion == "Y")
                    {
                        // PDF conversion callers receive script text with a negative page count
                        // and a message.
                        HttpContext.Current.Response.Write("afPageCount=-5;afMessage='You do not have permission to access this file.  Please contact your system administrator.';");
                        HttpContext.Current.Response.End();
                    }
                    else
                    {
                        HttpContext.Current.Response.Clear();
                        HttpContext.Current.Response.End();
                    }
                }
                // Plain views are not logged; a view with PC set to Y is.
                if ((action == "VIEW") && (PDFConversion != "Y"))
                {
                    return;
                }
                StreamWriter m_file;
                // Opens in append mode, so each call adds a line after the existing ones.
                m_file = new StreamWriter(ts_audit_file, true);
                if (m_file != null)
                {
                    // Fields: timestamp, action, result (always OK here), file, user, host, full
                    // request URL.
                    m_file.WriteLine(System.DateTime.Now + "," + action + "," + result + "," + filename + "," + AUTH_USER + "," + host + "," + HttpContext.Current.Request.Url);
                    m_file.Flush();
                    m_file.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }
} 
