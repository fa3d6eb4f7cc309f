// Stand-in for UnityEngine.Networking: a request reads a file:// URI at once (an absent file or any
// other URI gives ConnectionError); audio requests turn the file into an AudioClip.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone => result != Result.InProgress;
        public UnityWebRequest(string url) { this.url = url; }
        /// <summary>
        /// Only file URIs are read, synchronously, before the operation is returned, so isDone is
        /// already true; any other scheme gives ConnectionError, unlike Unity, which fetches
        /// http(s) asynchronously.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var u = new Uri(url);
                if (!u.IsFile) throw new IOException("Cannot connect to destination host");
                var path = u.LocalPath;
                downloadHandler?.Receive(File.ReadAllBytes(path), path);
                result = Result.Success;
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }
        /// <summary>
        /// Empty here, unlike Unity, where Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        internal virtual void Receive(byte[] bytes, string path) => data = bytes;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType _type;
        public AudioClip audioClip { get; private set; }
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { _type = audioType; }
        internal override void Receive(byte[] bytes, string path)
        {
            base.Receive(bytes, path);
            audioClip = AudioClip.FromFile(Path.GetFileNameWithoutExtension(path), bytes, _type);
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www?.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
