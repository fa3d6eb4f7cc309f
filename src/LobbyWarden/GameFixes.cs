/*
 * Patches game methods through Harmony to work around players who leave or rejoin, monsters and
 * items whose target player is gone, remote voices that stop being heard, a local voice object
 * tied to an old connection, noisy log output, and truck item placement when the NoItemSpawnLimit
 * plugin is loaded. Apply must run once with a Harmony instance; most targets go through P, which
 * logs and skips a missing or failing method so the remaining patches still apply. Nearly every
 * patch body catches its own exceptions, so the game method keeps running even if a workaround
 * fails. The voice repair shares static state for the session: _voice per voice chat, _frames per
 * remote stream, and _dropped with _restartAt passed from VoiceStatePost to VoiceUpdatePost. The
 * spawned-items part is separate: Bind creates the setting, KeepSpawned queues objects, and Tick
 * turns each queued item into a purchase once its attributes name it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace LobbyWarden;

internal static class Fixes
{
    /// <summary>
    /// Keys already logged by Once; a key is logged only the first time it is seen.
    /// </summary>
    private static readonly HashSet<string> _logged = new HashSet<string>();
    /// <summary>
    /// Overflow items placed on spots of any size in the current delivery; reset in
    /// TruckPopulatePre.
    /// </summary>
    private static int _anyUsed;
    /// <summary>
    /// Items moved by TruckOverflowPre in the current delivery, reported by TruckPopulatePost.
    /// </summary>
    private static int _placed;

    // Called once per missing thing so the log shows each bug that had to be worked around.
    private static void Once(string key, string line)
    {
        // The count check comes first, so once 300 keys are stored no new key is added and Once
        // logs nothing more; Add returns false for a repeated key, which keeps repeats silent.
        if (_logged.Count < 300 && _logged.Add(key))
        {
            Plugin.Log.LogInfo("[FIX] " + line);
        }
    }

    /// <summary>
    /// Each P call takes the type, the method name, then the prefix and postfix method names in
    /// this class, with null meaning none. The two reflection patches and the truck patches are set
    /// up by hand because their targets are found by type name or belong to another plugin.
    /// </summary>
    internal static void Apply(Harmony h)
    {
        P(h, typeof(PlayerAvatar), "Awake", null, nameof(AvatarAwakePost));
        P(h, typeof(EnemyVision), "Awake", null, nameof(VisionAwakePost));
        P(h, typeof(EnemyOnScreen), "Awake", null, nameof(OnScreenAwakePost));
        // Registers the queried avatar with the on-screen check before GetOnScreen runs, so a
        // player missed at Awake is still added.
        P(h, typeof(EnemyOnScreen), "GetOnScreen", nameof(GetOnScreenPre), null);
        P(h, typeof(EnemyTumbler), "Update", nameof(TumblerPre), null);
        P(h, typeof(EnemyValuableThrower), "StateGetValuable", nameof(ThrowerGetPre), null);
        P(h, typeof(EnemyValuableThrower), "PlayerLookAt", nameof(ThrowerLookPre), null);
        P(h, typeof(ItemReviveItem), "Update", nameof(RevivePre), null);
        // The same prefix is used for both update loops, so whichever runs first clears a target
        // that is gone.
        P(h, typeof(ItemReviveItem), "FixedUpdate", nameof(RevivePre), null);
        P(h, typeof(CosmeticShopMachineAnimator), "TokenLogic", nameof(TokenLogicPre), null);
        // the hand's identity is read on the LateStart coroutine (SteamID + avatar assignment): wait until it is there.
        P(h, typeof(PhysGrabber), "LateStart", null, nameof(GrabberLateStartPost));
        // PlayerAvatar.OverridePupilSizeActivate sends a network RPC; limit it so a burst of triggers
        // does not turn into an RPC storm.
        P(h, typeof(PlayerAvatar), "OverridePupilSizeActivate", nameof(PupilPre), null);
        P(h, typeof(Speaker), "Link", nameof(SpeakerLinkPre), null);
        P(h, typeof(PlayerVoiceChat), "Update", null, nameof(VoiceUpdatePost));
        P(h, typeof(NetworkManager), "Start", nameof(NetworkStartPre), null);
        P(h, typeof(PlayerVoiceChat), "Awake", nameof(VoiceAwakePre), null);
        // The prefix drops a stale local voice object before Start; the postfix remembers which
        // connection the new one was made for.
        P(h, typeof(PlayerVoiceChat), "Start", nameof(VoiceStartPre), nameof(VoiceStartPost));
        P(h, typeof(PlayerAvatar), "Update", nameof(AvatarVoicePre), null);
        // a voice connection drop leaves the microphone stopped.
        // After a drop, once the connection is back, start the mic again (one attempt, ~1 s after it rejoined).
        P(h, typeof(Photon.Voice.Unity.VoiceConnection), "OnVoiceStateChanged", null, nameof(VoiceStatePost));
        // Write every voice log message exactly once through Unity's log.
        try
        {
            // Found by name, so nothing here fails at load time if the voice logger type is
            // absent; then the patch is simply not applied.
            var logger = AccessTools.TypeByName("Photon.Voice.Unity.UnityLogger");
            var log = logger != null ? AccessTools.Method(logger, "Log") : null;
            if (log != null)
            {
                // VoiceLogPre returns false once it has written the message itself, so the
                // logger's own output is skipped.
                h.Patch(log, prefix: new HarmonyMethod(typeof(Fixes), nameof(VoiceLogPre)));
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Patch FAILED: UnityLogger.Log -> " + ex.Message);
        }
        // while a player's mic gain row is hovered, the slider's own pointer logic is skipped and its bar pointer hidden.
        P(h, typeof(MenuSlider), "PointerLogic", nameof(SliderPointerPre), null);
        // drop Unity's repeated warning about setting the velocity of a kinematic body.
        try
        {
            // UnityLogSource is where BepInEx receives Unity's log messages; a prefix returning
            // false stops a message before BepInEx writes it.
            var unityLog = AccessTools.TypeByName("BepInEx.Logging.UnityLogSource");
            var unityLogMessage = unityLog != null ? AccessTools.Method(unityLog, "OnUnityLogMessageReceived") : null;
            if (unityLogMessage != null)
            {
                h.Patch(unityLogMessage, prefix: new HarmonyMethod(typeof(Fixes), nameof(LogNoisePre)));
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Patch FAILED: UnityLogSource -> " + ex.Message);
        }
        // BepInEx re-logs every Debug.Log / Debug.LogWarning with its full Unity stack trace
        // (tens of lines each); errors keep theirs.
        try
        {
            // Only Log and Warning lose stack traces; Error and Exception keep their default, and
            // a failure here is ignored.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
        }
        catch
        {
        }
        // with NoItemSpawnLimit, bought items beyond the truck's spots are stacked on top of spots inside the truck
        try
        {
            // Resolved only when the plugin with this GUID is loaded; otherwise lib is null and
            // neither truck patch is applied.
            var lib = Chainloader.PluginInfos.ContainsKey("HeroHanex.NoItemSpawnLimit")
                ? AccessTools.Method(AccessTools.TypeByName("NoItemSpawnLimit.Patches.PunManagerPatch"), "SpawnItemAtPosition")
                : null;
            // ItemSpawn is a nested type, so the TruckPopulateItemVolumes overload is picked by a
            // List<ItemSpawn> parameter type built at runtime.
            var itemSpawnType = AccessTools.Inner(typeof(PunManager), "ItemSpawn");
            var populate = itemSpawnType != null
                ? AccessTools.Method(typeof(PunManager), nameof(PunManager.TruckPopulateItemVolumes), new[] { typeof(List<>).MakeGenericType(itemSpawnType) })
                : null;
            // Both are required: the prefix fills _spots that the plugin's patched method reads,
            // so applying only one half would do nothing useful.
            if (lib != null && populate != null)
            {
                // must run before NoItemSpawnLimit's own prefix, which takes spawn positions from the volume list
                h.Patch(populate,
                    prefix: new HarmonyMethod(typeof(Fixes), nameof(TruckPopulatePre)) { priority = Priority.High },
                    postfix: new HarmonyMethod(typeof(Fixes), nameof(TruckPopulatePost)));
                // TruckOverflowPre rewrites the position argument of the plugin's
                // SpawnItemAtPosition before that method uses it.
                h.Patch(lib, prefix: new HarmonyMethod(typeof(Fixes), nameof(TruckOverflowPre)));
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Patch FAILED: truck items -> " + ex.Message);
        }
    }

    // the truck's spot list for the current delivery (captured in TruckPopulatePre), plus a cursor over all spots used for the overflow case
    private static readonly List<KeyValuePair<SemiFunc.itemVolume, Vector3>> _spots = new List<KeyValuePair<SemiFunc.itemVolume, Vector3>>();
    /// <summary>
    /// How many overflow items each volume size has taken in the current delivery; it decides both
    /// the spot and the stack layer.
    /// </summary>
    private static readonly Dictionary<SemiFunc.itemVolume, int> _spotUsed = new Dictionary<SemiFunc.itemVolume, int>();

    /// <summary>
    /// Resets all per-delivery state first, then snapshots each item volume's size and world
    /// position. Only the master client records spots; on other clients _spots stays empty and
    /// TruckOverflowPre leaves every position as it is.
    /// </summary>
    private static void TruckPopulatePre()
    {
        try
        {
            _spots.Clear();
            _spotUsed.Clear();
            _anyUsed = 0;
            _placed = 0;
            if (!SemiFunc.IsMasterClient() || ItemManager.instance == null)
            {
                return;
            }
            // Null entries, including destroyed volumes under Unity's equality, are skipped.
            foreach (var volume in ItemManager.instance.itemVolumes)
            {
                if (volume != null)
                {
                    // Key is the volume's size kind, matched against an item's own itemVolume;
                    // Value is where the spot sits in the world.
                    _spots.Add(new KeyValuePair<SemiFunc.itemVolume, Vector3>(volume.itemVolume, volume.transform.position));
                }
            }
        }
        catch
        {
            // leave _spots empty: every overflowing item then keeps its own (outside the truck) position
        }
    }

    private static void TruckPopulatePost()
    {
        // Logs one summary line per delivery, because _placed was reset by the prefix.
        if (_placed > 0)
        {
            Plugin.Log.LogInfo("[FIX] " + _placed + " bought item(s) did not fit the truck's spots: put on top of spots in the truck instead of outside it");
        }
    }

    // items with no free spot left: on top of a spot (cycled over all truck spots), not at the drop point outside
    private static void TruckOverflowPre(Item item, ref Vector3 position)
    {
        try
        {
            // With no recorded spots (not master, or the snapshot failed) the incoming position is
            // kept.
            if (_spots.Count == 0 || item == null)
            {
                return;
            }
            // An item's own volume size picks which spots are its own.
            var volume = item.itemVolume;
            var mine = new List<Vector3>();
            foreach (var kv in _spots)
            {
                if (kv.Key == volume)
                {
                    mine.Add(kv.Value);
                }
            }
            // own spots first; each one is reused upwards (stacks) before the next one gets its turn
            Vector3 spot;
            int extra;
            if (mine.Count > 0)
            {
                // TryGetValue yields 0 for a size not seen yet in this delivery. Spots are used
                // round-robin, one layer at a time: with three matching spots, used 0, 1, 2 go to
                // spots 0, 1, 2 on layer 0, and used 4 goes to spot 1 on layer 1.
                _spotUsed.TryGetValue(volume, out var used);
                _spotUsed[volume] = used + 1;
                spot = mine[used % mine.Count];
                extra = used / mine.Count;
            }
            else
            {
                // no spot of this size: cycle over all spots, again with an upward stack
                spot = _spots[_anyUsed % _spots.Count].Value;
                // The shared counter is read before the increment, so the first item of an
                // unmatched size takes spot 0 on layer 0.
                extra = _anyUsed / _spots.Count;
                _anyUsed++;
            }
            // The item is raised 0.6 units above the spot plus 0.6 per layer: layer 0 is 0.6 up,
            // layer 2 is 1.8 up.
            position = spot + Vector3.up * (0.6f + 0.6f * extra);
            // Counted only after the position was actually rewritten.
            _placed++;
        }
        catch
        {
            // the truck's own rule is the fallback
        }
    }

    /// <summary>
    /// Looks the method up by name with AccessTools.Method, without parameter types, and attaches
    /// the named prefix and postfix from this class. A missing method or a patching exception is
    /// logged as a warning and skipped.
    /// </summary>
    private static void P(Harmony h, Type t, string m, string pre, string post)
    {
        try
        {
            var method = AccessTools.Method(t, m);
            if (method == null)
            {
                Plugin.Log.LogWarning("Patch skipped (method not found): " + t.Name + "." + m);
                return;
            }
            h.Patch(method,
                pre == null ? null : new HarmonyMethod(typeof(Fixes), pre),
                post == null ? null : new HarmonyMethod(typeof(Fixes), post));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Patch FAILED: " + t.Name + "." + m + " -> " + ex.Message);
        }
    }

    // hands every player already in the game to a freshly created monster sight
    private static void RegisterAll(Action<int> added)
    {
        // Calls the callback with each current player's PhotonView ID; a player without a view is
        // skipped, and an exception for one player does not stop the others.
        var director = GameDirector.instance;
        if (director == null || director.PlayerList == null)
        {
            return;
        }
        foreach (var player in director.PlayerList)
        {
            if (player != null && player.photonView != null)
            {
                try
                {
                    added(player.photonView.ViewID);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Runs after EnemyVision.Awake, so a monster created after players joined knows every one of
    /// them.
    /// </summary>
    private static void VisionAwakePost(EnemyVision __instance)
    {
        try
        {
            RegisterAll(__instance.PlayerAdded);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The same registration for the on-screen tracker of a newly made monster.
    /// </summary>
    private static void OnScreenAwakePost(EnemyOnScreen __instance)
    {
        try
        {
            RegisterAll(__instance.PlayerAdded);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Registers the avatar just before the on-screen check for it, covering a player who was never
    /// added at Awake.
    /// </summary>
    private static void GetOnScreenPre(EnemyOnScreen __instance, PlayerAvatar _playerAvatar)
    {
        try
        {
            if (_playerAvatar != null && _playerAvatar.photonView != null)
            {
                __instance.PlayerAdded(_playerAvatar.photonView.ViewID);
            }
        }
        catch
        {
        }
    }

    // a player who joins later is registered with every monster sight that already exists
    private static void AvatarAwakePost(PlayerAvatar __instance)
    {
        try
        {
            // Only avatars already in the director's PlayerList are handled; any other avatar is
            // left alone here, though GetOnScreenPre still registers it with EnemyOnScreen on
            // demand.
            if (__instance == null || __instance.photonView == null || GameDirector.instance == null || !GameDirector.instance.PlayerList.Contains(__instance))
            {
                return;
            }
            var id = __instance.photonView.ViewID;
            var count = 0;
            // Passing true includes inactive objects, so monsters that are currently disabled get
            // the new player too.
            foreach (var vision in UnityEngine.Object.FindObjectsOfType<EnemyVision>(true))
            {
                if (vision != null)
                {
                    try
                    {
                        vision.PlayerAdded(id);
                        count++;
                    }
                    catch
                    {
                    }
                }
            }
            foreach (var onScreen in UnityEngine.Object.FindObjectsOfType<EnemyOnScreen>(true))
            {
                if (onScreen != null)
                {
                    try
                    {
                        onScreen.PlayerAdded(id);
                        count++;
                    }
                    catch
                    {
                    }
                }
            }
            if (count > 0)
            {
                // The key holds the view ID, so each player's registration is logged once at most.
                Once("reg-" + id, "a new player was registered with " + count + " monster sight(s) at once");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Throttles the local avatar's pupil override in multiplayer to one call per 0.1 s of real
    /// time. With calls at 0.00, 0.05 and 0.12 s, the first runs and sets the next allowed time to
    /// 0.10, the second is skipped, and the third runs.
    /// </summary>
    private static bool PupilPre(PlayerAvatar __instance)
    {
        try
        {
            if (__instance == null || !__instance.isLocal || !SemiFunc.IsMultiplayer())
            {
                return true;
            }
            // realtimeSinceStartup ignores time scale, so the limit holds when the game is paused
            // or slowed.
            var now = Time.realtimeSinceStartup;
            if (now < _pupilNext)
            {
                // A skipped call writes NaN into the avatar's overridePupilNetworkTime field
                // before the original is bypassed.
                Game.Set(__instance, "overridePupilNetworkTime", float.NaN);
                return false;
            }
            _pupilNext = now + 0.1f;
        }
        catch
        {
        }
        return true;
    }

    /// <summary>
    /// Earliest real time the next pupil override may run; only the local avatar reaches this
    /// value.
    /// </summary>
    private static float _pupilNext;
    private static PropertyInfo _punVoiceInstance;
    private static bool _punVoiceLooked;

    /// <summary>
    /// Finds PunVoiceClient.Instance by reflection once per session, caching a missing type or
    /// property as null, then reads the property on every call. Any failure returns null.
    /// </summary>
    private static VoiceConnection PunVoice()
    {
        try
        {
            if (!_punVoiceLooked)
            {
                // The flag is set before the lookup, so a lookup that throws is not tried again.
                _punVoiceLooked = true; // one lookup; after that the answer is cached for the whole session
                var t = AccessTools.TypeByName("Photon.Voice.PUN.PunVoiceClient");
                _punVoiceInstance = t != null ? AccessTools.Property(t, "Instance") : null;
            }
            return _punVoiceInstance != null ? _punVoiceInstance.GetValue(null, null) as VoiceConnection : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reflection handles for members that are not public; each may be null, and every caller
    /// checks before invoking.
    /// </summary>
    private static readonly MethodInfo _stopPlayback = AccessTools.Method(typeof(Speaker), "StopPlayback");
    private static readonly MethodInfo _unlink = AccessTools.Method(typeof(Speaker), "Unlink");
    private static readonly MethodInfo _linkSpeaker = AccessTools.Method(typeof(VoiceConnection), "LinkSpeaker");
    private static readonly FieldInfo _cachedRemote = AccessTools.Field(typeof(VoiceConnection), "cachedRemoteVoices");

    // Per voice chat: how long it has seemed stuck, when the next repair may run, and how many voice
    // frames had arrived when it got stuck, so the recovery below can be told apart from a healthy voice.
    private class VoiceState
    {
        /// <summary>
        /// Seconds of game time the remote player has been talking without the speaker playing.
        /// </summary>
        public float Stuck;
        /// <summary>
        /// Unscaled time before which no further repair may run for this chat.
        /// </summary>
        public float NextRepair;
        public PhotonView View;
        public Speaker Speaker;
        public AudioSource Source;
        /// <summary>
        /// Decoded frame count of the linked stream when the stuck period began.
        /// </summary>
        public int FramesAtStart;
    }

    /// <summary>
    /// Keyed by the PlayerVoiceChat's instance ID; entries are created on that chat's first Update.
    /// </summary>
    private static readonly Dictionary<int, VoiceState> _voice = new Dictionary<int, VoiceState>();
    /// <summary>
    /// Frames decoded per remote stream since FrameCount first saw it; an entry is removed when its
    /// stream is removed.
    /// </summary>
    private static readonly Dictionary<RemoteVoiceLink, int> _frames = new Dictionary<RemoteVoiceLink, int>();

    // the cause of the last voice drop; the microphone gets restarted one second after the connection is back.
    private static DisconnectCause _dropped = DisconnectCause.None;
    /// <summary>
    /// Unscaled time at which the microphone restart is due; 0 means no restart is pending.
    /// </summary>
    private static float _restartAt;

    /// <summary>
    /// Stops playback, then unlinks; each step is guarded separately so a failed stop does not
    /// prevent the unlink.
    /// </summary>
    private static void Release(Speaker s)
    {
        try
        {
            if (_stopPlayback != null)
            {
                _stopPlayback.Invoke(s, null);
            }
        }
        catch
        {
        }
        try
        {
            if (_unlink != null)
            {
                _unlink.Invoke(s, null);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prefers the in-game name of the chat's avatar, then the Photon nickname of the view's owner,
    /// then "a player". The Unity bool checks treat destroyed objects as missing.
    /// </summary>
    private static string VoiceName(Component c)
    {
        try
        {
            var chat = c ? c.GetComponent<PlayerVoiceChat>() : null;
            var avatar = chat ? Game.Get<PlayerAvatar>(chat, "playerAvatar") : null;
            if (avatar)
            {
                return SemiFunc.PlayerGetName(avatar);
            }
            var view = c ? c.GetComponent<PhotonView>() : null;
            return view != null && view.Owner != null ? view.Owner.NickName : "a player";
        }
        catch
        {
            return "a player";
        }
    }

    // a speaker that is linked again to a new stream of the same player lets go of the old one first
    private static void SpeakerLinkPre(Speaker __instance, RemoteVoiceLink stream)
    {
        try
        {
            var old = __instance.RemoteVoice;
            // Only a different stream from the same Photon player triggers the release; the first
            // link and a link to another player pass straight through.
            if (old != null && stream != null && old != stream && old.PlayerId == stream.PlayerId)
            {
                Release(__instance);
                Once("relink-" + stream.PlayerId, VoiceName(__instance) + " restarted their voice before the old one ended: playing the new one");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// On the first call for a stream, subscribes to its decoded-frame and removal events, so the
    /// count covers only frames decoded after that; callers use differences between two reads. A
    /// null stream counts as 0.
    /// </summary>
    private static int FrameCount(RemoteVoiceLink link)
    {
        if (link == null)
        {
            return 0;
        }
        if (!_frames.ContainsKey(link))
        {
            _frames[link] = 0;
            link.FloatFrameDecoded += (FrameOut<float> f) =>
            {
                // The removal handler may have dropped the entry already, so a late frame event
                // adds nothing back.
                if (_frames.ContainsKey(link))
                {
                    _frames[link]++;
                }
            };
            // Removing the entry on stream removal keeps the dictionary from growing with ended
            // streams.
            link.RemoteVoiceRemoved += () => _frames.Remove(link);
        }
        return _frames[link];
    }

    // a remote player who talks but is not heard for 4 s gets a repair (at most every 20 s);
    // after a voice drop the local microphone is restarted once the connection is back
    private static void VoiceUpdatePost(PlayerVoiceChat __instance)
    {
        try
        {
            var id = __instance.GetInstanceID();
            if (!_voice.TryGetValue(id, out var state))
            {
                // Past 128 entries the whole table is cleared; states are rebuilt on the next
                // Update of each chat, with their stuck timers and repair delays lost.
                if (_voice.Count > 128)
                {
                    _voice.Clear();
                }
                // Components are fetched once per chat and reused on every later frame.
                state = new VoiceState
                {
                    View = __instance.GetComponent<PhotonView>(),
                    Speaker = __instance.GetComponent<Speaker>(),
                    Source = __instance.GetComponent<AudioSource>()
                };
                _voice[id] = state;
            }
            var view = state.View;
            // Only remote voices are checked, and only while in a room; the local chat skips to
            // the restart step.
            if (view != null && !view.IsMine && PhotonNetwork.InRoom)
            {
                var speaker = state.Speaker;
                if (speaker != null && speaker.isActiveAndEnabled)
                {
                    // A speaker that plays or a muted player resets the timer, so a muted talker
                    // never counts as stuck.
                    if (speaker.IsPlaying || __instance.toggleMute)
                    {
                        state.Stuck = 0f;
                    }
                    else if (__instance.isTalking)
                    {
                        // Stuck at zero marks the start of a new stuck period, when the frame
                        // baseline is taken.
                        if (state.Stuck <= 0f)
                        {
                            state.FramesAtStart = FrameCount(speaker.RemoteVoice);
                        }
                        // Time.deltaTime is scaled game time while NextRepair uses unscaled time.
                        // Example: 4 s of talking with nothing playing triggers a repair; the
                        // timer then restarts, and the next repair can come no sooner than 20 s
                        // later.
                        state.Stuck += Time.deltaTime;
                        var now = Time.unscaledTime;
                        if (state.Stuck >= 4f && now >= state.NextRepair)
                        {
                            // Frames decoded during the stuck period; above zero means audio
                            // reached the client but did not play.
                            var arrived = FrameCount(speaker.RemoteVoice) - state.FramesAtStart;
                            state.Stuck = 0f;
                            state.NextRepair = now + 20f;
                            RepairVoice(__instance, speaker, view, arrived, state.Source);
                        }
                    }
                }
            }
        }
        catch
        {
        }
        try
        {
            // Runs only on the local voice chat's update, once the scheduled time has passed.
            if (_restartAt > 0f && Time.unscaledTime >= _restartAt && __instance == PlayerVoiceChat.instance)
            {
                var cause = _dropped;
                // Both are cleared before the attempt, so each reconnect gets exactly one restart
                // try, whether it works or not.
                _restartAt = 0f;
                _dropped = DisconnectCause.None;
                var voice = PunVoice();
                if (voice != null && voice.Client != null && voice.Client.State == ClientState.Joined && PhotonNetwork.InRoom)
                {
                    // Uses the chat's recorder field first and the voice client's primary recorder
                    // as a fallback.
                    var recorder = Game.Get<Recorder>(__instance, "recorder") ?? voice.PrimaryRecorder;
                    if (recorder != null && recorder.RestartRecording())
                    {
                        Plugin.Log.LogInfo("[FIX] voice chat dropped (" + cause + ") and came back: microphone restarted so the others hear you again");
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries two remedies in order: link the speaker to a newer stream from the same player, or, if
    /// frames arrived on a linked speaker whose audio source is not playing, restart playback. If
    /// neither applies, nothing changes until the 20 s repair delay has passed.
    /// </summary>
    private static void RepairVoice(PlayerVoiceChat chat, Speaker sp, PhotonView view, int arrived, AudioSource src)
    {
        var name = VoiceName(chat);
        var voice = PunVoice();
        var stream = voice != null ? NewestStream(voice, view, sp.RemoteVoice) : null;
        if (stream != null && stream != sp.RemoteVoice)
        {
            if (sp.IsLinked)
            {
                Release(sp);
            }
            if (_linkSpeaker != null)
            {
                // LinkSpeaker is not public, so it is invoked by reflection with the speaker and
                // the new stream.
                _linkSpeaker.Invoke(voice, new object[] { sp, stream });
            }
            Plugin.Log.LogInfo("[FIX] " + name + " was talking but could not be heard: linked their current voice stream");
            return;
        }
        if (arrived > 0 && sp.IsLinked)
        {
            if (src == null || !src.isPlaying)
            {
                sp.RestartPlayback();
                Plugin.Log.LogInfo("[FIX] " + name + "'s voice arrived but did not play: playback restarted");
            }
        }
    }

    // the newest remote stream that belongs to this view and to the same user
    private static RemoteVoiceLink NewestStream(VoiceConnection vc, PhotonView view, RemoteVoiceLink current)
    {
        // Reads the voice connection's cachedRemoteVoices list by reflection; without it no stream
        // is returned.
        var streams = _cachedRemote != null ? _cachedRemote.GetValue(vc) as List<RemoteVoiceLink> : null;
        if (streams == null)
        {
            return null;
        }
        var owner = view.Owner != null ? view.Owner.UserId : null;
        var room = vc.Client != null ? vc.Client.CurrentRoom : null;
        // Walks the list from the end, so the last matching entry is the one returned.
        for (var i = streams.Count - 1; i >= 0; i--)
        {
            var stream = streams[i];
            // A stream belongs to this chat when its UserData equals the view's ID; object.Equals
            // compares the boxed values.
            if (stream != null && object.Equals(stream.VoiceInfo.UserData, view.ViewID))
            {
                var player = room != null ? room.GetPlayer(stream.PlayerId, false) : null;
                var user = player != null ? player.UserId : null;
                // If either user ID is missing, the match falls back to the Photon player ID of
                // the current stream; with no current stream, nothing matches.
                var match = string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(user)
                    ? current != null && current.PlayerId == stream.PlayerId
                    : owner == user;
                if (match)
                {
                    return stream;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Watches only the PunVoiceClient connection. An unexpected disconnect while still in the game
    /// room records the cause; a later Joined state schedules the microphone restart one second
    /// after the rejoin.
    /// </summary>
    private static void VoiceStatePost(VoiceConnection __instance, ClientState toState)
    {
        try
        {
            if (__instance != PunVoice())
            {
                return;
            }
            if (toState == ClientState.Disconnected)
            {
                var cause = __instance.Client != null ? __instance.Client.DisconnectedCause : DisconnectCause.None;
                // Disconnects the client caused itself or due to quitting are not treated as
                // drops, and neither is a drop after leaving the room.
                if (PhotonNetwork.InRoom && cause != DisconnectCause.None && cause != DisconnectCause.DisconnectByClientLogic && cause != DisconnectCause.ApplicationQuit)
                {
                    _dropped = cause;
                    // Clears any pending restart, so the restart waits for the next Joined state.
                    _restartAt = 0f;
                }
            }
            else if (toState == ClientState.Joined && _dropped != DisconnectCause.None)
            {
                _restartAt = Time.unscaledTime + 1f;
            }
        }
        catch
        {
        }
    }

    private static List<PlayerVoiceChat> VoiceChats =>
        RunManager.instance != null ? RunManager.instance.voiceChats : null;

    /// <summary>
    /// Uses the chat's photonView field first and the component as a fallback.
    /// </summary>
    private static PhotonView ViewOf(PlayerVoiceChat c) => Game.Get<PhotonView>(c, "photonView") ?? c.GetComponent<PhotonView>();

    /// <summary>True when this chat's view is not ours, or it was made for a previous connection (another actor number or room).</summary>
    private static bool IsStale(PlayerVoiceChat chat)
    {
        // Outside a room nothing counts as stale, so nothing is dropped.
        if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
        {
            return false;
        }
        var view = ViewOf(chat);
        // Stale means the view is missing, is owned by another actor, or this is the chat recorded
        // by VoiceStartPost while the local actor number or room name has changed since. Example:
        // made as actor 2 in room A, after a rejoin as actor 5 the recorded chat is stale.
        return view == null || view.OwnerActorNr != PhotonNetwork.LocalPlayer.ActorNumber ||
               (chat == _madeFor && (_madeActor != PhotonNetwork.LocalPlayer.ActorNumber || _madeRoom != (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : null)));
    }

    /// <summary>Retires the current voice chat instance when it is stale.</summary>
    private static void DropStale(PlayerVoiceChat keep)
    {
        var current = PlayerVoiceChat.instance;
        if (current == null || current == keep || !IsStale(current))
        {
            return;
        }
        // The singleton and the list entry are cleared before Destroy, since Destroy only takes
        // effect at the end of the frame.
        PlayerVoiceChat.instance = null;
        VoiceChats?.Remove(current);
        // Forgets the recorded chat so the destroyed object is not compared against later.
        _madeFor = null;
        UnityEngine.Object.Destroy(current.gameObject);
        Plugin.Log.LogInfo("[FIX] your voice object from before the rejoin was still loaded (tied to the old connection): thrown away, a fresh one is used");
    }

    private static bool SameView(PlayerVoiceChat a, PlayerVoiceChat b)
    {
        var va = ViewOf(a);
        var vb = ViewOf(b);
        // A view ID of 0 never matches, so two views without an assigned ID are not treated as the
        // same.
        return va != null && vb != null && va.ViewID != 0 && va.ViewID == vb.ViewID;
    }

    private static void NetworkStartPre()
    {
        try
        {
            // Only acts when gameMode equals 1; any other mode leaves the voice object alone.
            if (GameManager.instance != null && GameManager.instance.gameMode == 1)
            {
                DropStale(null);
            }
        }
        catch
        {
        }
    }

    /// <summary>A voice object that shares its view with an older one replaces it: the older copies are taken off the list and out of the instance.</summary>
    private static void VoiceAwakePre(PlayerVoiceChat __instance)
    {
        try
        {
            var list = VoiceChats;
            // Destroyed entries are dropped first so the SameView checks below only see live
            // objects.
            list?.RemoveAll(c => c == null);
            // Counts removed older copies; a missing list gives 0.
            var removed = list?.RemoveAll(c => c != null && c != __instance && SameView(c, __instance)) ?? 0;
            var current = PlayerVoiceChat.instance;
            // The singleton is cleared if it shares the new object's view, so the new copy can
            // take its place.
            if (current != null && current != __instance && SameView(current, __instance))
            {
                PlayerVoiceChat.instance = null;
                removed++;
            }
            if (removed > 0)
            {
                Plugin.Log.LogInfo("[FIX] a voice object arrived twice: the new copy is kept (the game threw both away)");
            }

            var view = __instance.GetComponent<PhotonView>();
            // Only the local player's voice object can retire a stale local instance.
            if (view != null && view.IsMine)
            {
                DropStale(__instance);
            }
        }
        catch
        {
        }
    }

    private static void VoiceStartPre(PlayerVoiceChat __instance)
    {
        try
        {
            // Repeats the stale check at Start, for an instance that was set between Awake and
            // Start.
            var view = ViewOf(__instance);
            if (view != null && view.IsMine)
            {
                DropStale(__instance);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The local voice chat recorded at its Start, with the room name and actor number it was made
    /// for; IsStale compares them with the current connection.
    /// </summary>
    private static PlayerVoiceChat _madeFor;
    private static string _madeRoom;
    private static int _madeActor;

    /// <summary>Remembers the connection (actor number and room) the local voice chat was made for.</summary>
    private static void VoiceStartPost(PlayerVoiceChat __instance)
    {
        try
        {
            // Recorded only when this object became the singleton and a room is joined.
            if (PlayerVoiceChat.instance == __instance && PhotonNetwork.InRoom)
            {
                _madeFor = __instance;
                _madeRoom = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : null;
                _madeActor = PhotonNetwork.LocalPlayer.ActorNumber;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Avatars whose voice object was not found yet; Relink adds at most 64, and the retry in
    /// AvatarVoicePre removes each before trying again.
    /// </summary>
    private static readonly HashSet<PlayerAvatar> _voiceWaiting = new HashSet<PlayerAvatar>();

    /// <summary>Relinks a character whose voice object was destroyed under it; characters still waiting for one are retried every thirty frames.</summary>
    private static void AvatarVoicePre(PlayerAvatar __instance)
    {
        // Unfetched avatars only take the retry path and then return.
        if (!__instance.voiceChatFetched)
        {
            // one frame in thirty retries a player who is still waiting for a voice object
            if (_voiceWaiting.Count > 0 && Time.frameCount % 30 == 0 && _voiceWaiting.Remove(__instance))
            {
                // Destroyed avatars are pruned whenever a retry runs.
                _voiceWaiting.RemoveWhere(a => a == null);
                try
                {
                    Relink(__instance);
                }
                catch
                {
                }
            }
            return;
        }
        var chat = __instance.voiceChat;
        // A reference that is not null by C# but false as a Unity object means the voice object
        // was destroyed while the avatar still points at it.
        if (!ReferenceEquals(chat, null) && !chat)
        {
            try
            {
                Relink(__instance);
            }
            catch
            {
                // a failed try must not leave the player fixed on "already fetched": a later retry reaches the character again
                __instance.voiceChatFetched = false;
            }
        }
    }

    /// <summary>Looks the current voice object up by the character's PUN owner, assigns it to the character and turns its mixer back on.</summary>
    private static void Relink(PlayerAvatar av)
    {
        // Matches by the PUN owner's actor number; 0 means the avatar has no view or owner, and no
        // search is made.
        var avView = av.GetComponent<PhotonView>();
        var actor = avView != null ? avView.OwnerActorNr : 0;
        PlayerVoiceChat chat = null;
        var list = VoiceChats;
        if (list != null && actor != 0)
        {
            // The first voice chat in the list owned by the same actor is used.
            foreach (var c in list)
            {
                var view = c ? ViewOf(c) : null;
                if (view != null && view.OwnerActorNr == actor)
                {
                    chat = c;
                    break;
                }
            }
        }

        if (chat == null)
        {
            av.voiceChatFetched = false; // nothing to link yet: watch this player until the object comes back
            // Past 64 waiting avatars, new ones are not queued, but their fetched flag stays
            // false.
            if (_voiceWaiting.Count < 64)
            {
                _voiceWaiting.Add(av);
            }
            return;
        }

        // The avatar and the chat are linked both ways, with the chat's avatar field set by
        // Game.Set.
        av.voiceChatFetched = true;
        av.voiceChat = chat;
        Game.Set(chat, "playerAvatar", av);

        // the TTS voice keeps its own reference to the same avatar
        try
        {
            // Traverse reads the chat's private TTS fields; the TTS avatar is updated only when
            // TTS was instantiated and its voice exists.
            var t = Traverse.Create(chat);
            if (t.Field("TTSinstantiated").GetValue<bool>() && t.Field("ttsVoice").GetValue<object>() is object tts)
            {
                Traverse.Create(tts).Field("playerAvatar").SetValue(av);
            }
        }
        catch
        {
        }

        // The mixer is switched back on only outside menu levels.
        if (!SemiFunc.MenuLevel())
        {
            chat.ToggleMixer(false, false);
        }
        Plugin.Log.LogInfo("[FIX] " + (avView != null && avView.Owner != null ? avView.Owner.NickName : "a player") + "'s character lost its voice object: linked to the current one");
    }

    /// <summary>Writes a voice log message once through Unity's log, with time, level and source, instead of the logger's own output.</summary>
    private static bool VoiceLogPre(object[] __args)
    {
        // Reads the logger's arguments by position as mode, context, level, line, format and
        // format arguments; with fewer than six the original logger runs unchanged.
        try
        {
            if (__args == null || __args.Length < 6)
            {
                return true;
            }
            var mode = __args[0]?.ToString() ?? "Info";
            var context = __args[1] as UnityEngine.Object;
            var level = __args[2]?.ToString();
            var line = __args[3]?.ToString();
            var fmt = __args[4] as string ?? "";
            var args = __args[5] as object[];
            var message = fmt;
            if (args != null && args.Length > 0)
            {
                try
                {
                    // Formats with the invariant culture; a format string that does not fit its
                    // arguments falls back to the raw format followed by the arguments joined in
                    // brackets.
                    message = string.Format(CultureInfo.InvariantCulture, fmt, args);
                }
                catch (FormatException)
                {
                    message = fmt + " [" + string.Join(", ", Array.ConvertAll(args, a => a != null ? a.ToString() : "null")) + "]";
                }
            }

            // The line is a UTC timestamp in seconds, then mode, level and line in brackets, then
            // the message.
            var text = "[" + DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture) + "] [" + mode + "] [" + level + "] [" + line + "] " + message;
            // The mode's text picks the Unity log call; any mode other than Error or Warning goes
            // to Debug.Log.
            if (mode == "Error")
            {
                UnityEngine.Debug.LogError(text, context);
            }
            else if (mode == "Warning")
            {
                UnityEngine.Debug.LogWarning(text, context);
            }
            else
            {
                UnityEngine.Debug.Log(text, context);
            }
        }
        catch
        {
        }
        // Also reached after the catch, so once the argument check has passed, the original logger
        // output is always skipped.
        return false;
    }

    /// <summary>
    /// Getter of MenuElementHover.isHovering, read by reflection; null if the property is absent.
    /// </summary>
    private static readonly MethodInfo _isHovering = AccessTools.PropertyGetter(typeof(MenuElementHover), "isHovering");

    /// <summary>True when the component is active and its MenuElementHover reports hovering.</summary>
    private static bool Hovered(Component c)
    {
        // Null or inactive components never count as hovered.
        if (c == null || !c.gameObject.activeInHierarchy)
        {
            return false;
        }
        var hover = c.GetComponent<MenuElementHover>();
        try
        {
            // A result that is not a bool, or a failing getter, counts as not hovered.
            return hover != null && _isHovering != null && _isHovering.Invoke(hover, null) is bool on ? on : false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only sliders carrying MenuSliderPlayerMicGain are affected. While the gain element or its
    /// player row is hovered, the slider's pointer logic is skipped and its bar pointer hidden; any
    /// error lets the original run.
    /// </summary>
    private static bool SliderPointerPre(MenuSlider __instance)
    {
        try
        {
            if (__instance.GetComponent<MenuSliderPlayerMicGain>() == null)
            {
                return true;
            }
            // the gain line: the element itself, or the player row that contains it
            var hovered = Hovered(__instance.GetComponentInChildren<MenuElementSliderPlayerMicGainSteam>());
            if (!hovered)
            {
                var box = __instance.GetComponentInParent<MenuPlayerListed>();
                hovered = box != null && Hovered(box.GetComponentInChildren<MenuPlayerListedSteam>());
            }
            if (!hovered)
            {
                return true;
            }
            var pointer = __instance.barPointer;
            if (pointer != null && pointer.gameObject.activeSelf)
            {
                // The pointer is moved far off to the side before it is deactivated.
                pointer.localPosition = new Vector3(-999, pointer.localPosition.y, pointer.localPosition.z);
                pointer.gameObject.SetActive(false);
            }
            // Returning false skips PointerLogic for this frame.
            return false;
        }
        catch
        {
            return true;
        }
    }

    // drops Unity's "Setting ... velocity of a kinematic body is not supported." warnings
    private static bool LogNoisePre(string message, LogType type)
    {
        // Keeps every message except a warning that both starts with "Setting " and ends with the
        // kinematic velocity text; a null message is kept.
        return type != LogType.Warning || message == null ||
               !message.StartsWith("Setting ", StringComparison.Ordinal) ||
               !message.EndsWith("velocity of a kinematic body is not supported.", StringComparison.Ordinal);
    }

    /// <summary>
    /// UpdateState handles for both monsters, invoked by reflection; if one is missing, the state
    /// change is skipped.
    /// </summary>
    private static readonly MethodInfo _tumblerState = AccessTools.Method(typeof(EnemyTumbler), "UpdateState");
    private static readonly MethodInfo _throwerState = AccessTools.Method(typeof(EnemyValuableThrower), "UpdateState");

    /// <summary>
    /// Acts only in the four player-facing states, only on the host, and only when the target or
    /// its vision transform is gone. It then forces the state through UpdateState: a grab becomes
    /// an escape, any of the other three becomes idle.
    /// </summary>
    private static void TumblerPre(EnemyTumbler __instance)
    {
        try
        {
            var state = __instance.currentState;
            if (state != EnemyTumbler.State.PlayerHitHurt && state != EnemyTumbler.State.PlayerNear &&
                state != EnemyTumbler.State.PlayerClose && state != EnemyTumbler.State.PlayerGrab)
            {
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            var target = __instance.targetPlayer;
            // Unity bool checks also treat destroyed objects as missing.
            if (target && target.PlayerVisionTarget && target.PlayerVisionTarget.VisionTransform)
            {
                return;
            }
            var to = state == EnemyTumbler.State.PlayerGrab ? EnemyTumbler.State.PlayerEscape : EnemyTumbler.State.Idle;
            if (_tumblerState != null)
            {
                _tumblerState.Invoke(__instance, new object[] { to });
            }
            Once("tumbler", "a Tumbler's target left the game: it stopped chasing (" + state + " -> " + to + ")");
        }
        catch
        {
        }
    }

    /// <summary>
    /// With a target present the original runs. Without one, the host sends the monster back to
    /// idle, and the original is skipped on every client.
    /// </summary>
    private static bool ThrowerGetPre(EnemyValuableThrower __instance)
    {
        try
        {
            if (Game.Get<PlayerAvatar>(__instance, "playerTarget") != null)
            {
                return true;
            }
            if (_throwerState != null && SemiFunc.IsMasterClientOrSingleplayer())
            {
                _throwerState.Invoke(__instance, new object[] { EnemyValuableThrower.State.Idle });
            }
            Once("thrower", "a Valuable Thrower's target left the game: it went back to idle");
            return false;
        }
        catch
        {
            return true;
        }
    }

    private static bool ThrowerLookPre(EnemyValuableThrower __instance)
    {
        try
        {
            // Skips PlayerLookAt while there is no target; an error lets it run.
            return Game.Get<PlayerAvatar>(__instance, "playerTarget") != null;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Runs before both update loops. While the item has a target whose death head has no physics
    /// body, it clears the target and, on a multiplayer host, sends the target RPC with -1 to every
    /// client.
    /// </summary>
    private static void RevivePre(ItemReviveItem __instance)
    {
        try
        {
            if (__instance == null || !Game.Get<bool>(__instance, "hasTarget"))
            {
                return;
            }
            var target = Game.Get<PlayerAvatar>(__instance, "playerTarget");
            var head = target ? Game.Get<PlayerDeathHead>(target, "playerDeathHead") : null;
            var phys = head != null ? Game.Get<PhysGrabObject>(head, "physGrabObject") : null;
            // A death head with a physics body means the target is still present, so the item
            // keeps it.
            if (phys != null && phys.rb != null)
            {
                return;
            }
            Game.Set(__instance, "playerTarget", null);
            Game.Set(__instance, "hasTarget", false);
            if (SemiFunc.IsMultiplayer() && SemiFunc.IsMasterClientOrSingleplayer()) // RPCs can only be sent by the master client (or singleplayer)
            {
                var view = Game.Get<PhotonView>(__instance, "photonView");
                if (view != null)
                {
                    view.RPC(nameof(ItemReviveItem.UpdatePlayerTargetRPC), RpcTarget.All, -1);
                }
            }
            Once("revive", "a revive item's dead player left the game: it let go and looks for another one");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Skips TokenLogic while the token is in one of the four pedestal states and no player is
    /// interacting; otherwise, or on any error, the original runs.
    /// </summary>
    private static bool TokenLogicPre(CosmeticShopMachineAnimator __instance)
    {
        try
        {
            var machine = __instance != null ? __instance.controller : null;
            if (machine == null)
            {
                return true;
            }
            var state = machine.stateCurrent;
            var onPedestal = state == CosmeticShopMachine.State.TokenMoveDropped || state == CosmeticShopMachine.State.TokenMoveUp ||
                             state == CosmeticShopMachine.State.TokenDropIdle || state == CosmeticShopMachine.State.TokenTipping;
            return !onPedestal || machine.interactingPlayer != null;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Wraps the LateStart coroutine in multiplayer only; in singleplayer, or with no coroutine, it
    /// runs unchanged.
    /// </summary>
    private static void GrabberLateStartPost(PhysGrabber __instance, ref System.Collections.IEnumerator __result)
    {
        // the identity (SteamID + avatar assignment) is read here: wait up to 30 s for it before the original coroutine runs
        if (__result != null && SemiFunc.IsMultiplayer())
        {
            __result = WaitForSteamId(__instance, __result);
        }
    }

    private static System.Collections.IEnumerator WaitForSteamId(PhysGrabber grabber, System.Collections.IEnumerator original)
    {
        // Time.time is scaled, so the 30 s limit stretches if the game runs slower.
        var until = Time.time + 30f;
        while (Time.time < until)
        {
            var avatar = grabber ? grabber.playerAvatar : null;
            // Stops waiting as soon as the avatar returns a non-empty SteamID; after 30 s the
            // original runs anyway.
            if (avatar && !string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(avatar)))
            {
                break;
            }
            // Polls every 0.2 s, so an ID that appears after one second costs about five checks.
            yield return new WaitForSeconds(0.2f);
        }
        // Passes each value the original yields on to Unity, so its own waits behave as they would
        // unwrapped.
        while (original.MoveNext())
        {
            yield return original.Current;
        }
    }

    // ---- "Spawned items stay": an item spawned from the menu counts as bought, so the truck brings it back ----
    internal static ConfigEntry<bool> SpawnedKeep;
    /// <summary>
    /// Spawned objects waiting to be counted as bought; Tick drains them.
    /// </summary>
    private static readonly List<GameObject> _keep = new List<GameObject>();

    internal static void Bind(ConfigFile c)
    {
        // Off by default; KeepSpawned checks the value for each spawn, so a change applies to
        // later spawns.
        SpawnedKeep = c.Bind("Spawning", "ItemsStay", false,
            "Items you spawn count as bought and come back in the next level, like shop items. Host only.");
    }

    internal static void KeepSpawned(GameObject go)
    {
        // Queues only when the setting is on and this client is the host; Tick runs in every case
        // to drain items queued earlier.
        if (go != null && SpawnedKeep != null && SpawnedKeep.Value && Game.IsHost()) _keep.Add(go);
        Tick();
    }

    // An item is counted once its attributes name it, which may be a moment after it is made.
    internal static void Tick()
    {
        // Walks backwards so RemoveAt does not shift entries still to be checked.
        for (int i = _keep.Count - 1; i >= 0; i--)
        {
            var go = _keep[i];
            var ia = go != null ? go.GetComponent<ItemAttributes>() : null;
            // An item whose attributes exist but do not name it yet stays queued for a later Tick.
            if (ia != null && ia.item == null) continue;
            // Removed before the purchase, so an item whose purchase throws is not tried again.
            _keep.RemoveAt(i);
            try
            {
                // Destroyed objects, objects without attributes, or a missing stats manager are
                // dropped without a purchase.
                if (ia == null || StatsManager.instance == null) continue;
                StatsManager.instance.ItemPurchase(ia.item.name);
                Plugin.Log.LogInfo("[SPAWN] '" + ia.item.name + "' counts as bought: it comes back in the next level");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[SPAWN] keep spawned: " + ex.Message); }
        }
    }

    // Called every 5 s. Nothing in this version says what it keeps hidden, so it does nothing.
    internal static void KeepHiddenOn() { }
}
