using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;

namespace LobbyWarden
{
    /// <summary>
    /// The mods that write on the network are found by what they send.
    /// Every inbound RPC and every message code below 200 that is not the
    /// game's own is recorded, per player, together with the view it was sent
    /// on. "Names" resolves that: the component on the view that has the called
    /// method is looked at; when it comes from the game or from PUN the call is
    /// no mod's, otherwise the answer is the plugin's name or its assembly's.
    /// </summary>
    internal static class NetSeen
    {
        private static readonly Dictionary<int, Dictionary<string, int>> _seen =
            new Dictionary<int, Dictionary<string, int>>();
        private static readonly Dictionary<string, string> _resolved =
            new Dictionary<string, string>();
        private static string _room = "";
        /// <summary>
        /// Message codes the game uses itself are never recorded.
        /// </summary>
        private static readonly HashSet<byte> GameCodes = new HashSet<byte> { 123, 124 };

        internal static void Hook()
        {
            // The handler is added only once, so each message is counted once.
            if (_hooked) return;
            try
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _hooked = true;
            }
            catch { }
        }
        private static bool _hooked;

        private static void OnEvent(EventData ev)
        {
            try
            {
                if (ev == null) return;
                var actor = ev.Sender;
                // Actor numbers of 0 or less are not players, and the local player's own messages
                // are ignored.
                if (actor <= 0 || PhotonNetwork.LocalPlayer != null && actor == PhotonNetwork.LocalPlayer.ActorNumber) return;
                var room = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "";
                // The records are kept per room, so joining another room starts them empty.
                if (room != _room) { _room = room; _seen.Clear(); }

                var code = ev.Code;
                if (code == 200)
                {
                    // an RPC: key 3 is the method name, key 0 the view id
                    var d = ev.CustomData as Hashtable;
                    if (d == null) return;
                    object m;
                    if (!d.TryGetValue((byte)3, out m)
                        || !(m is string)) return;
                    object v;
                    // Without a view id the call is stored with -1, and ResolveRpc then never
                    // caches an answer for it.
                    int view = d.TryGetValue((byte)0, out v) && v is int ? (int)v : -1;
                    Add(actor, "rpc:" + (string)m, view);
                    return;
                }
                if (code >= 200) return;                        // internal Photon traffic
                if (GameCodes.Contains(code)) return;           // the game's own
                Add(actor, "ev:" + code, -1);
            }
            catch { }
        }

        private static void Add(int actor, string what, int view)
        {
            Dictionary<string, int> per;
            if (!_seen.TryGetValue(actor, out per)) { per = new Dictionary<string, int>(); _seen[actor] = per; }
            // Each call name or code is kept once per player, with the view of its first arrival,
            // and only that first one is logged. The cap of 200 per player bounds the table when
            // many distinct names are sent.
            if (per.ContainsKey(what) || per.Count >= 200) return;
            per[what] = view;
            try
            {
                var p = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
                Plugin.Log.LogInfo("[MODS] network: " + (p != null ? p.NickName : "player " + actor)
                    + " sent " + (what.StartsWith("rpc:", StringComparison.Ordinal)
                        ? "a call that is not the game's own: '" + what.Substring(4) + "'"
                        : "a message with code " + what.Substring(3) + " (not the game's own)"));
            }
            catch { }
        }

        /// <summary>What a player has sent that the game never sends: calls that resolve to a mod, and message codes the game does not use - recorded per player.</summary>
        internal static List<string> Names(int actor)
        {
            var r = new List<string>();
            try
            {
                Dictionary<string, int> per;
                if (!_seen.TryGetValue(actor, out per)) return r;
                foreach (var kv in per.ToList())
                {
                    string n;
                    if (kv.Key.StartsWith("rpc:", StringComparison.Ordinal))
                    {
                        n = ResolveRpc(kv.Key.Substring(4), kv.Value);
                        // A null answer means the game's or PUN's own call, which is left out of
                        // the list.
                        if (n == null) continue;
                    }
                    else
                        n = "unknown mod (network message #" + kv.Key.Substring(3) + ")";
                    // Calls that resolve to the same plugin are listed only once.
                    if (!r.Contains(n)) r.Add(n);
                }
                r.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            return r;
        }

        // the component on the call's view that has the called method decides which mod
        // the call belongs to; the game's or PUN's own component means it is no mod's
        private static string ResolveRpc(string method, int viewId)
        {
            var key = method + "@" + viewId;
            string got;
            // An empty cached answer marks a call that belongs to the game itself.
            if (_resolved.TryGetValue(key, out got)) return got.Length == 0 ? null : got;
            string who = "unknown mod (network call '" + method + "')";
            bool cached = false;
            try
            {
                var pv = viewId > 0 ? PhotonView.Find(viewId) : null;
                if (pv != null)
                {
                    // Once the view exists, the answer is cached, even when no component on it has
                    // the method and the answer stays "unknown mod".
                    cached = true;
                    var game = typeof(PlayerAvatar).Assembly;
                    var pun = typeof(PhotonView).Assembly;
                    foreach (var c in pv.GetComponents<MonoBehaviour>())
                    {
                        if (c == null) continue;
                        var t = c.GetType();
                        if (t.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static) == null) continue;
                        var asm = t.Assembly;
                        // The game's assembly is identified through PlayerAvatar, and PUN's
                        // through PhotonView.
                        if (asm == game || asm == pun) { who = ""; break; }   // the game's own call
                        // When no loaded plugin instance comes from the assembly, the assembly's
                        // own name is used.
                        who = PluginOf(asm) ?? asm.GetName().Name;
                        break;
                    }
                }
            }
            catch { }
            // only an answer from an existing view is stored; without the view
            // it may still be found later
            if (cached) _resolved[key] = who;
            return who.Length == 0 ? null : who;
        }

        // which loaded plugin (and so which mod) a given assembly is
        private static string PluginOf(Assembly asm)
        {
            try
            {
                foreach (var pi in Chainloader.PluginInfos.Values)
                {
                    if (pi == null || pi.Instance == null) continue;
                    // The first plugin from the assembly decides. A plugin without metadata gives
                    // null, so the assembly name is used instead.
                    if (pi.Instance.GetType().Assembly == asm) return pi.Metadata != null ? pi.Metadata.Name : null;
                }
            }
            catch { }
            return null;
        }
    }
}
