/*
 * Describes one file part for RequestHelper.PostMultipart: the filename sent, its content type,
 * and where the bytes come from, either an open stream or a disk path.
 */
using System.IO;

public class FormFile
{
    private string contentType = string.Empty;
    private string filePath = string.Empty;
    private Stream stream = null;
    private string name = null;

    public string ContentType
    {
        get { return this.contentType; }
        set { this.contentType = value; }
    }

    public string FilePath
    {
        get { return this.filePath; }
        set { this.filePath = value; }
    }

    /// <summary>
    /// When non-null, PostMultipart reads from this stream instead of FilePath and leaves it open.
    /// </summary>
    public Stream Stream
    {
        get { return this.stream; }
        set { this.stream = value; }
    }

    public string Name
    {
        get { return this.name; }
        set { this.name = value; }
    }
}
