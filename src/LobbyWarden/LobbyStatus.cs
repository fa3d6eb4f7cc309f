/*
 * Keeps and draws a status box for the current Photon room. Tick runs at most every 0.4 s. As
 * master it rewrites the listed server name at most every 3 s. It compares the player list by
 * actor number with the previous pass to post timed join and leave entries, and it tracks who is
 * still loading. Moderated and Notice add timed entries to the same capped list. Draw paints on
 * repaint events, rebuilding its measured rows at most every 0.25 s through Build and BuildRows.
 * Apply hooks room creation so a new room's name carries the tag from the start, and TagName keeps
 * it there afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    // "LOBBY WARDEN": name, open/closed, public/private, members, who is loading, arrivals and
    // leavings. It needs no interaction.
    internal static class LobbyStatus
    {
        // Joins and leaves are today's news; they erase themselves after a while.
        private class Entry { public string Text; public string Name; public float Until; public Color Colour; public string Sprite; }
        /// <summary>
        /// Maps actor number to display name as seen on the previous Tick pass; joins and leaves
        /// are the difference between this and the current list.
        /// </summary>
        private static readonly Dictionary<int, string> _known = new Dictionary<int, string>();
        /// <summary>
        /// Per actor number, the time a join was seen; the entry stays only while that player still
        /// counts as loading in.
        /// </summary>
        private static readonly Dictionary<int, float> _since = new Dictionary<int, float>();
        /// <summary>
        /// The timed news lines shown in the box, oldest first, capped at six by Add and AddNamed.
        /// </summary>
        private static readonly List<Entry> _events = new List<Entry>();
        /// <summary>
        /// False until one pass has filled _known, so players already present on arrival, or after
        /// a room change, are not announced as joins.
        /// </summary>
        private static bool _primed;
        /// <summary>
        /// _next spaces Tick passes 0.4 s apart and _tagAt spaces TagName calls 3 s apart; _stateAt
        /// starts at -999 so the first state line is logged at once.
        /// </summary>
        private static float _next, _stateAt = -999f, _tagAt;
        /// <summary>
        /// _room is the last room name seen, used to reset tracking when it changes; _stateSaid is
        /// the last state line logged.
        /// </summary>
        private static string _room = "", _stateSaid = "";

        /// <summary>
        /// Copied from the current room on each Tick pass and read by Build; outside a room Count
        /// and Max are set back to zero.
        /// </summary>
        internal static bool Open;
        internal static int Count, Max;

        private static readonly Color White = new Color(1f, 1f, 1f);
        /// <summary>
        /// Green and Red colour join and leave names, and the lobby's open or closed/full state.
        /// </summary>
        private static readonly Color Green = new Color(0.35f, 0.95f, 0.45f);
        private static readonly Color Red = new Color(1f, 0.30f, 0.30f);
        // What goes in the server list.
        private const string PlainTag = "[LOBBY WARDEN] ";
        /// <summary>
        /// The prefix put on the listed server name and removed by WithoutTag; it is compared
        /// case-insensitively.
        /// </summary>
        private const string Tag = "[LOBBY WARDEN] ";
        /// <summary>
        /// Names of players still loading in, rebuilt on every Tick pass and drawn one line each by
        /// Build.
        /// </summary>
        internal static List<string> Joining = new List<string>();
        // How many times the tag has been put on the lobby name.
        private static int _tagSets;

        /// <summary>
        /// Removes only opening and closing color and size tags, in any case, so
        /// "&lt;color=red&gt;Bob&lt;/color&gt;" becomes "Bob"; null and empty are returned
        /// unchanged.
        /// </summary>
        internal static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // HTML-style colour and size tags.
            return Regex.Replace(s,
                @"</?(color|size)(=[^>]*)?>",
                "",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Markup is stripped first and then a single leading Tag, so "&lt;size=20&gt;[LOBBY
        /// WARDEN] Den&lt;/size&gt;" gives "Den".
        /// </summary>
        internal static string WithoutTag(string s)
        {
            s = Plain(s);
            if (!string.IsNullOrEmpty(s) &&
                s.StartsWith(Tag, StringComparison.OrdinalIgnoreCase))
                s = s.Substring(Tag.Length);
            return s;
        }

        // A room can be created through any of the three create calls, so the name is put on the list
        // entry at the creation request rather than afterwards.
        internal static void Apply(Harmony h)
        {
            try
            {
                // With tagging off here, no hooks are placed at all; TagName still handles rooms
                // this client is master of.
                if (!Cfg.TagServerName.Value) return;
                int hooked = 0;
                // Only public static methods declared on PhotonNetwork itself are searched, and an
                // overload is patched only when one of its parameters is a RoomOptions, the object
                // the prefix edits.
                foreach (MethodInfo m in typeof(PhotonNetwork).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != "CreateRoom" && m.Name != "JoinOrCreateRoom" && m.Name != "JoinRandomOrCreateRoom") continue;
                    if (!m.GetParameters().Any(p => p.ParameterType == typeof(RoomOptions))) continue;
                    h.Patch(m, prefix: new HarmonyMethod(typeof(LobbyStatus), nameof(TagOnCreate)));
                    hooked++;
                }
                Plugin.Log.LogInfo("Server name tag hooks: " + hooked);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOBBY] could not hook the room creation: " + e.Message); }
        }

        /// <summary>
        /// Harmony prefix run before each hooked create call; __args holds that call's arguments,
        /// and the RoomOptions instance found there is the one the call goes on to use.
        /// </summary>
        private static void TagOnCreate(object[] __args)
        {
            try
            {
                // "Lock lobby" is not a setting that outlives a lobby. It locks one room and
                // it goes with that room, so a lobby made afterwards starts with friends able to join.
                if (Cfg.LobbyLock != null && Cfg.LobbyLock.Value)
                {
                    // This reset comes before the argument and setting checks, so every create
                    // attempt clears the lock even with tagging off.
                    Cfg.LobbyLock.Value = false;
                    Plugin.Log.LogInfo("[LOBBY] new room: 'Lock lobby' was still on from before, switched off so friends can join");
                }
                if (__args == null) return;
                if (!Cfg.TagServerName.Value) return;
                foreach (object o in __args)
                {
                    RoomOptions op = o as RoomOptions;
                    if (op == null) continue;
                    object v;
                    // Only an existing server_name is rewritten; none is added when the game set
                    // no name.
                    if (op.CustomRoomProperties == null || !op.CustomRoomProperties.TryGetValue("server_name", out v)) continue;
                    string name = v as string;
                    if (string.IsNullOrEmpty(name)) continue;
                    // A name with the tag and no markup is left as it is; one with markup is
                    // rebuilt, e.g. "[LOBBY WARDEN] <color=red>Den</color>" becomes "[LOBBY
                    // WARDEN] Den".
                    if (name.StartsWith(Tag, StringComparison.OrdinalIgnoreCase) &&
                        name.IndexOf('<') < 0) continue;          // already tagged exactly once
                    name = WithoutTag(name);
                    op.CustomRoomProperties["server_name"] = Tag + name;
                    Plugin.Log.LogInfo("[LOBBY] new room: server name '" + name + "' -> '" + Tag + name + "'");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOBBY] could not tag the new room: " + e.Message); }
        }

        // The name in the list is decorated once, or undecorated when the tag is switched off.
        private static void TagName()
        {
            try
            {
                // Only the master client writes the room property, so every other client returns
                // here without changes.
                if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
                object raw;
                Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
                if (props == null || !props.TryGetValue("server_name", out raw) || raw == null) return;
                string current = raw.ToString();
                if (current.Length == 0) return;
                string baseName = WithoutTag(current);   // a name read off the list carries someone else's mark
                string want = Cfg.TagServerName.Value ? Tag + baseName : baseName;
                // A name that already matches resets the write counter, so a later change gets two
                // fresh writes.
                if (want == current) { _tagSets = 0; return; }

                // A third write onto the same lobby is not the game repairing itself, it is something
                // handing the entry back and forth: say so once, stop writing, and let a human be the
                // tie-breaker.
                string key = PhotonNetwork.CurrentRoom.Name + "|" + Cfg.TagServerName.Value;
                // The counter is tied to the room name and the tag setting together; moving to
                // another room or toggling the option starts it again from zero.
                if (key != _tagKey) { _tagKey = key; _tagSets = 0; }
                // Writes one and two go through. On the third attempt the counter goes from 2 to
                // 3, so the warning is logged only once, and every later call returns here until
                // the name matches again or the key changes.
                if (_tagSets >= 2)
                {
                    if (_tagSets == 2)
                    {
                        _tagSets++;
                        Plugin.Log.LogWarning("[LOBBY] something keeps changing the server name back; the tag is paused for this lobby");
                    }
                    return;
                }
                _tagSets++;

                Room room = PhotonNetwork.CurrentRoom;
                Hashtable h = new Hashtable();
                h.Add("server_name", want);
                // No expected properties are passed, so the write carries no compare-and-set
                // condition on the current value.
                room.SetCustomProperties(h, null, null);
                Plugin.Log.LogInfo("[LOBBY] server name in the list: '" + raw + "' -> '" + want + "'");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOBBY] could not set the server name tag: " + e.Message); }
        }

        // The room's listed name, else the name the game's DataDirector holds; re-read every two seconds.
        internal static string ServerName()
        {
            // Answers from the cache for two seconds after the last read; _nameAt starts at -99,
            // so the first call reads.
            if (Time.unscaledTime - _nameAt < 2f) return _name;
            _nameAt = Time.unscaledTime;
            try
            {
                // The room's server_name wins whenever it is non-empty, with its tag removed so
                // the box shows the bare name.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties is Hashtable h &&
                    h.TryGetValue("server_name", out object nv) && nv != null &&
                    nv.ToString().Length > 0)
                {
                    _name = WithoutTag(nv.ToString());
                    return _name;
                }
                // DataDirector is looked up by name and cached once found; its instance is read as
                // a static field first, then as a static property.
                if (_ddType == null) _ddType = AccessTools.TypeByName("DataDirector");
                if (_ddType != null)
                {
                    object dd = null;
                    FieldInfo f = _ddType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null) dd = f.GetValue(null);
                    if (dd == null)
                    {
                        PropertyInfo p = _ddType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        if (p != null) dd = p.GetValue(null, null);
                    }
                    // networkServerName is tried before networkJoinServerName; an empty result
                    // from both leaves the previous _name in place.
                    string s = dd != null ? Game.Get<string>(dd, "networkServerName") : null;
                    if (string.IsNullOrEmpty(s) && dd != null) s = Game.Get<string>(dd, "networkJoinServerName");
                    if (!string.IsNullOrEmpty(s)) _name = WithoutTag(s);
                }
            }
            catch { }
            // When nothing is found or an exception is swallowed, the last cached name is
            // returned; Tick empties it outside a room.
            return _name;
        }

        /// <summary>
        /// As master, Lobby.IsPrivate decides whenever it gives a non-null answer. Otherwise a room
        /// with a non-empty server_name counts as PUBLIC and one without as PRIVATE. With no room,
        /// or on an exception, the result is empty and Build leaves out the TYPE line.
        /// </summary>
        private static string Visibility()
        {
            try
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    bool? p = Lobby.IsPrivate();
                    if (p != null) return p.Value ? "PRIVATE" : "PUBLIC";
                }
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null) return "";
                return room.CustomProperties is Hashtable h && h.TryGetValue("server_name", out object v) && v != null &&
                       v.ToString().Length > 0 ? "PUBLIC" : "PRIVATE";
            }
            catch { return ""; }
        }

        internal static void Tick()
        {
            // The whole pass sits in one try, so a failure ends the pass where it happened; it is
            // logged only once tracking has been primed.
            try
            {
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.4f;
                // TagName runs ahead of the InRoom check because it returns on its own when this
                // client is not master of a room.
                if (Time.unscaledTime - _tagAt > 3f)
                {
                    _tagAt = Time.unscaledTime;
                    TagName();
                }
                // Leaving a room clears all tracking, so the next room starts unprimed and without
                // old news.
                if (!PhotonNetwork.InRoom)
                {
                    _known.Clear(); _since.Clear(); _events.Clear(); Joining.Clear();
                    _primed = false; Count = Max = 0; _room = "";
                    _name = "";
                    return;
                }
                Room r = PhotonNetwork.CurrentRoom;
                // Moving straight into another room resets tracking the same way; Joining is
                // rebuilt further down either way.
                if (r.Name != _room) { _room = r.Name; _known.Clear(); _since.Clear(); _events.Clear(); _primed = false; }
                Open = r.IsOpen;
                Count = r.PlayerCount;
                Max = r.MaxPlayers;

                // The lobby's state is logged when it changes, and again every two minutes.
                if (PhotonNetwork.IsMasterClient)
                {
                    // For example "open, listed, 3/6 players".
                    string state = (r.IsOpen ? "open" : "CLOSED") + ", " +
                                   (r.IsVisible ? "listed" : "NOT LISTED") + ", " +
                                    r.PlayerCount + "/" + r.MaxPlayers + " players";
                    if (state != _stateSaid || Time.unscaledTime - _stateAt > 120f)
                    {
                        _stateSaid = state;
                        _stateAt = Time.unscaledTime;
                        Plugin.Log.LogInfo("[LOBBY] state: " + state + " (" + DateTime.Now.ToString("HH:mm:ss") + ")");
                    }
                }

                // who is where right now (actor number + name)
                // key by ActorNumber, not NickName - two players can share a name, and a join/leave
                // must not mask another.
                var now = new Dictionary<int, string>();
                // A player with no nickname is listed as "Player 7" for actor 7.
                foreach (Player pl in PhotonNetwork.PlayerList)
                    now[pl.ActorNumber] = string.IsNullOrEmpty(pl.NickName)
                        ? ("Player " + pl.ActorNumber) : pl.NickName;

                // The players who have a character in the level, by the game's name for them.
                var loaded = new HashSet<string>();
                // If the avatars can't be read, loaded stays empty and new players count as
                // loading until the 60 s limit.
                try { foreach (PlayerAvatar pa in Game.Players()) loaded.Add(Game.NameOf(pa)); }
                catch { }

                // joins / leaves
                if (_primed)
                {
                    // An actor number in the current list but not in _known is a join: its loading
                    // clock starts and a green entry is shown for 20 s.
                    foreach (var kv in now)
                        if (!_known.ContainsKey(kv.Key))
                        {
                            _since[kv.Key] = Time.unscaledTime;
                            AddNamed(Lang.T("Player joined: "), kv.Value, Green, 20f);
                            Perf.Note(kv.Value + " joined");
                            JoinSound.Play(false);
                        }
                    // A number only in _known is a leave: it stops counting as loading and a red
                    // entry is shown for 20 s.
                    foreach (var kv in _known)
                        if (!now.ContainsKey(kv.Key))
                        {
                            _since.Remove(kv.Key);
                            AddNamed(Lang.T("Player left: "), kv.Value, Red, 20f);
                            Perf.Note(kv.Value + " left");
                        }
                }
                // _known becomes the current list, so the next pass compares against this one.
                _known.Clear();
                foreach (var kv in now) _known[kv.Key] = kv.Value;
                _primed = true;

                // Who is still loading in. A player counts as loading until they have a character
                // in the level, or for at most a minute.
                Joining.Clear();
                var gone = new List<int>();
                foreach (var kv in _since)
                {
                    string nm;
                    if (!now.TryGetValue(kv.Key, out nm)) { gone.Add(kv.Key); continue; }
                    // Loading ends when the game's name for some avatar equals this player's
                    // listed name, or 60 s after the join; a player who joined at 100 s and never
                    // appears is listed until the first pass after 160 s.
                    if (loaded.Contains(nm) || Time.unscaledTime - kv.Value > 60f)
                        gone.Add(kv.Key);    // here (or not counting any more)
                    else
                        Joining.Add(nm);
                }
                // Removals are gathered first because _since cannot be changed while it is being
                // enumerated.
                foreach (int k in gone) _since.Remove(k);

                // expire the news
                _events.RemoveAll(e => Time.unscaledTime > e.Until);
            }
            catch (Exception e) { if (_primed) Plugin.Log.LogWarning("[LOBBY] status: " + e.Message); }
        }

        // Someone in here just banned or kicked a player; it is announced in this box.
        // days: the ban length in days, 0 or less meaning a permanent ban.
        internal static void Moderated(bool ban, int days)
        {
            try
            {
                if (ban)
                {
                    // Days of 1 gives "1 day" and 3 gives "3 days"; the ban line is upper-cased
                    // after translation and shown for 14 s, while a kick shows for 10 s.
                    string length = days <= 0 ? Lang.T("Forever") : days + Lang.T(days == 1 ? " day" : " days");
                    Add((Lang.T("Player banned - ") + length).ToUpperInvariant(), new Color(1f, 0.22f, 0.22f), 14f, "creepycrying");
                }
                else
                {
                    Add(Lang.T("Player got KICKED!"), new Color(1f, 0.72f, 0.25f), 10f, "cryinglaughing");
                }
            }
            catch { }
        }

        // A one-line word from the lobby owner to everyone here ("in 2 minutes we start", "we are
        // saving"): it shows in this box.
        internal static void Notice(string text, Color c, float secs)
        {
            // Notices share the six-entry list with joins, leaves and moderation lines, so a
            // seventh entry pushes out the oldest.
            try { Add(text, c, secs); } catch { }
        }

        private static void AddNamed(string prefix, string name, Color c, float secs)
        {
            // The prefix and the name are kept apart so that Build can draw the prefix in white
            // and only the name in the entry's colour.
            _events.Add(new Entry { Text = prefix, Name = name, Colour = c, Until = Time.unscaledTime + secs });
            if (_events.Count > 6) _events.RemoveAt(0);   // a busy lobby fills the box
        }

        private static void Add(string text, Color c, float secs, string sprite = null)
        {
            _events.Add(new Entry { Text = text, Colour = c, Until = Time.unscaledTime + secs, Sprite = sprite });
            // Past six entries the oldest is dropped, however much of its time is left.
            if (_events.Count > 6) _events.RemoveAt(0);
        }

        // ------------------------------------------------------------------
        // Drawn in every lobby, including ones hosted by other players.
        // ------------------------------------------------------------------
        internal static void Draw(GUIStyle baseLabel, Action<Rect, Color, int> fill)
        {
            try
            {
                // Only Repaint events paint; layout and input events return at once, so the box
                // takes no input.
                if (Event.current == null || Event.current.type != EventType.Repaint) return;
                if (Cfg.LobbyStatusOn == null || !Cfg.LobbyStatusOn.Value) return;
                bool solo = false;
                // Outside a room the box is drawn only in single-player play, as IsSolo reports
                // it.
                if (!PhotonNetwork.InRoom)
                {
                    solo = IsSolo();
                    if (!solo) return;
                }
                // Switching between solo and online moves _builtAt into the past, which forces a
                // rebuild on this repaint.
                if (solo != _lastSolo) { _lastSolo = solo; _builtAt = -9f; }

                // Size is clamped to 0.7–2.5, giving fonts of 10 to 35 px; at 1.0 the font is 14
                // px and each line is 22 px.
                float sc = Mathf.Clamp(Cfg.LobbyStatusSize.Value, 0.7f, 2.5f);
                int fs = Mathf.RoundToInt(14f * sc);
                float lh = fs + 8f;
                // The style is remade when the base style or font size changes, and a rebuild is
                // forced because the measured widths depend on it.
                if (_st == null || _stBase != baseLabel || _stSize != fs)
                {
                    _st = new GUIStyle(baseLabel) { fontSize = fs, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                    _stBase = baseLabel; _stSize = fs; _builtAt = -9f;
                }

                // Rows are re-measured at most four times a second.
                if (Time.unscaledTime - _builtAt > 0.25f) Build(lh, solo);

                // Height is rows times line height plus 6 px of padding above and below; for
                // example, 4 rows at 22 px give 100 px, placed 10 px above the bottom edge.
                float hh = _rows.Count * lh + 12f;
                Rect r = new Rect(10f, Screen.height - hh - 10f, _boxW, hh);
                fill(r, new Color(0f, 0f, 0f, 0.62f), 10);
                // _boxW has its 22 px of margin in it (11 + 11); start the text where it is centred
                float y = r.y + 6f;
                for (int i = 0; i < _rows.Count; i++)
                {
                    Row row = _rows[i];
                    float x = r.x + 11f;
                    for (int s = 0; s < row.Segs.Count; s++)
                    {
                        float sw = row.Widths[s];
                        _st.normal.textColor = row.Segs[s].Colour;
                        // The label rect is 6 px wider than the measured text so the text isn't
                        // clipped, while x advances only by the measured width.
                        GUI.Label(new Rect(x, y, sw + 6f, lh), row.Segs[s].Text, _st);
                        x += sw;
                    }
                    if (row.Tex != null)
                        GUI.DrawTextureWithTexCoords(new Rect(x + 6f, y + 1f, _boxPic, _boxPic), row.Tex, row.Uv);
                    y += lh;
                }
            }
            catch { }
        }

        private class Seg { public string Text; public Color Colour; }
        private class Line
        {
            public List<Seg> Segs = new List<Seg>();
            public string Sprite;
            public Line Add(string text, Color c) { Segs.Add(new Seg { Text = text, Colour = c }); return this; }
        }
        /// <summary>
        /// A measured Line: Widths holds one pixel width per segment, and Tex with Uv holds the
        /// sprite when Emoji has one.
        /// </summary>
        private class Row { public List<Seg> Segs; public float[] Widths; public Texture Tex; public Rect Uv; }

        /// <summary>
        /// The measured rows that Draw paints, replaced as a whole by BuildRows.
        /// </summary>
        private static readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Starts in the past so the first Draw builds at once.
        /// </summary>
        private static float _builtAt = -9f;
        private static string _name = "";
        private static float _nameAt = -99f;

        private static float _soloAt = -9f;
        private static bool _lastSolo;

        private static bool _soloVal;
        private static bool IsSolo()
        {
            // Asked on every repaint, so the answer is kept for half a second.
            if (Time.unscaledTime - _soloAt < 0.5f) return _soloVal;
            _soloAt = Time.unscaledTime;
            // Solo means no Photon room while Game.Me() returns non-null; an exception counts as
            // not solo.
            try { _soloVal = !PhotonNetwork.InRoom && Game.Me() != null; }
            catch { _soloVal = false; }
            return _soloVal;
        }

        /// <summary>
        /// Turns the current state into Lines of coloured segments and hands them to BuildRows; in
        /// solo mode only a fixed two-line offline box is made.
        /// </summary>
        private static void Build(float lh, bool solo = false)
        {
            _builtAt = Time.unscaledTime;
            var lines = new List<Line>();
            if (solo)
            {
                lines.Add(new Line()
                    .Add(Lang.T("SERVER: "), new Color(0.85f, 0.8f, 1f))
                    .Add(Lang.T("single player (no online lobby)"), HostMenu.ThemeAccent()));
                lines.Add(new Line()
                    .Add(Lang.T("LOBBY "), White).Add(Lang.T("OFFLINE").ToUpperInvariant(), new Color(1f, 0.72f, 0.25f))
                    .Add("   ", White).Add("1/1", White).Add(Lang.T(" players"), White));
                BuildRows(lines, lh);
                return;
            }
            string serverName = ServerName();
            string vis = Visibility();

            // SERVER: in the theme colour.
            string sn = !string.IsNullOrEmpty(serverName) ? serverName
                      : (vis == "PRIVATE" ? Lang.T("(private lobby)") : Lang.T("(no name set)"));
            lines.Add(new Line()
                .Add(Lang.T("SERVER: "), new Color(0.85f, 0.8f, 1f))
                .Add(sn, HostMenu.ThemeAccent()));
            if (vis.Length > 0)
                lines.Add(new Line()
                    .Add(Lang.T("TYPE: "), White)
                    .Add(Lang.T(vis).ToUpperInvariant(), vis == "PRIVATE" ? new Color(1f, 0.72f, 0.25f) : new Color(0.45f, 0.8f, 1f)));

            // Full needs a known Max, so 6/6 shows FULL in red; a closed lobby shows CLOSED even
            // when it is full.
            bool full = Max > 0 && Count >= Max;
            Color state = Open && !full ? Green : Red;
            lines.Add(new Line()
                .Add(Lang.T("LOBBY "), White).Add(Lang.T(!Open ? "CLOSED" : full ? "FULL" : "OPEN").ToUpperInvariant(), state)
                .Add("   ", White).Add(Count + "/" + Max, Open && !full ? Green : Red)
                .Add(Lang.T(" players"), White));
            // Loading lines come before the news, and the news keeps its list order, oldest first.
            foreach (string nm in Joining)
                lines.Add(new Line().Add(Lang.T("Loading in: "), White).Add(nm, new Color(1f, 0.90f, 0.4f)));
            foreach (Entry e in _events)
            {
                // An event's sprite is drawn after its text when Emoji has it.
                Line ln = new Line();
                ln.Sprite = e.Sprite;
                // Join and leave entries carry a Name; every other entry is drawn whole in its own
                // colour.
                if (e.Name != null) ln.Add(e.Text, White).Add(e.Name, e.Colour);
                else ln.Add(e.Text, e.Colour);
                lines.Add(ln);
            }
            BuildRows(lines, lh);
        }

        /// <summary>
        /// Measures every segment with _st, which Draw creates before calling Build, and sizes the
        /// box to the widest row plus 22 px of margin.
        /// </summary>
        private static void BuildRows(List<Line> lines, float lh)
        {
            _boxLine = lh;
            _boxPic = lh - 2f;
            _rows.Clear();
            float wide = 0f;
            foreach (Line ln in lines)
            {
                Row row = new Row { Segs = ln.Segs, Widths = new float[ln.Segs.Count] };
                float pic = 0f;
                // A found sprite adds its width plus 6 px of gap to the row; when none is found
                // Tex is cleared, so Draw draws no picture.
                if (ln.Sprite != null && Emoji.Get(ln.Sprite, out row.Tex, out row.Uv)) pic = _boxPic + 6f;
                else row.Tex = null;
                float total = 0f;
                for (int s = 0; s < ln.Segs.Count; s++)
                {
                    row.Widths[s] = _st.CalcSize(new GUIContent(ln.Segs[s].Text)).x;
                    total += row.Widths[s];
                }
                wide = Mathf.Max(wide, total + pic);
                _rows.Add(row);
            }
            _boxW = wide + 22f;
        }

        private static float _boxW, _boxLine, _boxPic;
        /// <summary>
        /// Room name plus tag setting, which keys the write counter in TagName.
        /// </summary>
        private static string _tagKey = "";
        /// <summary>
        /// Cached DataDirector type; while it is not found, ServerName looks it up again on each
        /// read.
        /// </summary>
        private static Type _ddType;
        /// <summary>
        /// The box's label style, derived from baseLabel; _stBase and _stSize record what it was
        /// built from, so Draw can tell when to remake it.
        /// </summary>
        private static GUIStyle _st;
        private static GUIStyle _stBase;
        private static int _stSize;
    }
}
