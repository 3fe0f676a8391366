using System.Net;
using System.Threading.Tasks;

namespace CloudStorageService
{
    public static class PortableExtension
    {
        /// <summary>
        /// A non-2xx answer faults the task with the WebException that carries the response.
        /// </summary>
        public static async Task<HttpWebResponse> GetResponseAsync(HttpWebRequest req)
        {
            return (HttpWebResponse)await req.GetResponseAsync();
        }
    }
}
