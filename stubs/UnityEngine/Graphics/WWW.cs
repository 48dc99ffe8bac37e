// Stand-in for UnityEngine.WWW: a plain wrapper that reads a file:// URL (done at once); any other URL fails with an
// error, since this stand-in makes no network access.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly byte[] m_bytes;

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
            else
                error = "Cannot connect to destination host";
            if (m_bytes == null) m_bytes = new byte[0];
        }

        public string url { get; }
        public string error { get; }
        public bool isDone { get { return true; } }
        public Dictionary<string, string> responseHeaders { get; }
        public byte[] bytes { get { return (byte[])m_bytes.Clone(); } }
        public string text { get { return Encoding.UTF8.GetString(m_bytes); } }
        public override bool keepWaiting { get { return !isDone; } }
        public void Dispose() { }

        public static string EscapeURL(string s) { return EscapeURL(s, Encoding.UTF8); }
        public static string EscapeURL(string s, Encoding e) { return s == null ? null : WebUtility.UrlEncode(s); }
    }
}
