// Stand-in for Unity's audio (AudioSource, AudioClip, Microphone, AudioSettings): nothing sounds.
// Sources record what they play in StandIn.Played; clips keep their samples (or file bytes).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        internal float[] _data;
        internal byte[] _bytes;
        internal PCMReaderCallback _reader;
        public int samples { get; internal set; }
        public int channels { get; internal set; }
        public int frequency { get; internal set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _reader = pcmreadercallback, _data = new float[Math.Max(0, lengthSamples * channels)] };
        // A file read by UnityWebRequestMultimedia: the bytes are kept, the length is guessed (128 kbit/s, WAV 16 bit).
        internal static AudioClip FromFile(string name, byte[] bytes, AudioType t)
        {
            float sec = t == AudioType.WAV ? bytes.Length / 176400f : bytes.Length / 16000f;
            // Clips made this way hold no decoded samples, so GetData returns false for them,
            // while Unity hands back the decoded audio of a loaded clip.
            return new AudioClip { name = name, _bytes = bytes, channels = 2, frequency = 44100, samples = (int)(sec * 44100), _data = new float[0] };
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            if (_reader != null) { _reader(data); return true; }
            if (_data == null || _data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(offsetSamples * channels + i) % _data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data == null || _data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        bool _on;
        float _at;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        /// <summary>
        /// The end is reckoned from clip.length alone, ignoring pitch, and PlayOneShot never sets
        /// _on. In Unity, pitch changes how long playback lasts and one-shots also count as
        /// playing.
        /// </summary>
        public bool isPlaying => _on && clip != null && (loop || clip._reader != null || Time.unscaledTime < _at + clip.length);
        public void Play() { if (clip == null) return; _on = true; _at = Time.unscaledTime; StandIn.Played.Add((this, clip, volume)); }
        public void Stop() => _on = false;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) StandIn.Played.Add((this, clip, volume * volumeScale)); }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Always 48000 in this stub, while Unity reports the output rate the audio system is
        /// actually running at.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public static class Microphone
    {
        internal static readonly Dictionary<string, (AudioClip Clip, float At)> _rec = new Dictionary<string, (AudioClip, float)>();
        /// <summary>
        /// Always the single name "Microphone" here, unlike Unity, which lists the recording
        /// devices present (possibly none).
        /// </summary>
        public static string[] devices => new[] { "Microphone" };
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            var c = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            _rec[deviceName ?? ""] = (c, Time.unscaledTime);
            return c;
        }
        public static void End(string deviceName) => _rec.Remove(deviceName ?? "");
        public static bool IsRecording(string deviceName) => _rec.ContainsKey(deviceName ?? "");
        // The recording head moves with the stand-in's clock and wraps around the clip.
        public static int GetPosition(string deviceName)
            => _rec.TryGetValue(deviceName ?? "", out var r) ? (int)((Time.unscaledTime - r.At) * r.Clip.frequency) % Math.Max(1, r.Clip.samples) : 0;
    }

    public static partial class StandIn
    {
        // Every Play/PlayOneShot: the source, the clip and the volume it played at.
        public static readonly List<(AudioSource Source, AudioClip Clip, float Volume)> Played = new List<(AudioSource, AudioClip, float)>();
        // Runs OnAudioFilterRead of the enabled behaviours on go over the buffer, as the audio thread would.
        public static void FilterAudio(GameObject go, float[] data, int channels)
        {
            foreach (var b in go.GetComponents<MonoBehaviour>())
                if (b.isActiveAndEnabled) b.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, new object[] { data, channels });
        }
    }
}
