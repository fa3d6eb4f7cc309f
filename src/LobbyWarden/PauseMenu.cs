/*
 * Adds extra buttons, cloned from the game's own button, to the pause menu page, each shown only
 * while its Wanted check passes. Apply resolves the game's menu types by name and patches the
 * page's Start with a postfix. The postfix starts a coroutine that waits one frame, finds 'Quit
 * game', clones it for each wanted item and re-spaces the column so the new buttons sit below the
 * last original button and 'Quit game' moves down. On later starts, an existing copy is reused,
 * and a copy no longer wanted is removed while 'Quit game' moves back up. LabelKeeper keeps the
 * copy's text showing its label.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden
{
    // Extra entries under 'Quit game' in the game's own pause menu. The options
    // live in our config.
    internal static class PauseMenu
    {
        /// <summary>
        /// Name becomes the clone's object name. The 'LW_' prefix lets the layout code recognise
        /// and skip our own buttons.
        /// </summary>
        private class Item
        {
            internal string Name;
            internal string Label;
            internal Action Click;
            internal Func<bool> Wanted;
        }

        private static readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// Reflection flags for reaching the game's private members.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        private static Type _buttonType;
        private static Type _popupType;
        private static Type _uiButtonType;
        /// <summary>
        /// Shared by every warning in Build and Create, so only the first failure is logged.
        /// </summary>
        private static bool _warned;

        internal static void Apply(Harmony h)
        {
            try
            {
                // Items is cleared first, so calling Apply again does not duplicate entries.
                Items.Clear();
                Items.Add(new Item
                {
                    Name = "LW_InviteButton",
                    Label = "INVITE",
                    Click = delegate { Lobby.OpenInvite(); },
                    Wanted = delegate { return Cfg.InviteButton != null && Cfg.InviteButton.Value && Lobby.CanInvite(); },
                });

                _buttonType = Lobby.FindType("MenuButton");
                _popupType = Lobby.FindType("MenuButtonPopUp");
                _uiButtonType = Lobby.FindType("UnityEngine.UI.Button");

                Type page = Lobby.FindType("MenuPageEsc");
                MethodInfo start = page == null ? null : page.GetMethod("Start", All, null, Type.EmptyTypes, null);
                // Without the page type, its parameterless Start or MenuButton, nothing is patched
                // and only a warning is logged.
                if (start == null || _buttonType == null)
                {
                    Plugin.Log.LogWarning("[MENU] the pause menu was not found: no extra buttons");
                    return;
                }
                h.Patch(start, postfix: new HarmonyMethod(typeof(PauseMenu), "StartPost"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MENU] could not hook the pause menu: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony passes the page as __instance. The coroutine runs on the page itself.
        /// </summary>
        private static void StartPost(object __instance)
        {
            try
            {
                MonoBehaviour mb = __instance as MonoBehaviour;
                if (mb != null)
                {
                    mb.StartCoroutine(Build(mb, Items, false));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MENU] pause menu: " + e.Message);
            }
        }

        /// <summary>
        /// Upper-cases and drops spaces, so "Quit game" and "QUIT GAME" both become "QUITGAME".
        /// Null becomes "".
        /// </summary>
        private static string Normal(string s)
        {
            return (s ?? "").ToUpperInvariant().Replace(" ", "");
        }

        /// <summary>
        /// Reads the button's 'buttonTextString' field. Returns "" if the field is missing, is not
        /// a string, or reading it throws.
        /// </summary>
        private static string TextOf(Component mb)
        {
            try
            {
                FieldInfo f = _buttonType.GetField("buttonTextString", All);
                return f == null ? "" : (f.GetValue(mb) as string ?? "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// An exact "QUITGAME" wins at once. Otherwise the first text containing QUIT is used, e.g.
        /// "Quit to menu" gives "QUITTOMENU". Returns null if no text matches.
        /// </summary>
        private static Component FindQuit(Component[] buttons)
        {
            Component soFar = null;
            foreach (Component b in buttons)
            {
                if (b == null)
                {
                    continue;
                }
                string text = Normal(TextOf(b));
                if (text == "QUITGAME")
                {
                    return b;
                }
                if (soFar == null && text.Contains("QUIT"))
                {
                    soFar = b;
                }
            }
            return soFar;
        }

        // a frame later: the page builds its own buttons in Start
        private static IEnumerator Build(MonoBehaviour page, List<Item> items, bool main)
        {
            yield return null;
            try
            {
                Create(page, items, main);
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[MENU] could not add the buttons: " + e.Message);
                }
            }
        }

        private static void Create(MonoBehaviour page, List<Item> items, bool main)
        {
            if (page == null)
            {
                return;
            }
            // Searches inactive children too, so a hidden 'Quit game' is still found.
            Component quit = FindQuit(page.GetComponentsInChildren(_buttonType, true));
            string where = main ? "main menu" : "pause menu";
            if (quit == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[MENU] 'Quit game' was not found in the " + where + ": no extra buttons");
                }
                return;
            }
            Transform parent = quit.transform.parent;
            if (parent == null)
            {
                return;
            }
            // Main menu: the copy is taken from the button one step above 'Quit game'.
            Component anchor = quit;
            if (main)
            {
                Transform above = LowestAbove(parent, quit.transform, null);
                if (above != null)
                {
                    Component b = above.GetComponent(_buttonType);
                    if (b != null)
                    {
                        anchor = b;
                    }
                }
            }

            List<Transform> made = new List<Transform>();
            bool fresh = false;
            foreach (Item it in items)
            {
                bool wanted = false;
                // A Wanted check that throws counts as not wanted.
                try { wanted = it.Wanted(); } catch { }
                // Find looks only at direct children by name. A hit is a copy made on an earlier
                // opening.
                Transform existing = parent.Find(it.Name);
                if (!wanted)
                {
                    if (existing != null)
                    {
                        // Quit game moves back up by the row the copy held.
                        Transform above = LowestAbove(parent, existing, null);
                        if (above != null && existing.localPosition.y > quit.transform.localPosition.y)
                        {
                            // Example: Quit at -100, the copy at -68 and the lowest original above
                            // it at -36 gives -100 + (-36) - (-68) = -68, so Quit takes the copy's
                            // old row.
                            Move(quit.transform, quit.transform.localPosition.x, quit.transform.localPosition.y + above.localPosition.y - existing.localPosition.y);
                        }
                        UnityEngine.Object.Destroy(existing.gameObject); // a leftover a player turned off
                    }
                    continue;
                }
                if (existing != null)
                {
                    made.Add(existing);
                    continue;
                }
                Transform t = Clone(anchor, parent, it);
                if (t != null)
                {
                    made.Add(t);
                    fresh = true;
                }
            }
            // Re-spacing runs only when a new copy was made. Copies that are only reused already
            // sit in place, and running again would push Quit down a second time.
            if (made.Count == 0 || !fresh)
            {
                return;
            }
            Place(parent, quit.transform, made, where);
        }

        // the lowest button above 'Quit game'
        private static Transform LowestAbove(Transform parent, Transform quit, List<Transform> mine)
        {
            Transform best = null;
            foreach (Transform t in parent)
            {
                if (t == null || !t.gameObject.activeSelf || t == quit || t.name.StartsWith("LW_", StringComparison.Ordinal))
                {
                    continue;
                }
                if (mine != null && mine.Contains(t))
                {
                    continue;
                }
                if (t.GetComponent(_buttonType) == null || t.localPosition.y <= quit.localPosition.y + 1f)
                {
                    continue;
                }
                if (best == null || t.localPosition.y < best.localPosition.y)
                {
                    best = t;
                }
            }
            return best;
        }

        // A copy of 'Quit game': same button, size, layout element and outline, so
        // it reads as one of the game's buttons. What cannot be a copy is swapped.
        private static Transform Clone(Component quit, Transform parent, Item it)
        {
            // Instantiate copies every component of the source under the same parent.
            GameObject go = UnityEngine.Object.Instantiate(quit.gameObject, parent);
            go.name = it.Name;
            go.SetActive(true);

            // the 'MenuButtonPopUp' script and the localization on the copied text
            // would be the game's 'Quit game' acting under our name
            if (_popupType != null)
            {
                Component pop = go.GetComponent(_popupType);
                if (pop != null)
                {
                    UnityEngine.Object.Destroy(pop);
                }
            }
            // Removes any component whose type name contains "Localize", in any case.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c != null && c.GetType().Name.IndexOf("Localize", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    UnityEngine.Object.Destroy(c);
                }
            }

            Component mb = go.GetComponent(_buttonType);
            if (mb != null)
            {
                // SetField skips a field it cannot find or a value of the wrong type, so a change
                // in the game's fields leaves the copy partly unset instead of throwing.
                SetField(mb, "buttonTextString", it.Label);
                SetField(mb, "originalText", it.Label);
                SetField(mb, "menuButtonPopUp", null);
            }
            foreach (TMPro.TMP_Text label in go.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                label.text = it.Label;
            }
            go.AddComponent<LabelKeeper>().Label = it.Label;

            // The copy keeps the base 'UnityEngine.UI.Button': its 'onClick' is
            // replaced with a fresh event that runs our action.
            if (_uiButtonType != null)
            {
                Component ui = go.GetComponent(_uiButtonType);
                if (ui != null)
                {
                    PropertyInfo onClick = _uiButtonType.GetProperty("onClick", All);
                    if (onClick != null)
                    {
                        // A new instance of the property's type replaces the copied event, so
                        // listeners carried over from the source are dropped. If that type is not
                        // a UnityEvent, onClick is left unchanged.
                        object ev = Activator.CreateInstance(onClick.PropertyType);
                        UnityEngine.Events.UnityEvent u = ev as UnityEngine.Events.UnityEvent;
                        if (u != null)
                        {
                            Action action = it.Click;
                            // An exception from the action is logged with the button's label and
                            // not rethrown.
                            u.AddListener(delegate
                            {
                                try { action(); }
                                catch (Exception e) { Plugin.Log.LogWarning("[MENU] " + it.Label + ": " + e.Message); }
                            });
                            onClick.SetValue(ui, ev, null);
                        }
                    }
                    Behaviour behaviour = ui as Behaviour;
                    if (behaviour != null)
                    {
                        // The copy is enabled and made interactable whatever state the source was
                        // in.
                        behaviour.enabled = true;
                    }
                    PropertyInfo interactable = _uiButtonType.GetProperty("interactable", All);
                    if (interactable != null)
                    {
                        interactable.SetValue(ui, true, null);
                    }
                }
            }
            return go.transform;
        }

        /// <summary>
        /// A non-null value whose type the field cannot take is skipped; null is passed through.
        /// Any exception is swallowed.
        /// </summary>
        private static void SetField(object o, string name, object value)
        {
            try
            {
                FieldInfo f = o.GetType().GetField(name, All);
                if (f == null)
                {
                    return;
                }
                if (value != null && !f.FieldType.IsAssignableFrom(value.GetType()))
                {
                    return;
                }
                f.SetValue(o, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects the original, active buttons more than 1 unit above Quit and sorts them from
        /// top to bottom. The step is the median of the gaps over 1 unit between neighbours plus
        /// the gap down to Quit, or 32 if there are none.
        /// </summary>
        private static void Place(Transform parent, Transform quit, List<Transform> mine, string menuName)
        {
            List<Transform> buttons = new List<Transform>();
            foreach (Transform t in parent)
            {
                if (t == null || !t.gameObject.activeSelf || t == quit || mine.Contains(t) || t.name.StartsWith("LW_", StringComparison.Ordinal))
                {
                    continue;
                }
                if (t.GetComponent(_buttonType) == null || t.localPosition.y <= quit.localPosition.y + 1f)
                {
                    continue; // not a button, or not above 'Quit game'
                }
                buttons.Add(t);
            }
            if (buttons.Count == 0)
            {
                return;
            }
            buttons.Sort((a, b) => b.localPosition.y.CompareTo(a.localPosition.y));

            List<float> gaps = new List<float>();
            for (int i = 1; i < buttons.Count; i++)
            {
                float d = buttons[i - 1].localPosition.y - buttons[i].localPosition.y;
                if (d > 1f)
                {
                    gaps.Add(d);
                }
            }
            float below = buttons[buttons.Count - 1].localPosition.y - quit.localPosition.y;
            if (below > 1f)
            {
                gaps.Add(below);
            }
            float step = 32f;
            if (gaps.Count > 0)
            {
                gaps.Sort();
                // Example: buttons at 100, 60 and 20 with Quit at -30 give gaps [40, 40, 50], so
                // step = gaps[1] = 40. With an even count, the upper of the two middle gaps is
                // taken.
                step = gaps[gaps.Count / 2];
            }
            Transform lowestButton = buttons[buttons.Count - 1];
            float above = lowestButton.localPosition.y;
            float x = quit.localPosition.x;
            int n = mine.Count;
            // Quit keeps its old distance below the last button. One new button with the numbers
            // above goes to 20 - 40 = -20, and Quit to 20 - 40 - 50 = -70.
            float distQuit = below > 1f ? below : step;
            for (int i = 0; i < n; i++)
            {
                Move(mine[i], x, above - step * (i + 1));
            }
            Move(quit, x, above - step * n - distQuit);
            // rendering order isn't sorted by height: before 'Quit game' among the
            // siblings
            for (int i = 0; i < n; i++)
            {
                // Each call takes Quit's current index, which shifts Quit one place later, so the
                // copies end up in list order just before it.
                mine[i].SetSiblingIndex(quit.GetSiblingIndex());
            }
            Plugin.Log.LogInfo("[MENU] added " + n + " button(s) to the " + menuName + " ("
                + string.Join(", ", mine.Select(m => m.name).ToArray()) + "), distance " + step.ToString("0.0")
                + ", Quit game was " + distQuit.ToString("0.0") + " under '" + lowestButton.name + "'");
        }

        /// <summary>
        /// Only x and y change; z is kept.
        /// </summary>
        private static void Move(Transform t, float x, float y)
        {
            Vector3 p = t.localPosition;
            p.x = x;
            p.y = y;
            t.localPosition = p;
            // the game puts a button back at 'originalButtonPosition', not at
            // 'localPosition'
            Component mb = t.GetComponent(_buttonType);
            if (mb == null)
            {
                return;
            }
            FieldInfo f = _buttonType.GetField("originalButtonPosition", All);
            // The stored position is updated only when the field exists and is a Vector2.
            if (f != null && f.FieldType == typeof(Vector2))
            {
                f.SetValue(mb, new Vector2(p.x, p.y));
            }
        }
    }

    // The game may fill the copied text again. Our label comes back.
    internal class LabelKeeper : MonoBehaviour
    {
        /// <summary>
        /// An empty label turns the component off.
        /// </summary>
        internal string Label = "";
        private TMPro.TMP_Text[] _texts;

        private void LateUpdate()
        {
            if (string.IsNullOrEmpty(Label))
            {
                return;
            }
            // Texts are collected once, on the first LateUpdate. Text components added later are
            // not covered.
            if (_texts == null)
            {
                _texts = GetComponentsInChildren<TMPro.TMP_Text>(true);
            }
            foreach (TMPro.TMP_Text t in _texts)
            {
                // Writes only when the text differs, so an unchanged label costs nothing per
                // frame.
                if (t != null && t.text != Label)
                {
                    t.text = Label;
                }
            }
        }
    }
}
