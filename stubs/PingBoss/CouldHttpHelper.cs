// Stand-in for the PingBoss remote-config library, written from the program's callers; the
// library itself is not served by any registry here.
using Newtonsoft.Json;

namespace PingBoss
{
    /// <summary>
    /// HTTP helper for the remote-config server: a GET whose JSON reply becomes an object, and a
    /// file download.
    /// </summary>
    public class CouldHttpHelper
    {
        private static readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// GETs url (with body as the query when it is not empty) and reads the JSON reply as T;
        /// a failed request or reply gives default.
        /// </summary>
        public T GetObjectResponse<T>(string url, string body)
        {
            try
            {
                string requestUrl = string.IsNullOrEmpty(body) ? url : url + "?" + body;
                string json = _client.GetStringAsync(requestUrl).GetAwaiter().GetResult();
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Downloads url into desFilePath; false when the request or the write fails.
        /// </summary>
        public bool DownLoadResponse(string desFilePath, string url)
        {
            try
            {
                byte[] data = _client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                File.WriteAllBytes(desFilePath, data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
