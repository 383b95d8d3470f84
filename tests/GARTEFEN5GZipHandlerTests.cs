/*
 * Runs the web folder's start script as a child process on free ports and checks the gzip handler
 * it serves end to end over HTTP. A second local listener plays a foreign site that answers every
 * request with a fixed script. The test can then compare requests whose Referer points at that
 * site against ones pointing at the handler's own origin. A per-run ver value goes into every
 * query and cache file name, and the finally block stops both servers and removes those files and
 * the site folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

public class GARTEFEN5GZipHandlerTests
{
    /// <summary>
    /// Four levels up from the test output folder, where the web folder with its js, cache and
    /// start entries lives.
    /// </summary>
    private static readonly string Web = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../web"));

    /// <summary>
    /// HttpWebRequest does not decompress by default, so a gzip response comes back as raw
    /// compressed bytes; error statuses surface as a WebException and leave headers unset.
    /// </summary>
    private static byte[] Get(string url, string acceptEncoding, string referer, out WebHeaderCollection headers)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        if (acceptEncoding != null) request.Headers["Accept-Encoding"] = acceptEncoding;
        if (referer != null) request.Referer = referer;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (MemoryStream body = new MemoryStream())
        {
            response.GetResponseStream().CopyTo(body);
            headers = response.Headers;
            return body.ToArray();
        }
    }

    private static string Gunzip(byte[] data)
    {
        using (StreamReader reader = new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress)))
        {
            return reader.ReadToEnd();
        }
    }

    [Fact]
    public void StartScriptServesTheEditorScript()
    {
        // The tick count makes cache file names unique to this run, so files left by earlier runs
        // cannot satisfy the File.Exists checks.
        string ver = DateTime.Now.Ticks.ToString();
        string text = File.ReadAllText(Path.Combine(Web, "js/my-editor.js"));
        string remoteText = "var remote = \"caf\u00e9 " + ver + "\";";
        string remote = "http://127.0.0.1:" + RequestHelperTests.FreePort() + "/";
        HttpListener site = new HttpListener();
        site.Prefixes.Add(remote);
        site.Start();
        // Serves remoteText to every request until site.Stop makes GetContext throw, which ends
        // the loop; as a background thread it cannot keep the test process alive.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = site.GetContext();
                    byte[] answer = Encoding.UTF8.GetBytes(remoteText);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();

        ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + Path.Combine(Web, "start") + "\"");
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.EnvironmentVariables["BACKEND_PORT"] = RequestHelperTests.FreePort().ToString();
        info.EnvironmentVariables["BACKEND_FASTCGI_PORT"] = RequestHelperTests.FreePort().ToString();
        Process script = Process.Start(info);
        try
        {
            // The script's first output line is the handler URL, and each request appends its own
            // path after path=.
            string url = script.StandardOutput.ReadLine() + "?ver=" + ver + "&path=";
            WebHeaderCollection headers = null;
            // Waits for the server by retrying up to 120 failures one second apart, after which
            // the filter lets the WebException fail the test. Only a success status sets headers,
            // so the handler must answer a missing .txt path without an error status.
            for (int tries = 0; headers == null; tries++)
            {
                try { Get(url + "/none.txt", null, null, out headers); }
                catch (WebException) when (tries < 120) { Thread.Sleep(1000); }
            }

            Assert.Equal(text, Encoding.UTF8.GetString(Get(url + "/js/my-editor.js", null, null, out headers)));
            Assert.StartsWith("text/javascript", headers["Content-Type"]);

            Assert.Equal(text, Gunzip(Get(url + "/js/my-editor.js", "gzip", null, out headers)));
            Assert.Equal("gzip", headers["Content-Encoding"]);

            // A failed cached request must not leave a gzip cache file behind.
            Assert.Throws<WebException>(() => Get(url + "/js/none.js&useCache=true", "gzip", null, out headers));
            Assert.False(File.Exists(Path.Combine(Web, "cache/editor_core.gzip-" + ver + ".gz")));
            // The second request comes after the first had the chance to write the cache, and both
            // must return the original text.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(text, Gunzip(Get(url + "/js/my-editor.js&useCache=true", "gzip", null, out headers)));
            }
            Assert.True(File.Exists(Path.Combine(Web, "cache/editor_core.gzip-" + ver + ".gz")));

            // A Referer on the foreign listener must yield status 500 and leave no js cache file.
            Assert.Equal(500, (int)((HttpWebResponse)Assert.Throws<WebException>(() =>
                Get(url + "/remote/x.js", null, remote + "site/pages/editor.html", out headers)).Response).StatusCode);
            Assert.False(File.Exists(Path.Combine(Web, "cache/editor_core-" + ver + ".js")));

            Directory.CreateDirectory(Path.Combine(Web, "site/remote"));
            File.WriteAllText(Path.Combine(Web, "site/remote/x.js"), remoteText);
            // The own origin is the URL up to the handler name, so this Referer points at a page
            // on the same server.
            string own = url.Substring(0, url.IndexOf("GZipHandler.ashx"));
            Assert.Equal(remoteText, Encoding.UTF8.GetString(Get(url + "/remote/x.js", null, own + "site/pages/editor.html", out headers)));
            Assert.Equal(remoteText, File.ReadAllText(Path.Combine(Web, "cache/editor_core-" + ver + ".js")));

            // A non-script extension returns an empty body rather than an error status.
            Assert.Empty(Get(url + "/js/my-editor.txt", null, null, out headers));
        }
        finally
        {
            // The script is stopped with the kill command and given 30 seconds to exit.
            // File.Delete tolerates missing files, so cleanup works whichever assertion failed.
            Process.Start("kill", script.Id.ToString()).WaitForExit();
            script.WaitForExit(30000);
            site.Stop();
            File.Delete(Path.Combine(Web, "cache/editor_core.gzip-" + ver + ".gz"));
            File.Delete(Path.Combine(Web, "cache/editor_core-" + ver + ".js"));
            if (Directory.Exists(Path.Combine(Web, "site"))) Directory.Delete(Path.Combine(Web, "site"), true);
        }
    }
}
