// Stand-in driver for Photon (not part of Photon): tests and the host example join the local room,
// add remote players, deliver their events and RPCs, read what was sent, and push voice frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    public static class StandIn
    {
        public static readonly List<(PhotonView View, string Method, RpcTarget Target, Player To, object[] Args)> Rpcs = new List<(PhotonView, string, RpcTarget, Player, object[])>();
        public static readonly List<(PhotonView View, string Method, RpcTarget Target, Player To, object[] Args)> Buffered = new List<(PhotonView, string, RpcTarget, Player, object[])>();
        public static readonly List<(byte Code, object Content, RaiseEventOptions Options)> Events = new List<(byte, object, RaiseEventOptions)>();
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static void Reset()
        {
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer = new Player("Host", 1);
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.IsMessageQueueRunning = true;
            Rpcs.Clear(); Buffered.Clear(); Events.Clear(); Prefabs.Clear();
            foreach (var id in PhotonView.views.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList()) PhotonView.views.Remove(id);
        }

        public static Player Join(string room = "room", bool master = true, string nick = "Host")
        {
            var r = new Room(room) { MaxPlayers = 6 };
            PhotonNetwork.LocalPlayer = new Player(nick, master ? 1 : 2);
            if (!master) r.Players[1] = new Player("Master", 1);
            r.Players[PhotonNetwork.LocalPlayer.ActorNumber] = PhotonNetwork.LocalPlayer;
            r.MasterClientId = 1;
            PhotonNetwork.CurrentRoom = r;
            PhotonNetwork.Fire<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            return PhotonNetwork.LocalPlayer;
        }

        public static void Leave()
        {
            if (PhotonNetwork.CurrentRoom == null) return;
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.Fire<IMatchmakingCallbacks>(t => t.OnLeftRoom());
        }

        public static Player AddPlayer(string nick, Hashtable props = null)
        {
            var r = PhotonNetwork.CurrentRoom ?? throw new InvalidOperationException("Join a room first");
            var p = new Player(nick, r.Players.Keys.Max() + 1);
            if (props != null) foreach (var kv in props) p.CustomProperties[kv.Key] = kv.Value;
            r.Players[p.ActorNumber] = p;
            PhotonNetwork.Fire<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(p));
            return p;
        }

        public static void RemovePlayer(Player p)
        {
            var r = PhotonNetwork.CurrentRoom;
            if (r == null || p == null || !r.Players.Remove(p.ActorNumber)) return;
            if (p.IsLocal) { r.Players[p.ActorNumber] = p; Leave(); return; }
            bool wasMaster = r.MasterClientId == p.ActorNumber;
            if (wasMaster) r.MasterClientId = r.Players.Keys.Min();
            PhotonNetwork.Fire<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(p));
            if (wasMaster) PhotonNetwork.Fire<IInRoomCallbacks>(t => t.OnMasterClientSwitched(PhotonNetwork.MasterClient));
        }

        public static void SwitchMaster(Player p)
        {
            PhotonNetwork.CurrentRoom.MasterClientId = p.ActorNumber;
            PhotonNetwork.Fire<IInRoomCallbacks>(t => t.OnMasterClientSwitched(p));
        }

        public static void Event(Player from, byte code, object content) => PhotonNetwork.Deliver(from, code, content);

        public static bool Rpc(PhotonView view, string method, Player from, params object[] args) => Invoke(view, method, from, args ?? new object[0]);

        internal static bool Invoke(PhotonView view, string method, Player from, object[] args)
        {
            bool found = false;
            args = args ?? new object[0];
            foreach (var c in view.GetComponents<MonoBehaviour>())
            {
                if (c == null) continue;
                for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // Matches a method by name and by argument count alone, allowing one extra
                    // trailing PhotonMessageInfo parameter, and takes the first such method found
                    // while walking from the most derived class toward MonoBehaviour; argument
                    // types are not compared here, whereas PUN also checks them against the
                    // parameters.
                    var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == method && Fits(x.GetParameters(), args));
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    var a = ps.Length == args.Length ? args : args.Concat(new object[] { new PhotonMessageInfo(from, PhotonNetwork.ServerTimestamp, view) }).ToArray();
                    // An exception thrown by the RPC body is printed and swallowed here rather
                    // than passed on, and the method still counts as found.
                    try { m.Invoke(m.IsStatic ? null : c, a); }
                    catch (Exception e) { Console.WriteLine("[Photon] RPC " + method + " threw: " + (e.InnerException ?? e)); }
                    found = true;
                    break;
                }
            }
            // Each component on the view is searched and the first match on each is invoked, so
            // the same method name can run on several components.
            if (!found) Console.WriteLine("[Photon] RPC method '" + method + "' not found on view " + view.ViewID);
            return found;
        }

        internal static bool CanSend(string what)
        {
            if (PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return true;
            Console.WriteLine("[Photon] not in a room: " + what + " not sent");
            return false;
        }

        static bool Fits(ParameterInfo[] ps, object[] args)
            => ps.Length == args.Length || ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);

        // Voice: a local voice on a recorder (announced to its GameObject's PhotonVoiceCreated), frames
        // pushed through a voice's processor chain, and remote voices played by a speaker.
        public static LocalVoice StartVoice(Recorder rec, bool floats = true, int rate = 48000, int channels = 1)
        {
            var info = new VoiceInfo { SamplingRate = rate, Channels = channels };
            rec.voice = floats ? (LocalVoice)new LocalVoiceAudioFloat(info) : new LocalVoiceAudioShort(info);
            var pars = new PhotonVoiceCreatedParams { Voice = rec.voice };
            foreach (var c in rec.GetComponents<MonoBehaviour>())
                c?.GetType().GetMethod("PhotonVoiceCreated", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, new object[] { pars });
            return rec.voice;
        }

        public static RemoteVoiceLink AddRemoteVoice(Speaker speaker, Player from, object userData = null)
        {
            var link = new RemoteVoiceLink(from.ActorNumber, new VoiceInfo { SamplingRate = 48000, Channels = 1, UserData = userData ?? speaker.GetComponent<PhotonView>()?.ViewID });
            PunVoiceClient.Instance.Cached.Add(link);
            PunVoiceClient.Instance.Link(speaker, link);
            return link;
        }

        public static void RemoveRemoteVoice(RemoteVoiceLink link) { PunVoiceClient.Instance.Cached.Remove(link); link.Remove(); }

        public static float[] PushFrames(object target, float[] frame)
        {
            switch (target)
            {
                case Recorder r: return r.voice == null ? null : PushFrames(r.voice, frame);
                case LocalVoiceFramed<float> f: return f.Push((float[])frame.Clone());
                case LocalVoiceFramed<short> s:
                    var o = s.Push(frame.Select(x => (short)Mathf.Clamp(x * 32767f, -32768f, 32767f)).ToArray());
                    return o?.Select(x => x / 32767f).ToArray();
                case Speaker sp: if (sp.RemoteVoice != null) sp.RemoteVoice.Decode(frame); return frame;
                case RemoteVoiceLink l: l.Decode(frame); return frame;
            }
            throw new ArgumentException("PushFrames: not a voice, recorder or speaker: " + target);
        }
    }
}
