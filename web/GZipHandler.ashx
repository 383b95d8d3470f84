<%@ WebHandler Language="C#" Class="GZipHandler" %>

public class GZipHandler : System.Web.IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(System.Web.HttpContext context)
    {
        new com.gardevex.GARTEFEN5GZipHandler().Process(context);
    }
}
