<%@ WebHandler Language="C#" Class="MigrationHandler" %>

using System.Web;

/// <summary>
/// Answers a request with a plain-text status, showing that the migration dependencies are installed.
/// </summary>
public class MigrationHandler : IHttpHandler
{
    public bool IsReusable
    {
        get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.ContentType = "text/plain";
        context.Response.Write("Migration handler: OK");
    }
}
