/*
 * Writes a multipart/form-data POST body to an HttpWebRequest. SetMultipart sums every part's byte
 * length before anything is written and sets it on the request, then a worker writes a boundary
 * line and a part in turn, ending with the closing boundary. Each Length must therefore equal the
 * bytes its part really writes. Every write starts only after the previous task completes, so
 * writes never overlap on the stream.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace CloudStorageService
{
  public static class MultiPart
  {
    public static Task SetMultipart(this HttpWebRequest req, Part[] parts, CancellationToken cancellationToken)
    {
      req.Method = "POST";
      string boundary = string.Format("----------{0:N}", Guid.NewGuid());
      byte[] boundaryHead = Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
      byte[] boundaryTail = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");

      req.ContentType = "multipart/form-data; boundary=" + boundary;

      // For two parts of 100 and 200 bytes the total is 48 + (46 + 100) + (46 + 200) = 440.
      long length = boundaryTail.Length;

      foreach (var part in parts)
      {
        length += boundaryHead.Length + part.Length;
      }

      req.SetBodyLength(length);

      return Task.Factory.StartNewTCS(tcs =>
      {
        req.GetRequestStreamAsync(cancellationToken).ContinueWithTCS(tcs, reqStream =>
        {
          WriteToStreamAsync(parts, boundaryHead, boundaryTail, reqStream).ContinueWithTCSTask(tcs,
            task =>
            {
              // The request stream is disposed before the write outcome is handed to tcs.
              reqStream.SafeDispose();
              task.TransferToTCS(tcs);
            });
        });
      });
    }

    private static Task WriteToStreamAsync(Part[] parts, byte[] boundaryHead, byte[] boundaryTail, Stream stream)
    {
      var worker = new WriteToStreamAsyncWorker(parts, boundaryHead, boundaryTail, stream);
      return worker.Task;
    }

    public abstract class Part
    {
      public abstract long Length
      {
        get;
      }
      public abstract Task WriteToStreamAsync(Stream stream);
    }

    public sealed class ParameterPart : Part
    {
      private const string ParameterPartFormat =
        "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}\r\n";

      private readonly byte[] _data;

      public ParameterPart(string name, string value)
      {
        // The header and value are encoded once here, so Length counts UTF-8 bytes, not
        // characters.
        _data = Encoding.UTF8.GetBytes(string.Format(ParameterPartFormat,
          name, value));
      }

      public override long Length
      {
        get
        {
          return _data.Length;
        }
      }

      public override Task WriteToStreamAsync(Stream stream)
      {
        return stream.WriteAsync(_data, 0, _data.Length);
      }
    }

    public abstract class FilePart : Part
    {
      private const string FilePartFormat =
        "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";

      private readonly byte[] _data;
      protected long _length;
      protected abstract Task WriteContentAsync(Stream stream);

      /// <summary>
      /// CRLF that ends the file content before the next boundary line.
      /// </summary>
      static readonly byte[] FilePartTail = new byte[] { 13, 10 };

      public FilePart(string name, string filename, string contentType, long length)
      {
        _data = Encoding.UTF8.GetBytes(string.Format(FilePartFormat,
          name, filename, contentType));
        _length = length;
      }

      public sealed override long Length
      {
        get
        {
          // Header bytes, then the declared content length, then the two-byte CRLF; the content
          // length is taken on trust from the constructor.
          return _data.Length + _length + FilePartTail.Length;
        }
      }

      public sealed override Task WriteToStreamAsync(Stream stream)
      {
        // Writes header, content and trailing CRLF strictly one after another, each started in the
        // previous write's continuation.
        return Task.Factory.StartNewTCS(tcs =>
        {
          stream.WriteAsync(_data, 0, _data.Length).ContinueWithTCS(tcs, () =>
          {
            WriteContentAsync(stream).ContinueWithTCS(tcs, () =>
            {
              stream.WriteAsync(FilePartTail, 0, FilePartTail.Length).CompleteWithTCS(tcs);
            });
          });
        });
      }
    }

    public sealed class StreamPart : FilePart
    {
      readonly Stream _stream;

      /// <summary>
      /// Reading stream.Length requires a stream that supports it; the copy starts from the current
      /// position, so the stream must sit at its start for the copied bytes to match that length.
      /// </summary>
      public StreamPart(string name, string filename, string contentType, Stream stream)
        : base(name, filename, contentType, stream.Length)
      {
        _stream = stream;
      }

      protected override Task WriteContentAsync(Stream stream)
      {
        return _stream.CopyToAsync(stream);
      }
    }

    public sealed class StreamActionPart : FilePart
    {
      private readonly Func<long, Stream, Task> _action;

      public StreamActionPart(string name, string filename, string contentType, long length, Func<long, Stream, Task> action)
        : base(name, filename, contentType, length)
      {
        _action = action;
      }

      protected override Task WriteContentAsync(Stream stream)
      {
        // The action receives the declared length and must write exactly that many bytes, or the
        // request body will not match its declared length.
        return _action(_length, stream);
      }
    }

    /// <summary>
    /// Drives the part writes as a chain of continuations and completes its task when the closing
    /// boundary is written.
    /// </summary>
    private class WriteToStreamAsyncWorker
    {
      readonly TaskCompletionSource<VoidTaskResult> _tcs;
      readonly Part[] _parts;
      readonly byte[] _boundaryHead, _boundaryTail;
      readonly Stream _stream;
      /// <summary>
      /// Index of the next part to write; it only ever increases.
      /// </summary>
      int _pos;
      public WriteToStreamAsyncWorker(Part[] parts, byte[] boundaryHead, byte[] boundaryTail, Stream stream)
      {
        _tcs = new TaskCompletionSource<VoidTaskResult>();
        _parts = parts;
        _boundaryHead = boundaryHead;
        _boundaryTail = boundaryTail;
        _stream = stream;
        // Writing starts from the constructor, so the task is already running when it is returned.
        Write();
      }

      public Task Task
      {
        get
        {
          return _tcs.Task;
        }
      }

      void Write()
      {
        // With two parts the order is head, part 0, head, part 1, tail; with no parts only the
        // tail is written.
        if (_pos < _parts.Length)
          _stream.WriteAsync(_boundaryHead, 0, _boundaryHead.Length).ContinueWithTCS(_tcs, WriteContent);
        else
          _stream.WriteAsync(_boundaryTail, 0, _boundaryTail.Length).CompleteWithTCS(_tcs);
      }

      void WriteContent()
      {
        _parts[_pos++].WriteToStreamAsync(_stream).ContinueWithTCS(_tcs, Write);
      }
    }
  }
}
