// Stand-in for Unity's audio and web request modules (UnityEngine.AudioModule,
// UnityWebRequestAudioModule); not the real engine. Nothing is heard: one-shots are recorded, and a
// request for an audio file reads the file: a WAV gives a clip of its real length from its header,
// an OGG Vorbis file through NVorbis and an MP3 through NLayer; a file none can read is an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples) => data != null && offsetSamples >= 0 && offsetSamples < samples;
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, volume = 1f, pitch = 1f;
        public bool ignoreListenerPause;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        // What PlayOneShot was asked to play, in order: the host reads it.
        public readonly List<(AudioClip clip, float volume)> OneShots = new List<(AudioClip, float)>();

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) OneShots.Add((clip, volumeScale));
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool streamAudio;
        internal AudioClip clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string url;
        internal AudioType audioType;
        public DownloadHandler downloadHandler { get; internal set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // The request finishes at once: the file is read here.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(url).LocalPath;
            if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else if (downloadHandler is DownloadHandlerAudioClip h)
            {
                h.clip = Decode(path, audioType);
                if (h.clip != null) result = Result.Success;
                else { result = Result.DataProcessingError; error = "Cannot decode the audio in " + path; }
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        // The clip the file holds as the asked type, null when it can't be read as that.
        static AudioClip Decode(string path, AudioType type)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            try
            {
                switch (type)
                {
                    case AudioType.WAV: return Wav(File.ReadAllBytes(path), name);
                    case AudioType.OGGVORBIS:
                        using (var ogg = new NVorbis.VorbisReader(path))
                            return AudioClip.Create(name, (int)ogg.TotalSamples, ogg.Channels, ogg.SampleRate, false);
                    case AudioType.MPEG:
                        using (var mp3 = new NLayer.MpegFile(path))
                            return mp3.SampleRate > 0 && mp3.Channels > 0
                                ? AudioClip.Create(name, (int)Math.Round(mp3.Duration.TotalSeconds * mp3.SampleRate), mp3.Channels, mp3.SampleRate, false)
                                : null;
                }
            }
            catch (Exception) { }
            return null;
        }

        // A RIFF/WAVE file: the format and data chunks give the clip's length; null when it is not one.
        static AudioClip Wav(byte[] b, string name)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int channels = 0, rate = 0, bits = 0, dataBytes = -1;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (size < 0) return null;
                if (id == "fmt " && size >= 16 && p + 24 <= b.Length)
                {
                    channels = BitConverter.ToInt16(b, p + 10);
                    rate = BitConverter.ToInt32(b, p + 12);
                    bits = BitConverter.ToInt16(b, p + 22);
                }
                else if (id == "data") dataBytes = Math.Min(size, b.Length - p - 8);
                p += 8 + size + (size & 1);
            }
            if (channels <= 0 || rate <= 0 || bits <= 0 || dataBytes < 0) return null;
            return AudioClip.Create(name, dataBytes / (channels * bits / 8), channels, rate, false);
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { url = uri, audioType = audioType, downloadHandler = new DownloadHandlerAudioClip() };
    }
}
