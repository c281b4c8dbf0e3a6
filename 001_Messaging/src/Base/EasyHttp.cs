using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Base
{
    /// <summary>
    /// Small HTTP calls on one shared HttpClient. A failed connection or a timeout does not throw:
    /// it gives a StatusCode of 0.
    /// </summary>
    public static class EasyHttp
    {
        public enum HttpMethod
        {
            GET,
            POST
        }

        public class Params
        {
            public string Url;
            public Dictionary<string, string> UrlQueryString;
            public HttpContent Content;
            public TimeSpan TimeOut = TimeSpan.FromSeconds(100);
            public string UserAgent;
            public bool Trace;
        }

        public class Response : IDisposable
        {
            private HttpResponseMessage _rsp;

            internal Response(HttpResponseMessage rsp)
            {
                _rsp = rsp;
            }

            public int StatusCode
            {
                get { return _rsp == null ? 0 : (int)_rsp.StatusCode; }
            }

            public async Task<JDictionary> GetJDictionaryAsync()
            {
                return (JDictionary)JSON.JsonDecode(await _rsp.Content.ReadAsStringAsync());
            }

            public void Dispose()
            {
                if (_rsp != null)
                    _rsp.Dispose();
            }
        }

        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public static Task<Response> GetAsync(Params p)
        {
            return QueryAsync(HttpMethod.GET, p);
        }

        public static async Task<Response> QueryAsync(HttpMethod method, Params p)
        {
            string url = p.Url;
            if (p.UrlQueryString != null && p.UrlQueryString.Count > 0)
                url += (url.Contains("?") ? "&" : "?") + String.Join("&", p.UrlQueryString.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            var req = new HttpRequestMessage(method == HttpMethod.POST ? System.Net.Http.HttpMethod.Post : System.Net.Http.HttpMethod.Get, url);
            req.Content = p.Content;
            if (p.UserAgent != null)
                req.Headers.TryAddWithoutValidation("User-Agent", p.UserAgent);
            if (p.Trace)
                Log.WriteTrace("[http] {0} {1}", method, url);
            try
            {
                using (var cts = new CancellationTokenSource(p.TimeOut))
                {
                    var rsp = await _client.SendAsync(req, cts.Token);
                    if (p.Trace)
                        Log.WriteTrace("[http] {0} {1}: {2}", method, url, (int)rsp.StatusCode);
                    return new Response(rsp);
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException)
            {
                Log.WriteWarning(String.Format("[http] {0} {1} failed: {2}", method, url, e.Message));
                return new Response(null);
            }
        }

        public static HttpContent ContentFromStream(Stream stream, string contentType)
        {
            var content = new StreamContent(stream);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            return content;
        }
    }
}
