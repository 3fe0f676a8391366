/*
 * Async helpers that fetch an uploader's response stream and deserialize it into T, one with a
 * JSON data-contract serializer and one with an XML serializer, exposing the result as a Task.
 */
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CloudStorageService
{
  public static class ExternalUploaderExtension
  {
    public static Task<T> GetJsonResponse<T>(this IExternalUploader uploader, DataContractJsonSerializer serializer, CancellationToken cancellationToken)
    {
      return Task<T>.Factory.StartNewTCS(tcs =>
      {
        uploader.GetResponseStreamAsync(cancellationToken).ContinueWithTCS(tcs, stream =>
        {
          // The using block disposes the response stream once it has been read, even when
          // deserialization throws; a payload that does not deserialize to T makes the cast throw
          // InvalidCastException.
          using (var st = stream)
            tcs.TrySetResult((T) serializer.ReadObject(st));
        });
      });
    }

    public static Task<T> GetXMLResponse<T>(this IExternalUploader uploader, XmlSerializer serializer, CancellationToken cancellationToken)
    {
      return Task<T>.Factory.StartNewTCS(tcs =>
      {
        uploader.GetResponseStreamAsync(cancellationToken).ContinueWithTCS(tcs, stream =>
        {
          using (var st = stream)
            tcs.TrySetResult((T) serializer.Deserialize(st));
        });
      });
    }


  }
}
