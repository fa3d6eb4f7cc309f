// Stand-in for Photon Voice (Photon.Voice, Photon.Voice.Unity, Photon.Voice.PUN): local voices
// carry their processor chains; StandIn.PushFrames pushes frames through a chain or to a speaker.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice
{
    public interface IProcessor<T> : IDisposable { T[] Process(T[] buf); }

    public class VoiceInfo
    {
        public int SamplingRate { get; set; }
        public int Channels { get; set; }
        public object UserData { get; set; }
    }

    public class FrameOut<T>
    {
        public FrameOut(T[] buf) { Buf = buf; }
        public T[] Buf { get; }
    }

    public class LocalVoice
    {
        public LocalVoice(VoiceInfo info) { Info = info ?? new VoiceInfo(); }
        public VoiceInfo Info { get; }
    }

    public class LocalVoiceFramed<T> : LocalVoice
    {
        public LocalVoiceFramed(VoiceInfo info) : base(info) { }
        List<IProcessor<T>> processors = new List<IProcessor<T>>();
        int preProcessorsCnt;
        object disposeLock = new object();
        public void AddPreProcessor(params IProcessor<T>[] ps) { lock (disposeLock) foreach (var p in ps) processors.Insert(preProcessorsCnt++, p); }
        public void AddPostProcessor(params IProcessor<T>[] ps) { lock (disposeLock) processors.AddRange(ps); }
        internal T[] Push(T[] buf)
        {
            lock (disposeLock)
                foreach (var p in processors.ToArray()) { if (buf == null) break; buf = p.Process(buf); }
            return buf;
        }
    }

    public class LocalVoiceAudioShort : LocalVoiceFramed<short> { public LocalVoiceAudioShort(VoiceInfo info) : base(info) { } }
    public class LocalVoiceAudioFloat : LocalVoiceFramed<float> { public LocalVoiceAudioFloat(VoiceInfo info) : base(info) { } }

    public class RemoteVoiceLink
    {
        public RemoteVoiceLink(int playerId, VoiceInfo info) { PlayerId = playerId; VoiceInfo = info; }
        public int PlayerId { get; }
        public VoiceInfo VoiceInfo { get; }
        public event Action<FrameOut<float>> FloatFrameDecoded;
        public event Action RemoteVoiceRemoved;
        internal void Decode(float[] f) => FloatFrameDecoded?.Invoke(new FrameOut<float>(f));
        internal void Remove() => RemoteVoiceRemoved?.Invoke();
    }
}

namespace Photon.Voice.Unity
{
    // Photon Voice's log output: each voice message goes to Unity's log at its level.
    public class UnityLogger
    {
        public static void Log(LogType mode, UnityEngine.Object context, string level, string line, string format, object[] args)
        {
            var m = level + " " + line + ": " + string.Format(format, args ?? new object[0]);
            if (mode == LogType.Error) Debug.LogError(m, context); else if (mode == LogType.Warning) Debug.LogWarning(m, context); else Debug.Log(m, context);
        }
    }

    public class PhotonVoiceCreatedParams
    {
        public LocalVoice Voice { get; set; }
    }

    public class Recorder : MonoBehaviour
    {
        internal LocalVoice voice;
        public int Restarts { get; private set; }
        /// <summary>
        /// Here a restart only re-creates an existing local voice with the same format and
        /// announces it again; no audio input is opened.
        /// </summary>
        public bool RestartRecording()
        {
            Restarts++;
            if (voice != null) Photon.Pun.StandIn.StartVoice(this, voice is LocalVoiceAudioFloat, voice.Info.SamplingRate, voice.Info.Channels);
            return true;
        }
    }

    public class Speaker : MonoBehaviour
    {
        bool stopped;
        public RemoteVoiceLink RemoteVoice { get; private set; }
        public bool IsLinked => RemoteVoice != null;
        public bool IsPlaying { get; private set; }
        public float Loudness { get; private set; }
        public int Restarts { get; private set; }
        void Link(RemoteVoiceLink stream) { Unlink(); RemoteVoice = stream; stopped = false; stream.FloatFrameDecoded += Play; }
        void Unlink() { if (RemoteVoice != null) RemoteVoice.FloatFrameDecoded -= Play; RemoteVoice = null; IsPlaying = false; }
        void StopPlayback() { IsPlaying = false; stopped = true; }
        public void RestartPlayback() { Restarts++; stopped = false; IsPlaying = IsLinked; }
        void Play(FrameOut<float> f)
        {
            float s = 0; foreach (var x in f.Buf) s += x * x;
            Loudness = stopped || f.Buf.Length == 0 ? 0 : Mathf.Sqrt(s / f.Buf.Length);
            IsPlaying = !stopped;
        }
    }

    public class WebRtcAudioDsp : MonoBehaviour
    {
        /// <summary>
        /// Always true here, where Photon reports whether the platform supports the WebRTC audio
        /// processing.
        /// </summary>
        public bool IsSupported => true;
        public bool AEC { get; set; } = true;
        public bool NoiseSuppression { get; set; } = true;
        public bool AGC { get; set; } = true;
        public bool HighPass { get; set; }
        public bool Bypass { get; set; }
    }

    public class VoiceConnection : MonoBehaviour
    {
        LoadBalancingClient client;
        public LoadBalancingClient Client { get { if (client == null) { client = new LoadBalancingClient(); client.StateChanged += OnVoiceStateChanged; } return client; } }
        public Recorder PrimaryRecorder { get; set; }
        List<RemoteVoiceLink> cachedRemoteVoices = new List<RemoteVoiceLink>();
        internal List<RemoteVoiceLink> Cached => cachedRemoteVoices;
        void LinkSpeaker(Speaker speaker, RemoteVoiceLink remoteVoice)
            => typeof(Speaker).GetMethod("Link", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(speaker, new object[] { remoteVoice });
        protected void OnVoiceStateChanged(ClientState fromState, ClientState toState) { }
        internal void Link(Speaker s, RemoteVoiceLink l) => LinkSpeaker(s, l);
    }
}

namespace Photon.Voice.PUN
{
    using Photon.Voice.Unity;

    public class PunVoiceClient : VoiceConnection
    {
        static PunVoiceClient instance;
        public static PunVoiceClient Instance => instance != null ? instance : (instance = new GameObject("PunVoiceClient").AddComponent<PunVoiceClient>());
    }
}
