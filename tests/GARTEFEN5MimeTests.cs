/*
 * Tests GARTEFEN5Mime.GARTEFEN5MimeDecode with messages built by small string helpers, checking
 * both the returned HTML and the bytes of the files it saves. Each test gets its own temporary
 * root, removed in Dispose, so the file assertions see only what that test produced. The theory
 * feeds malformed messages that must all yield an empty string and leave no file at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.gardevex;
using Xunit;

public class GARTEFEN5MimeTests : IDisposable
{
    /// <summary>
    /// Two distinct payloads, compared byte for byte with the saved files after a base64 round
    /// trip.
    /// </summary>
    private static readonly byte[] One = { 0x89, 0x50, 0x4E, 0x47, 0x00, 0xFF, 0x01 };
    private static readonly byte[] Two = { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0x0A, 0x0D };
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder name.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "mime-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>
    /// The boundary parameter goes on a tab-folded second header line, and each part is followed by
    /// CRLF before the next delimiter. For "alternative", "inner" and a part P the result is
    /// "Content-Type:
    /// multipart/alternative;\r\n\tboundary=\"inner\"\r\n\r\n--inner\r\nP\r\n--inner--\r\n".
    /// </summary>
    private static string Multipart(string type, string boundary, params string[] parts)
    {
        return "Content-Type: multipart/" + type + ";\r\n\tboundary=\"" + boundary + "\"\r\n\r\n"
            + string.Concat(parts.Select(p => "--" + boundary + "\r\n" + p + "\r\n")) + "--" + boundary + "--\r\n";
    }

    private static string Html(string html)
    {
        return "Content-Type: text/html; charset=utf-8\r\n\r\n" + html;
    }

    /// <summary>
    /// The name is inserted as given, so callers choose a quoted or a bare form; the lowercase
    /// header name and the uppercase BASE64 value exercise case-insensitive matching.
    /// </summary>
    private static string Image(string name, string cid, byte[] data)
    {
        return "Content-Type: image/png; name=" + name + "\r\ncontent-transfer-encoding: BASE64\r\nContent-ID: <" + cid + ">\r\n\r\n"
            + Convert.ToBase64String(data);
    }

    [Fact]
    public void SavesImagesAndPointsEveryCidAtTheirUrl()
    {
        // Quoted-printable with =3D for '=', a soft line break and a UTF-8 é split into =C3=A9;
        // one@x is referenced twice, and both references must be rewritten.
        string html = "Content-Type: text/html; charset=\"utf-8\"\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n"
            + "<p>caf=C3=A9</p><img src=3D\"cid:one@x\"><img src=3D\"cid:two@x\">=\r\n<img src=3D\"cid:one@x\">";
        string alternative = Multipart("alternative", "inner", html);
        string message = "MIME-Version: 1.0\r\n" + Multipart("related", "outer", alternative,
            Image("\"one.png\"", "one@x", One), Image("two.png", "two@x", Two));
        string save = Path.Combine(root, "save");

        // The base URL has no trailing slash here but has one in the next test, and both expect
        // exactly one slash before the file name.
        string text = GARTEFEN5Mime.GARTEFEN5MimeDecode(message, save, "http://host/files");

        Assert.Equal("<p>caf\u00e9</p><img src=\"http://host/files/one.png\"><img src=\"http://host/files/two.png\">"
            + "<img src=\"http://host/files/one.png\">", text);
        Assert.Equal(One, File.ReadAllBytes(Path.Combine(save, "one.png")));
        Assert.Equal(Two, File.ReadAllBytes(Path.Combine(save, "two.png")));
    }

    [Fact]
    public void KeepsSameNamedImagesApartAndMatchesWholeCids()
    {
        // Both images share a name, so the second is saved as 2_image.png, and cid:img1 must not
        // rewrite the start of cid:img10.
        string message = Multipart("related", "b", Html("<img src=\"cid:img1\"><img src=\"cid:img10\">"),
            Image("image.png", "img1", One), Image("image.png", "img10", Two));
        string save = Path.Combine(root, "save");

        string text = GARTEFEN5Mime.GARTEFEN5MimeDecode(message, save, "http://host/files/");

        Assert.Equal("<img src=\"http://host/files/image.png\"><img src=\"http://host/files/2_image.png\">", text);
        Assert.Equal(One, File.ReadAllBytes(Path.Combine(save, "image.png")));
        Assert.Equal(Two, File.ReadAllBytes(Path.Combine(save, "2_image.png")));
    }

    public static IEnumerable<object[]> BadMessages()
    {
        string html = Html("<img src=\"cid:one@x\">");
        yield return new object[] { "not multipart", html };
        yield return new object[] { "file before text", Multipart("related", "b", Image("one.png", "one@x", One), html) };
        yield return new object[] { "second text part", Multipart("related", "b", html, Html("again")) };
        yield return new object[] { "unreferenced attachment", Multipart("related", "b", html,
            Image("one.png", "one@x", One), Image("two.png", "two@x", Two)) };
        yield return new object[] { "attachment without a content id", Multipart("related", "b", html, Image("two.png", "", Two)) };
        yield return new object[] { "name outside the folder", Multipart("related", "b", html,
            Image("\"../one.png\"", "one@x", One)) };
    }

    [Theory]
    [MemberData(nameof(BadMessages))]
    public void ReturnsEmptyAndKeepsNoFile(string reason, string message)
    {
        string text = GARTEFEN5Mime.GARTEFEN5MimeDecode(message, Path.Combine(root, "save"), "http://host/files/");

        Assert.True(text == "", reason);
        // Searches all of root, so a file written anywhere below it fails the case.
        Assert.Empty(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
    }
}
