using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    // Buttons of ours in the pause menu. The game's own buttons have their
    // behaviour assigned from its Unity editor, which stripped builds compile
    // only partly: a button made out of one of those is clickable but shows
    // nothing.
    //
    // So the buttons added to the pause menu (a page that is stripped too) are
    // COPIES, taken from the game's "Quit game", which does work. The copy
    // keeps the visuals and the hovering effect, and loses the calls back into
    // the page and the game sound of the unfinished buttons.
    internal static class PauseMenu
    {
        private static readonly List<Item> Items = new List<Item>();

        private class Item
        {
            internal string Name;
            internal string Label;
            internal Action Click;
            internal Func<bool> Wanted;
        }

        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private static Type _buttonType;
        private static Type _popupType;
        private static Type _uiButtonType;
        private static bool _warned;

        internal static void Apply(Harmony h)
        {
            try
            {
                // Cleared first so calling Apply again does not add the invite button twice.
                Items.Clear();
                // The invite button: enabled whenever we are synchronising a lobby.
                Items.Add(new Item
                {
                    Name = "LW_InviteButton",
                    Label = "INVITE",
                    Click = () => Lobby.OpenInvite(),
                    Wanted = () => Cfg.InviteButton != null && Cfg.InviteButton.Value && Lobby.CanInvite(),
                });

                _buttonType = Lobby.FindType("MenuButton");
                _popupType = Lobby.FindType("MenuButtonPopUp");
                _uiButtonType = Lobby.FindType("UnityEngine.UI.Button");

                var page = Lobby.FindType("MenuPageEsc");
                var start = page == null ? null : page.GetMethod("Start", All, null, Type.EmptyTypes, null);
                // Without the page's Start or the MenuButton type there is nothing to patch, so no
                // buttons are added and the game's menu stays as it is.
                if (start == null || _buttonType == null)
                {
                    Plugin.Log.LogWarning("[MENU] the pause menu was not found: no extra buttons");
                    return;
                }
                h.Patch(start, postfix: new HarmonyMethod(typeof(PauseMenu), nameof(StartPost)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MENU] could not hook the pause menu: " + e.Message);
            }
        }

        private static void StartPost(object __instance)
        {
            try
            {
                var mb = __instance as MonoBehaviour;
                // The build waits a frame in a coroutine run on the page itself, so it stops with
                // the page if the page is destroyed first.
                if (mb != null) mb.StartCoroutine(Build(mb, Items, main: false));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MENU] pause menu: " + e.Message);
            }
        }

        // Shared by the main menu and the pause menu.
        private static string Normal(string s)
        {
            // Null becomes empty, so a button without a label never matches and never throws.
            return (s ?? "").ToUpperInvariant().Replace(" ", "");
        }

        private static string TextOf(Component mb)
        {
            try
            {
                var f = _buttonType.GetField("buttonTextString", All);
                // Missing field, a non-string value or any reflection failure all give an empty
                // label, which FindQuit simply passes over.
                return (f == null ? null : f.GetValue(mb) as string) ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static Component FindQuit(Component[] buttons)
        {
            Component likely = null;
            foreach (var b in buttons)
            {
                if (b == null) continue;
                var n = Normal(TextOf(b));
                // An exact "QUIT GAME", ignoring case and spaces, wins at once; otherwise the
                // first label holding "QUIT" is used, and null when none does.
                if (n == "QUITGAME") return b;
                if (likely == null && n.Contains("QUIT")) likely = b;
            }
            return likely;
        }

        // One frame late: the menus lay their buttons out once they start,
        // and it is over their final positions that we place ours.
        private static IEnumerator Build(MonoBehaviour page, List<Item> items, bool main)
        {
            yield return null;
            try
            {
                Create(page, items, main);
            }
            catch (Exception e)
            {
                // Logged once for the whole session, since the pause menu builds again on every
                // opening and would otherwise repeat the same warning.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[MENU] could not add the buttons: " + e.Message);
                }
            }
        }

        private static void Create(MonoBehaviour page, List<Item> items, bool main)
        {
            if (page == null) return;

            var quit = FindQuit(page.GetComponentsInChildren(_buttonType, true));
            var menu = main ? "main menu" : "pause menu";
            if (quit == null)
            {
                // A missing button means that the game renamed it:
                // that shows in the log instead of hiding.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[MENU] 'Quit game' was not found in the " + menu + ": no extra buttons");
                }
                return;
            }
            var list = quit.transform.parent;
            if (list == null) return;

            // In the main menu Quit runs lower than the other buttons, and so
            // anchoring on it puts ours way down. What we anchor on should be
            // the lowest of the ordinary buttons.
            Component anchor = quit;
            if (main)
            {
                var raised = LowestAbove(list, quit.transform, null);
                var comp = raised == null ? null : raised.GetComponent(_buttonType);
                if (comp != null) anchor = comp;
            }

            var made = new List<Transform>();
            bool haveNew = false;

            // The pause menu calls this again when it reopens: the buttons
            // already here are reused, and their label is put back.
            foreach (var it in items)
            {
                bool wanted = false;
                // A condition that throws counts as not wanted, so one failing check cannot stop
                // the rest of the menu from building.
                try { wanted = it.Wanted(); } catch { }
                var old = list.Find(it.Name);
                if (!wanted)
                {
                    // A button no longer wanted, such as after the lobby ends, is removed on the
                    // next opening, and Quit game moves back up by the row it held.
                    if (old != null)
                    {
                        var above = LowestAbove(list, old, null);
                        if (above != null && old.localPosition.y > quit.transform.localPosition.y)
                            Move(quit.transform, quit.transform.localPosition.x, quit.transform.localPosition.y + (above.localPosition.y - old.localPosition.y));
                        UnityEngine.Object.Destroy(old.gameObject);
                    }
                    continue;
                }
                // A button left from an earlier opening is reused as it is, so reopening the menu
                // does not stack a new copy on every open.
                if (old != null) { made.Add(old); continue; }

                var t = Clone(anchor, list, it);
                if (t != null) { made.Add(t); haveNew = true; }
            }

            // When every wanted button already exists, nothing is moved again: Quit game was
            // pushed down on the first build, and placing it a second time would push it further.
            if (made.Count == 0 || !haveNew) return;

            Place(list, quit.transform, made, menu);
        }

        // The lowest of the ordinary buttons above Quit game.
        // Ours are told apart by their name, because they may not be in
        // any list yet when this asks.
        private static Transform LowestAbove(Transform parent, Transform quit, List<Transform> mine)
        {
            Transform best = null;
            foreach (Transform ch in parent)
            {
                if (ch == null || !ch.gameObject.activeSelf) continue;
                if (ch == quit) continue;
                // Ours are skipped by their prefix too, since a button left from an earlier
                // opening is not in the list being built now.
                if (ch.name.StartsWith("LW_", StringComparison.Ordinal)) continue;
                if (mine != null && mine.Contains(ch)) continue;
                if (ch.GetComponent(_buttonType) == null) continue;
                // Only buttons higher than Quit game by more than one unit count, so one standing
                // level with it, or below, is never taken as the anchor.
                if (ch.localPosition.y <= quit.localPosition.y + 1) continue;
                if (best == null || ch.localPosition.y < best.localPosition.y) best = ch;
            }
            return best;
        }

        // A copy of the game's Quit game button, with its own label in place
        // of every language's: the LabelKeeper component puts it back when
        // the menu writes the original over it on every refresh.
        private static Transform Clone(Component quit, Transform parent, Item it)
        {
            var go = UnityEngine.Object.Instantiate(quit.gameObject, parent);
            go.name = it.Name;
            go.SetActive(true);

            // Its own pop-up would show the game's tooltip.
            if (_popupType != null)
            {
                var pop = go.GetComponent(_popupType);
                if (pop != null) UnityEngine.Object.Destroy(pop);
            }
            // Whatever else asks the language for its text.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                if (c.GetType().Name.IndexOf("Localize", StringComparison.OrdinalIgnoreCase) < 0) continue;
                UnityEngine.Object.Destroy(c);
            }

            var mb = go.GetComponent(_buttonType);
            if (mb != null)
            {
                SetField(mb, "buttonTextString", it.Label);
                SetField(mb, "originalText", it.Label);
                // Cleared so the copy stops pointing at Quit game's pop-up, whose component was
                // destroyed above.
                SetField(mb, "menuButtonPopUp", null);
            }
            foreach (var t in go.GetComponentsInChildren<TMPro.TMP_Text>(true))
                t.text = it.Label;
            // Given the label to write back after MenuButton overwrites it on refresh.
            go.AddComponent<LabelKeeper>().Label = it.Label;

            // MenuButton does not show its text until the game refreshes the
            // buttons, which is something our buttons are not registered in to
            // see. The Unity button is the one doing the showing and the
            // clicking, so it goes by hand.
            if (_uiButtonType != null)
            {
                var ub = go.GetComponent(_uiButtonType);
                if (ub != null)
                {
                    var onClick = _uiButtonType.GetProperty("onClick", All);
                    if (onClick != null)
                    {
                        // A fresh event replaces the copied one, so the copy drops every listener
                        // Quit game had and only calls our action.
                        var ev = Activator.CreateInstance(onClick.PropertyType);
                        var unity = ev as UnityEngine.Events.UnityEvent;
                        if (unity != null)
                        {
                            var click = it.Click;
                            // A throw here is caught, so that a failing button
                            // does not take the pause menu down with it.
                            unity.AddListener(() => { try { click(); } catch (Exception e) { Plugin.Log.LogWarning("[MENU] " + it.Label + ": " + e.Message); } });
                            onClick.SetValue(ub, ev, null);
                        }
                    }
                    var bh = ub as Behaviour;
                    // The copy may come from a disabled or non-interactable state, so both are
                    // switched on by hand.
                    if (bh != null) bh.enabled = true;
                    var interact = _uiButtonType.GetProperty("interactable", All);
                    if (interact != null) interact.SetValue(ub, true, null);
                }
            }

            return go.transform;
        }

        private static void SetField(object o, string name, object value)
        {
            try
            {
                var f = o.GetType().GetField(name, All);
                if (f == null) return;
                // A value of the wrong type is skipped instead of throwing; null is still written,
                // which clears a reference field.
                if (value != null && !f.FieldType.IsAssignableFrom(value.GetType())) return;
                f.SetValue(o, value);
            }
            catch { }
        }

        // Ours go one gap apart below the lowest of the other buttons, and
        // Quit game is moved down under them. MenuButton remembers each
        // button's place, and that is set too: the menu puts it back when it opens.
        private static void Place(Transform parent, Transform quit, List<Transform> mine, string menuName)
        {
            // The other buttons above Quit game. Our own are left out: they
            // are already part of the set, and are moved here once.
            var others = new List<Transform>();
            foreach (Transform ch in parent)
            {
                if (ch == null || !ch.gameObject.activeSelf) continue;
                if (ch == quit) continue;
                if (mine.Contains(ch)) continue;
                if (ch.name.StartsWith("LW_", StringComparison.Ordinal)) continue;
                if (ch.GetComponent(_buttonType) == null) continue;
                if (ch.localPosition.y <= quit.localPosition.y + 1) continue;
                others.Add(ch);
            }
            if (others.Count == 0) return;

            others.Sort((a, b) => b.localPosition.y.CompareTo(a.localPosition.y));

            // The gap the others already use between one another; Quit game's
            // own gap counts too, and is kept for Quit game.
            var gaps = new List<float>();
            for (int i = 1; i < others.Count; i++)
            {
                float g = others[i - 1].localPosition.y - others[i].localPosition.y;
                if (g > 1) gaps.Add(g);
            }
            float quitGap = others[others.Count - 1].localPosition.y - quit.localPosition.y;
            if (quitGap > 1) gaps.Add(quitGap);
            // Used only when no two buttons are more than one unit apart, such as when Quit game
            // has a single neighbour standing level with it.
            float d = 32f;
            if (gaps.Count > 0)
            {
                gaps.Sort();
                // The median gap, so one odd spacing among the others does not decide the step:
                // gaps of 40, 40 and 90 give 40. With an even count it takes the upper of the two
                // middle values.
                d = gaps[gaps.Count / 2];
            }

            var anchor = others[others.Count - 1];
            float top = anchor.localPosition.y;
            float x = quit.localPosition.x;

            int n = mine.Count;
            float quitD = quitGap > 1 ? quitGap : d;
            // Ours take the rows directly under the lowest other button, one gap each, and Quit
            // game goes below the last of them by its own former gap. With the anchor at y = 100,
            // d = 40, two buttons and a quit gap of 50, ours land at 60 and 20 and Quit game at
            // -30.
            for (int i = 0; i < n; i++) Move(mine[i], x, top - d * (i + 1));
            Move(quit, x, top - d * n - quitD);
            // Each of ours is put at Quit game's sibling index in turn, which moves Quit game up
            // by one each time, so ours end up before it in the list in the order they were made.
            foreach (var m in mine) m.SetSiblingIndex(quit.GetSiblingIndex());

            Plugin.Log.LogInfo("[MENU] added " + n + " button(s) to the " + menuName + " (" + string.Join(", ", mine.Select(m => m.name).ToArray()) + "), distance " + d.ToString("0.0") + ", Quit game was " + quitD.ToString("0.0") + " under '" + anchor.name + "'");
        }

        private static void Move(Transform t, float x, float y)
        {
            var p = t.localPosition;
            p.x = x;
            p.y = y;
            t.localPosition = p;
            var mb = t.GetComponent(_buttonType);
            if (mb == null) return;
            var f = _buttonType.GetField("originalButtonPosition", All);
            // The remembered position is kept in step with the move, or the menu would put the
            // button back where it was when it opens.
            if (f != null && f.FieldType == typeof(Vector2))
                f.SetValue(mb, new Vector2(p.x, p.y));
        }
    }

    // Puts one label back where it was taken from, because MenuButton writes
    // its own words in every time the pause menu is shown.
    internal class LabelKeeper : MonoBehaviour
    {
        internal string Label = "";
        private TMPro.TMP_Text[] _texts;
        private void LateUpdate()
        {
            // An empty label means nothing to keep, so the texts are left alone.
            if (string.IsNullOrEmpty(Label)) return;
            // The texts are looked up once, on the first frame; text components added later are
            // not covered.
            if (_texts == null) _texts = GetComponentsInChildren<TMPro.TMP_Text>(true);
            foreach (var t in _texts)
                if (t != null && t.text != Label) t.text = Label;
        }
    }
}
