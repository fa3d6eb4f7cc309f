/*
 * Load starts LoadRoutine on a host MonoBehaviour, which finds the sound file beside the mod
 * assembly, reads it through UnityWebRequest and stores the decoded clip in _clip. Play uses that
 * clip and does nothing until a load has finished, so Load must run and succeed before any sound
 * is heard. Play builds its AudioSource on first use and reuses it afterward.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace LobbyWarden
{
    // Plays the join notification sound: LobbyWarden_join.mp3, expected in the mod's own folder (next to its
    // DLL).
    internal static class JoinSound
    {
        private const string FileName = "LobbyWarden_join.mp3";

        private static AudioClip _clip;   // null until the sound has loaded
        private static AudioSource _src;  // persists across scene loads
        private static bool _loading;

        internal static void Load(MonoBehaviour host)
        {
            try
            {
                // Repeat calls while a load is running or after a clip exists start no second
                // coroutine.
                if (_loading || _clip != null || host == null) return;
                _loading = true;
                host.StartCoroutine(LoadRoutine());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[JOINSOUND] " + ex.Message);
            }
        }

        private static IEnumerator LoadRoutine()
        {
            string path = "";
            // Any exception here leaves path empty, which the next check treats the same as a
            // missing file.
            try { path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", FileName); } catch { }
            if (path.Length == 0 || !File.Exists(path))
            {
                Plugin.Log.LogWarning("[JOINSOUND] " + FileName + " not found next to the mod's DLL (" + path + "): no join sound");
                yield break;
            }
            // UnityWebRequest needs a URI, so the local path becomes a file URI; the using block
            // disposes the request once the clip has been taken from it.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("[JOINSOUND] could not read " + FileName + ": " + req.error);
                    yield break;
                }
                AudioClip clip = null;
                try { clip = DownloadHandlerAudioClip.GetContent(req); }
                catch (Exception ex) { Plugin.Log.LogWarning("[JOINSOUND] " + FileName + ": " + ex.Message); }
                if (clip == null) { Plugin.Log.LogWarning("[JOINSOUND] " + FileName + " gave no audio"); yield break; }
                clip.name = "Lobby Warden join sound";
                _clip = clip;
                Plugin.Log.LogInfo("[JOINSOUND] join sound loaded (" + clip.length.ToString("0.0") + " s)");
            }
        }

        internal static void Play(bool test = false)
        {
            try
            {
                // A test play skips the on/off setting but still honours the volume; a missing
                // setting counts as on.
                if (!test && Cfg.JoinSoundOn != null && !Cfg.JoinSoundOn.Value) return;
                // Clamped to 0..1, so a setting of 1.5 plays at 1.0; volumes of 0.001 or less skip
                // playback.
                float volume = Cfg.JoinSoundVolume != null ? Mathf.Clamp01(Cfg.JoinSoundVolume.Value) : 0.8f;
                if (volume <= 0.001f) return;
                if (_clip == null)
                {
                    Plugin.Log.LogInfo("[JOINSOUND] no sound loaded (" + FileName + " missing or still loading)");
                    return;
                }
                if (_src == null)
                {
                    var go = new GameObject("Lobby Warden join sound");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _src = go.AddComponent<AudioSource>();
                    _src.playOnAwake = false;
                    // A spatialBlend of 0 plays the sound as 2D, equally loud wherever the
                    // listener is; ignoring listener pause keeps it audible while game audio is
                    // paused.
                    _src.spatialBlend = 0f;
                    _src.ignoreListenerPause = true;
                    _src.bypassEffects = true;
                    _src.bypassListenerEffects = true;
                    _src.bypassReverbZones = true;
                }
                // PlayOneShot lets joins that come close together overlap rather than cut each
                // other off.
                _src.PlayOneShot(_clip, volume);
                Plugin.Log.LogInfo("[JOINSOUND] played at volume " + volume.ToString("0.00"));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[JOINSOUND] play: " + ex.Message);
            }
        }
    }
}
