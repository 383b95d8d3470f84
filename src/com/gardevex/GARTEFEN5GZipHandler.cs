/*
 * Serves a JavaScript file named by the path query parameter, gzip-compressed when the client's
 * Accept-Encoding allows it. Process stores the context in a field that the other methods read,
 * then StreamGzipContents chooses a route. Without gzip it sends plain text. With useCache=true it
 * tries the in-memory cache, then a .gz file on disk, and finally compresses fresh content and
 * saves it to both. GetFileContents loads the script from the site, or else from a saved copy or a
 * download built from the referrer, and reports failure through status 500.
 */
using System;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace com.gardevex
{
    /// <summary>
    /// A basic HttpHandler implementation that uses in-memory caching.
    /// Supports gzip content encoding.
    /// </summary>
    public class GARTEFEN5GZipHandler
    {
        public static string charSetBody = "AHIJDBCEFLMNUVGKRSTOWXPQYZ";
        /// <summary>
        /// Process must run first; every other method reads the request and response through this
        /// field.
        /// </summary>
        private HttpContext pContext;
        private char m_PathChar = System.IO.Path.DirectorySeparatorChar;
        /// <summary>
        /// Filled from the ver parameter in StreamGzipContents before GetFileContents runs, which
        /// uses it to name its fallback file.
        /// </summary>
        private string jsVersion = "";
        public void Process(HttpContext context)
        {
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
        private void StreamGzipContents()
        {
            string cacheKey = "";
            string gzipFile = "";
            string cacheFolder = "";
            string contentData = "";

            jsVersion = GetParam("ver", "");
            string acceptEncoding;
            if ((pContext.Request.Headers["Accept-Encoding"] == null))
            {
                acceptEncoding = "";
            }
            else
            {
                // Whitespace is removed and the value lowercased, so "GZip, deflate" becomes
                // "gzip,deflate".
                acceptEncoding = Regex.Replace(pContext.Request.Headers["Accept-Encoding"], "\\s+", "");
            }
            acceptEncoding = acceptEncoding.ToLower();
            // A value of "x-gzip" also contains "gzip", so it passes this test too.
            bool gzipAccepted = ((acceptEncoding.IndexOf("gzip") != -1) | (pContext.Request.Headers["---------------"] != null));
            // The chosen token is later sent as Content-Encoding: "x-gzip" if the client listed
            // it, otherwise "gzip".
            acceptEncoding = acceptEncoding.IndexOf("x-gzip") != -1 ? "x-gzip" : "gzip";

            string filePath;
            string tempPath;
            bool useCache = (GetParam("useCache", "") == "true");
            filePath = GetParam("path", "");

            pContext.Response.ContentType = "text/javascript";
            pContext.Response.Charset = "UTF-8";
            pContext.Response.Buffer = false;

            // Without gzip the content goes out uncompressed, and none of the caching headers
            // below are set on this path.
            if (!(gzipAccepted))
            {
                contentData = GetFileContents(filePath);
                // Content-Length counts bytes in the response encoding, not characters.
                pContext.Response.AppendHeader("Content-Length", pContext.Response.ContentEncoding.GetByteCount(contentData).ToString());
                pContext.Response.Write(contentData);
                return;
            }
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("UTF-8");

            // tempPath is the physical folder of the current request path; the cache folder sits
            // below it.
            tempPath = pContext.Server.MapPath(".");
            // 10일동안 캐쉬에 보관
            int day = 10;
            TimeSpan tenDay = TimeSpan.FromDays(day);
            // Clients and proxies may keep the response for ten days, and the same span is the
            // sliding expiration of the in-memory copy.
            pContext.Response.Cache.SetExpires(DateTime.Now.AddDays(day));
            pContext.Response.Cache.SetCacheability(HttpCacheability.Public);
            pContext.Response.Cache.SetValidUntilExpires(false);
            pContext.Response.Cache.AppendCacheExtension("must-revalidate, proxy-revalidate");

            // Output caching keeps separate copies per Accept-Encoding and per value of these
            // query parameters.
            pContext.Response.Cache.VaryByHeaders["Accept-Encoding"] = true;
            pContext.Response.Cache.VaryByParams["theme"] = true;
            pContext.Response.Cache.VaryByParams["language"] = true;
            pContext.Response.Cache.VaryByParams["plugins"] = true;
            pContext.Response.Cache.VaryByParams["lang"] = true;
            pContext.Response.Cache.VaryByParams["index"] = true;

            if (useCache)
            {
                // Both names depend only on ver, not on path; ver "1.2" gives
                // "gartefen5editor.1.2" and cache/editor_core.gzip-1.2.gz. Without useCache they
                // stay empty and only the last branch runs.
                cacheKey = "gartefen5editor." + jsVersion;
                gzipFile = tempPath + m_PathChar.ToString( ) + "cache" + m_PathChar.ToString( ) + "editor_core.gzip-" + jsVersion + ".gz";
                cacheFolder = tempPath + m_PathChar.ToString( ) + "cache" + m_PathChar.ToString( );
            }

            // First tier: compressed bytes already held in the application cache are written out
            // directly.
            if ((useCache) & (gzipAccepted) && pContext.Cache[cacheKey] != null)
            {
                byte[] cachedOut = pContext.Cache[cacheKey] as byte[];
                pContext.Response.AppendHeader("Content-Length", cachedOut.Length.ToString());
                pContext.Response.AppendHeader("Content-Encoding", acceptEncoding);
                pContext.Response.OutputStream.Write(cachedOut, 0, cachedOut.Length);
                pContext.Response.Flush();
                return;
            }

            // Second tier: the .gz file from an earlier request is sent, then loaded into the
            // application cache so the next request takes the first tier.
            if ((useCache) & (gzipAccepted) && File.Exists(gzipFile))
            {
                FileInfo contentFileInfo = new FileInfo(gzipFile);
                pContext.Response.AppendHeader("Content-Length", contentFileInfo.Length.ToString());
                pContext.Response.AppendHeader("Content-Encoding", acceptEncoding);
                pContext.Response.WriteFile(gzipFile);
                using (FileStream fs = System.IO.File.Open(gzipFile, FileMode.Open))
                {
                    int totalLength = (int)fs.Length;
                    byte[] data = new byte[totalLength];
                    fs.Read(data, 0, totalLength);
                    pContext.Cache.Insert(cacheKey, data, null, System.Web.Caching.Cache.NoAbsoluteExpiration, tenDay);
                }
                return;
            }

            // Third tier: a failed read sets status 500, which the check below uses to keep empty
            // content out of the cache.
            contentData = GetFileContents(filePath);
            pContext.Response.AppendHeader("Content-Encoding", acceptEncoding);

            if (useCache && cacheKey != "" && pContext.Response.StatusCode == 200)
            {
                if (!Directory.Exists(cacheFolder))
                {
                    Directory.CreateDirectory(cacheFolder);
                }
                using (Stream cacheStrm = System.IO.File.Create(gzipFile))
                {
                    // leaveOpen is true so closing the GZipStream writes the gzip trailer before
                    // the using block closes the file.
                    GZipStream cacheGzipStrm = new GZipStream(cacheStrm, CompressionMode.Compress, true);
                    byte[] contentBytes = encoding.GetBytes(contentData);
                    cacheGzipStrm.Write(contentBytes, 0, contentBytes.Length);
                    cacheGzipStrm.Close();
                }

                // The file is served and cached only after it is fully written, so its length is
                // final.
                FileInfo contentFileInfo = new FileInfo(gzipFile);
                pContext.Response.AppendHeader("Content-Length", contentFileInfo.Length.ToString());
                pContext.Response.WriteFile(gzipFile);
                using (FileStream fs = System.IO.File.Open(gzipFile, FileMode.Open))
                {
                    int totalLength = (int)fs.Length;
                    byte[] data = new byte[totalLength];
                    fs.Read(data, 0, totalLength);
                    pContext.Cache.Insert(cacheKey, data, null, System.Web.Caching.Cache.NoAbsoluteExpiration, tenDay);
                }
            }
            else
            {
                // Without caching the content is compressed straight into the response, and no
                // Content-Length is sent because the compressed size is not known beforehand.
                GZipStream respGzipStrm = new GZipStream(pContext.Response.OutputStream, CompressionMode.Compress, true);
                byte[] contentBytes = encoding.GetBytes(contentData);
                respGzipStrm.Write(contentBytes, 0, contentBytes.Length);
                respGzipStrm.Close();
            }
        }

        private string GetParam(string name, string def)
        {
            string value;
            if (string.IsNullOrEmpty(pContext.Request.QueryString[name]))
            {
                value = def;
            }
            else
            {
                value = pContext.Request.QueryString[name];
            }

            // Removes any run of characters other than letters, digits, '-', '_', ',', '.' and
            // '/', so "a b?c" becomes "abc"; a missing or empty value yields the default, filtered
            // the same way.
            value = Regex.Replace(value, @"[^0-9a-zA-Z\-_,./]+", "");
            return value;
        }


        private string GetFileContents(string path)
        {
            string contents = "";
            try
            {
                // Any path not ending in .js, compared case-insensitively, yields empty content.
                if (!string.Equals(Path.GetExtension(path), ".js", StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
                string localPath = pContext.Server.MapPath(path);
                if (!File.Exists(localPath))
                {
					
                    // Builds a URL from the site authority and the referrer's path and query; a
                    // request without a referrer throws here and ends in the catch.
                    string url = pContext.Request.Url.GetLeftPart(UriPartial.Authority) + pContext.Request.UrlReferrer.PathAndQuery;
                    url = url.Substring(0, url.LastIndexOf("/"));
                    url = url.Substring(0, url.LastIndexOf("/"));

                    url = url + path.Replace("..", "");
                    string file = pContext.Server.MapPath( "." ) + m_PathChar.ToString( ) + "cache" + m_PathChar.ToString( ) + "editor_core-" + jsVersion + ".js";
                    // The saved copy is named only after ver, so one copy serves every path with
                    // the same version.
                    if (File.Exists(file))
                    {
                        StreamReader cacheReader = new StreamReader(file);
                        contents = cacheReader.ReadToEnd();
                        cacheReader.Close();
                    }
                    else
                    {
                        using (WebClient client = new WebClient())
                        {
                            // The file is saved for later requests, and the content is fetched a
                            // second time as text for this one.
                            client.DownloadFile(url, file);
                            contents = client.DownloadString(url);
                        }
                    }
                }
                else
                {
                    StreamReader sReader = new StreamReader(localPath);
                    contents = sReader.ReadToEnd();
                    sReader.Close();
                }
                return contents;
            }
            catch
            {
                // Any exception ends here; status 500 and no-cache keep the error out of caches,
                // and empty content is returned.
                pContext.Response.StatusCode = 500;
                pContext.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            }

            return "";
        }
    }
}
