// Stand-in for UnityEngine.WWW: reads a file:// URL at once; any other URL is a real HTTP GET through .NET's
// HttpClient, done while the caller's coroutine waits (isDone).  An outside address goes to the local-services
// address (`localServices`, set by the start), its path and query kept, so no request leaves this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        /* the base URL that replaces every outside address, e.g. http://127.0.0.1:9004 */
        public static string localServices;
        static readonly HttpClient http = new HttpClient();

        byte[] m_bytes = new byte[0];
        readonly Task m_get;

        public WWW(string url) : this(url, null, null) { }
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            responseHeaders = new Dictionary<string, string>();
            if (url != null && url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) && postData == null)
            {
                try
                {
                    string path = Uri.UnescapeDataString(new Uri(url).LocalPath);
                    m_bytes = File.ReadAllBytes(path);
                }
                catch (Exception e) { error = e.Message; }
            }
            else if (url != null && postData == null)
                m_get = Get(url);
            else
                error = "Cannot connect to destination host";
        }

        async Task Get(string url)
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsLoopback)
                    uri = new Uri(localServices.TrimEnd('/') + uri.PathAndQuery);
                using (var response = await http.GetAsync(uri))
                {
                    m_bytes = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode)
                        error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e) { error = e.Message; }
        }

        public string url { get; }
        public string error { get; private set; }
        public bool isDone { get { return m_get == null || m_get.IsCompleted; } }
        public Dictionary<string, string> responseHeaders { get; }
        public byte[] bytes { get { return (byte[])m_bytes.Clone(); } }
        public string text { get { return Encoding.UTF8.GetString(m_bytes); } }
        public override bool keepWaiting { get { return !isDone; } }
        public void Dispose() { }

        public static string EscapeURL(string s) { return EscapeURL(s, Encoding.UTF8); }
        public static string EscapeURL(string s, Encoding e) { return s == null ? null : WebUtility.UrlEncode(s); }
    }
}
