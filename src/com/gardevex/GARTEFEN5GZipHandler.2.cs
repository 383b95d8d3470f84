using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Net;
using System.Text.RegularExpressions;

/// <summary>
/// A basic HttpHandler implementation that uses in-memory caching.
/// Supports gzip content encoding.
/// </summary>
namespace com.gardevex {
  public class GARTEFEN5GZipHandler {

    private char m_PathChar = Path.DirectorySeparatorChar;
    private String jsVersion = "";
    private HttpContext pContext;
    public void Process(HttpContext context)  {
      pContext = context;
      StreamGzipContents();
    }

    /// <summary>
    /// Streams the contents of the request with optional gzip encoding.
    ///
    /// When gzip encoding is used, this method will zip the contents
    /// on first request and cache the results.  The next request will
    /// trigger a look up for the zipped contents to be streamed.
    /// </summary>
    private void StreamGzipContents() {
      String hashKey = "";
      String cacheFile = "";
      String cacheFilePath = "";
      String szText = "";

      jsVersion = GetParam("ver", "");

      string m_strCode;
      HttpCacheability cType;
      int cacheTime;
      bool useCache = GetParam("useCache", "").Equals("true");
      string path = GetParam("path", "");

      m_strCode = Regex.Replace(pContext.Request.Headers["Accept-Encoding"] ?? "", @"\s+", "")
                       .ToLower();
      bool isEncoding = m_strCode.IndexOf("gzip") != -1 || pContext.Request.Headers["---------------"] != null;
      m_strCode = m_strCode.IndexOf("x-gzip") != -1 ? "x-gzip" : "gzip";
      pContext.Response.ContentType = "text/javascript";
      pContext.Response.Charset = "UTF-8";
      pContext.Response.Buffer = false;

      if (!isEncoding) {
        szText = GetFileContents(path);
        pContext.Response.AppendHeader("Content-Length", szText.Length.ToString());
        pContext.Response.Write(szText);
        return;
      }

      String tempPath = pContext.Server.MapPath(".");
      Encoding objEncoding = Encoding.GetEncoding("UTF-8");
      int cacheDay = 10;
      cType = HttpCacheability.Public;
      cacheTime = cacheDay;

      TimeSpan fileCacheTime = TimeSpan.FromDays(cacheDay);
      pContext.Response.Cache.SetExpires(DateTime.Now.AddDays(cacheDay));
      pContext.Response.Cache.SetCacheability(cType);

      pContext.Response.Cache.SetValidUntilExpires(false);
      pContext.Response.Cache.AppendCacheExtension("must-revalidate, proxy-revalidate");
      pContext.Response.Cache.VaryByHeaders["Accept-Encoding"] = true;
      pContext.Response.Cache.VaryByParams["theme"] = true;
      pContext.Response.Cache.VaryByParams["language"] = true;
      pContext.Response.Cache.VaryByParams["plugins"] = true;
      pContext.Response.Cache.VaryByParams["lang"] = true;
      pContext.Response.Cache.VaryByParams["index"] = true;

      if (useCache) {
        hashKey = "gartefen5editor." + jsVersion;
        cacheFile = tempPath + m_PathChar + "cache" + m_PathChar + "editor_core.gzip-" + jsVersion + ".gz";
        cacheFilePath = tempPath + m_PathChar + "cache" + m_PathChar;
      }

      if ((useCache) && (isEncoding) && (pContext.Cache[hashKey] != null)) {
        byte[] output = pContext.Cache[hashKey] as byte[];
        pContext.Response.AppendHeader("Content-Length", output.Length.ToString());
        pContext.Response.AppendHeader("Content-Encoding", m_strCode);
        pContext.Response.OutputStream.Write(output, 0, output.Length);
        pContext.Response.Flush();
        return;
      }


      if ((useCache) && isEncoding && File.Exists(cacheFile)) {
        FileInfo info = new FileInfo(cacheFile);
        pContext.Response.AppendHeader("Content-Length", info.Length.ToString());
        pContext.Response.AppendHeader("Content-Encoding", m_strCode);
        pContext.Response.WriteFile(cacheFile);
        using (FileStream fs = File.Open(cacheFile, FileMode.Open)) {
          int length = (int)fs.Length;
          byte[] output = new byte[length];
          fs.Read(output, 0, length);
          pContext.Cache.Insert(hashKey, output, null,
                                Cache.NoAbsoluteExpiration, fileCacheTime);
        }
        return;
      }

      szText = GetFileContents(path);
      pContext.Response.AppendHeader("Content-Encoding", m_strCode);

      if (useCache && hashKey!="") {
        if (!Directory.Exists(cacheFilePath)) {
          Directory.CreateDirectory(cacheFilePath);
        }
        using (FileStream fileToCompress = File.Create(cacheFile)) {
          GZipStream stream = new GZipStream(fileToCompress, CompressionMode.Compress, true);
          Byte[] output = objEncoding.GetBytes(szText.ToCharArray());
          stream.Write(output, 0, output.Length);
          stream.Close();
        }

        FileInfo info = new FileInfo(cacheFile);
        pContext.Response.AppendHeader("Content-Length", info.Length.ToString());
        pContext.Response.WriteFile(cacheFile);
        using (FileStream fs = File.Open(cacheFile, FileMode.Open)) {
          int length = (int)fs.Length;
          byte[] output = new byte[length];
          fs.Read(output, 0, length);
          pContext.Cache.Insert(hashKey, output, null,
                                Cache.NoAbsoluteExpiration, fileCacheTime);
        }
      } else {
        GZipStream stream = new GZipStream(pContext.Response.OutputStream, CompressionMode.Compress, true);
        Byte[] output = objEncoding.GetBytes(szText.ToCharArray());
        stream.Write(output, 0, output.Length);
        stream.Close();
      }

    }

    String GetParam(String name, String def) {
      String data;
      if (String.IsNullOrEmpty(pContext.Request.QueryString[name]))
        data = def;
      else
        data = pContext.Request.QueryString[name] ?? "";

      String text = data;
      return Regex.Replace(text, @"[^0-9a-zA-Z\-_,./]+", "");
    }
    String GetFileContents(String path) {
      String data, fileroot, fileserver, tempfile;
      try {
        if (!String.Equals(Path.GetExtension(path), ".js", StringComparison.OrdinalIgnoreCase)) {
          return "";
        }
        fileroot = pContext.Server.MapPath(path);
        if (!File.Exists(fileroot)) {
          fileserver = pContext.Request.UrlReferrer.OriginalString;
          fileserver = fileserver.Substring(0, fileserver.LastIndexOf("/"));
          fileserver = fileserver.Substring(0, fileserver.LastIndexOf("/"));
          fileserver = fileserver + path.Replace("..", "");

          tempfile = pContext.Server.MapPath(".") + m_PathChar + "cache" + m_PathChar + "editor_core-" + jsVersion + ".js";

          if (File.Exists(tempfile)) {
            StreamReader reader = new StreamReader(tempfile);
            data = reader.ReadToEnd();
            reader.Close();
          } else {
            using (WebClient wc = new WebClient()) {
              wc.DownloadFile(fileserver, tempfile);
              data = wc.DownloadString(fileserver);
            }
          }
        } else {
          StreamReader reader = new StreamReader(fileroot);
          data = reader.ReadToEnd();
          reader.Close();
        }
        return data;
      } catch {
      }
      return "";
    }
  }
}
