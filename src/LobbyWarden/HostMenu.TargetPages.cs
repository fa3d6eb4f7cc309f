/*
 * Draws the host menu's pages for offences, players, movement, upgrades and bans, and the host's
 * own cheats, slots, upgrades and looks, using Unity's immediate-mode GUILayout. Each body method
 * runs on every GUI pass, drawing its controls and acting at once when a button returns true.
 * TargetPages and MePages hold a back-reference to the HostMenu (Host) and the local PlayerAvatar
 * (me), and they read and write menu state kept on Host, such as _plClosed, _upgSel, _upgMulti and
 * _reviveAt. Actions on other players go through Host.ForTargets with a per-player function whose
 * bool result is the success. Most switches hand back their new value, which is compared with the
 * current one so that a setter runs only when the user flips it.
 */
using BepInEx.Configuration;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        // =============================  THEMES  =============================

        private class Theme
        {
            /// <summary>
            /// One colour per role the menu can paint with; Name starts empty rather than null.
            /// </summary>
            public Color Bg, Card, Row, Line, Accent, Alt, Text, Dim, Good, Info, Warn, Bad;
            public string Name = "";
        }

        private class ThemeBase
        {
            /// <summary>
            /// Only a name and three colours, a smaller record than Theme.
            /// </summary>
            public string Name;
            public Color Bg, Accent, Alt;
        }

        // =============================  KINDS OF CONTROL  =============================

        private enum Kind
        {
            Normal,
            Good,
            Info,
            Warn,
            Bad,
            Accent,
            Active,     // a highlighted key button: a KeyRow waiting for a key, the menu key at rest
            RebindOn    // the menu key's button while it waits for the new key
        }

        private class SpawnSection
        {
            /// <summary>
            /// Title and Items start empty, never null, so a section can be filled without a null
            /// check.
            /// </summary>
            public string Title = "";
            public List<Spawner.Entry> Items = new List<Spawner.Entry>();
        }

        internal class Found
        {
            /// <summary>
            /// Every field defaults to null or false, unlike Theme.Name and SpawnSection.Title.
            /// </summary>
            public string Tab;
            public string Sub;
            public string Label;
            public string What;
            public string Pin;
            public string Key;
            public bool Page;
            public string SpawnCat;
        }

        private class CardRec
        {
            /// <summary>
            /// Body is the drawing callback for the card, the same (title, action) pairing that
            /// Host.Card takes on the pages below.
            /// </summary>
            public string Title;
            public Action Body;
        }

        // =============================  OFFENCES  =============================
        private void OffencesBody()
        {
            Hint("Protection against griefing, always on: fake kicks are ignored, host steals are stopped (you keep the lobby, the thief is banned), a revive of a living player is refused, a player who falls out of the level is put back, and attackers are banned. Players who try something that is not allowed get a CHEAT tag and an on-screen message; nobody is kicked for that.");

            // With an empty list only this hint shows, because the loop draws nothing and the
            // clear button is skipped.
            if (LobbyGuard.Offences.Count == 0)
                Hint("Nothing caught so far.");

            // Newest first. At is compared with Time.unscaledTime, so with At = 100 and a current
            // time of 142.6 the line reads "43 s ago".
            foreach (var o in LobbyGuard.Offences.OrderByDescending(x => x.At))
            {
                // The "(xN)" suffix appears only for repeat offences, when Count is 2 or more.
                GUILayout.Label( // offender name is never translated
                    o.Name + "   " + o.Why + (o.Count > 1 ? "   (x" + o.Count + ")" : "") + "   " + Mathf.RoundToInt(Time.unscaledTime - o.At) + " s ago", _lbl);
            }

            // The && short-circuits, so the clear button is not even drawn while nothing is
            // listed.
            if (LobbyGuard.Offences.Count > 0 && Button("Clear CHEAT tags", Kind.Warn, GUILayout.Width(180)))
                LobbyGuard.Clear();
        }

        // =============================  Players, upgrades and bans  =============================

        private sealed class TargetPages
        {
            /// <summary>
            /// Both fields are set by the owner before any body is drawn. Every page reads shared
            /// state through Host.
            /// </summary>
            public HostMenu Host;
            public PlayerAvatar me;

            public void PlayersBody()
            {
                Host.ScopeBar();

                GUILayout.BeginHorizontal();
                // If even one block is open, the button folds all of them. Only when every block
                // is folded does it offer to unfold.
                var any = Host._players.Any(IsUnfolded);
                if (Host.Button(any ? "Fold everybody" : "Unfold everybody", Kind.Normal, GUILayout.Width(220)))
                {
                    if (any)
                    {
                        // Folding marks each non-null player's key as closed in _plClosed.
                        foreach (var q in Host._players)
                            if (q != null) Host._plClosed.Add(PKey(q));
                    }
                    else
                    {
                        // Unfolding empties the closed set, which also drops keys of players who
                        // have since left.
                        Host._plClosed.Clear();
                    }
                }
                Host.TipLast("Folds or unfolds every player's block at once.");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                Host.Sw(MoreTools.SlotView, "Slots of the players", "Shows under every player what he carries in his inventory slots.");
                Host.Hint("One block per player (your own options are on the Me tab, not here). Behind a name that shows 'Lobby Warden', tick 'Allow Lobby Warden' to let that player teleport themselves (truck, extraction, players). Finer permissions (items, other players, extraction, or full access) then appear below their name. Everything is off for everybody until you switch it on.");
                // Passes the local avatar with false. The per-player blocks and their permission
                // ticks are drawn there.
                Host.PlayerCards(me, false);
            }

            /// <summary>
            /// A null entry counts as folded, so it can never make the button offer "Fold
            /// everybody".
            /// </summary>
            public bool IsUnfolded(PlayerAvatar q) => q != null && !Host._plClosed.Contains(PKey(q));

            public void MoveBody()
            {
                // Each button gets a third of the page width, so the three move buttons fill one
                // row.
                var w3 = GUILayout.Width(EqW(3, Host.PageW()));

                GUILayout.BeginHorizontal();
                // The move buttons are greyed out while a teleport is still running. GUI.enabled
                // must be reset afterwards, or every later control in this pass would stay
                // disabled.
                GUI.enabled = !Host._tp.Busy;
                // The first argument picks the destination: 0 is the host, 1 is the truck, 2 is
                // the chosen extraction. Only the extraction needs a target, so the others pass
                // null.
                if (Host.Button("Bring to me", Kind.Info, w3))
                    Host._tp.MovePlayers(0, null, Host.OnlyTicked());
                if (Host.Button("Send to truck", Kind.Info, w3))
                    Host._tp.MovePlayers(1, null, Host.OnlyTicked());
                if (Host.Button("Send to extraction", Kind.Info, w3))
                    Host._tp.MovePlayers(2, Host.SelectedEx(), Host.OnlyTicked());
                GUI.enabled = true;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // Heal, Revive and Kill are not gated on the teleporter being busy, unlike the row
                // above.
                if (Host.Button("Heal", Kind.Good, w3))
                    Host.ForTargets(Actions.Heal, "Healed");
                if (Host.Button("Revive", Kind.Good, w3))
                    Host.ForTargets(Actions.Revive, "Revived");
                if (Host.Button("Kill", Kind.Bad, w3))
                    Host.ForTargets(Actions.Kill, "Killed");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Revive at"), Host._lbl, GUILayout.Width(80));
                // The array index is stored as _reviveAt, so the order fixes the meaning: 0 in
                // place, 1 truck, 2 extraction, 3 me.
                var names = new[] { "In place", "Truck", "Extraction", "Me" };
                for (int i = 0; i < names.Length; i++)
                    if (Host.Chip(names[i], Host._reviveAt == i, GUILayout.Width(100))) Host._reviveAt = i;
                // Who() puts the current target set into the label.
                if (Host.Button("Revive " + Host.Who() + " there", Kind.Good, GUILayout.Width(210)))
                    Host.ReviveAllAt();
                GUILayout.EndHorizontal();
            }

            public void UpgradesBody()
            {
                GUILayout.BeginHorizontal();
                if (Host.Chip(Host._upgMulti ? "Selecting several" : "Select several", Host._upgMulti, GUILayout.Width(180)))
                {
                    Host._upgMulti = !Host._upgMulti;
                    // Leaving multi-select empties the selection, so old picks do not come back
                    // the next time it is switched on.
                    if (!Host._upgMulti) Host._upgSel.Clear();
                }

                if (Host._upgMulti)
                {
                    GUILayout.Label(Host._upgSel.Count + " selected", Host._h2, GUILayout.Width(110));

                    if (Host.Button("Select all", Kind.Info, GUILayout.Width(110)))
                    {
                        // Clearing first makes the selection hold exactly the names in
                        // UpgradeNames after "Select all".
                        Host._upgSel.Clear();
                        foreach (var nm in Extras.UpgradeNames) Host._upgSel.Add(nm);
                    }

                    if (Host.Button("Clear", Kind.Normal, GUILayout.Width(80))) Host._upgSel.Clear();
                }

                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                Host.UpgradePicker(false);

                GUILayout.BeginHorizontal();
                if (Host._upgMulti)
                {
                    // Give and take are disabled while nothing is selected, and GUI.enabled is
                    // restored after them.
                    GUI.enabled = Host._upgSel.Count > 0;
                    if (Host.Button("Give the " + Host._upgSel.Count + " selected", Kind.Good))
                        Host.ForTargets(p =>
                        {
                            // The loop runs over a snapshot of the selection. The lambda returns
                            // true whatever each Upgrade call returned, so every target is
                            // reported as upgraded.
                            foreach (var n in Host._upgSel.ToList())
                                Extras.Upgrade(p, n, Host._upgAmount, true);
                            return true;
                        }, "Upgraded");

                    if (Host.Button("Take the " + Host._upgSel.Count + " selected away", Kind.Warn))
                        Host.ForTargets(p =>
                        {
                            foreach (var n in Host._upgSel.ToList())
                                Extras.Upgrade(p, n, -Host._upgAmount, true);
                            return true;
                        }, "Downgraded");
                    GUI.enabled = true;
                }
                else
                {
                    if (Host.Button("Give", Kind.Good))
                        Host.ForTargets(p => Extras.Upgrade(p, Extras.UpgradeNames[Host._upgIdx], Host._upgAmount, true), "Upgraded");

                    if (Host.Button("Take away", Kind.Warn))
                        Host.ForTargets(p => Extras.Upgrade(p, Extras.UpgradeNames[Host._upgIdx], -Host._upgAmount, true), "Downgraded");
                }

                // This button sits outside the if/else, so it shows in both modes.
                if (Host.Button("Clear all their upgrades", Kind.Bad))
                    Host.ForTargets(p => { Extras.ClearUpgrades(p, true); return true; }, "Cleared");
                GUILayout.EndHorizontal();
            }

            public void BansBody()
            {
                // Ban entries come from Moderation; this page only lists them and removes them.
                Host.Hint("A banned player is kicked again every time they come back - saved to disk, so it survives a restart.");
                // The loop runs over a copy, so Unban inside it does not change the collection
                // being walked.
                foreach (var b in Moderation.Bans.ToList())
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(b.Name, Host._h2, GUILayout.Width(240)); // a game player's name, not translated
                    // A timed ban stores its end as UTC ticks, which are turned into local time
                    // for display.
                    string state = b.Forever
                        ? Lang.T("forever")
                        : Lang.T("ends") + " " + new DateTime(b.ExpiresUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("d MMM, HH:mm");
                    GUILayout.Label(state, Host._small, GUILayout.Width(150));
                    if (Host.Button("Unban", Kind.Good, GUILayout.Width(100)))
                    {
                        Moderation.Unban(b.Id);
                        Host.Say(b.Name + " is unbanned");
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }

                // This button is drawn even when the list is empty.
                if (Host.Button("Unban everyone", Kind.Warn, GUILayout.Width(180)))
                {
                    Moderation.UnbanAll();
                    Host.Say("The ban list is empty");
                }
            }
        }

        // =============================  Me  =============================

        private sealed class MePages
        {
            public PlayerAvatar me;
            public HostMenu Host;
            public Action FirstPage;
            public Action SecondPage;
            public Action ThirdPage;
            public Action FourthPage;

            public void StatusBody()
            {
                // With no avatar, only the hint is drawn and nothing else on the page runs.
                if (me == null) { Host.Hint("Not in a game right now."); return; }

                // Health and max health stay 0 if the health component is missing or the read
                // throws. The empty catch keeps the page drawing.
                int hp = 0, mx = 0;
                try
                {
                    if (me.playerHealth != null)
                    {
                        hp = Game.Get<int>(me.playerHealth, "health", 0);
                        mx = Game.Get<int>(me.playerHealth, "maxHealth", 0);
                    }
                }
                catch { }

                // "kinds" counts upgrades above level 0 and "levels" sums them. Levels 3 and 2 in
                // two upgrades give "5 levels in 2 kinds".
                int kinds = 0, levels = 0;
                foreach (var n in Extras.UpgradeNames)
                {
                    int l = Extras.UpgradeLevel(me, n);
                    if (l > 0) { kinds++; levels += l; }
                }

                GUILayout.Label(Lang.T("Upgrades owned: ") + levels + "   (" + kinds + " " + Lang.T("kinds") + ")", Host.NameBig());

                GUILayout.BeginHorizontal();
                GUILayout.Label(Game.NameOf(me) + (Game.IsDead(me) ? "  (down)" : ""), Host._h2, GUILayout.Width(260));
                GUILayout.Label(Lang.T("Health ") + hp + " / " + mx, Host._lbl, GUILayout.Width(170));
                GUILayout.Label(Lang.T("Upgrades: ") + levels + " " + Lang.T("levels in") + " " + kinds + " " + Lang.T("kinds"), Host._lbl);
                GUILayout.EndHorizontal();

                // Owned upgrades are laid out five to a row. Each fifth label closes the row and
                // opens the next, and the final EndHorizontal closes the last row, even when it is
                // empty.
                int shown = 0;
                GUILayout.BeginHorizontal();
                foreach (var n in Extras.UpgradeNames)
                {
                    int l = Extras.UpgradeLevel(me, n);
                    if (l <= 0) continue;
                    // Every upgrade in its own colour.
                    var st = new GUIStyle(Host._lbl) { fontStyle = FontStyle.Bold };
                    st.normal.textColor = Host.UpgradeColour(n);
                    GUILayout.Label(Extras.Pretty(n) + " " + l, st, GUILayout.Width(150));
                    if (++shown % 5 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
            }

            // ----------------------------- Cheats -----------------------------
            public void CheatsTab()
            {
                Host.Card("Cheats", CheatsBody);
                Host.Card("Inventory slots", SlotsBody);
            }

            public void CheatsBody()
            {
                // God mode is simply assigned the switch's value on every pass.
                Actions.GodMe = Host.SwVar("God mode", "Nothing hurts you and you stay alive.", Actions.GodMe);
                bool si = Host.SwVar("Never tire", "Your stamina bar never runs out.", Powers.InfStamina);
                // The setter runs only on a change, not on every frame.
                if (si != Powers.InfStamina) Powers.InfStamina = si;

                bool na = Host.SwVar("Enemies ignore me", "Monsters don't see or chase you.", Powers.NoAggro);
                // SetNoAggro reports whether the change worked. The message appears only on the
                // frame the switch flips.
                if (na != Powers.NoAggro) Host.Say(Powers.SetNoAggro(na) ? (na ? "Monsters ignore you now" : "Monsters notice you again") : "Could not change it - see the log");

                bool oc = Host.SwVar("Grabber doesn't overcharge on enemies", "Hold a monster without your beam charging up.", Powers.NoOvercharge);
                if (oc != Powers.NoOvercharge) Powers.NoOvercharge = oc;
                Host.TipLast("From the deeper levels on, the game charges your grab beam up every time you hold a monster, until it throws it off. This keeps the beam calm, like on level 1. Only your own beam: nobody else notices it and the host does not need the mod.");

                if (me != null)
                {
                    // This shield is kept per player in the CartSafe set, and it is only offered
                    // when the host has an avatar.
                    bool cs = Actions.InSet(PlayerPowers.CartSafe, me);
                    if (Host.SwVar("Cart can't hit", "Nobody can knock you over: not carts, hits or throws. You can still tumble or launch yourself with the tumble key.", cs) != cs)
                    {
                        // After either toggle direction, if the controller's DebugNoTumble flag is
                        // on, it is switched off and Powers.NoTumble is reset to match.
                        Actions.Toggle(PlayerPowers.CartSafe, me);
                        if (Game.Get<bool>(PlayerController.instance, "DebugNoTumble", false))
                        {
                            Game.Set(PlayerController.instance, "DebugNoTumble", false);
                            Powers.NoTumble = false;
                        }
                    }
                }

                // The hint shows the current hotkey value, read from config on every draw.
                Powers.OneShot = Host.SwVar("One shot kills monsters", "Any hit on a monster kills it (also on " + Cfg.OneShotKey.Value + ").", Powers.OneShot);

                bool fl = Host.SwVar("Fly", "Space up, Ctrl down, Shift faster (" + Rules.FlyKey.Value + ").", Powers.Fly);
                // SetFly and SetNoclip are called only when the switch changes, not on every GUI
                // pass.
                if (fl != Powers.Fly) Powers.SetFly(fl);

                bool nc = Host.SwVar("Noclip", "Walk through walls (on together with the Fly key " + Rules.FlyKey.Value + ").", Powers.Noclip);
                if (nc != Powers.Noclip) Powers.SetNoclip(nc);

                Host.SlideCfg(Cfg.FlightSpeed, "Fly speed (m/s)", 1f, 40f, "0.0");

                // With no avatar the && stops before Heal is called, and "Failed" is shown.
                if (Host.Button("Heal me", Kind.Good)) { { Host.Say(me != null && Actions.Heal(me) ? "Healed" : "Failed"); } }
                if (Host.Button("Revive me", Kind.Good)) { { Host.Say(me != null && Actions.Revive(me) ? "Brought back to life" : "You are not dead / failed"); } }
                Host.TipLast("Brings you back to life when you are dead.");

                GUILayout.BeginHorizontal();
                if (me != null)
                {
                    // On failure, the message includes Game.LastError.
                    if (Host.Button("To the truck", Kind.Info)) { { Host.Say(Actions.ToTruck(me, 0) ? "Moved to the truck" : "Failed: " + Game.LastError); } }
                    if (Host.Button("To " + Host.ExName(Host.SelectedEx()), Kind.Info)) { { Host.Say(Actions.ToExtraction(me, Host.SelectedEx(), 0f) ? "Moved to " + Host.ExName(Host.SelectedEx()) : "Failed: " + Game.LastError); } }
                }
                GUILayout.EndHorizontal();
            }

            // ----------------------------- Slots -----------------------------
            public void SlotsBody()
            {
                Host.Sw(Slots.Enabled, "More inventory slots", "Extra slots next to your three. A new number is used when the next level starts, or after Home > Reload this scene.");

                // The stored extra count is clamped to 0..7, so the slider starts inside its 3..10
                // range.
                int mine = 3 + Mathf.Clamp(Slots.Extra.Value, 0, 7);
                // If the config default is not an int, the default total falls back to the game's
                // 3.
                int defTotal = 3 + (Slots.Extra.DefaultValue is int def ? def : 0);
                // _curKey holds this entry's config key only while this one slider is drawn, and
                // it is cleared right after.
                Host._curKey = Slots.Extra.Definition.Key;
                int chose = Mathf.RoundToInt(Host.Slide("Slots in total", mine, 3, 10, "0", defTotal));
                Host._curKey = null;
                // Writes back the total minus the game's three, clamped to 1..7. Choosing 7 in
                // total stores 4 extra.
                if (chose != mine) Slots.Extra.Value = Mathf.Clamp(chose - 3, 1, 7);

                // Slots.Total is read separately from the slider, since a new number takes effect
                // only from the next level on.
                GUILayout.Label(Lang.T("Slots in total:") + " " + Slots.Total, Host._h2);
                Host.TipLast("The game's own three plus the extra ones. This is what you have from the next level on.");

                GUILayout.BeginHorizontal();
                if (Host.Button(MoreTools.SlotWindowOpen ? "Close player slot viewer" : "Player slot viewer", Kind.Info, GUILayout.Width(240)))
                    MoreTools.SlotWindowOpen = !MoreTools.SlotWindowOpen;
                Host.TipLast("A small window with every player and what he carries in his slots. Set the key under Settings > Hotkeys.");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                Host.Hint("Keys 4-9 and 0. Change them in the config (section Slots).");

                Host.Sw(Rules.KeepInv, "Keep inventory", "Items in your inventory slots stay when you die: in the truck, in the shop and in the next level. Items in your hands still drop.");
            }

            // ----------------------------- Me -----------------------------
            public void MeTab()
            {
                Host.Card("My upgrades", MyUpgradesBody);
                Host.Card("Looks", LooksBody);
                Host.Card("Third person (only for you)", Host.ThirdPersonBody);
            }

            public void MyUpgradesBody()
            {
                GUILayout.BeginHorizontal();
                // Four fixed buttons, +1, +5, +10 and +20, each giving that many levels of every
                // upgrade.
                foreach (int add in new[] { 1, 5, 10, 20 })
                {
                    if (Host.Button("All upgrades +" + add, Kind.Good)) { { Host.Say(me != null && Extras.AllUpgrades(me, add, true) ? "Gave +" + add + " of every upgrade" : "Failed"); } }
                }

                GUILayout.Space(8);
                // The typed amount is kept between 1 and 200. The text buffer is passed by ref, so
                // it lives on Host between GUI passes.
                Host._myGive = Host.NumField("lw_mygive", ref Host._myGiveBuf, Host._myGive, 1, 200, 70f);
                if (Host.Button("Give", Kind.Info, GUILayout.Width(90))) { { Host.Say(me != null && Extras.AllUpgrades(me, Host._myGive, true) ? "Gave +" + Host._myGive + " of every upgrade" : "Failed"); } }
                Host.TipLast("Type how many levels of every upgrade you want, then press Give.");
                GUILayout.EndHorizontal();

                // The clear button is drawn only when the host has an avatar.
                if (me != null && Host.Button("Clear my upgrades", Kind.Bad)) { { Extras.ClearToTeam(me); Host.Say("Cleared"); } }
                Host.TipLast("Removes what you gave yourself. With Team upgrades on, you keep the team's upgrades.");
            }

            public void LooksBody()
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Eyes"), Host._lbl, GUILayout.Width(60));
                foreach (var e in Cfg.EyeEffects)
                    if (Host.Chip(e, Cfg.EyeEffect.Value == e)) Cfg.EyeEffect.Value = e;
                GUILayout.EndHorizontal();
                Host.Hint("Everybody sees the eye effect. Flashlight colours and spin poses are not in this version yet.");

                GUILayout.Space(4);
                GUILayout.BeginHorizontal();
                // Pink wings call Wings.Set with true and blue wings with false. The TipLast after
                // each if runs whether or not me is null.
                if (me != null && Host.Tog("Wings pink", Wings.IsPink(me), 130)) Wings.Set(me, true); Host.TipLast("Pink flapping wings on your back, all the time, also when you stand still. Tick again to take them off. Tick other players on the Players tab.");
                if (me != null && Host.Tog("Wings blue", Wings.IsBlue(me), 130)) Wings.Set(me, false); Host.TipLast("Blue flapping wings on your back, all the time, also when you stand still. Tick again to take them off. Tick other players on the Players tab.");
                GUILayout.EndHorizontal();

                // The sliders for placing the wings are drawn below both toggles.
                Host.WingPlaceSliders();
            }
        }
    }
}
