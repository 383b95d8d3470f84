/*
 * Parses one MIME entity from a string. LoadBody splits the header block at the first empty line
 * into a case-insensitive field map and keeps the rest as the raw body. For multipart types it
 * also cuts the body at boundary lines and loads each piece into a child instance, recursively.
 * GetBodyPartList flattens that child tree into leaf parts in document order, and GetText or
 * WriteToFile decode the body by its transfer encoding and charset. LoadBody must run first,
 * because every other member reads the fields, body and parts it fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace com.gardevex.Mime
{
    // ********************************************************************
    /// <summary>
    /// MIME 메시지의 한 부분(헤더 필드와 본문) 입니다.
    /// </summary>
    // ********************************************************************
    public class GARTEFEN5MimeBody
    {
        /// <summary>
        /// Header names match ignoring case, so "content-transfer-encoding" and
        /// "Content-Transfer-Encoding" hit the same entry; a repeated name keeps only its last
        /// value.
        /// </summary>
        private Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raw text after the blank line that ends the headers, still transfer-encoded; it is empty
        /// when no blank line is found.
        /// </summary>
        private string body = string.Empty;
        /// <summary>
        /// Child parts in the order their delimiters appear; filled only when the content type is
        /// multipart.
        /// </summary>
        private ArrayList parts = new ArrayList();

        /// <summary>
        /// 헤더 필드와 본문을 읽고, multipart 이면 boundary 로 나눈 각 부분을 같은 방법으로 읽습니다.
        /// </summary>
        /// <param name="data">MIME 데이터</param>
        public void LoadBody(string data)
        {
            int pos = 0;
            string lastName = null;
            while (pos < data.Length)
            {
                int end = data.IndexOf('\n', pos);
                if (end < 0) end = data.Length;
                string line = data.Substring(pos, end - pos).TrimEnd('\r');
                // Advances past the newline but never beyond the end, so after the loop pos either
                // points just after the blank line or equals the length and the body becomes
                // empty.
                pos = Math.Min(end + 1, data.Length);
                // The first empty line ends the header block; a line with no colon that is not a
                // continuation is dropped.
                if (line.Length == 0) break;

                int colon = line.IndexOf(':');
                // A continuation keeps its leading whitespace: "multipart/related;" plus
                // "\tboundary=\"b\"" gives "multipart/related;\tboundary=\"b\"", which
                // GetParameter still reads because it allows whitespace after the semicolon.
                if ((line[0] == ' ' || line[0] == '\t') && lastName != null)
                {
                    // A folded line continues the previous field.
                    fields[lastName] += line;
                }
                else if (colon > 0)
                {
                    lastName = line.Substring(0, colon).Trim();
                    fields[lastName] = line.Substring(colon + 1).Trim();
                }
            }
            body = data.Substring(pos);

            if (!IsMultiPart()) return;

            string boundary = GetParameter("Content-Type", "boundary");
            // Each delimiter match takes the newline before it and the one after it, and group 1
            // catches a closing "--". For "--b\r\nX\r\n--b--\r\n" the first match is "--b\r\n" at
            // index 0 and the second starts at index 6, so the part text is just "X"; any preamble
            // before the first delimiter and any epilogue after the last are dropped.
            MatchCollection marks = Regex.Matches(body, "(?:^|\r?\n)--" + Regex.Escape(boundary) + "(--)?[ \t]*(?:\r?\n|$)");
            // Parts are taken between consecutive delimiters, and the loop stops at the closing
            // delimiter or when no later delimiter follows, so a section with nothing after it is
            // not loaded.
            for (int i = 0; i + 1 < marks.Count && !marks[i].Groups[1].Success; i++)
            {
                int start = marks[i].Index + marks[i].Length;
                GARTEFEN5MimeBody part = new GARTEFEN5MimeBody();
                part.LoadBody(body.Substring(start, marks[i + 1].Index - start));
                parts.Add(part);
            }
        }

        /// <summary>
        /// multipart 가 아닌 모든 부분을 메시지 안의 순서대로 추가합니다.
        /// </summary>
        /// <param name="bodyPartList">부분을 담을 목록</param>
        public void GetBodyPartList(ArrayList bodyPartList)
        {
            // Depth-first: nested multipart parts are expanded in place, so the leaves keep their
            // message order; this instance itself is never added.
            foreach (GARTEFEN5MimeBody part in parts)
            {
                if (part.IsMultiPart())
                {
                    part.GetBodyPartList(bodyPartList);
                }
                else
                {
                    bodyPartList.Add(part);
                }
            }
        }

        public bool IsMultiPart()
        {
            // Compared against the lowercased type, so "Multipart/Related" counts too; a missing
            // Content-Type reads as text/plain and is never multipart.
            return GetContentType().StartsWith("multipart/");
        }

        public bool IsAttachment()
        {
            // A file name in either header makes a part an attachment, whatever its type.
            return GetName() != "";
        }

        public bool IsText()
        {
            // A text part that carries a file name counts as an attachment, not as text.
            return GetContentType().StartsWith("text/") && !IsAttachment();
        }

        /// <summary>
        /// Content-Disposition 의 filename, 없으면 Content-Type 의 name 을 반환합니다.
        /// </summary>
        public string GetName()
        {
            string name = GetParameter("Content-Disposition", "filename");
            return name != "" ? name : GetParameter("Content-Type", "name");
        }

        /// <summary>
        /// 헤더 필드의 값을 반환합니다. 없으면 "" 입니다.
        /// </summary>
        /// <param name="name">필드 이름</param>
        public string GetFieldValue(string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : "";
        }

        /// <summary>
        /// Content-Transfer-Encoding 과 charset 으로 디코딩한 본문을 반환합니다.
        /// </summary>
        public string GetText()
        {
            // The bytes are turned back into a string with the same charset, so an unencoded body
            // round-trips through charset.GetBytes and GetString.
            return GetCharset().GetString(GetDecodedBytes());
        }

        /// <summary>
        /// 디코딩한 본문을 파일로 저장합니다.
        /// </summary>
        /// <param name="path">파일 경로</param>
        public void WriteToFile(string path)
        {
            File.WriteAllBytes(path, GetDecodedBytes());
        }

        private string GetContentType()
        {
            string type = GetFieldValue("Content-Type");
            int semicolon = type.IndexOf(';');
            // Only the media type before the first ';' is kept, trimmed and lowercased.
            type = (semicolon < 0 ? type : type.Substring(0, semicolon)).Trim().ToLowerInvariant();
            return type == "" ? "text/plain" : type;
        }

        private string GetParameter(string fieldName, string paramName)
        {
            // A quoted value stops at the next double quote and may contain ';' or spaces, while a
            // bare value stops at whitespace or ';'. Because a semicolon must come first, the
            // media type itself is never read as a parameter, and the first match wins.
            Match match = Regex.Match(GetFieldValue(fieldName), ";\\s*" + paramName + "\\s*=\\s*(?:\"([^\"]*)\"|([^;\\s]*))", RegexOptions.IgnoreCase);
            if (!match.Success) return "";
            return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        }

        private Encoding GetCharset()
        {
            string charset = GetParameter("Content-Type", "charset");
            // UTF-8 is used when there is no charset parameter; an unknown name makes
            // Encoding.GetEncoding throw.
            return charset == "" ? Encoding.UTF8 : Encoding.GetEncoding(charset);
        }

        private byte[] GetDecodedBytes()
        {
            // The encoding name is compared lowercased, so "BASE64" also matches.
            string encoding = GetFieldValue("Content-Transfer-Encoding").Trim().ToLowerInvariant();
            Encoding charset = GetCharset();
            if (encoding == "base64")
            {
                // Line breaks and other whitespace are removed before decoding; malformed base64
                // makes Convert.FromBase64String throw a FormatException.
                return Convert.FromBase64String(Regex.Replace(body, "\\s+", ""));
            }
            if (encoding != "quoted-printable")
            {
                // 7bit, 8bit, missing or other encodings return the body as its charset bytes.
                return charset.GetBytes(body);
            }

            // Soft line breaks are removed, then every =XX becomes one byte.
            string text = Regex.Replace(body, "=[ \t]*\r?\n", "");
            MemoryStream decoded = new MemoryStream();
            // Example: "caf=C3=A9" yields 'c', 'a' and 'f' as charset bytes, then 0xC3 and 0xA9
            // from the two escapes, which UTF-8 later reads as é. An '=' not followed by two hex
            // digits is copied as a literal character.
            for (int i = 0; i < text.Length; i++)
            {
                int value;
                // The escape needs two characters after the '='. AllowHexSpecifier accepts upper
                // or lower case, so "=3D" gives 61, which is '='.
                if (text[i] == '=' && i + 2 < text.Length
                    && int.TryParse(text.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, null, out value))
                {
                    decoded.WriteByte((byte)value);
                    i += 2;
                }
                else
                {
                    byte[] bytes = charset.GetBytes(text.Substring(i, 1));
                    decoded.Write(bytes, 0, bytes.Length);
                }
            }
            return decoded.ToArray();
        }
    }
}
