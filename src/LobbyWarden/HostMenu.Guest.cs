/*
 * Draws several pages of the menu with Unity IMGUI: a generic editor for BepInEx config entries,
 * the valuables and loot-teleport cards, the guest view and teleport tab, the profile manager, and
 * the helpers for section headers, tooltips and round tickboxes. Every method runs once per IMGUI
 * event, so drawing happens only on Repaint while clicks are read in the other passes. Tooltips
 * work in two steps: TipLast/TipKick or MiniTick store _tipText when the mouse is over a control,
 * and DrawTip/DrawTipIn paint it later, so the painting call has to come after the controls. Guest
 * requests go through Perms.Request with an action code, the target's SteamId and the chosen
 * extraction number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    partial class HostMenu : MonoBehaviour
    {
        /// <summary>
        /// Picks a widget from the entry's SettingType and writes edits back through BoxedValue. If
        /// anything inside throws, that entry becomes a hint label showing the exception message
        /// and the other entries still draw.
        /// </summary>
        void DrawEntry(BepInEx.Configuration.ConfigEntryBase e)
        {
            Type t = e.SettingType;
            string key = e.Definition.Key;
            // A missing description becomes an empty string, so the Length check below is safe.
            string descText = e.Description == null ? "" : e.Description.Description;
            try
            {
                if (t == typeof(bool))
                {
                    // Descriptions longer than 110 characters are cut to 107 plus "...", so a
                    // 150-character text is shown as exactly 110 characters.
                    bool b = Switch(key, descText.Length > 110 ? descText.Substring(0, 107) + "..." : descText, (bool)e.BoxedValue);
                    // BoxedValue is assigned only when the switch state differs from the stored
                    // value.
                    if (b != (bool)e.BoxedValue) e.BoxedValue = b;
                    GUILayout.Space(2);
                }
                else if (t == typeof(int) || t == typeof(float))
                {
                    AcceptableValueBase av = e.Description == null ? null : e.Description.AcceptableValues;
                    // The slider is used only when both bounds come back from the
                    // acceptable-values object. If either one is null, the entry falls through to
                    // a plain text field.
                    float? min = Bound(av, "MinValue"), max = Bound(av, "MaxValue");
                    // Convert.ToSingle accepts both a boxed int and a boxed float, so one slider
                    // path serves both types.
                    float cur = Convert.ToSingle(e.BoxedValue);
                    if (min != null && max != null)
                    {
                        float nv = Slide(key, cur, min.Value, max.Value, t == typeof(int) ? "0" : "0.00", Convert.ToSingle(e.DefaultValue));
                        // Mathf.Approximately stops float noise from writing the value back on
                        // every frame. Ints are rounded, so a slider value of 4.6 is stored as 5.
                        // The object casts give the two ternary branches a common type.
                        if (!Mathf.Approximately(nv, cur)) e.BoxedValue = t == typeof(int) ? (object)Mathf.RoundToInt(nv) : (object)nv;
                    }
                    else
                    {
                        // The buffer key combines section and key, so entries with the same key in
                        // different sections keep separate text.
                        string tid = e.Definition.Section + "." + key;
                        // The buffered text wins over the config value, so half-typed input such
                        // as "12a" stays on screen instead of being reset each frame.
                        string s; if (!_textBuf.TryGetValue(tid, out s)) s = e.BoxedValue.ToString();
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(key, _lbl, GUILayout.Width(260));
                        string ns = GUILayout.TextField(s, _field, GUILayout.Width(160));
                        GUILayout.EndHorizontal();
                        _textBuf[tid] = ns;
                        // Parsing happens only when the text changed. A failed parse leaves the
                        // config as it was while the typed text stays in the buffer.
                        if (ns != s)
                        {
                            int iv;
                            float fv;
                            if (t == typeof(int)) { if (int.TryParse(ns, out iv)) e.BoxedValue = iv; }
                            else { if (float.TryParse(ns, out fv)) e.BoxedValue = fv; }
                        }
                    }
                }
                else if (t == typeof(KeyCode))
                {
                    // The as-cast returns null for an entry that isn't a ConfigEntry<KeyCode>, and
                    // such an entry draws nothing.
                    var kc = e as ConfigEntry<KeyCode>;
                    if (kc != null) KeyRow(key, kc, null, null);
                }
                else if (t == typeof(string))
                {
                    AcceptableValueBase av = e.Description == null ? null : e.Description.AcceptableValues;
                    string[] acceptable = null;
                    if (av != null)
                    {
                        // The list is read by reflection from a property named AcceptableValues.
                        // If that property is missing or isn't a string[], acceptable stays null
                        // and the free text field is used.
                        var p = av.GetType().GetProperty("AcceptableValues");
                        if (p != null) acceptable = p.GetValue(av, null) as string[];
                    }
                    if (acceptable != null)
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(key, _lbl, GUILayout.Width(260));
                        for (int i2 = 0; i2 < acceptable.Length; i2++)
                        {
                            // A chip shows as selected when it equals the current value, and
                            // clicking it stores that option.
                            bool sel = ((string)e.BoxedValue) == acceptable[i2];
                            if (Chip(acceptable[i2], sel)) e.BoxedValue = acceptable[i2];
                        }
                        GUILayout.EndHorizontal();
                    }
                    else
                    {
                        string tid = e.Definition.Section + "." + key;
                        // A null string value shows as an empty field.
                        string s; if (!_textBuf.TryGetValue(tid, out s)) s = (string)e.BoxedValue ?? "";
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(key, _lbl, GUILayout.Width(260));
                        string ns = GUILayout.TextField(s, _field, GUILayout.ExpandWidth(true));
                        GUILayout.EndHorizontal();
                        _textBuf[tid] = ns;
                        // Strings need no parsing, so every change is written straight to the
                        // entry.
                        if (ns != s) e.BoxedValue = ns;
                    }
                }
                else
                {
                    // Any other setting type is shown read-only as key and value.
                    GUILayout.Label(key + "   " + (e.BoxedValue == null ? "" : e.BoxedValue.ToString()), _lbl);
                }
            }
            catch (Exception ex)
            {
                GUILayout.Label(key + "   (cannot edit here: " + ex.Message + ")", _hint);
            }
        }
        /// <summary>
        /// Each TipLast attaches its tooltip to the control drawn just before it, so it has to stay
        /// directly after the Sw it explains.
        /// </summary>
        void SoulOrbSwitches()
        {
            Sw(Rules.UnbOrbs, "Monster soul orbs unbreakable", "Monster soul orbs stay in one piece.");
            Sw(OrbTools.Unlimited, "Unlimited monster soul orbs",
                "Monsters have no ceiling on how many soul orbs they drop.");
            Sw(OrbTools.NoExplode, "Monster soul orbs don't explode",
                "Soul orbs never explode, also in the deeper levels.");
            TipLast("From the deeper levels on the game gives every soul orb an explosion. " +
                "This takes it away, so a soul orb that breaks never blows up. Switch it off and the game decides again.");
            Sw(OrbTools.Merge, "Monster soul orb merge", "Monster soul orbs that touch become one with both values. Switches Unlimited monster soul orbs on too.");
            TipLast("Which soul orb stays: one under an indestructible soul orb or drone first, then one a player holds, then the higher value. " +
                "The soul orb that stays can't break for 5 s and sparks. Players without the mod see it too. " +
                "Take EnemyOrbMerge and UnlimitedOrbCap out of the profile when these are on.");
        }

        void DrawValuables()
        {
            Hint("Everything about loot and items. Items move a few at a time so the game never stutters (Esc cancels).");
            Card("Monster soul orbs", SoulOrbSwitches);
            Card("Bring valuables to me", () =>
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Which?"), _lbl, GUILayout.Width(100));
                // Filter index 0 is All, 1 is Small items (red chip) and 2 is Big items (green
                // chip). The index is stored in Plugin.ValuableFilter, and the loot-group card
                // below edits the same setting.
                string[] fl = { "All", "Small items", "Big items" };
                for (int i = 0; i < 3; i++)
                {
                    if (i == 0) { if (Chip(fl[i], Plugin.ValuableFilter.Value == i, GUILayout.Width(130))) Plugin.ValuableFilter.Value = 0; }
                    else if (ChipCol(Lang.T(fl[i]), Plugin.ValuableFilter.Value == i,
                        i == 1 ? new Color(0.95f, 0.35f, 0.32f) : new Color(0.35f, 0.85f, 0.45f), GUILayout.Width(130))) Plugin.ValuableFilter.Value = i;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("How many?"), _lbl, GUILayout.Width(100));
                // 0 stands for "Max", and its chip is labelled that way.
                int[] am = { 1, 5, 10, 15, 20, 25, 30, 50, 0 };
                foreach (int a in am) if (Chip(a == 0 ? "Max" : a.ToString(), Plugin.ValuableAmount.Value == a, GUILayout.Width(60))) Plugin.ValuableAmount.Value = a;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // The button is greyed out while the teleporter is busy or outside a level.
                // GUI.enabled is reset straight after so later controls aren't greyed out too.
                GUI.enabled = !_tp.Busy && Game.InLevel();
                if (Button("Bring valuables to me", Kind.Info)) _tp.BringValuables();
                GUI.enabled = true;
                Hint("Nearest first. Valuables someone is holding, on an extraction point or in a cart are skipped.");
            });
            Card("Move one loot group", () =>
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Categories"), _lbl, GUILayout.Width(100));
                // Each chip toggles its group in or out of _tpGroups. The "Orbs" chip is drawn
                // wider, at 160.
                foreach (string g in Extras.Groups)
                {
                    bool sel = _tpGroups.Contains(g);
                    if (ChipCol(Lang.T(Extras.GroupLabel(g)), sel, ColourFor(g), GUILayout.Width(g == "Orbs" ? 160 : 100))) { if (sel) _tpGroups.Remove(g); else _tpGroups.Add(g); }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // The valuables filter row only appears when the Valuables group is selected.
                if (_tpGroups.Contains("Valuables"))
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Lang.T("Valuables"), _lbl, GUILayout.Width(100));
                    string[] fl = { "All", "Small items", "Big items" };
                    for (int i = 0; i < 3; i++)
                    {
                        if (i == 0) { if (Chip(fl[i], Plugin.ValuableFilter.Value == i, GUILayout.Width(130))) Plugin.ValuableFilter.Value = 0; }
                        else if (ChipCol(Lang.T(fl[i]), Plugin.ValuableFilter.Value == i,
                            i == 1 ? new Color(0.95f, 0.35f, 0.32f) : new Color(0.35f, 0.85f, 0.45f), GUILayout.Width(130))) Plugin.ValuableFilter.Value = i;
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Send to"), _lbl, GUILayout.Width(100));
                // The index of the chosen destination (0 to 4, Me through Truck) is kept in
                // _tpDest and passed to BringCategories.
                string[] dl = { "Me", "Cart", "Extraction", "Scatter", "Truck" };
                for (int d = 0; d < dl.Length; d++) if (Chip(dl[d], _tpDest == d, GUILayout.Width(100))) _tpDest = d;
                GUI.enabled = !_tp.Busy && Game.InLevel();
                // ToList passes a new list built from the selected groups rather than _tpGroups
                // itself.
                if (Button("Send", Kind.Info, GUILayout.Width(110))) _tp.BringCategories(_tpGroups.ToList(), _tpDest, true);
                GUI.enabled = true;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // Batch size ranges from 1 to 100 items per step, and the pause from 0.02 to 2
                // seconds.
                SlideCfg(Plugin.ItemsPerBatch, "Teleport speed: items per step", 1, 100);
                SlideCfg(Plugin.BatchDelay, "Teleport speed: pause between steps (s)", 0.02f, 2f, "0.00");
            });
            Card("While teleporting", () =>
            {
                Sw(Cfg.TeleportShield, "Unbreakable while teleporting", "Teleported items and valuables can't break while they move, and turn normal again after a few seconds. Also for the items you spawn into the truck or cart.");
                SlideCfg(Cfg.TeleportShieldSeconds, "Unbreakable for (seconds)", 1f, 30f, "0");
                Hint("Items land in a tidy grid straight in front of you, so nothing ends up inside something else.");
            });
            Card("Never breaks", () =>
            {
                // allSw and names are parallel arrays and must keep the same order and length. The
                // first column draws indices 0–2 and the second 3–5, with custom descriptions for
                // index 2 (Items) and 3 (Cash bags).
                var allSw = new[] { Rules.UnbValuables, Rules.UnbWeapons, Rules.UnbItems, Rules.UnbCash, Rules.UnbCrates, Rules.UnbCarts };
                string[] names = { "Valuables", "Weapons", "Items", "Cash bags", "Cosmetic boxes", "Carts" };
                Cols(() => { for (int i = 0; i < 3; i++) Sw(allSw[i], names[i], i == 2 ? "Orbs from the shop, drones, Void Staff and every other item." : "Can't be broken."); },
                     () => { for (int i = 3; i < allSw.Length; i++) Sw(allSw[i], names[i], i == 3 ? "The money the extraction pays out. Only the bags, not the rest of the loot." : "Can't be broken."); });
                GUILayout.BeginHorizontal();
                // All, None and Invert each act on all six entries of allSw.
                if (Button("All", Kind.Good)) foreach (var c in allSw) c.Value = true;
                if (Button("None", Kind.Warn)) foreach (var c in allSw) c.Value = false;
                if (Button("Invert", Kind.Normal)) foreach (var c in allSw) c.Value = !c.Value;
                GUILayout.EndHorizontal();
                Hint("Needs the host to keep running Lobby Warden; it refreshes the game's own 'indestructible' flag a few times a second.");
            });
        }

        /// <summary>
        /// Returns false if the view or owner is missing, or if reading them throws.
        /// </summary>
        bool IsMasterAvatar(PlayerAvatar p)
        {
            try { return p.photonView != null && p.photonView.Owner != null && p.photonView.Owner.IsMasterClient; } catch { return false; }
        }

        /// <summary>
        /// Returns -1 when "the active one" is chosen (_selEx null) or when the chosen point is no
        /// longer in the current list.
        /// </summary>
        int ExNumber()
        {
            if (_selEx == null) return -1;
            var e = Exs().FirstOrDefault(x => x.Point == _selEx);
            return e != null ? e.Number : -1;
        }
        /// <summary>
        /// Sends a request with an empty id when there is no target or no SteamId. Perms.Request's
        /// result decides between the confirmation and "try again".
        /// </summary>
        void Ask(int action, PlayerAvatar target, string text)
        {
            Say(Perms.Request(action, target != null ? (Extras.SteamId(target) ?? "") : "", ExNumber())
                ? "Request sent: " + text : "Wait a moment and try again.");
        }

        /// <summary>
        /// Draws the guest page: conflict chip, info card, and a button that opens or closes the
        /// standalone panel with a tooltip on it.
        /// </summary>
        void DrawGuest()
        {
            ConflictChip();
            GuestCardInfo();
            GUILayout.BeginHorizontal();
            if (Button(_modPanelOpen ? "Close my standalone panel" : "Open my standalone panel", Kind.Info, GUILayout.Width(260))) ToggleModPanel();
            TipLast("A small panel next to the game with the same tools. Its tabs (Players, Cart, Monsters) appear by themselves when the host gives you the rights for them. You can also set a key for it under Settings > Hotkeys.");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
        }

        /// <summary>
        /// Guests without _guestAllowed get a limited view: a self-teleport switch, moves to the
        /// truck or to players, and host-side actions gated by permission. Otherwise the full
        /// travel and player cards are drawn. me is read once and used inside the lambdas.
        /// </summary>
        void DrawGuestTeleportTab()
        {
            var me = Game.Me();
            if (!_guestAllowed)
            {
                Card("Move myself", () =>
                {
                    Sw(Cfg.GuestSelfTeleport, "Allow me to teleport myself", "Only to the truck or to another player. Never to an extraction point, never anybody else.");
                    GUI.enabled = Cfg.GuestSelfTeleport.Value && me != null;
                    if (Button("Me to the truck", Kind.Info, GUILayout.Width(200))) Say(Game.GuestToTruck() ? "Moved to the truck" : "Failed: " + Game.LastError);
                    GUI.enabled = true;
                });
                Card("Players", () =>
                {
                    // n counts the other players shown. Null entries and the local player are
                    // skipped, so n of 0 means nobody else is listed.
                    int n = 0;
                    foreach (var p in _players)
                    {
                        if (p == null || Game.IsLocal(p)) continue;
                        n++;
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(Game.NameOf(p), _h2, GUILayout.Width(260));
                        GUI.enabled = Cfg.GuestSelfTeleport.Value && me != null;
                        if (Button("Go to", Kind.Info, GUILayout.Width(100))) Say(Game.GuestToPlayer(p) ? "Moved to " + Game.NameOf(p) : "Failed: " + Game.LastError);
                        GUI.enabled = true;
                        if (Perms.HostHasMod() && Perms.AmAllowedWings())
                        {
                            // PickOf returns 2 for pink and 1 for blue, which marks the matching
                            // toggle. Clicking calls Wings.Pick with true for pink and false for
                            // blue.
                            int pw = Wings.PickOf(p);
                            if (Tog("Wings pink", pw == 2, 110)) Wings.Pick(p, true);
                            if (Tog("Wings blue", pw == 1, 110)) Wings.Pick(p, false);
                        }
                        // Kill is offered only when the host runs the mod, the guest has the kill
                        // right, and the target is neither the master client nor already dead. It
                        // is sent as action code 24 through Ask.
                        if (Perms.HostHasMod() && Perms.AmAllowedKill() && !IsMasterAvatar(p) && !Game.IsDead(p))
                        {
                            if (Button("Kill", Kind.Bad, GUILayout.Width(80))) Ask(24, p, "kill " + Game.NameOf(p));
                        }
                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();
                    }
                    if (n == 0) Hint("You are alone in here.");
                });
                return;
            }
            GuestCardTravel();
            GuestCardPlayers();
        }

        /// <summary>
        /// A null _selEx means "the active one", which matches ExNumber returning -1 in that case.
        /// </summary>
        void DrawGuestExtractionPick()
        {
            var exs = Exs();
            if (exs.Count == 0) { Hint("No extraction points here (only inside a level)."); return; }
            GUILayout.BeginHorizontal();
            GUILayout.Label(Lang.T("Extraction"), _lbl, GUILayout.Width(100));
            if (Chip("The active one", _selEx == null, GUILayout.Width(150))) _selEx = null;
            foreach (var e in exs) if (Chip("Point " + e.Number, _selEx == e.Point, GUILayout.Width(100))) _selEx = e.Point;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        void DrawProfiles()
        {
            // The profile list is loaded lazily and refreshed only after save, overwrite or
            // delete, not on every frame.
            if (_profList == null) _profList = Profiles.Names();
            Card("Save the current setup", () =>
            {
                Hint("A profile remembers the colours, every switch and tick, the sliders and the keys. The live switches of the Me page (god mode, fly, ...) are saved too and come back when you are the host.");
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Name"), _lbl, GUILayout.Width(70));
                _profName = GUILayout.TextField(_profName, _field, GUILayout.Width(300));
                if (Button("Save profile", Kind.Good, GUILayout.Width(150)))
                {
                    Say(Profiles.Save(_profName));
                    _profList = Profiles.Names();
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            });
            // The loop enumerates this local reference, so replacing _profList inside it doesn't
            // change the collection being walked this frame.
            var names = _profList;
            Card("My profiles (" + names.Count + ")", () =>
            {
                if (names.Count == 0) Hint("No profiles yet. Set the mod up the way you like it, type a name above and press Save.");
                foreach (var name in names)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(name, _h2, GUILayout.Width(240));
                    GUILayout.Label(Profiles.Describe(name), _small, GUILayout.Width(140));
                    if (Button("Load", Kind.Info, GUILayout.Width(90)))
                    {
                        Say(Profiles.Load(name));
                        // Loading also clears any pending delete confirmation and sets _win to
                        // null.
                        _win = null; _profSure = "";
                    }
                    if (Button("Overwrite", Kind.Warn, GUILayout.Width(110))) { Say(Profiles.Save(name)); _profList = Profiles.Names(); }
                    // Deleting takes two steps: the first click stores the name in _profSure, and
                    // the "Really delete?" button then deletes it. Only one row can be armed at a
                    // time, and arming another row replaces it.
                    if (_profSure == name)
                    {
                        if (Button("Really delete?", Kind.Bad, GUILayout.Width(140))) { Say(Profiles.Delete(name) ? "Deleted '" + name + "'" : "Could not delete it"); _profSure = ""; _profList = Profiles.Names(); }
                    }
                    else if (Button("Delete", Kind.Bad, GUILayout.Width(90))) _profSure = name;
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                Hint("Files are in BepInEx/config/LobbyWarden/profiles - you can copy them to a friend.");
            });
            Card("Start fresh", () =>
            {
                Hint("The mod always starts with every tick switched off. These two buttons bring you back there at any time.");
                GUILayout.BeginHorizontal();
                if (Button("Switch every tick off", Kind.Warn, GUILayout.Width(220)))
                {
                    // AllOff returns how many ticks it changed. As host, Powers.ForceOff(false) is
                    // called as well.
                    int n = Profiles.AllOff();
                    if (Game.IsHost()) Powers.ForceOff(false);
                    Say(n + " tick(s) switched off");
                }
                if (Button("Back to default settings", Kind.Bad, GUILayout.Width(240)))
                {
                    int n = Profiles.Defaults();
                    if (Game.IsHost()) Powers.ForceOff(false);
                    _win = null;
                    Say(n + " setting(s) set back to default");
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            });
        }

        /// <summary>
        /// Keys in the same case line share a base colour, and unknown keys get a grey one. The
        /// pastel amount is ThemePastel clamped to 0..1 and then halved, so 1.4 gives 0.5 and 0.3
        /// gives 0.15.
        /// </summary>
        Color UpgradeColour(string key)
        {
            Color baseC;
            switch (key)
            {
                case "Health": baseC = Col(0.60f, 0.86f, 0.28f); break;
                case "Stamina": case "Speed": case "CrouchRest": baseC = Col(0.96f, 0.76f, 0.12f); break;
                case "Strength": case "Range": case "Throw": baseC = Col(0.95f, 0.42f, 0.20f); break;
                case "ExtraJump": case "Launch": case "TumbleWings": case "TumbleClimb": baseC = Col(0.42f, 0.72f, 1.00f); break;
                case "MapPlayerCount": baseC = Col(0.52f, 0.62f, 0.30f); break;
                case "DeathHeadBattery": baseC = Col(0.88f, 0.7f, 0.42f); break;
                default: baseC = Col(0.82f, 0.84f, 0.9f); break;
            }
            return Pastel(baseC, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }

        /// <summary>
        /// The 28-pixel rect is reserved in every event so the layout stays the same between
        /// passes, but drawing happens only on Repaint. The 14×14 fill with radius 7 makes a round
        /// dot, and the title is translated before it is upper-cased.
        /// </summary>
        void SecHeader(string title, string extra, Color c)
        {
            title = Lang.T(title);
            Rect r = GUILayoutUtility.GetRect(10, 28, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint)
            {
                RFill(new Rect(r.x + 4, r.center.y - 7, 14, 14), c, 7);
                _secTitle.normal.textColor = c;
                GUI.Label(new Rect(r.x + 26, r.y, r.width - 26, r.height), title.ToUpperInvariant() + (string.IsNullOrEmpty(extra) ? "" : "   " + extra), _secTitle);
            }
        }

        void StrongLabel(string text, Color c, float width)
        {
            // Setting the colour on the shared _strong style also affects later labels drawn with
            // it that don't set their own colour.
            _strong.normal.textColor = c;
            GUILayout.Label(text, _strong, GUILayout.Width(width), GUILayout.Height(30));
        }

        /// <summary>Tooltip for the control the caller just drew (no return value needed there).</summary>
        void TipLast(string text) { TipKick(text); }

        void TipKick(string text)
        {
            // Works only on Repaint and only for enabled controls, so a greyed-out control never
            // shows a tooltip. GetLastRect refers to the last layout control drawn.
            if (Event.current.type != EventType.Repaint || !GUI.enabled) return;
            if (GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition)) _tipText = Lang.T(text);
        }

        /// <summary>Draws the tooltip near the mouse in the main menu.</summary>
        void DrawTip()
        {
            DrawTipIn(_rect.width, _rect.height, false);
        }

        /// <summary>Tooltip for a window of the given size. 'panel' = standalone panel (may cover its header).</summary>
        void DrawTipIn(float winW, float winH, bool panel)
        {
            // Nothing is painted outside Repaint or when no control stored a tooltip text.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(_tipText)) return;
            Vector2 m = Event.current.mousePosition;
            if (panel)
            {
                // In the standalone panel the tooltip is hidden while the mouse is over the top 50
                // pixels (the header), the bottom 6 pixels, or outside the panel's width.
                if (m.y < 50f || m.y > winH - 6f || m.x < 0 || m.x > winW) return;
            }
            else if (!_tipForce)
            {
                // In the main menu it is suppressed left of x 200, above y 64 or within 70 pixels
                // of the bottom, unless _tipForce is set.
                if (m.x < 200f || m.y < 64f || m.y > winH - 70f) return;
            }
            var content = new GUIContent(_tipText);
            // Panel tooltips are at most 300 wide and never wider than the window minus 24. The
            // height is the text wrapped at w-20 plus 18 of padding.
            float w = panel ? Mathf.Min(300f, winW - 24f) : 330f;
            float h = _tipSt.CalcHeight(content, w - 20f) + 18f;
            float x, y;
            if (panel)
            {
                // The tooltip is centred under the cursor and clamped. Mathf.Max keeps the clamp
                // range valid in a narrow window: with winW 250 and w 226 the upper limit is 16.
                x = Mathf.Clamp(m.x - w * 0.5f, 8, Mathf.Max(8, winW - w - 8));
                y = m.y + 26f;
                // If the tooltip would run past the bottom, it flips above the cursor. It is then
                // clamped so it stays below the 52-pixel header area.
                if (y + h > winH - 8f) y = m.y - h - 12f;
                y = Mathf.Clamp(y, 52, Mathf.Max(52, winH - h - 8));
            }
            else
            {
                x = Mathf.Clamp(m.x + 14f, 8, Mathf.Max(8, winW - w - 8));
                // With _tipForce the tooltip goes above the cursor; otherwise it goes 22 pixels
                // below it.
                y = _tipForce ? Mathf.Clamp(m.y - h - 12f, 8, Mathf.Max(8, winH - h - 8)) : Mathf.Clamp(m.y + 22f, 8, Mathf.Max(8, winH - h - 8));
            }
            Rect tr = new Rect(x, y, w, h);
            ROutline(tr, Color.Lerp(_th.Bg, Color.black, 0.45f), _th.Accent, 12);
            GUI.Label(new Rect(tr.x + 10, tr.y + 9, w - 20, h - 12), content, _tipSt);
        }

        /// <summary>Small round tickbox with a tooltip. Returns true once when it was clicked.</summary>
        bool MiniTick(bool on, Color c, string tip)
        {
            tip = Lang.T(tip);
            // A 28×32 cell holds a 20×20 circle. Off shows a ring, made by a card-coloured 16×16
            // fill inside the coloured one, and on shows a small white dot. Hovering strengthens
            // the ring tint. The invisible GUI.Button over the cell reports the click, and the
            // caller has to flip its own state.
            Rect r = GUILayoutUtility.GetRect(28, 32, GUILayout.Width(28), GUILayout.Height(32));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Rect box = new Rect(r.x + 4, r.center.y - 10, 20, 20);
                RFill(box, on ? c : Color.Lerp(_th.Row, c, hover ? 0.95f : 0.65f), 10);
                if (!on) RFill(new Rect(box.x + 2, box.y + 2, 16, 16), _th.Card, 8);
                else RFill(new Rect(box.x + 6, box.y + 6, 8, 8), Col(0.98f, 0.98f, 0.98f), 4);
                if (hover && !_tipKickBanOnly) _tipText = tip;
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }
    }
}
