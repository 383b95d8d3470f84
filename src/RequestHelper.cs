/*
 * Maps image file extensions to MIME types and sends multipart/form-data POST requests.
 * PostMultipart writes each dictionary entry as one part. FormFile values become file parts and
 * any other value becomes a text field. The body is then closed with the boundary trailer and the
 * response body is returned as a string. The extension table is filled once by the static
 * constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
public class RequestHelper
{
    /// <summary>
    /// Keys include the leading dot and are matched case-sensitively, so ".JPG" falls through to
    /// application/octet-stream.
    /// </summary>
    private static Dictionary<string, string> _mappings;
    static RequestHelper()
    {
        _mappings = new Dictionary<string, string>();
        _mappings.Add(".gif", "image/gif");
        _mappings.Add(".jpe", "image/jpeg");
        _mappings.Add(".jpeg", "image/jpeg");
        _mappings.Add(".jpg", "image/jpeg");
        _mappings.Add(".png", "image/png");
        _mappings.Add(".tif", "image/tiff");
        _mappings.Add(".tiff", "image/tiff");
    }
    public static string GetImageMimeType(string extension)
    {
        string mimeType;
        if (_mappings.TryGetValue(extension, out mimeType))
        {
            return mimeType;
        }
        return "application/octet-stream";
    }

    public static string PostMultipart(string url,  Dictionary<string, object> parameters)
    {
        // The boundary is a run of dashes plus the current tick count in hex, so calls made at
        // different ticks get different boundaries.
        string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
        // Every part starts with CRLF, "--", the boundary and CRLF; the CRLF before the first part
        // lands in the preamble.
        byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

        HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(url);
        wr.ContentType = "multipart/form-data; boundary=" + boundary;
        wr.Method = "POST";
        wr.KeepAlive = true;
        wr.Credentials = System.Net.CredentialCache.DefaultCredentials;

        // With no parameters no request stream is opened, so the POST is sent with an empty body.
        if (parameters != null && parameters.Count > 0)
        {
            using (Stream rs = wr.GetRequestStream())
            {
                foreach (KeyValuePair<string, object> p in parameters)
                {
                    rs.Write(boundarybytes, 0, boundarybytes.Length);

                    if (p.Value is FormFile)
                    {
                        FormFile formFile = (p.Value as FormFile);

                        // For key "photo" and Name "a.png" this yields name="photo";
                        // filename="a.png", then the Content-Type line and the blank line that
                        // ends the part headers.
                        string header = "Content-Disposition: form-data; name=\"" + p.Key + "\"; filename=\"" + formFile.Name + "\"\r\nContent-Type: " + formFile.ContentType + "\r\n\r\n";
                        byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                        rs.Write(headerbytes, 0, headerbytes.Length);

                        byte[] buffer = new byte[32768];
                        int bytesRead = 0;
                        if (formFile.Stream != null)
                        {
                            // Copies in 32 KB chunks from the stream's current position to its
                            // end; the caller keeps ownership of the stream.
                            while ((bytesRead = formFile.Stream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                rs.Write(buffer, 0, bytesRead);
                            }
                        }
                        else
                        {
                            using (FileStream fileStream = System.IO.File.OpenRead(formFile.FilePath))
                            {
                                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    rs.Write(buffer, 0, bytesRead);
                                }

                                fileStream.Close();
                            }
                        }
                    }
                    else
                    {
                        // Non-file values are turned into text by string concatenation, so a null
                        // value is sent as an empty field.
                        string formitem = "Content-Disposition: form-data; name=\"" + p.Key + "\"\r\n\r\n" + p.Value;
                        byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                        rs.Write(formitembytes, 0, formitembytes.Length);
                    }

                }

                // The closing delimiter adds "--" after the boundary, which marks the end of the
                // multipart body.
                byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                rs.Write(trailer, 0, trailer.Length);
                rs.Close();
            }
        }

        // GetResponse sends the request, and the whole response body is read as text.
        using (WebResponse wresp = wr.GetResponse())
        {
            using (Stream responseStream = wresp.GetResponseStream())
            {
                using (StreamReader reader = new StreamReader(responseStream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}   
