namespace com.gardevex.Mime
{
    // ********************************************************************
    /// <summary>
    /// 헤더와 본문으로 이루어진 MIME 메시지 전체 입니다. 각 부분은 GARTEFEN5MimeBody 로 읽습니다.
    /// </summary>
    // ********************************************************************
    public class GARTEFEN5MimeMessage : GARTEFEN5MimeBody
    {
    }
}
