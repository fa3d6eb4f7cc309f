/*
 * Supplies the host menu's fixed data: colour themes, the tab lists for the host, guest and
 * mod-panel views with a glyph per tab, card tips, two marker colours, the upgrade groups, the
 * search index, and a table from config section to tab. Everything lives in static fields, so one
 * copy is shared by every HostMenu and built once when the type is first used. Tab names are the
 * common thread: SearchIndex entries, TabIcons keys and SectionTab values all refer to tabs by the
 * exact strings in HostTabs and GuestTabs. Only the texture and style dictionaries and _scaleNow
 * are fields that are not readonly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LobbyWarden
{
    partial class HostMenu : MonoBehaviour
    {
        // ----------------------------------------------------------------------
        // Themes
        // ------------------------------------------------------------------------
        static readonly ThemeBase[] Themes = {
            TB("Violet",  Col(0.060f, 0.035f, 0.090f), Col(0.78f, 0.52f, 1.00f), Col(1.00f, 0.70f, 0.95f)),
            TB("Neon",    Col(0.035f, 0.050f, 0.030f), Col(0.50f, 1.00f, 0.20f), Col(1.00f, 0.90f, 0.10f)),
            TB("Gold",    Col(0.070f, 0.065f, 0.050f), Col(1.00f, 0.82f, 0.15f), Col(1.00f, 0.90f, 0.45f)),
            TB("Ice",     Col(0.035f, 0.055f, 0.085f), Col(0.40f, 0.82f, 1.00f), Col(0.75f, 0.92f, 1.00f)),
            TB("Crimson", Col(0.085f, 0.035f, 0.035f), Col(1.00f, 0.36f, 0.34f), Col(1.00f, 0.75f, 0.40f)),
            TB("Mono",    Col(0.055f, 0.055f, 0.060f), Col(0.92f, 0.92f, 0.95f), Col(0.70f, 0.75f, 0.85f)),
            TB("Dark",    Col(0.055f, 0.060f, 0.075f), Col(0.33f, 0.52f, 1.00f), Col(0.20f, 0.92f, 0.75f)),
        };
        /// <summary>
        /// Static and not readonly, so entries added here stay for the life of the process and are
        /// shared by every HostMenu. The values are Unity textures, whose native memory is released
        /// only when they are destroyed, not when an entry is dropped from the dictionary.
        /// </summary>
        static Dictionary<int, Texture2D> _roundTex = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Keyed by int like _roundTex and just as static, so a style stored once is reused by
        /// every menu instance until it is removed.
        /// </summary>
        static Dictionary<int, GUIStyle> _roundSt = new Dictionary<int, GUIStyle>();
        /// <summary>
        /// Among these four, only Players and Settings have a glyph in TabIcons; Banned players and
        /// Actions appear in no other table here. A position in the array is that tab's index, so
        /// reordering shifts every later index.
        /// </summary>
        static readonly string[] ModPanelTabs = { "Players", "Banned players", "Actions", "Settings" };
        /// <summary>
        /// Fourteen host tabs, each with a TabIcons entry. Every SearchIndex entry for a host tab
        /// names one of these strings exactly, and every SectionTab value is one of them, so
        /// renaming a tab here without renaming it there leaves those entries pointing at no tab.
        /// </summary>
        static readonly string[] HostTabs = { "Me", "Home", "Players", "Round", "Map", "Valuables", "Spawn", "Team upgrades", "Late join",
            "Shop options", "Cart options", "Rules", "Settings", "Mod profiles" };
        /// <summary>
        /// Thirteen guest tabs, all with glyphs. Settings and Mod profiles are shared with the host
        /// list, so they keep the same glyph in both. Apart from those two, My tools and Looks are
        /// the only guest tabs that SearchIndex points to. No SectionTab value is a guest-only tab,
        /// even though SectionTab has a key named Teleport.
        /// </summary>
        static readonly string[] GuestTabs = { "Guest", "My tools", "Teleport", "Cart", "Monsters", "Looks", "Upgrades", "Every server", "Cosmetic tokens", "Crush list", "Mods", "Mod profiles", "Settings" };
        /// <summary>
        /// One glyph string per tab name, shared by host and guest tabs, so a name in both lists,
        /// such as Settings, needs only one key. Several glyphs are reused: Me and My tools both
        /// show ♚, Late join and Teleport », Cart options and Cart ▥, Shop options and Cosmetic
        /// tokens $, Mod profiles and Mods ▤, and Team upgrades and Upgrades ↑. Players is the one
        /// two-glyph entry. A key added twice to this initializer throws when the type is
        /// initialised, which makes the whole HostMenu type unusable.
        /// </summary>
        static readonly Dictionary<string, string> TabIcons = new Dictionary<string, string> {
            { "Me", "♚" }, { "Home", "⌂" }, { "Players", "♟♟" }, { "Round", "↻" }, { "Map", "▲" },
            { "Valuables", "♦" }, { "Spawn", "✚" }, { "Team upgrades", "↑" }, { "Late join", "»" },
            { "Shop options", "$" }, { "Cart options", "▥" }, { "Rules", "§" }, { "Settings", "✱" }, { "Mod profiles", "▤" },
            { "Guest", "☆" }, { "Looks", "◐" }, { "Upgrades", "↑" }, { "Every server", "▣" },
            { "My tools", "♚" }, { "Teleport", "»" }, { "Cart", "▥" }, { "Monsters", "☠" }, { "Cosmetic tokens", "$" },
            { "Crush list", "▼" }, { "Mods", "▤" } };
        /// <summary>
        /// Keyed by card title under the dictionary's default ordinal, case-sensitive comparison,
        /// so only a card titled exactly My upgrades gets this tip. The tab the tip names, Team
        /// upgrades, is one of HostTabs.
        /// </summary>
        static readonly Dictionary<string, string> CardTips = new Dictionary<string, string> { { "My upgrades", "Tip: cap the upgrades you don't want to get too strong FIRST, before you give yourself upgrades - for example Speed, Tumble Wings, Tumble Launch and Range. Set the caps on the Team upgrades tab under 'Cap per upgrade'." } };

        /// <summary>
        /// The three-argument Color constructor sets alpha to 1, so this red is fully opaque.
        /// </summary>
        static readonly Color MuteRed = new Color(1f, 0.32f, 0.32f);
        /// <summary>
        /// Fully opaque like MuteRed: red 0.45, green 0.75 and blue 1 give a light blue set against
        /// MuteRed's red.
        /// </summary>
        static readonly Color SuppressBlue = new Color(0.45f, 0.75f, 1f);

        /// <summary>
        /// Starts at −1, below zero, so it can never equal a positive scale value. Being static, it
        /// keeps its value when the menu is closed and reopened, and it is shared by all instances.
        /// </summary>
        static float _scaleNow = -1f;

        /// <summary>
        /// Names UpgradeGroups by position: index 0 is Body, 1 Tumble, 2 Hands and 3 Other. Both
        /// arrays hold four entries, so a group added to one needs its partner in the other at the
        /// same index.
        /// </summary>
        static readonly string[] UpgradeGroupNames = { "Body", "Tumble", "Hands", "Other" };
        /// <summary>
        /// Thirteen upgrade keys in four groups of 5, 3, 3 and 2; for example, UpgradeGroups[1]
        /// holds Launch, TumbleClimb and TumbleWings under the name Tumble. Each key appears in
        /// exactly one group, spelled exactly as it stands here.
        /// </summary>
        static readonly string[][] UpgradeGroups = {
            new[]{ "Health", "Stamina", "Speed", "CrouchRest", "ExtraJump" },
            new[]{ "Launch", "TumbleClimb", "TumbleWings" },
            new[]{ "Strength", "Throw", "Range" },
            new[]{ "MapPlayerCount", "DeathHeadBattery" },
        };

        /// <summary>
        /// Each entry points a search hit at a tab, with an optional Sub name and, on the Spawn
        /// tab, a SpawnCat. Page is true on seven entries only. Where Pin is set it differs from
        /// Label; for example, Menu scale carries Text and buttons size. Labels repeat across tabs:
        /// God mode, Fly, Noclip and Infinite stamina appear under Me and My tools, and Cart can't
        /// hit under Me, My tools and Players. Entries for one tab are spread through the array
        /// rather than grouped, so anything listing hits in array order mixes tabs.
        /// </summary>
        static readonly Found[] SearchIndex = {
            new Found { Tab = "Spawn", Label = "Melee", SpawnCat = "Melee", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Guns", SpawnCat = "Guns", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Grenades", SpawnCat = "Grenades", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Mines", SpawnCat = "Mines", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Void Staff", SpawnCat = "Void Staff", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Drones", SpawnCat = "Drones", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Orbs", SpawnCat = "Orbs", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Carts", SpawnCat = "Carts", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Upgrades", SpawnCat = "Upgrades", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Health", SpawnCat = "Health", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Crystals", SpawnCat = "Crystals", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Hauler / Scout", SpawnCat = "Hauler / Scout", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Tools", SpawnCat = "Tools", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Valuables", SpawnCat = "Valuables", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Enemies", SpawnCat = "Enemies", What = "Spawn: opens this kind" },
            new Found { Tab = "Spawn", Label = "Cosmetic boxes", SpawnCat = "Cosmetic boxes", What = "Spawn: opens this kind" },
            new Found { Tab = "Me", Label = "More inventory slots", What = "Extra slots next to your three" },
            new Found { Tab = "Me", Label = "Extra slots", What = "How many slots to add (1-7)" },
            new Found { Tab = "Me", Label = "God mode", What = "Nothing can hurt you" },
            new Found { Tab = "Me", Label = "Fly", What = "Free flight through the level" },
            new Found { Tab = "Me", Label = "Noclip", What = "Walk through walls" },
            new Found { Tab = "Me", Label = "Infinite stamina", Pin = "Never tire", What = "Sprint without running out (Never tire)" },
            new Found { Tab = "Me", Label = "Cart can't hit", What = "Nobody can knock you over: not carts, hits or throws" },
            new Found { Tab = "Me", Label = "One shot kills monsters", What = "Any monster dies in one hit" },
            new Found { Tab = "Home", Label = "Set cash", What = "Give yourself money" },
            new Found { Tab = "Home", Label = "Set level", What = "Jump to another run level" },
            new Found { Tab = "Shop options", Label = "Token machine speed", Pin = "Token machine speed (x)", What = "Cosmetic machine runs tokens faster; type a number or reset" },
            new Found { Tab = "Shop options", Label = "Reset token speed", What = "Back to normal token speed" },
            new Found { Tab = "Home", Label = "Open extraction point", Pin = "Open the following extraction point", What = "Opens the next extraction" },
            new Found { Tab = "Map", Label = "Extraction crush list", What = "Red list of what the extraction will crush" },
            new Found { Tab = "Home", Label = "Players panel", What = "Small window with its own hotkey" },
            new Found { Tab = "Late join", Label = "Sync map", Pin = "Sync map now", What = "Shares explored rooms with new players" },
            new Found { Tab = "Spawn", Label = "Spawned items stay", What = "Spawned items come back next level" },
            new Found { Tab = "Late join", Label = "Late join", What = "Open lobby, map, slots and items for players who join late" },
            new Found { Tab = "Late join", Label = "Invite friends", What = "Opens the Steam friends window to invite somebody (also in a level)" },
            new Found { Tab = "Late join", Label = "INVITE button in the pause menu", What = "Show or hide the INVITE button" },
            new Found { Tab = "Players", Label = "Kick", What = "Removes a player, they can return" },
            new Found { Tab = "Players", Label = "Ban", What = "Keeps a player out for days" },
            new Found { Tab = "Players", Label = "Heal", What = "Fills a player's health back up" },
            new Found { Tab = "Players", Label = "Revive", What = "Brings a dead player back" },
            new Found { Tab = "Players", Label = "Kill", What = "Kills the chosen player" },
            new Found { Tab = "Players", Label = "To truck", What = "Sends them back to the truck" },
            new Found { Tab = "Players", Label = "To extraction", What = "Teleports them to the extraction" },
            new Found { Tab = "Players", Label = "Cart can't hit", What = "Nobody can knock this player over (he can still tumble himself)" },
            new Found { Tab = "Players", Label = "Enemies ignore", What = "Monsters never target this player" },
            new Found { Tab = "Players", Label = "Repeat kill (punish)", What = "Kills and revives on repeat" },
            new Found { Tab = "Players", Label = "Crown", What = "Gives this player the crown" },
            new Found { Tab = "Players", Label = "Allow Lobby Warden", What = "Lets a guest use your teleports" },
            new Found { Tab = "Round", Sub = "Extraction", Label = "Extraction Commander", What = "Always on: a box / button on the extraction point that every player can press" },
            new Found { Tab = "Me", Label = "Wings pink / blue", Pin = "Wings pink", What = "Pink or blue wings on your back that flap all the time" },
            new Found { Tab = "Me", Label = "Third person", What = "See yourself from behind (only on your own screen)" },
            new Found { Tab = "Me", Label = "Camera distance", What = "How far behind you the third person camera sits" },
            new Found { Tab = "Me", Label = "Third person key", What = "Quick key for third person on / off" },
            new Found { Tab = "My tools", Label = "God mode", What = "Nothing can hurt you (only you)" },
            new Found { Tab = "My tools", Label = "Infinite stamina", Pin = "Never tire", What = "Sprint without running out (Never tire)" },
            new Found { Tab = "My tools", Label = "Fly", What = "Free flight through the level (only you)" },
            new Found { Tab = "My tools", Label = "Noclip", What = "Walk through walls (only you)" },
            new Found { Tab = "My tools", Label = "Cart can't hit", What = "Nobody can knock you over: not carts, hits or throws" },
            new Found { Tab = "My tools", Label = "Enemies ignore me", What = "Monsters never target you (needs Lobby Warden on the host)" },
            new Found { Tab = "Looks", Label = "Third person", What = "See yourself from behind (only on your own screen)" },
            new Found { Tab = "Looks", Label = "Camera distance", What = "How far behind you the third person camera sits" },
            new Found { Tab = "Looks", Label = "Third person key", What = "Quick key for third person on / off" },
            new Found { Tab = "Looks", Label = "Wings pink / blue", Pin = "Wings pink", What = "Pink or blue wings on your back that flap all the time" },
            new Found { Tab = "Looks", Label = "More inventory slots", What = "Extra slots next to your three" },
            new Found { Tab = "Looks", Label = "Extra slots", What = "How many slots to add (1-7)" },
            new Found { Tab = "Round", Sub = "Extraction", Label = "Top up the extraction", What = "Drops money and cosmetic boxes in" },
            new Found { Tab = "Round", Sub = "Extraction", Label = "Finish extraction", Pin = "Finish", What = "Fills it to the goal and sends it" },
            new Found { Tab = "Round", Sub = "Round", Label = "Save run", What = "Writes the run to disk now" },
            new Found { Tab = "Round", Sub = "Round", Label = "Wipe out all monsters", What = "Clears every monster at once" },
            new Found { Tab = "Round", Sub = "Round", Label = "Smash every door", What = "Opens the level right up" },
            new Found { Tab = "Home", Label = "Charger", Pin = "Charging station never empties", What = "Never empty, can heal players" },
            new Found { Tab = "Home", Label = "Weapons and drones never run empty", What = "Every battery stays full" },
            new Found { Tab = "Map", Label = "Next map", What = "Pick the map coming up" },
            new Found { Tab = "Round", Sub = "Monsters", Label = "Respawn speed", What = "How fast monsters come back" },
            new Found { Tab = "Valuables", Label = "Bring valuables", Pin = "Bring valuables to me", What = "Teleports loot to you" },
            new Found { Tab = "Valuables", Label = "Valuables can't break", Pin = "Never breaks", What = "Drops never damage loot" },
            new Found { Tab = "Spawn", Label = "Spawn items", Page = true, What = "Guns, grenades, carts and tools" },
            new Found { Tab = "Spawn", Label = "Spawn valuables", Page = true, What = "Any valuable from the game" },
            new Found { Tab = "Spawn", Label = "Spawn monsters", Page = true, What = "Any monster from the game" },
            new Found { Tab = "Spawn", Label = "Spawn upgrades", Page = true, What = "Upgrade pickups by colour" },
            new Found { Tab = "Team upgrades", Label = "Give upgrades", What = "Hand upgrades to chosen players" },
            new Found { Tab = "Team upgrades", Label = "Give selection to everyone", Page = true, What = "Ticked upgrades go to all players" },
            new Found { Tab = "Team upgrades", Label = "Team upgrades", What = "Everyone gets every upgrade used" },
            new Found { Tab = "Team upgrades", Label = "Upgrades lying around", What = "Hides upgrade pickups each level" },
            new Found { Tab = "Team upgrades", Label = "Upgrade limits", What = "Ceiling per upgrade for everyone" },
            new Found { Tab = "Cart options", Label = "Cart bank", What = "Carts swallow and bank loot" },
            new Found { Tab = "Cart options", Label = "Vanish speed", What = "How fast loot vanishes in the cart" },
            new Found { Tab = "Cart options", Label = "Store cosmetic boxes", What = "Also hides cosmetic boxes away" },
            new Found { Tab = "Cart options", Label = "Cart crush inside", Pin = "Monster in the cart dies", What = "Monster in the cart dies" },
            new Found { Tab = "Cart options", Label = "Cart recovery", What = "Lost carts return to truck" },
            new Found { Tab = "Cart options", Label = "Pocket cart", What = "Pocket cart keeps its loot in inventory" },
            new Found { Tab = "Cart options", Label = "Hauler: no cap", What = "No size or value limit" },
            new Found { Tab = "Cart options", Label = "Cart runner", What = "Cart drives itself around" },
            new Found { Tab = "Players", Sub = "Players rules", Label = "Leaver loot goes to the truck", What = "Dropped at the truck instead" },
            new Found { Tab = "Players", Sub = "Players rules", Label = "Auto-revive", What = "Dead players come back alone" },
            new Found { Tab = "Players", Sub = "Players rules", Label = "Auto Revive on Location", What = "Bring a head to a cart, point, truck or host" },
            new Found { Tab = "Players", Sub = "Players rules", Label = "Carry players and heads on your back", What = "Grab and press the carry key" },
            new Found { Tab = "Rules", Sub = "Players", Label = "Keep inventory", What = "Slot items stay when you die" },
            new Found { Tab = "Me", Label = "Revive me", What = "Brings you back to life" },
            new Found { Tab = "Rules", Sub = "Loot", Label = "Never breaks", What = "Loot survives every drop" },
            new Found { Tab = "Late join", Sub = "Lobby", Label = "Lock lobby for players to join", What = "The lobby is closed for newcomers (lock joining)" },
            new Found { Tab = "Late join", Sub = "Lobby", Label = "Lobby size", What = "How many players fit" },
            new Found { Tab = "Late join", Sub = "Lobby", Label = "Invite friends", What = "Opens the Steam friends window" },
            new Found { Tab = "Late join", Sub = "Lobby", Label = "Server status on screen", What = "Open / closed, players, joining, leaving" },
            new Found { Tab = "Rules", Label = "Cosmetic tokens", What = "How fast the cosmetic machine runs through a token" },
            new Found { Tab = "Rules", Label = "FPS + PING Performance Overlay", What = "Fps, frame time and ping box on the left, with a size slider" },
            new Found { Tab = "Rules", Label = "Anti-cheat", What = "Flags suspicious mod names" },
            new Found { Tab = "Rules", Label = "Physics settings", What = "Cheaper physics for busy levels" },
            new Found { Tab = "Cart options", Label = "Hauler protection", What = "A cart or Hauler thrown into a pit returns to the truck" },
            new Found { Tab = "Settings", Sub = "Mods", Label = "Mod settings", Page = true, What = "Edit the settings of every installed mod in the game (MODS button in the pause menu)" },
            new Found { Tab = "Rules", Label = "Save runs in public lobbies", What = "Public servers are saved like private ones" },
            new Found { Tab = "Rules", Label = "Choose a save when creating a server", What = "Save screen before the server name" },
            new Found { Tab = "Rules", Label = "Remember my server name", What = "Create Server starts with your last name" },
            new Found { Tab = "Rules", Label = "Keep running in the background", What = "Stops lobbies dropping when you alt-tab" },
            new Found { Tab = "Settings", Label = "Lock window size", What = "Off: green corner to resize the window" },
            new Found { Tab = "Settings", Label = "Pastel", What = "Strong or soft menu colours" },
            new Found { Tab = "Settings", Label = "Language", What = "Pick the menu language" },
            new Found { Tab = "Settings", Label = "Menu key", What = "Which key opens this menu" },
            new Found { Tab = "Settings", Label = "Colour theme", What = "Changes the menu colours" },
            new Found { Tab = "Settings", Label = "Menu scale", Pin = "Text and buttons size", What = "Bigger or smaller text" },
            new Found { Tab = "Settings", Label = "Hotkeys", What = "The menu key and the quick keys: fly, noclip, god mode, one-shot, overlay, players panel" },
            new Found { Tab = "Settings", Label = "Players panel hotkey", Pin = "Players panel", What = "Opens the small players window" },
            new Found { Tab = "Mod profiles", Label = "Save profile", What = "Stores all your current settings" },
            new Found { Tab = "Mod profiles", Label = "Load profile", Page = true, What = "Brings a saved setup back" },
        };
        /// <summary>
        /// Maps a config section name to a host tab; the ExtractionCommander section bound in ECfg
        /// leads to Round. All 26 keys are distinct, and every value is a HostTabs name, never a
        /// guest tab, so the key Teleport maps to Valuables rather than to the guest Teleport tab.
        /// A section missing from the table has no entry, so TryGetValue returns false for it and
        /// the indexer would throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, string> SectionTab = new Dictionary<string, string> {
            { "Slots", "Me" }, { "Own", "Me" }, { "Flight", "Me" }, { "Godmode", "Me" },
            { "CartRunner", "Cart options" }, { "CartOptions", "Cart options" },
            { "LateJoin", "Late join" }, { "Lobby", "Late join" }, { "LobbyGuard", "Late join" },
            { "Extraction", "Round" }, { "ExtractionCommander", "Round" }, { "Station", "Round" }, { "Fill", "Round" },
            { "Rules", "Rules" }, { "CantBeBroken", "Rules" }, { "Physics", "Rules" }, { "Saves", "Rules" },
            { "Performance", "Rules" }, { "Privacy", "Rules" }, { "Teleport", "Valuables" }, { "Valuables", "Valuables" },
            { "Spawning", "Spawn" }, { "Amounts", "Spawn" },
            { "UpgradeCaps", "Team upgrades" }, { "UpgradesOnMap", "Team upgrades" }, { "Upgrades", "Team upgrades" }
        };
    }
}
