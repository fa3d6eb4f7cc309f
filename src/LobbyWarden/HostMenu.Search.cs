/*
 * Draws the options search box and its result list, then leads the menu to the control that was
 * picked. StartFocus builds a list of tab and sub-page pairs to visit and FocusGo opens each one
 * in turn. FocusCheck compares each drawn control with the target and rings the match, while
 * FocusAdvance steps through the list on repaints and ends through FocusEnd. The _f fields hold
 * this state between frames, and card folding is saved at the start and put back at the end. The
 * same part also draws the mod conflict box and timed banner, a few settings bodies, and flow-row
 * helpers that wrap controls using a running width count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Photon.Pun;
using BepInEx.Configuration;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        /// <summary>
        /// Returns the tab of a clicked result, or null when nothing was clicked in this call; the
        /// picked entry itself is left in _pendingFocus for whoever handles that tab.
        /// </summary>
        private string DrawSearchBox()
        {
            String targetTab = null;

            // The box is 30 high across the full width; the magnifier sits at the left and the
            // text area is inset 28 so typing starts after it.
            var boxRect = GUILayoutUtility.GetRect(10f, 30f, GUILayout.ExpandWidth(true));
            RFill(boxRect, Color.Lerp(_th.Bg, Color.black, 0.28f), 9);
            DrawMagnifier(new Rect(boxRect.x + 7f, boxRect.y + 7f, 16f, 16f), _th.Dim);
            var textRect = new Rect(boxRect.x + 28f, boxRect.y + 4f, boxRect.width - 34f, boxRect.height - 8f);
            var boxStyle = new GUIStyle(_lbl) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            GUI.SetNextControlName("htsearch");
            boxStyle.normal.textColor = _th.Text;
            // The field accepts at most 40 characters; _optSearch only changes when the typed text
            // differs.
            string typed = GUI.TextField(textRect, _optSearch, 40, boxStyle);
            if (typed != _optSearch) { _optSearch = typed; }
            if (String.IsNullOrEmpty(_optSearch))
            {
                var hintStyle = new GUIStyle(boxStyle);
                hintStyle.normal.textColor = _th.Dim;
                // the placeholder has to go once you start typing, otherwise the text
                // clips against it and looks like two words
                if (GUI.GetNameOfFocusedControl() != "htsearch")
                    GUI.Label(textRect, Lang.T("Search options"), hintStyle);
            }

            // A query of only spaces shows no list, and the trimmed text is what gets matched.
            if (!String.IsNullOrEmpty(_optSearch) && _optSearch.Trim().Length > 0)
            {
                var q = _optSearch.Trim();
                // Results on tabs the current role cannot see (host list or guest list) are
                // dropped.
                var have = Game.IsHost() ? HostTabs : GuestTabsNow();
                // Both the raw and the translated label, description and tab are matched
                // case-insensitively, so a query works in either language; SearchIndex entries
                // come before AllFound ones and only the first 14 hits are kept.
                var hits = SearchIndex.Concat(AllFound()).
                    Where(f => Array.IndexOf(have, f.Tab) >= 0 && ( 
                        f.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        f.What.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        f.Tab.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        // what the user can READ
                        Lang.T(f.Label).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        Lang.T(f.What).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        Lang.T(f.Tab).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                    .Take(14).ToList();
                GUILayout.Space(3f);
                if (hits.Count == 0)
                    GUILayout.Label(Lang.T("Nothing found"), _hint);
                else
                {
                    // The list height is 42 per hit plus 6, capped at 260: 3 hits give 132, while
                    // 14 hits would give 594 and are cut to 260 with scrolling.
                    _optSearchScroll = GUILayout.BeginScrollView(_optSearchScroll,
                        GUILayout.Height(Mathf.Min(260f, hits.Count * 42f + 6f)));
                    foreach (var h in hits)
                    {
                        var row = GUILayoutUtility.GetRect(10f, 40f, GUILayout.ExpandWidth(true));
                        // Hover is tested on every event, but only the repaint pass uses it to
                        // draw the highlight.
                        bool over = row.Contains(Event.current.mousePosition);
                        // Drawing happens only on repaint; the invisible button below still runs
                        // on every event so clicks are handled.
                        if (Event.current.type == EventType.Repaint)
                        {
                            if (over) RFill(new Rect(row.x, row.y + 1f, row.width, row.height - 2f), Col(1f, 1f, 1f, 0.07f), 8);
                            var tStyle = new GUIStyle(_lbl) { fontSize = 13, fontStyle = FontStyle.Bold };
                            // Spawn results are tinted with their category colour; all other
                            // results use the normal text colour.
                            tStyle.normal.textColor = h.SpawnCat != null ? ColourFor(h.SpawnCat) : _th.Text;
                            GUI.Label(new Rect(row.x + 8f, row.y + 1f, row.width - 12f, 18f), Lang.T(h.Label), tStyle);
                            var wStyle = new GUIStyle(_lbl) { fontSize = 11 };
                            wStyle.normal.textColor = _th.Dim;
                            // The second row reads "Tab > Sub  -  What", with the sub part left
                            // out when the entry has no sub-page.
                            GUI.Label(new Rect(row.x + 8f, row.y + 18f, row.width - 12f, 16f), Lang.T(h.Tab) + (String.IsNullOrEmpty(h.Sub) ? "" : " > " + Lang.T(h.Sub)) + "  -  " + Lang.T(h.What), wStyle);
                        }
                        // An unstyled button over the whole row makes the full 40-high row
                        // clickable.
                        if (GUI.Button(row, GUIContent.none, GUIStyle.none))
                        {
                            targetTab = h.Tab;
                            _pendingFocus = h;
                            // the list under the box is what was clicked, close it
                            _optSearch = "";
                            // A spawn result picks the spawn kind from its category: Valuables
                            // gives 2, Enemies gives 0, Cosmetic boxes gives 3, and any other
                            // category gives 1 with that category set as the item filter.
                            if (h.SpawnCat != null)
                            {
                                // the item list filters by the same word, keeping it would
                                // hide exactly the item that was picked
                                _search = "";
                                // Valuables and Enemies are their own boxes now
                                if (h.SpawnCat == "Valuables") { _spawnKind = 2; _itemCat = ""; }
                                else if (h.SpawnCat == "Enemies") { _spawnKind = 0; _itemCat = ""; }
                                else if (h.SpawnCat == "Cosmetic boxes") { _spawnKind = 3; _itemCat = ""; }
                                else { _spawnKind = 1; _itemCat = h.SpawnCat; }
                                _shownKey = "";
                                Plugin.Log.LogInfo("[SEARCH] spawn kind '" + h.SpawnCat + "' opened on the Spawn tab");
                            }
                        }
                    }
                    GUILayout.EndScrollView();
                }
                GUILayout.Space(3f);
            }
            // Stays null unless a row was clicked during this call.
            return targetTab;
        }
        // words only, lower case, so '10 s' and '10s' give one key
        private static string Norm(string s)
        {
            // Null or empty gives an empty string, which the matching code treats as no key
            // through its Length checks; "Keep running" becomes "keeprunning".
            if (String.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            foreach (var c in s) if (char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
            return b.ToString();
        }

        // how many sub-pages a tab has
        private static int SubCount(String tab)
        {
            // These counts must agree with the indexes SubIndex returns, because StartFocus loops
            // over 0 to count minus one; any other tab has a single page, index 0.
            if (tab == "Players") return 4;
            if (tab == "Round")   return 3;
            if (tab == "Settings") return 4;
            return 1;
        }
        private static int SubIndex(String tab, String sub)
        {
            // A missing or unknown sub name falls back to 0, the first page of the tab.
            if (String.IsNullOrEmpty(sub)) return 0;
            if (tab == "Players") return sub == "Players rules" ? 1 : sub == "Cheating moderation" ? 2 : 0;
            if (tab == "Round")   return sub == "Round" ? 1 : sub == "Monsters" ? 2 : 0;
            if (tab == "Settings") return sub == "Mods" ? 1 : sub == "Every setting" ? 2 : 0;
            return 0;
        }

        /// <summary>
        /// Builds the visiting order and opens the first page at once. For Tab "Round" with Sub
        /// "Monsters", the plan starts [Round,2], [Round,0], [Round,1], followed by every page of
        /// the other visible tabs unless the entry is a page target.
        /// </summary>
        private void StartFocus(Found f)
        {
            var list = Game.IsHost() ? HostTabs : GuestTabsNow();
            // A Pin text, when set, replaces the label as the text the controls are matched
            // against.
            _fLabel = String.IsNullOrEmpty(f.Pin) ? f.Label : f.Pin;
            _fNorm = Norm(_fLabel);
            _fKeyNorm = Norm(f.Key);
            _fPage = f.Page;
            // Each search starts strict; the fuzzy pass, miss count and plan position are all
            // reset.
            _fFuzzy = false;
            _fFound = false;
            _fMiss = 0;
            _fPlanAt = 0;
            _fStart = Time.unscaledTime;
            _fCard = null;
            _fPlan.Clear();
            int curSub = SubIndex(f.Tab, f.Sub);
            // Pages are stored as string pairs, and FocusGo parses the index back with int.Parse.
            _fPlan.Add(new[] { f.Tab, curSub.ToString() });      // the page we know it is on
            for (int i = 0; i < SubCount(f.Tab); i++)            // then the rest of its tab
                if (i != curSub) _fPlan.Add(new[] { f.Tab, i.ToString() });
            // A page target (_fPage) stays within its own tab; FocusCheck ignores it and
            // FocusAdvance closes it after a short time.
            if (!_fPage)
            {
                foreach (var t in list)                          // and finally the other tabs
                {
                    if (t == f.Tab) continue;
                    for (int i = 0; i < SubCount(t); i++)
                        _fPlan.Add(new[] { t, i.ToString() });
                }
            }
            // The backup is only taken when none is pending, so a second search started mid-search
            // keeps the folding from before the first one. Clearing the set then leaves no card
            // collapsed during the search.
            if (_fBackup == null) _fBackup = new HashSet<String>(_cardCollapsed);
            _cardCollapsed.Clear();
            FocusGo(_fPlan[0]);  // switch straight away, do not wait for the first paint
        }
        private void FocusGo(string[] page)
        {
            // Switching resets the scroll to the top and clears _pendingLevel; only the four named
            // tabs use the sub index, and Map reloads its level list instead.
            _tabName = page[0];
            int sub = int.Parse(page[1]);
            _scroll = Vector2.zero;
            _pendingLevel = null;
            if (_tabName == "Players") _playersSub = sub;
            else if (_tabName == "Round") _roundSub = sub;
            else if (_tabName == "Map") _levels = Game.Levels();
            else if (_tabName == "Settings") _setSub = sub;
        }
        /// <summary>
        /// Puts the folding back but leaves the card holding the match open, then clears _fLabel,
        /// which stops both FocusCheck and FocusAdvance.
        /// </summary>
        private void FocusEnd(bool failed)
        {
            if (_fBackup != null)
            {
                // every page keeps the folding it had, except the card that was opened
                _cardCollapsed.Clear();
                foreach (var c in _fBackup) if (c != _fCard) _cardCollapsed.Add(c);
                _fBackup = null;
            }
            // On failure the menu returns to the first plan entry, the page the entry was listed
            // on, and tells the user.
            if (failed && _fPlan.Count > 0)
            {
                FocusGo(_fPlan[0]);
                Say(Lang.T("Opened the right page, but could not point at the switch."));
                Plugin.Log.LogInfo("[SEARCH] '" + _fLabel + "' was not found on any page");
            }
            _fLabel = null;
        }

        // called from inside every switch/button while a word is set, highlights the match
        private void FocusCheck(String label, Rect r)
        {
            if (_fLabel == null || _fPage) return;
            // Only repaint events count, so layout passes never trigger or draw a match.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            String key = Norm(label);
            // An exact normalised label match comes first; an empty key never matches.
            bool hit = key.Length > 0 && key == _fNorm;
            // Next, the target key is compared with both the control's label and the current key
            // (_curKey), then the current key with the target label.
            if (!hit && _fKeyNorm.Length > 0) hit = key == _fKeyNorm ||
                (_curKey != null && Norm(_curKey) == _fKeyNorm);
            if (!hit && _curKey != null && Norm(_curKey) == _fNorm) hit = true;
            // Loose matching applies only in the second pass and only when both strings have at
            // least 6 characters: "tokenmachinespeedx" contains "tokenmachinespeed" and matches
            // there, but not in the strict pass.
            if (!hit && _fFuzzy && key.Length >= 6 && _fNorm.Length >= 6)
                hit = key.Contains(_fNorm) || _fNorm.Contains(key);
            // At most one ring is drawn per frame, so the first matching control in a frame wins.
            if (!hit || _fDrawnFrame == Time.frameCount) return;
            _fDrawnFrame = Time.frameCount;
            // The first hit records its time and card and scrolls so the control sits 110 below
            // the top of the view, never scrolling past 0.
            if (!_fFound)
            {
                _fFound = true;
                _fAt = Time.unscaledTime;
                _fCard = _curCard;
                _scroll.y = Mathf.Max(0f, r.y - 110f);
                Plugin.Log.LogInfo("[SEARCH] '" + _fLabel + "' found on " + _tabName + " (card '" + (_curCard ?? "-") + "')");
            }
            float age = Time.unscaledTime - _fAt;
            // the ring pulses and fades out over two seconds
            float fade = Mathf.Clamp01((2f - age) / 0.35f);
            // Cos(3π·age) repeats every 2/3 of a second, swinging the alpha between 1 and 0.
            float breathe = 0.5f + 0.5f * Mathf.Cos(age * 3f * Mathf.PI);
            var h = new Color(_th.Accent.r, _th.Accent.g, _th.Accent.b, Mathf.Clamp01(breathe * fade));
            // The ring extends 3 to each side and 2 above and below; four 2.5-thick bars outline
            // it over a fill at 10 percent alpha that fades with it.
            var g = new Rect(r.x - 3f, r.y - 2f, r.width + 6f, r.height + 4f);
            Fill(new Rect(g.x, g.y, g.width, 2.5f), h);
            Fill(new Rect(g.x, g.yMax - 2.5f, g.width, 2.5f), h);
            Fill(new Rect(g.x, g.y, 2.5f, g.height), h);
            Fill(new Rect(g.xMax - 2.5f, g.y, 2.5f, g.height), h);
            Fill(g, new Color(h.r, h.g, h.b, 0.1f * fade));
        }

        // watches the paint loop, moves on when a page has been open long enough
        private void FocusAdvance()
        {
            // Steps are counted on repaints only and only while a target is set.
            if (_fLabel == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            // a tab OPENED by search: the tab row is the answer, so it is always shown and
            // never blinks. Close it again once it has been open long enough to be seen.
            if (_fPage) { if (Time.unscaledTime - _fStart > 0.4f) FocusEnd(false); return; }
            if (_fFound)
            {
                // Ends 2 seconds after the hit, when the ring's fade reaches zero.
                if (Time.unscaledTime - _fAt > 2f) FocusEnd(false);
                return;
            }
            // the first paint after a switch can still be the OLD page, so give every page two passes
            if (++_fMiss < 2) return;
            _fMiss = 0;
            // When the plan runs out, it runs once more in fuzzy mode from the start, and fails
            // after that. A 4-page plan visits up to 8 pages, or 16 repaints.
            if (++_fPlanAt >= _fPlan.Count)
            {
                if (!_fFuzzy) { _fFuzzy = true; _fPlanAt = 0; }
                else { FocusEnd(true); return; }
            }
            FocusGo(_fPlan[_fPlanAt]);
        }


        /// <summary>
        /// Risk 3 or above is red, 2 orange, 1 yellow, and 0 or below green.
        /// </summary>
        private static Color RiskColor(int r) => r >= 3 ? new Color(1f, 0.35f, 0.3f) :
                                                 r == 2 ? new Color(1f, 0.65f, 0.2f) :
                                                 r == 1 ? new Color(1f, 0.9f, 0.35f) : new Color(0.5f, 0.9f, 0.5f);

        // the collapsible caution box about other mods
        private void ConflictChip()
        {
            var clashes = Mods.ActiveClashes();
            // Nothing is drawn, and nothing is logged, when no clashes are active.
            if (clashes == null || clashes.Count == 0) return;
            // The warnings are written once for the life of this object, not on every frame.
            if (!_conflictLogged)
            {
                _conflictLogged = true;
                foreach (var c in clashes)
                    Plugin.Log.LogWarning("[CONFLICT] " + c.Mod + " (" + Mods.RiskLabel(c.Risk) + ") overlaps with Lobby Warden");
            }
            var col = new Color(0.78f, 0.16f, 0.16f, 1f);
            var row = GUILayoutUtility.GetRect(10f, 30f, GUILayout.ExpandWidth(true));
            RFill(row, col, 9);
            var st = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            st.normal.textColor = Color.white;
            // The header shows the clash count and a minus or plus sign; clicking anywhere on it
            // toggles the list.
            GUI.Label(row, Lang.T("Mod conflicts found (") + clashes.Count + ") " + (_conflictOpen ? "-" : "+"), st);
            if (GUI.Button(row, GUIContent.none, GUIStyle.none))
                _conflictOpen = !_conflictOpen;
            if (_conflictOpen)
            {
                var clashStyle = new GUIStyle(_lbl) { fontSize = 12, wordWrap = true, fontStyle = FontStyle.Bold };
                GUILayout.Space(3f);
                foreach (var c in clashes)
                {
                    clashStyle.normal.textColor = RiskColor(c.Risk);
                    // Each feature is turned into its switch label, and empty labels and
                    // duplicates are removed.
                    var switches = c.Features.Select(s => Mods.SwitchLabel(s)).Where(s => s.Length > 0).Distinct().ToList();
                    GUILayout.Label(c.Mod + "  -  " + Mods.RiskLabel(c.Risk) + ": " + c.Why, clashStyle);
                    if (switches.Count > 0)
                    {
                        GUILayout.Label("   " + Lang.T("Advice: turn this mod off, or these functions of Lobby Warden:"), _hint);
                        foreach (var s in switches)
                        {
                            // Each advice line is clickable and starts a search for that switch on
                            // its tab; since Page is not set, the whole plan can be searched.
                            var tab = TabOfSwitch(s);
                            GUILayout.Label("      - " + Lang.T(s) + "   (" + Lang.T(tab) + ")", _hint);
                            // the line itself takes you to the switch
                            if (GUI.Button(GUILayoutUtility.GetLastRect(), GUIContent.none, GUIStyle.none))
                                StartFocus(new Found { Tab = tab, Label = s, What = "" });
                            TipLast(Lang.T("Click: go to the switch") + " '" + Lang.T(s) + "'");
                        }
                    }
                    GUILayout.Space(3f);
                }
                GUILayout.Label(Lang.T("These can cause bugs or glitches. Advice: turn them off."), _hint);
            }
            GUILayout.Space(6f);
        }

        // a big banner at the top of the screen for the first seconds of a level
        private void DrawConflictHud()
        {
            try
            {
                // Only the host sees the banner, and once its time has run out it never shows
                // again in this object's life.
                if (_conflictHudShown || !Game.IsHost()) return;
                var clashes = Mods.ActiveClashes();
                if (clashes == null || clashes.Count == 0) return;
                // The 12-second timer starts on the first call made while in a level; until then
                // nothing is drawn.
                if (_hudUntil <= 0f)
                {
                    if (!Game.InLevel()) return;
                    _hudUntil = Time.unscaledTime + 12f;
                }
                if (Time.unscaledTime > _hudUntil)
                {
                    _conflictHudShown = true;
                    return;
                }
                // Depth -10000 draws the banner over other GUI; the old depth is put back after
                // drawing.
                int oldDepth = GUI.depth;
                GUI.depth = -10000;
                var titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                titleStyle.normal.textColor = Color.white;
                var modStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                var whyStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.UpperLeft, wordWrap = true };
                whyStyle.normal.textColor = new Color(1f, 0.92f, 0.9f);
                var footStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                footStyle.normal.textColor = Color.white;
                // Width is at most 760 and leaves 20 on each side on narrow screens.
                float width = Mathf.Min(Screen.width - 40f, 760f);
                // Height is 54 plus 68 per clash plus 46, matching the 38 title step and the 28 +
                // 40 per clash; two clashes give 236.
                float height = 54f + clashes.Count * 68f + 46f;
                var box = new Rect((Screen.width - width) * 0.5f, 16f, width, height);
                RFill(new Rect(box.x - 3f, box.y - 3f, box.width + 6f, box.height + 6f), new Color(0f, 0f, 0f, 0.55f), 14);
                RFill(box, new Color(0.7f, 0.12f, 0.12f, 0.97f), 12);
                float y = box.y + 10f;
                GUI.Label(new Rect(box.x, y, box.width, 36f), Lang.T("MOD CONFLICTS FOUND"), titleStyle);
                y += 38f;
                foreach (var c in clashes)
                {
                    modStyle.normal.textColor = Color.white;
                    GUI.Label(new Rect(box.x + 24f, y, box.width * 0.58f, 28f), c.Mod, modStyle);
                    modStyle.normal.textColor = RiskColor(c.Risk);
                    GUI.Label(new Rect(box.x + box.width * 0.62f, y, box.width * 0.36f, 28f), Lang.T(Mods.RiskLabel(c.Risk)) + ":", modStyle);
                    y += 28f;
                    GUI.Label(new Rect(box.x + 24f, y, box.width - TileH, 40f), c.Why, whyStyle);
                    y += 40f;
                }
                GUI.Label(new Rect(box.x + 14f, y + 4f, box.width - 28f, 40f), Lang.T("These can cause bugs or glitches. Advice: turn them off."), footStyle);
                GUI.depth = oldDepth;
            }
            catch
            {
            }
        }

        private void HostGameBody()
        {
            Sw(Cfg.RunInBackground, "Keep running in the background", "Stops lobbies dropping when you alt-tab.");
        }

        private void PublicSaveBody()
        {
            Sw(Cfg.SaveInPublicLobbies, "Save runs in public lobbies", "The game only saves private lobbies by itself. With this on, a public server is saved like a private one.");
            // The two options that only matter with public saving on are greyed out while it is
            // off; enabling is restored before the other switches.
            GUI.enabled = Cfg.SaveInPublicLobbies.Value;
            Sw(PublicSave.ChooseSave, "Choose a save when creating a server", "Create Server on the server list first shows the save screen: pick a save or start a new game, then name the server.");
            Sw(PublicSave.Matchmaking, "Also save random-matchmaking lobbies", "Saves runs in lobbies that were found through matchmaking too.");
            GUI.enabled = true;
            Sw(PublicSave.Protect, "Keep the save when the team dies", "In a lobby that is saved, the save file is not deleted when everybody dies.");
            Sw(PublicSave.RememberName, "Remember my server name", "The name box on Create Server starts with the name you used last time.");
            // The remembered-name row only appears while remembering is on, and the Forget button
            // only when a name is stored.
            if (PublicSave.RememberName.Value)
            {
                GUILayout.BeginHorizontal();
                string last = PublicSave.LastName.Value;
                GUILayout.Label(String.IsNullOrEmpty(last) ? "No server name remembered yet." : "Last name: " + last, _lbl);
                GUILayout.FlexibleSpace();
                if (!String.IsNullOrEmpty(last) && Button("Forget it", Kind.Normal, GUILayout.Width(120f)))
                {
                    PublicSave.ForgetName();
                    Say("Server name forgotten");
                }
                GUILayout.EndHorizontal();
            }
        }

        private void TokenSpeedBody()
        {
            SlideCfg(Cfg.TokenSpeed, "Token machine speed (x)", 1f, 25f, "0.0");
            // While the box has focus, its text is left alone; otherwise it is refilled from the
            // setting each frame.
            bool focused = GUI.GetNameOfFocusedControl() == "lw_tokenspeed";
            // while typing, the box keeps what was typed instead of the current value
            if (!focused)
                _tokenText = Cfg.TokenSpeed.Value.ToString("0.0", CultureInfo.InvariantCulture);
            // Enter counts only while the speed box has focus.
            bool enter = focused && Event.current.type == EventType.KeyDown &&
                (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Lang.T("Type a speed"), _lbl, GUILayout.Width(220f));
            GUI.SetNextControlName("lw_tokenspeed");
            _tokenText = GUILayout.TextField(_tokenText, 6, _field, GUILayout.Width(90f), GUILayout.Height(30f));
            bool set = Button("Set", Kind.Accent, GUILayout.Width(80f));
            GUILayout.EndHorizontal();
            if (set | enter)
            {
                // A comma is accepted as the decimal mark, so "2,5" reads as 2.5; values outside
                // the range are clamped, so "40" becomes 25.0. Text that will not parse stays as
                // typed.
                if (float.TryParse((_tokenText ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float speed))
                {
                    speed = Mathf.Clamp(speed, 1f, 25f);
                    Cfg.TokenSpeed.Value = speed;
                    _tokenText = speed.ToString("0.0", CultureInfo.InvariantCulture);
                    Say("Token speed set to " + _tokenText + "x");
                    // Dropping focus lets the next frame refill the box from the stored value.
                    GUI.FocusControl("");
                }
                else Say("Enter a number between 1 and 25");
            }
            if (Button("Reset token speed", Kind.Normal, GUILayout.Width(220f)))
            {
                // DefaultValue is held as an object and is cast back to float.
                Cfg.TokenSpeed.Value = (float)Cfg.TokenSpeed.DefaultValue;
                _tokenText = Cfg.TokenSpeed.Value.ToString("0.0", CultureInfo.InvariantCulture);
                Say("Token speed back to normal");
            }
            Hint("How much faster the cosmetic machine runs through each token. 1 = normal. Only works when you are the host.");
        }

        // rows of controls that wrap onto a new line when the next one does not fit
        private float FlowRoom()
        {
            // Uses _rowWidth when positive; otherwise it subtracts 282 in fixed margins and
            // columns from the window width. Either way it then takes 64 off, so a 900-wide window
            // gives 554.
            return (_rowWidth > 0f ? _rowWidth : _rect.width - 36f - 214f - 10f - 22f) - 64f;
        }
        private void FlowBegin(string label)
        {
            _flowAvail = FlowRoom();
            GUILayout.BeginHorizontal();
            GUILayout.Label(Lang.T(label), _small, GUILayout.Width(FlowLabelW));
            // 98 is the label column's share, and wrapped rows indent by the same amount.
            _flowUsed = 98f;
        }
        private void FlowBeginAfter(float used)
        {
            _flowAvail = FlowRoom();
            GUILayout.BeginHorizontal();
            // For rows without a label, the caller gives the width already taken.
            _flowUsed = used;
        }
        private void FlowNeed(float w)
        {
            // A wrap only happens when something is already on the row past the indent, so an item
            // wider than the room still sits alone on a row. With room 554, used 500 and an
            // 80-wide item, it moves to a new row and used becomes 178.
            if (_flowUsed > 100f && _flowUsed + w > _flowAvail)
            {
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Space(98f);
                _flowUsed = 98f;
            }
            _flowUsed += w;
        }
        private void FlowEnd()
        {
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        private float TogW(string label, float width)
        {
            // The width is the larger of the given width and the text plus the box (30 compact, 36
            // otherwise), plus 6 for spacing.
            return Mathf.Max(width, Mathf.Ceil(TextNeed(_tog, Lang.T(label)) + (_compact ? 30f : 36f))) + 6f;
        }
        private float BtnW(string label, float width)
        {
            // Same idea for buttons: the text plus 16 padding, or the given width if that is
            // larger, plus 4.
            return Mathf.Max(width, Mathf.Ceil(TextNeed(BtnStyle(), Lang.T(label)) + 16f)) + 4f;
        }
        private bool FTog(string label, bool on, float width, string tip = null)
        {
            // The width is counted before drawing so a wrap opens the new row before this control.
            FlowNeed(TogW(label, width));
            bool clicked = Tog(label, on, width);
            if (tip != null) TipLast(tip);
            return clicked;
        }
        private bool FBtn(string label, Kind kind, float width, string tip = null)
        {
            FlowNeed(BtnW(label, width));
            bool clicked = Button(label, kind, GUILayout.Width(width));
            if (tip != null) TipLast(tip);
            return clicked;
        }
        private void FTag(string text, float width, string tip = null)
        {
            // Tags and texts take their fixed width plus 6 for spacing.
            FlowNeed(width + 6f);
            GUILayout.Label(Lang.T(text), _tag, GUILayout.Width(width));
            if (tip != null) TipLast(tip);
        }
        private void FText(string text, float width)
        {
            FlowNeed(width + 6f);
            GUILayout.Label(Lang.T(text), _h2, GUILayout.Width(width));
        }
    }
}
