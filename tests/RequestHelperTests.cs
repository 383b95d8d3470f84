/*
 * Checks RequestHelper against a local HttpListener that captures one multipart POST and answers
 * "stored". The test compares the raw request body byte for byte with the expected layout.
 * FreePort is also used by other tests to pick unused loopback ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class RequestHelperTests
{
    /// <summary>
    /// Binding port 0 lets the OS choose a free port, which is read back and released so the caller
    /// can bind it.
    /// </summary>
    public static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task PostMultipartSendsFieldsAndFilesAndReturnsTheResponse()
    {
        byte[] streamed = { 0x89, 0x50, 0x4E, 0x47, 0x00, 0xFF };
        byte[] stored = { 0x47, 0x49, 0x46, 0x00, 0x0D, 0x0A };
        string filePath = Path.GetTempFileName();
        File.WriteAllBytes(filePath, stored);
        string prefix = "http://127.0.0.1:" + FreePort() + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        try
        {
            Task<string> received = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                byte[] answer = Encoding.UTF8.GetBytes("stored");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                // ISO-8859-1 maps every byte to one char, so binary file content survives the
                // conversion to a string unchanged.
                return context.Request.ContentType + "\n" + Encoding.GetEncoding("ISO-8859-1").GetString(body.ToArray());
            });

            string response = RequestHelper.PostMultipart(prefix + "upload", new Dictionary<string, object>
            {
                { "title", "hello" },
                { "first", new FormFile { Name = "a.png", ContentType = "image/png", Stream = new MemoryStream(streamed) } },
                { "second", new FormFile { Name = "b.gif", ContentType = "image/gif", FilePath = filePath } },
            });

            Assert.Equal("stored", response);
            // Splitting at the first newline only keeps the body's own line breaks intact.
            string[] request = (await received).Split(new[] { '\n' }, 2);
            // The sender generates the boundary, so the test reads it from the Content-Type
            // header.
            string boundary = request[0].Substring(request[0].IndexOf("boundary=") + "boundary=".Length);
            // Expected: a CRLF before the first delimiter, fields in insertion order, a
            // stream-backed and a path-backed file each with filename and Content-Type, and a
            // closing delimiter followed by CRLF.
            Assert.Equal("\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"title\"\r\n\r\nhello"
                + "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"first\"; filename=\"a.png\"\r\nContent-Type: image/png\r\n\r\n"
                + Encoding.GetEncoding("ISO-8859-1").GetString(streamed)
                + "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"second\"; filename=\"b.gif\"\r\nContent-Type: image/gif\r\n\r\n"
                + Encoding.GetEncoding("ISO-8859-1").GetString(stored)
                + "\r\n--" + boundary + "--\r\n", request[1]);
        }
        finally
        {
            listener.Stop();
            File.Delete(filePath);
        }
    }

    [Fact]
    public void GetImageMimeTypeKnowsImagesOnly()
    {
        Assert.Equal("image/png", RequestHelper.GetImageMimeType(".png"));
        // Extensions that are not images fall back to application/octet-stream.
        Assert.Equal("application/octet-stream", RequestHelper.GetImageMimeType(".exe"));
    }
}
