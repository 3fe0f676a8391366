/*
 * Immutable descriptions of the pieces of a form upload, each carrying a part name and holding
 * either a text value or a file stream together with its file name and content type.
 */
using System.IO;

namespace CloudStorageService
{
  public abstract class ExternalContentPart
  {
    private readonly string _name;

    public ExternalContentPart(string name)
    {
      _name = name;
    }

    public string Name
    {
      get
      {
        return _name;
      }
    }
  }

  public sealed class ExternalParameterPart : ExternalContentPart
  {
    private readonly string _value;

    public ExternalParameterPart(string name, string value) : base(name)
    {
      _value = value;
    }

    public string Value
    {
      get
      {
        return _value;
      }
    }
  }


   /// <summary>
   /// Holds the stream as passed in and never reads or disposes it, so the caller keeps ownership
   /// and must keep it open until the upload has consumed it.
   /// </summary>
   public sealed class ExternalFileStreamPart : ExternalContentPart
  {
    private readonly string _fileName;
    private readonly string _contentType;
    private readonly Stream _stream;

    public ExternalFileStreamPart(string name, string fileName, string contentType, Stream stream) : base(name)
    {
      _fileName = fileName;
      _stream = stream;
      _contentType = contentType;
    }

    public string FileName
    {
      get
      {
        return _fileName;
      }
    }

    public string ContentType
    {
      get
      {
        return _contentType;
      }
    }

    public Stream Stream
    {
      get
      {
        return _stream;
      }
    }
  }
}
