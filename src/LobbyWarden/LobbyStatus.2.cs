/*
 * Keeps an on-screen status box for the current Photon room up to date. Tick does work at most
 * every 0.4 s: it reads the room's open state and player counts, compares the player list with the
 * previous poll to raise join and leave notices, and tracks who is still loading in. Apply patches
 * the PhotonNetwork room-creating methods so that TagOnCreate prefixes the server_name room
 * property. TagName, run from Tick about every 3 s and only by the master client, keeps that
 * prefix in line with the config. Draw must run during OnGUI repaints, and it rebuilds its rows
 * through Build from ServerName, Visibility and the shared static notice list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Presence + live status. On every tick we derive OPEN/CLOSED from Room.IsOpen and
    /// player count from Room.PlayerCount.
    /// IsOpen and PlayerCount are room *properties*, so a client may read them directly.
    /// </summary>
    internal static class LobbyStatus
    {
        /// <summary>
        /// Green marks joins and a lobby that is open with room to spare; Red marks leaves and a
        /// lobby that is closed or full.
        /// </summary>
        private static readonly Color White = new Color(1f, 1f, 1f);
        private static readonly Color Green = new Color(0.35f, 0.95f, 0.45f);
        private static readonly Color Red = new Color(1f, 0.30f, 0.30f);

        /// <summary>
        /// ActorNumber to display name as of the last poll, compared with the fresh list to find
        /// who joined and who left.
        /// </summary>
        private static readonly Dictionary<int, string> _known = new Dictionary<int, string>();
        /// <summary>
        /// Time each actor was seen joining; an entry drops out once the player shows up in game,
        /// leaves, or 60 s pass.
        /// </summary>
        private static readonly Dictionary<int, float> _since = new Dictionary<int, float>();
        /// <summary>
        /// Stays false until the first poll in a room has filled _known, so players already present
        /// on entry are not reported as joins.
        /// </summary>
        private static bool _primed;
        private static float _next;
        private static string _room = "";
        /// <summary>
        /// _tagAt is the last TagName run; _tagSets counts writes in a row for the room and flag
        /// pair held in _tagKey.
        /// </summary>
        private static float _tagAt;
        private static int _tagSets;
        private static string _tagKey = "";

        /// <summary>
        /// Values copied from the room by the last Tick and read by Build.
        /// </summary>
        internal static bool Open;
        internal static int Count, Max;
        internal static List<string> Joining = new List<string>();
        /// <summary>
        /// A notice. When Name is set, Text is drawn in white as a prefix and Name in Colour; Until
        /// is its expiry time.
        /// </summary>
        private class Entry { public string Text; public string Name; public float Until; public Color Colour; public string Sprite; }
        private static readonly List<Entry> _events = new List<Entry>();
        /// <summary>Strips the rich-text colour tags the game puts in the host's server name.</summary>
        internal static string Plain(string s)
        {
            // Removes opening and closing color tags, so "<color=#FF0000>Hi</color>" becomes "Hi";
            // null or empty input is returned as is.
            return string.IsNullOrEmpty(s) ? s : Regex.Replace(s, @"</?color(=[^>]*)?>", "", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// PlainTag is exactly what Plain leaves of Tag, which lets both forms be recognised.
        /// </summary>
        private const string PlainTag = "[LOBBY WARDEN] ";
        private const string Tag = "<color=#3DA5FF>[LOBBY WARDEN]</color> ";
        /// <summary>
        /// Writes the tag straight into the create-room request, so the server already holds
        /// "[LOBBY WARDEN] name" when it lists the lobby. Hooked on every room-creating entry point.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                // The flag is read here once, so if it is off at this point no hooks are installed
                // and rooms created later stay untagged on creation.
                if (!Cfg.TagServerName.Value) return;
                int hooked = 0;
                foreach (MethodInfo mi in typeof(PhotonNetwork).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != "CreateRoom" && mi.Name != "JoinOrCreateRoom" && mi.Name != "JoinRandomOrCreateRoom") continue;
                    // Only overloads that take a RoomOptions are patched, because the others carry
                    // nothing to tag.
                    if (!System.Linq.Enumerable.Any(mi.GetParameters(), p => p.ParameterType == typeof(RoomOptions))) continue;
                    // TagOnCreate is installed as a prefix and sees the call's arguments through
                    // __args, so one method fits every overload.
                    h.Patch(mi, new HarmonyMethod(typeof(LobbyStatus), nameof(TagOnCreate)));
                    hooked++;
                }
                Plugin.Log.LogInfo("Server name tag hooks: " + hooked);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOBBY] could not hook the room creation: " + e.Message); }
        }

        private static void TagOnCreate(object[] __args)
        {
            try
            {
                if (__args == null || !Cfg.TagServerName.Value) return;
                foreach (object a in __args)
                {
                    RoomOptions opt = a as RoomOptions;
                    if (opt == null || opt.CustomRoomProperties == null) continue;
                    object v;
                    // Only options that already carry a server_name are changed; rooms created
                    // without one stay untagged.
                    if (!opt.CustomRoomProperties.TryGetValue("server_name", out v)) continue;
                    string n = v as string;
                    // Skipping names that already carry the tag keeps repeated create calls from
                    // stacking the prefix.
                    if (string.IsNullOrEmpty(n) || n.StartsWith(Tag, StringComparison.Ordinal)) continue;
                    // A plain prefix, such as one left by Plain, is swapped for the coloured one:
                    // "[LOBBY WARDEN] Foo" becomes Tag + "Foo".
                    if (n.StartsWith(PlainTag, StringComparison.Ordinal)) n = n.Substring(PlainTag.Length);
                    // The change is written into the caller's RoomOptions, so the create request
                    // itself carries the tagged name.
                    opt.CustomRoomProperties["server_name"] = Tag + n;
                    Plugin.Log.LogInfo("[LOBBY] new room: server name '" + n + "' -> '" + Tag + n + "'");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOBBY] could not tag the new room: " + e.Message); }
        }

        /// <summary>Keeps the tag on the current room's server name. Only the master client
        /// does it, and if something keeps changing it back we stop for this lobby - it is cosmetic.</summary>
        private static void TagName()
        {
            try
            {
                // Only the master client writes room properties here.
                if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
                object o;
                Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
                if (props == null || !props.TryGetValue("server_name", out o) || o == null) return;
                string now = o.ToString();
                if (now.Length == 0) return;

                bool tagged = now.StartsWith(Tag, StringComparison.OrdinalIgnoreCase);
                bool plainTagged = now.StartsWith(PlainTag, StringComparison.OrdinalIgnoreCase);
                // Examples: flag on and "Foo" gives Tag+"Foo"; flag on and PlainTag+"Foo" gives
                // Tag+"Foo"; flag off and Tag+"Foo" gives "Foo".
                string bare = tagged ? now.Substring(Tag.Length) : plainTagged ? now.Substring(PlainTag.Length) : now;
                string want = Cfg.TagServerName.Value ? (tagged ? now : Tag + bare) : bare;
                // Once the name is right the counter resets, so a later single change gets fresh
                // attempts.
                if (want == now) { _tagSets = 0; return; }

                // Binding the counter to the room name and the flag gives a new budget whenever
                // either changes.
                string key = PhotonNetwork.CurrentRoom.Name + "|" + Cfg.TagServerName.Value;
                if (key != _tagKey) { _tagKey = key; _tagSets = 0; }
                // After two writes that did not stick, writing stops. Setting the counter to 3
                // logs the warning only once, and the pause lasts until the key changes or the
                // name becomes right.
                if (_tagSets >= 2)
                {
                    if (_tagSets == 2) { _tagSets = 3; Plugin.Log.LogWarning("[LOBBY] something keeps changing the server name back; the tag is paused for this lobby"); }
                    return;
                }
                _tagSets = _tagSets + 1;
                Room r = PhotonNetwork.CurrentRoom;
                Hashtable set = new Hashtable();
                set.Add("server_name", want);
                // The write goes to the server, and the result is checked again on the next run,
                // about 3 s later.
                r.SetCustomProperties(set);
                Plugin.Log.LogInfo("[LOBBY] server name in the list: '" + now + "' -> '" + want + "'");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOBBY] could not set the server name tag: " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.4f;

                // Runs before the InRoom check; TagName checks room and master status for itself.
                if (Time.unscaledTime - _tagAt > 3f) { _tagAt = Time.unscaledTime; TagName(); }

                if (!PhotonNetwork.InRoom)
                {
                    // Leaving the room clears all tracking, including the cached server name.
                    _known.Clear(); _since.Clear(); _events.Clear(); Joining.Clear(); _primed = false; Count = 0; Max = 0; _room = ""; _name = "";
                    return;
                }
                Room cur = PhotonNetwork.CurrentRoom;
                // Switching rooms restarts the comparison from an unprimed state, so the new
                // room's players are not reported as joins.
                if (cur.Name != _room) { _room = cur.Name; _known.Clear(); _since.Clear(); _events.Clear(); _primed = false; }

                Open = cur.IsOpen;
                Count = cur.PlayerCount;
                Max = cur.MaxPlayers;

                // Who is here (ActorNumber -> name).
                Dictionary<int, string> now = new Dictionary<int, string>();
                // A player with no nickname appears as "Player 7" for actor 7.
                foreach (Player p in PhotonNetwork.PlayerList) now[p.ActorNumber] = string.IsNullOrEmpty(p.NickName) ? ("Player " + p.ActorNumber) : p.NickName;

                HashSet<string> inGame = new HashSet<string>();
                // If the avatar lookup fails, inGame stays empty and loading entries simply expire
                // after 60 s.
                try { foreach (PlayerAvatar a in Game.Players()) inGame.Add(Game.NameOf(a)); } catch { }

                if (_primed)
                {
                    foreach (KeyValuePair<int, string> kv in now)
                        if (!_known.ContainsKey(kv.Key)) { _since[kv.Key] = Time.unscaledTime; AddNamed("Player joined: ", kv.Value, Green, 12f); Perf.Note(kv.Value + " joined"); }
                    foreach (KeyValuePair<int, string> kv in _known)
                        if (!now.ContainsKey(kv.Key)) { _since.Remove(kv.Key); AddNamed("Player left: ", kv.Value, Red, 12f); Perf.Note(kv.Value + " left"); }
                }
                // The previous list is replaced only after the comparison, so each join and leave
                // is reported once.
                _known.Clear();
                foreach (KeyValuePair<int, string> kv in now) _known[kv.Key] = kv.Value;
                _primed = true;

                Joining.Clear();
                List<int> done = new List<int>();
                foreach (KeyValuePair<int, float> kv in _since)
                {
                    string nm;
                    if (!now.TryGetValue(kv.Key, out nm)) { done.Add(kv.Key); continue; }
                    // The loading entry ends when an avatar with the same name exists, or once 60
                    // s have passed.
                    if (inGame.Contains(nm) || Time.unscaledTime - kv.Value > 60f) { done.Add(kv.Key); continue; }
                    Joining.Add(nm);
                }
                // Removal happens after the loop because a dictionary cannot change while it is
                // being enumerated.
                foreach (int k in done) _since.Remove(k);

                _events.RemoveAll(e => Time.unscaledTime > e.Until);
            }
            catch (Exception e)
            {
                // Errors are logged only after the first successful poll in a room.
                if (_primed) Plugin.Log.LogWarning("[LOBBY] status: " + e.Message);
            }
        }

        /// <summary>A ban (or kick) the host just applied - shown as a notice for everyone.</summary>
        internal static void Moderated(bool ban, int days)
        {
            try {
                if (ban) {
                    // days <= 0 gives "FOREVER", 1 gives "1 DAY" and 3 gives "3 DAYS".
                    string how = days <= 0 ? "FOREVER" : (days.ToString() + (days == 1 ? " DAY" : " DAYS"));
                    // The last argument is a sprite key for Emoji.Get in Build; if it is not
                    // found, the line is drawn without a picture.
                    Add("PLAYER BANNED - " + how, new Color(1f, 0.22f, 0.22f), 14f, "creepycrying");
                } else {
                    Add("Player got KICKED!", new Color(1f, 0.72f, 0.25f), 10f, "cryinglaughing");
                }
            } catch { }
        }

        /// <summary>A notice other systems raise.</summary>
        internal static void Notice(string text, Color c, float secs) { try { Add(text, c, secs); } catch { } }

        private static void AddNamed(string prefix, string name, Color c, float secs)
        {
            _events.Add(new Entry { Text = prefix, Name = name, Colour = c, Until = Time.unscaledTime + secs });
            // At most 6 notices are kept, and the oldest is dropped first.
            if (_events.Count > 6) _events.RemoveAt(0);
        }
        private static void Add(string text, Color c, float secs, string sprite = null)
        {
            _events.Add(new Entry { Text = text, Colour = c, Until = Time.unscaledTime + secs, Sprite = sprite });
            if (_events.Count > 6) _events.RemoveAt(0);
        }

        // The lobby's "server name": from the room properties if published there,
        // otherwise from the game's DataDirector. Cached for 2 seconds.
        private static string _name = "";
        /// <summary>
        /// Starts far in the past so the first call skips the cache.
        /// </summary>
        private static float _nameAt = -99f;
        internal static string ServerName()
        {
            if (Time.unscaledTime - _nameAt < 2f) return _name;
            _nameAt = Time.unscaledTime;
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    object v;
                    Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
                    if (props != null && props.TryGetValue("server_name", out v) && v != null && v.ToString().Length > 0)
                    {
                        // The room property wins, with colour tags stripped so a tagged name shows
                        // as "[LOBBY WARDEN] name".
                        _name = Plain(v.ToString());
                        return _name;
                    }
                }
                // The DataDirector type is looked up by name once and then reused.
                if (_ddType == null) _ddType = AccessTools.TypeByName("DataDirector");
                if (_ddType != null)
                {
                    object inst = null;
                    FieldInfo fi = _ddType.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (fi != null) inst = fi.GetValue(null);
                    // The instance is taken from a static field named instance, or else from a
                    // static property of that name.
                    if (inst == null) { PropertyInfo pi = _ddType.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); if (pi != null) inst = pi.GetValue(null, null); }
                    string n = inst == null ? null : Game.Get<string>(inst, "networkServerName", null);
                    if (string.IsNullOrEmpty(n) && inst != null) n = Game.Get<string>(inst, "networkJoinServerName", null);
                    // If no name is found, the previous cached _name is returned.
                    if (!string.IsNullOrEmpty(n)) _name = Plain(n);
                }
            }
            catch { }
            return _name;
        }
        // The lobby type: the host asks the lobby itself; everyone else treats a published
        // server name as "PUBLIC" and its absence as "PRIVATE".
        private static string Visibility()
        {
            try
            {
                // When Lobby.IsPrivate returns null, the master falls through to the same property
                // test used by other clients.
                if (PhotonNetwork.IsMasterClient) { bool? h = Lobby.IsPrivate(); if (h.HasValue) return h.Value ? "PRIVATE" : "PUBLIC"; }
                Room r = PhotonNetwork.CurrentRoom;
                if (r == null) return "";
                object v;
                Hashtable props = r.CustomProperties;
                return props != null && props.TryGetValue("server_name", out v) && v != null && v.ToString().Length > 0 ? "PUBLIC" : "PRIVATE";
            }
            catch { return ""; }
        }

        private class Seg { public string Text; public Color Colour; }
        private class Line
        {
            public List<Seg> Segs = new List<Seg>();
            public string Sprite;
            public Line Add(string text, Color c) { Segs.Add(new Seg { Text = text, Colour = c }); return this; }
        }
        /// <summary>
        /// A Row holds each segment's measured width, so Draw does not measure text again on every
        /// frame.
        /// </summary>
        private class Row { public List<Seg> Segs; public float[] Widths; public Texture Tex; public Rect Uv; }

        private static GUIStyle _st, _stBase;
        private static int _stSize;
        private static float _boxW, _boxLine, _boxPic;
        private static Type _ddType;
        private static readonly List<Row> _rows = new List<Row>();
        private static float _builtAt = -9f;

        /// <summary>Draws the floating box. Always call it from OnGUI (only there is drawing
        /// allowed); the info is rebuilt at most every 0.25 s and cached.</summary>
        internal static void Draw(GUIStyle baseLabel, Action<Rect, Color, int> fill)
        {
            try
            {
                // Only Repaint events draw, which keeps layout passes from doing the work twice.
                if (Event.current == null || Event.current.type != EventType.Repaint) return;
                if (!PhotonNetwork.InRoom || Cfg.LobbyStatusOn == null || !Cfg.LobbyStatusOn.Value) return;
                // The multiplier is clamped, so for example 1.5 gives a 21 px font and a 29 px
                // line height.
                float mul = Mathf.Clamp(Cfg.LobbyStatusSize.Value, 0.7f, 2.5f);
                int fs = Mathf.RoundToInt(14f * mul);
                float lh = fs + 8f;
                // A new base style or size rebuilds the style and forces a rebuild, so widths are
                // measured again with the new font.
                if (_st == null || !ReferenceEquals(_stBase, baseLabel) || _stSize != fs)
                {
                    _st = new GUIStyle(baseLabel) { fontSize = fs, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                    _stBase = baseLabel; _stSize = fs; _builtAt = -9f;
                }
                if (Time.unscaledTime - _builtAt > 0.25f) Build(lh);
                // Height is the rows times the line height plus 12 px padding; 4 rows at 22 px
                // give 100.
                float h = _rows.Count * lh + 12f;
                // The box sits 10 px from the bottom-left corner and grows upward as rows are
                // added.
                Rect box = new Rect(10f, Screen.height - h - 10f, _boxW, h); // bottom-left
                fill(box, new Color(0f, 0f, 0f, 0.62f), 10);
                float py = box.y + 6f;
                foreach (Row row in _rows)
                {
                    float px = box.x + 11f;
                    // Optional picture in front of the line.
                    if (row.Tex != null) { GUI.DrawTextureWithTexCoords(new Rect(px, py + 1f, _boxPic, _boxPic), row.Tex, row.Uv); px += _boxPic + 6f; }
                    for (int s = 0; s < row.Segs.Count; s++)
                    {
                        float w = row.Widths[s];
                        _st.normal.textColor = row.Segs[s].Colour;
                        // The label is 6 px wider than the measured text so it is not clipped,
                        // while the next segment still starts at the measured width.
                        GUI.Label(new Rect(px, py, w + 6f, lh), row.Segs[s].Text, _st);
                        px += w;
                    }
                    py += lh;
                }
            }
            catch { }
        }

        private static void Build(float lh)
        {
            _builtAt = Time.unscaledTime;
            List<Line> lines = new List<Line>();
            string srv = ServerName();
            lines.Add(new Line().Add("SERVER: ", new Color(0.85f, 0.8f, 1f)).Add(string.IsNullOrEmpty(srv) ? "(no name set)" : srv, HostMenu.ThemeAccent()));
            string vis = Visibility();
            if (vis.Length > 0) lines.Add(new Line().Add("TYPE: ", White).Add(vis, vis == "PRIVATE" ? new Color(1f, 0.72f, 0.25f) : new Color(0.45f, 0.8f, 1f)));
            // A Max of 0 never counts as full.
            bool full = Max > 0 && Count >= Max;
            Color state = Open && !full ? Green : Red;
            // With Count 4 of Max 4 the lobby shows as FULL in red, and a closed room shows CLOSED
            // whatever its count.
            lines.Add(new Line().Add("LOBBY ", White).Add(!Open ? "CLOSED" : full ? "FULL" : "OPEN", state).Add("   ", White).Add(Count + "/" + Max, Open && !full ? Green : Red).Add(" players", White));
            foreach (string j in Joining) lines.Add(new Line().Add("Loading in: ", White).Add(j, new Color(1f, 0.9f, 0.4f)));
            foreach (Entry e in _events)
            {
                Line l = new Line();
                l.Sprite = e.Sprite;
                if (e.Name != null) l.Add(e.Text, White).Add(e.Name, e.Colour); else l.Add(e.Text, e.Colour);
                lines.Add(l);
            }
            _boxLine = lh; _boxPic = lh - 2f;
            _rows.Clear(); float w = 0f;
            foreach (Line l in lines)
            {
                Row row = new Row { Segs = l.Segs, Widths = new float[l.Segs.Count] };
                float photo = 0f;
                // Space for the picture is added to the row width only when Emoji.Get resolves the
                // sprite.
                if (l.Sprite != null && Emoji.Get(l.Sprite, out row.Tex, out row.Uv)) photo = _boxPic + 6f; else row.Tex = null;
                float lw = 0f;
                // Widths are measured with _st, which Draw always sets up before it calls Build.
                for (int i = 0; i < l.Segs.Count; i++) { row.Widths[i] = _st.CalcSize(new GUIContent(l.Segs[i].Text)).x; lw += row.Widths[i]; }
                w = Mathf.Max(w, lw + photo); _rows.Add(row);
            }
            // 22 px adds 11 px padding on each side, matching the x offset of box.x + 11 used in
            // Draw.
            _boxW = w + 22f;
        }
    }
}
