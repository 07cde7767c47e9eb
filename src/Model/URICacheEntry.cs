/*
 * These are data holders for a URI cache. URICacheEntry pairs a URI with its cache file name and
 * last-used time. URICacheRequestState carries one HTTP download: request, response, stream,
 * callbacks, extension and credentials.
 */
using System.IO;
using System.Net;

namespace Freda_Maui.Model
{
    public class URICacheEntry
    {
        public string uri;
        public string cacheFileName;
        public long lastUsedTime;

        public URICacheEntry()
        {

        }
    }

    public class URICacheRequestState
    {
        public string uriString;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamResponse;
        public URICache.UriCacheCallback callback;
        public string extension;
        public string userName;
        public string password;
        public URICache.UriCacheProgressCallback progressCallback;

        /// <summary>
        /// userName, password and response keep their default null.
        /// </summary>
        public URICacheRequestState()
        {
            uriString = "";
            request = null;
            streamResponse = null;
            callback = null;
            extension = null;
            progressCallback = null;
        }
    }
}
