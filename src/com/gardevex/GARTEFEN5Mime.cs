using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using com.gardevex.Mime;

namespace com.gardevex
{
    // ********************************************************************
    /// <summary>
    /// 메일 본문의 MIME 데이터를 디코딩하는 래퍼(Wrapper) 입니다.
    /// </summary>
    // ********************************************************************
    public static class GARTEFEN5Mime
    {
        /// <summary>
        /// UTF-16 인코딩된 메일 본문을 전달하면 image 또는 file 의 base64 인코딩 데이터를 디코딩하여 물리경로에 저장하고 본문은 변형하여 반환합니다.
        /// </summary>
        /// <param name="mimeData">UTF-16 인코딩된 메일 본문 정보</param>
        /// <param name="fileSavePysicalPath">데이터 저장 경로</param>
        /// <param name="fileUrl">데이터 URL 경로</param>
        /// <returns>변형된 메일 본문</returns>
        public static string GARTEFEN5MimeDecode(string mimeData, string fileSavePysicalPath, string fileUrl)
        {
            string retData = string.Empty;
            if (string.IsNullOrEmpty(mimeData) || string.IsNullOrEmpty(fileSavePysicalPath)
                || string.IsNullOrEmpty(fileUrl)) { return ""; }

            // Ensures fileUrl + fileName forms a valid URL path.
            if (!fileUrl.EndsWith("/"))
            {
                fileUrl += "/";
            }

            #region 저장 경로 존재여부 확인
            try
            {
                if (!System.IO.Directory.Exists(fileSavePysicalPath))
                {
                    System.IO.Directory.CreateDirectory(fileSavePysicalPath);
                }
            }
            catch
            {
                return "";
            }
            #endregion

            bool saveBodyText = false;
            string saveFilePath = string.Empty;
            string fileName = string.Empty;
            string cid = string.Empty;
            ArrayList saveMimeParts = new ArrayList();

            #region Load MimeBody
            GARTEFEN5MimeMessage mime = new GARTEFEN5MimeMessage();
            mime.LoadBody(mimeData);
            #endregion

            if (mime.IsMultiPart())
            {
                ArrayList bodyPartList = new ArrayList();
                mime.GetBodyPartList(bodyPartList);

                for (int i = 0; i < bodyPartList.Count; i++)
                {
                    GARTEFEN5MimeBody bodyPart = (GARTEFEN5MimeBody)bodyPartList[i];

                    if (bodyPart.IsText())
                    {
                        // Only one text part is allowed. A second one makes the result empty.
                        if (saveBodyText) return "";

                        string text = bodyPart.GetText();
                        if (string.IsNullOrEmpty(text)) { return ""; }

                        retData = text;
                        saveBodyText = true;
                    }
                    else if (bodyPart.IsAttachment())
                    {
                        // Attachments are only accepted after the text part, so a message that
                        // lists a file first returns empty before anything is written.
                        if (string.IsNullOrEmpty(retData)) return "";

                        fileName = bodyPart.GetName();
                        saveFilePath = System.IO.Path.Combine(fileSavePysicalPath, fileName);
                        // A second attachment with the same name gets its part index in front of the
                        // name, so it does not overwrite the first one's file.
                        if (saveMimeParts.Contains(saveFilePath))
                        {
                            fileName = i + "_" + fileName;
                            saveFilePath = System.IO.Path.Combine(fileSavePysicalPath, fileName);
                        }

                        if (!IsPathInFolder(fileSavePysicalPath, saveFilePath))
                        {
                            DeleteMimeFile(saveMimeParts);
                            return "";
                        }

                        bodyPart.WriteToFile(saveFilePath);
                        // The write is checked by the file existing afterwards. Files are tracked
                        // only once written, so cleanup touches only files this call created.
                        if (System.IO.File.Exists(saveFilePath))
                        {
                            saveMimeParts.Add(saveFilePath);
                        }
                        else
                        {
                            DeleteMimeFile(saveMimeParts);
                            return "";
                        }

                        cid = bodyPart.GetFieldValue("Content-ID");

                        // Content-ID is usually wrapped in angle brackets, e.g. "<img1@x>" becomes
                        // "img1@x" to match "cid:img1@x".
                        if (cid.StartsWith("<") && cid.EndsWith(">"))
                        {
                            cid = cid.Substring(1, cid.Length - 2);
                        }

                        // Every attachment must be referenced as "cid:" in the text. An
                        // unreferenced one fails the whole message and removes everything saved so
                        // far, including this file. A reference must not go on with a character
                        // of a longer id, so "cid:img1" does not match "cid:img10".
                        string cidPattern = "cid:" + Regex.Escape(cid) + "(?![\\w.@-])";
                        if (Regex.IsMatch(retData, cidPattern))
                        {
                            // Replace changes every occurrence, so the same image used twice gets
                            // the same URL.
                            retData = Regex.Replace(retData, cidPattern, m => fileUrl + fileName);
                        }
                        else
                        {
                            DeleteMimeFile(saveMimeParts);
                            return "";
                        }

                    }//else if (bodyPart.IsAttachment()) end
                }
            }//if (mime.IsMultiPart()) end
            else
            {
                return "";
            }
            return retData;
        }

        /// <summary>
        /// 파일 경로가 저장 경로 안에 있는지 확인합니다.
        /// </summary>
        /// <param name="folder">저장 경로</param>
        /// <param name="path">파일 경로</param>
        /// <returns>저장 경로 안에 있으면 true</returns>
        private static bool IsPathInFolder(string folder, string path)
        {
            try
            {
                string basePath = System.IO.Path.GetFullPath(folder);
                if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += System.IO.Path.DirectorySeparatorChar;
                }
                string fullPath = System.IO.Path.GetFullPath(path);
                // Requiring a longer path keeps the save folder itself from passing. The added
                // trailing separator stops a sibling folder sharing the prefix from matching, e.g.
                // "C:\save\" does not prefix "C:\saved\a.png".
                return fullPath.Length > basePath.Length
                    && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A path that GetFullPath rejects is treated as outside the folder.
                return false;
            }
        }

        /// <summary>
        /// 문제발생시의 파일을 삭제합니다.
        /// </summary>
        /// <param name="delFileList">문제발생시의 파일</param>
        private static void DeleteMimeFile(ArrayList delFileList)
        {
            foreach (Object file in delFileList)
            {
                System.IO.File.Delete((string)file);
            }
        }
    }
}
