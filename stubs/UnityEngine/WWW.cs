// Stand-in for the Unity engine (not a rebuild): WWW over System.Net.Http; WWW_SERVER replaces scheme and host of every URL, without it requests fail "offline"
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) { m_Fields.Add(new KeyValuePair<string, string>(fieldName, value)); }
        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }
    }

    public class WWW
    {
        static readonly HttpClient s_Http = new HttpClient();
        readonly Task m_Task;
        byte[] m_Bytes = new byte[0];
        string m_Error;

        public WWW(string url) : this(url, null) { }
        public WWW(string url, WWWForm form)
        {
            string server = Environment.GetEnvironmentVariable("WWW_SERVER");
            if (url.StartsWith("file://"))
            {
                try { m_Bytes = File.ReadAllBytes(url.Substring(7)); } catch (Exception e) { m_Error = e.Message; }
            }
            else if (string.IsNullOrEmpty(server)) m_Error = "offline";
            else
            {
                HttpRequestMessage req = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, server.TrimEnd('/') + new Uri(url).PathAndQuery);
                if (form != null) req.Content = new FormUrlEncodedContent(form.m_Fields);
                m_Task = Send(req);
            }
        }

        async Task Send(HttpRequestMessage req)
        {
            try
            {
                HttpResponseMessage r = await s_Http.SendAsync(req);
                m_Bytes = await r.Content.ReadAsByteArrayAsync();
                if (!r.IsSuccessStatusCode) m_Error = (int)r.StatusCode + " " + r.ReasonPhrase;
            }
            catch (Exception e) { m_Error = e.Message; }
        }

        public bool isDone { get { return m_Task == null || m_Task.IsCompleted; } }
        public string error { get { return isDone ? m_Error : null; } }
        public byte[] bytes { get { return isDone ? m_Bytes : new byte[0]; } }
        public string text { get { return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); } }
        /// <summary>
        /// This stub ignores threeD, and its clip has only a length read from the WAV header,
        /// whereas Unity builds a playable clip.
        /// </summary>
        public AudioClip GetAudioClip(bool threeD) { return AudioClip.FromWav(bytes, ""); }
    }
}
