// Stand-in for the Unity engine's video player, web requests for local audio files, and
// JsonUtility. It reads the files' headers (MP4 duration, Ogg signature) and decodes no media.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using StandIn;

namespace UnityEngine
{
    /// <summary>ToJson and FromJson of public fields, handed on to Newtonsoft.Json.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft.Json with the default contract resolver also writes and reads public
        /// properties and dictionaries, unlike Unity's JsonUtility, which handles only serializable
        /// fields, so JSON made here can hold members that Unity would not write.
        /// </summary>
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver(),
            FloatFormatHandling = FloatFormatHandling.DefaultValue
        };
        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }
        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json, settings); }
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; }
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public Camera targetCamera { get; set; }
        public bool isLooping { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        /// <summary>The clip's length in seconds, read from the MP4 file's movie header.</summary>
        public double length { get; private set; }

        private int preparedOnFrame = -1;
        private bool playWhenPrepared;
        private float playedFor;
        private string error;

        /// <summary>Completes on a later frame when the URL names a file, and raises prepareCompleted; a file
        /// with no movie header can't be decoded, and raises errorReceived instead.</summary>
        public void Prepare()
        {
            if (isPrepared || preparedOnFrame >= 0) return;
            if (!File.Exists(url))
            {
                Debug.LogError("VideoPlayer cannot play url : " + url);
                return;
            }
            // No video is decoded: only the MP4 movie header is read to get a length, unlike
            // Unity, which decodes the clip and renders frames.
            length = Mp4Duration(File.ReadAllBytes(url));
            error = length > 0 ? null : "Can't decode the video at " + url;
            preparedOnFrame = Time.frameCount + 1;
        }

        public void Play()
        {
            if (!isPrepared) { playWhenPrepared = true; Prepare(); return; }
            isPlaying = true;
            playedFor = 0f;
        }

        public void Stop() { isPlaying = false; playWhenPrepared = false; }

        private void Update()
        {
            if (!isPrepared && preparedOnFrame >= 0 && Time.frameCount >= preparedOnFrame)
            {
                if (error != null)
                {
                    preparedOnFrame = -1;
                    Debug.LogError("VideoPlayer " + error);
                    errorReceived?.Invoke(this, error);
                    return;
                }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (playWhenPrepared) Play();
                return;
            }
            if (!isPlaying) return;
            playedFor += Time.unscaledDeltaTime;
            if (playedFor + 1e-4f < length) return;
            if (isLooping) playedFor = 0f;
            else isPlaying = false;
            loopPointReached?.Invoke(this);
        }

        /// <summary>Duration over time scale of the 'mvhd' box inside 'moov'; 0 when there is none.</summary>
        internal static double Mp4Duration(byte[] data)
        {
            long end = data.Length;
            for (long pos = 0; pos + 8 <= end;)
            {
                long size = BigEndian(data, pos, 4);
                string type = Encoding.ASCII.GetString(data, (int)pos + 4, 4);
                long header = 8;
                if (size == 1) { size = BigEndian(data, pos + 8, 8); header = 16; }
                else if (size == 0) size = end - pos;
                if (size < header) return 0;
                if (type == "moov") { end = pos + size; pos += header; continue; }
                if (type == "mvhd")
                {
                    long body = pos + header;
                    bool v1 = data[body] == 1;
                    long timescale = BigEndian(data, body + (v1 ? 20 : 12), 4);
                    long duration = BigEndian(data, body + (v1 ? 24 : 16), v1 ? 8 : 4);
                    return timescale > 0 ? (double)duration / timescale : 0;
                }
                pos += size;
            }
            return 0;
        }

        private static long BigEndian(byte[] data, long at, int count)
        {
            long v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | data[at + i];
            return v;
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal string name;
        /// <summary>A clip for Ogg data ("OggS" pages); null for anything else.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            var d = www.downloadHandler.data;
            if (d == null || d.Length < 4 || Encoding.ASCII.GetString(d, 0, 4) != "OggS") return null;
            return new AudioClip { name = ((DownloadHandlerAudioClip)www.downloadHandler).name };
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public string url { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; private set; }

        internal UnityWebRequest(string url, DownloadHandler handler) { this.url = url; downloadHandler = handler; }

        /// <summary>Reads a file:// URL; the operation is done on the next frame.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            int due = Time.frameCount + 1;
            Action work = null;
            work = () =>
            {
                if (Time.frameCount < due) return;
                Engine.frameStartWork.Remove(work);
                // Only local files are read: a web URL is taken as a file path and fails, unlike
                // Unity, which fetches it over the network.
                string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
                if (File.Exists(path)) downloadHandler.data = File.ReadAllBytes(path);
                else error = "Cannot connect to destination host";
                op.isDone = true;
            };
            Engine.frameStartWork.Add(work);
            return op;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            // audioType is ignored, and GetContent only checks for the Ogg signature and decodes
            // no samples, unlike Unity, which decodes the data by the given audio type.
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip { name = Path.GetFileNameWithoutExtension(uri) });
        }
    }
}
