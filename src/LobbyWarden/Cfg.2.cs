/*
 * Declares the mod's BepInEx settings as static ConfigEntry fields and binds them in one pass,
 * with default values and accepted ranges or lists. It also offers helpers that read and rewrite
 * the comma-separated upgrade-limit and share-exclude strings. Bind has to run before any field is
 * read, because until then every entry field is null. OwnCapFor and ShareExcluded check for a null
 * entry, while the other helpers read .Value directly and expect Bind to have run. The limit
 * strings are parsed into case-insensitive dictionaries on each call and written back as
 * "Name:Limit" text, so the setting's text is the only stored copy. ShareExcluded keeps a parsed
 * set and rebuilds it only when the setting's text changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Holds only static state. Each ConfigEntry field is assigned once inside Bind, and the two
    /// readonly arrays serve both as lists of accepted values and as the source of defaults.
    /// </summary>
    internal static class Cfg
    {
        // ---- Cosmetics ----
        internal static ConfigEntry<float> TokenSpeed;    // token machine speed multiplier
        /// <summary>
        /// Bound with EyeEffects[0] as the default and an AcceptableValueList built from the same
        /// array, so the default is always one of the accepted values.
        /// </summary>
        internal static ConfigEntry<string> EyeEffect;  // visible eye effect

        // ---- Visuals ----
        internal static readonly string[] EyeEffects = { "None", "Red", "Green", "Love",
            "CeilingEye", "Inverted", "Energy" };

        // ---- Menu / theme ----
        internal static ConfigEntry<string> Theme;
        // menu language
        internal static ConfigEntry<string> Language;
        /// <summary>
        /// Bind limits this to 0..1 with an AcceptableValueRange, and the default is 0.
        /// </summary>
        internal static ConfigEntry<float> ThemePastel;   // 0 = colourful ... 1 = pastel
        /// <summary>
        /// Bind limits this to 0..1, and the default of 0 gives the dark background.
        /// </summary>
        internal static ConfigEntry<float> ThemeLight;    // 0 = dark ... 1 = light background
        /// <summary>
        /// Bind accepts 50 to 3000 with a default of 800. Each drawn entry is a button, which is
        /// why the upper bound exists.
        /// </summary>
        internal static ConfigEntry<int> SpawnListMax;   // how many entries a spawn list draws
        // remembered menu window
        internal static ConfigEntry<float> MenuX, MenuY, MenuWidth, MenuHeight;
        /// <summary>
        /// Default true, meaning the window can be moved but not resized. It is bound with a plain
        /// description, so no value check is attached.
        /// </summary>
        internal static ConfigEntry<bool> MenuLocked;
        // keep the picked map for every next level instead of only the next one
        internal static ConfigEntry<bool> MapPickSticky;

        // ---- Charging station ----
        internal static ConfigEntry<int> ChargeHealRate;     // health per second
        /// <summary>
        /// Bind accepts 0.5 to 15 metres with a default of 3.
        /// </summary>
        internal static ConfigEntry<float> ChargeHealRadius;   // how close the player must stand (metres)

        // ---- Upgrade ceilings ----
        // single switch: when off, players may level up as much as they like
        internal static ConfigEntry<bool> UpgradeCapsEnabled;
        // upgrades normally placed on the map
        internal static ConfigEntry<bool> MapUpgradesRandom;   // spawn a random amount (up to count) each level
        /// <summary>
        /// Text such as "Speed:5, Strength:15". ParseLimits reads it, SetLimit rewrites it and
        /// LimitOf looks up one name. A name that is missing, or whose limit is 0, gives 0 from
        /// LimitOf, which the helpers treat as no ceiling.
        /// </summary>
        internal static ConfigEntry<string> UpgradeLimits;
        // upgrades that must never appear on a map
        internal static ConfigEntry<string> MapUpgradesExclude;   // names, comma separated
        // upgrades that are NOT shared when 'Team upgrades' is on
        internal static ConfigEntry<string> ShareExclude;   // names, comma separated

        // levels of every upgrade that 'give all upgrades' grants
        internal static ConfigEntry<int> UpgradeAmount;

        // default level number for 'set level'
        internal static ConfigEntry<int> TargetLevel;

        /// <summary>
        /// Counted in thousands according to its description in Bind, so the default 1000 means one
        /// million. Bind accepts 0 to 2,000,000.
        /// </summary>
        internal static ConfigEntry<int> CashAmount;

        // ---- Fill (loot) ----
        internal static ConfigEntry<int> FillMoney;          // 50,000 default (dollars)
        /// <summary>
        /// Bind accepts 0 to 100 with a default of 4. With the default four rarities in
        /// FillCrateTypes that makes 16 crates, well under FillMaxObjects' default of 200.
        /// </summary>
        internal static ConfigEntry<int> FillCratesPerType;  // how many of each rarity the Fill button puts in
        /// <summary>
        /// Bind accepts 1 to 2000 with a default of 200. The lower bound of 1 keeps this cap from
        /// ever being zero.
        /// </summary>
        internal static ConfigEntry<int> FillMaxObjects;     // safety cap per Fill (every crate is a physics object)
        /// <summary>
        /// Bind accepts 0.5 to 30 metres with a default of 2.5.
        /// </summary>
        internal static ConfigEntry<float> FillHeight;         // how high the loot is stacked, in metres
        /// <summary>
        /// Bind accepts 0 to 0.5 metres with a default of 0.05. A value of 0 is allowed and means
        /// no space between crates.
        /// </summary>
        internal static ConfigEntry<float> FillGap;            // gap between filled crates, in metres
        /// <summary>
        /// Free text with no accepted-value check. The default lists four rarities, and per its
        /// description an empty string means Fill adds cash only.
        /// </summary>
        internal static ConfigEntry<string> FillCrateTypes;     // which rarities Fill uses, comma separated

        // ---- Auto-revive / punish ----
        internal static ConfigEntry<string> AutoReviveWhere;   // where an auto-revived player goes
        /// <summary>
        /// Bind accepts 1 to 60 seconds with a default of 5.
        /// </summary>
        internal static ConfigEntry<float> AutoReviveDelay;  // seconds a player stays dead before it happens
        /// <summary>
        /// Bind accepts 0.5 to 30 seconds with a default of 3.
        /// </summary>
        internal static ConfigEntry<float> PunishInterval;   // seconds between each kill / revive step

        // ---- God mode ----
        internal static ConfigEntry<bool> GodFullHealth;
        /// <summary>
        /// Default off. Its description says it revives a protected player at once if they still
        /// die.
        /// </summary>
        internal static ConfigEntry<bool> GodAutoRevive;

        // ---- Flight ----
        internal static ConfigEntry<float> FlightSpeed;          // metres per second while flying

        // ---- Your own upgrades ----
        internal static ConfigEntry<bool> GuestSelfTeleport;     // let a player move themselves in somebody else's lobby

        /// <summary>
        /// Gates OwnCapFor. While this is off, or still null before Bind, OwnCapFor returns 0 for
        /// every upgrade.
        /// </summary>
        internal static ConfigEntry<bool> OwnCapsEnabled;    // apply your own ceilings in every lobby
        /// <summary>
        /// Default off. Its description limits the effect to items the local player holds.
        /// </summary>
        internal static ConfigEntry<bool> OwnNeverEmpty;     // keep your own weapons / drones / batteries loaded
        /// <summary>
        /// Bind accepts 0 to 100. OwnCapFor combines it with the per-upgrade entry in
        /// OwnUpgradeLimits, and the lower non-zero value wins.
        /// </summary>
        internal static ConfigEntry<int> OwnUpgradeCap;     // highest level your own upgrades may reach (0 = off)
        // cosmetic only: your own wings, visible to players that also run the mod
        internal static ConfigEntry<int> OwnWings;           // which wings you wear: 0 none, 1 blue, 2 pink
        /// <summary>
        /// Uses the same "Name:Limit" format as UpgradeLimits. SetOwnLimit writes it, and
        /// OwnLimitOf reads one entry from it.
        /// </summary>
        internal static ConfigEntry<string> OwnUpgradeLimits;    // per-upgrade ceilings for your own upgrades

        // ---- Quick keys ----
        internal static ConfigEntry<KeyCode> GodKey;
        /// <summary>
        /// Each quick key defaults to KeyCode.None, so no key is assigned until the user picks one.
        /// </summary>
        internal static ConfigEntry<KeyCode> OneShotKey;
        /// <summary>
        /// The number of levels granted comes from UpgradeAmount, per this key's description.
        /// </summary>
        internal static ConfigEntry<KeyCode> MaxUpgradesKey;
        /// <summary>
        /// Defaults to KeyCode.None, like the other quick keys.
        /// </summary>
        internal static ConfigEntry<KeyCode> PerfOverlayKey;
        /// <summary>
        /// Defaults to KeyCode.None. Its description says the panel works apart from the main menu.
        /// </summary>
        internal static ConfigEntry<KeyCode> PlayersPanelKey;

        // Part of an item name. The 'Spawn boomstick' button looks for it.
        internal static ConfigEntry<string> GunItemName; // shotgun

        // ---- Grenades ----
        internal static ConfigEntry<float> GrenadeChainRadius;
        /// <summary>
        /// Bind accepts 1 to 100 with a default of 10. GrenadeChainRadius (1 to 30 m, default 8)
        /// sets how far the chain reaches.
        /// </summary>
        internal static ConfigEntry<int> GrenadeChainMax;

        // ---- Physics ----
        internal static ConfigEntry<float> PhysSleepThreshold;
        /// <summary>
        /// Bind accepts 0.05 to 0.333 with a default of 0.1. The upper bound equals the game
        /// default named in the description.
        /// </summary>
        internal static ConfigEntry<float> PhysMaxDeltaTime;
        // physics updates per second
        internal static ConfigEntry<float> PhysTickRate;
        /// <summary>
        /// Bind accepts 8 to 120 metres with a default of 50.
        /// </summary>
        internal static ConfigEntry<float> PhysSleepDistance;

        // ---- Performance overlay ----
        internal static ConfigEntry<float> PerfOverlaySize;        // text size of the fps box
        /// <summary>
        /// Bind accepts 0.7 to 2.5 with a default of 1.2. It is bound in the "Lobby" section, not
        /// in "Performance".
        /// </summary>
        internal static ConfigEntry<float> LobbyStatusSize;        // text size of the lobby status
        // remembered position of the fps overlay (-1 = default top-left place)
        internal static ConfigEntry<float> PerfOverlayX;
        /// <summary>
        /// Bound with a plain description and no range, so any float is stored. The default of -1,
        /// like that of PerfOverlayX, stands for the default place.
        /// </summary>
        internal static ConfigEntry<float> PerfOverlayY;

        /// <summary>
        /// Bind accepts 1 to 12 with a default of 4. The description gives 6 as the game's own
        /// value.
        /// </summary>
        internal static ConfigEntry<int> PhysSolverIterations;
        /// <summary>
        /// Bind accepts 1 to 8 with a default of 1.
        /// </summary>
        internal static ConfigEntry<int> PhysSolverVelocityIterations;

        // ---- Publishing ----
        internal static ConfigEntry<bool> SaveInPublicLobbies;   // let the game save runs you host in any public lobby
        /// <summary>
        /// Bound in the "Compatibility" section with a default of off.
        /// </summary>
        internal static ConfigEntry<bool> RunInBackground;        // keep the game running when its window loses focus

        // ---- Teleport ----
        internal static ConfigEntry<bool> TeleportAutoStand;
        /// <summary>
        /// Default on. Its description says it logs whether each teleported player arrived.
        /// </summary>
        internal static ConfigEntry<bool> TeleportLog;
        // protect items while Lobby Warden moves them
        internal static ConfigEntry<bool> TeleportShield;
        /// <summary>
        /// Bind accepts 1 to 30 seconds with a default of 6. TeleportShield has to be on for this
        /// to matter, per its description.
        /// </summary>
        internal static ConfigEntry<float> TeleportShieldSeconds;

        // ---- Lobby ----
        // close the lobby so nobody can join (also in the middle of a level / in the truck)
        internal static ConfigEntry<bool> LobbyLock;
        // Let players join any time, even mid-level. Keeps the Photon room and the Steam
        // lobby open after the host presses Start.
        internal static ConfigEntry<bool> LobbyKeepOpen;
        // lobby status panel (open/closed, players, joining, leaving)
        internal static ConfigEntry<bool> LobbyStatusOn;
        // Puts [LOBBY WARDEN] in front of your server name in the public server list.
        internal static ConfigEntry<bool> TagServerName;
        // a real INVITE button in the pause menu (opens the Steam overlay on your own friend list)
        internal static ConfigEntry<bool> InviteButton;

        // ---- Spawning ----
        internal static ConfigEntry<int> SpawnCount;
        /// <summary>
        /// Default off. Its description covers monsters spawned from the menu.
        /// </summary>
        internal static ConfigEntry<bool> EnemiesStay;

        // ---- Cart ----
        internal static ConfigEntry<bool> CartCrushInside;
        /// <summary>
        /// Default off. CartCrushSpeed sets the speed a push must reach for this to kill.
        /// </summary>
        internal static ConfigEntry<bool> CartCrushImpact;
        /// <summary>
        /// Bound under the key "CartRecovery" with a default of off. Its description excludes the
        /// shop.
        /// </summary>
        internal static ConfigEntry<bool> CartRescue;
        /// <summary>
        /// Bound under the key "LeaverLootToTruck" with a default of off.
        /// </summary>
        internal static ConfigEntry<bool> CartReturnLeaver;
        /// <summary>
        /// Bound under the key "HaulerProtection". Its description excludes the shop and any cart
        /// somebody holds.
        /// </summary>
        internal static ConfigEntry<bool> HaulerPit;
        /// <summary>
        /// Default off. Its description says the boxes are hidden, not destroyed.
        /// </summary>
        internal static ConfigEntry<bool> CartStoreCosmetics;
        /// <summary>
        /// Bound under the key "PocketCartKeepsLoot" with a default of off.
        /// </summary>
        internal static ConfigEntry<bool> CartPocket;
        /// <summary>
        /// Bind accepts 1 to 25 metres with a default of 4.
        /// </summary>
        internal static ConfigEntry<float> CartPayoutRange;
        /// <summary>
        /// Bind accepts 0.5 to 12 metres per second with a default of 2.5.
        /// </summary>
        internal static ConfigEntry<float> CartCrushSpeed;
        /// <summary>
        /// Bind accepts 0 to 5 seconds. The default of 0 means loot vanishes the moment it touches
        /// the cart.
        /// </summary>
        internal static ConfigEntry<float> CartVanishDelay;

        // ---- Cart autopilot (a key press steers the cart) ----
        internal static ConfigEntry<bool> AutopilotEnabled;
        /// <summary>
        /// Defaults to J, while the other runner keys default to K, L, U and I. Every runner key is
        /// bound in the "CartRunner" section.
        /// </summary>
        internal static ConfigEntry<KeyCode> KeyCartToMe; // call the cart to you
        /// <summary>
        /// Defaults to K.
        /// </summary>
        internal static ConfigEntry<KeyCode> KeyCartToExtraction; // send the cart to the extraction
        /// <summary>
        /// Defaults to L.
        /// </summary>
        internal static ConfigEntry<KeyCode> KeyCartToTruck; // send the cart back to the truck
        /// <summary>
        /// Defaults to U.
        /// </summary>
        internal static ConfigEntry<KeyCode> KeyCartOpenExtraction; // open the extraction door ourselves + drive + enter
        /// <summary>
        /// Defaults to I.
        /// </summary>
        internal static ConfigEntry<KeyCode> KeyCartSelect; // press: the runner moves to the NEXT cart (the log names what it holds)
        /// <summary>
        /// Bind accepts 0.5 to 10 metres per second with a default of 3. Bind also rewrites a
        /// stored 4.5 to 3.
        /// </summary>
        internal static ConfigEntry<float> AutopilotSpeed;
        /// <summary>
        /// Bind accepts 2 to 30 seconds under the key "GiveUpAfterSeconds", with a default of 3.
        /// </summary>
        internal static ConfigEntry<float> AutopilotStuckTimeout;

        // ---- Cart autopilot: the drive and the stairs ----
        internal static ConfigEntry<float> ApCornerSpeed;
        /// <summary>
        /// Default 1.5 metres per second. Bind rewrites a stored 1.8 to 1.5.
        /// </summary>
        internal static ConfigEntry<float> ApStairsSpeed;
        /// <summary>
        /// Default 1.8 metres per second. Bind rewrites a stored 2.2 to 1.8.
        /// </summary>
        internal static ConfigEntry<float> ApDoorSpeed;
        /// <summary>
        /// Bind accepts 0.5 to 5 metres with a default of 1.8.
        /// </summary>
        internal static ConfigEntry<float> ApLookahead;
        /// <summary>
        /// Bind accepts 0.5 to 15 seconds with a default of 2.5, for walls and doors.
        /// </summary>
        internal static ConfigEntry<float> ApBlockedReplan;
        /// <summary>
        /// Bind accepts 0.3 to 10 seconds with a default of 0.9, which is shorter than
        /// ApBlockedReplan's 2.5.
        /// </summary>
        internal static ConfigEntry<float> ApQuickReplan;    // body ahead / a cart in the way: go round it sooner
        /// <summary>
        /// Bind accepts 0.2 to 5 seconds with a default of 0.8.
        /// </summary>
        internal static ConfigEntry<float> ApClearTime;
        /// <summary>
        /// Bind accepts 5 to 120 seconds with a default of 30.
        /// </summary>
        internal static ConfigEntry<float> ApBlockedLife;
        // comfortable margin: extra room between the cart and the wall on the preferred route
        internal static ConfigEntry<float> ApComfort;
        // how much of the weight of cart and cargo is cancelled while it drives itself
        internal static ConfigEntry<float> ApStairsAssist;
        /// <summary>
        /// Default off, which picks the unfinished extraction closest to the cart. Its description
        /// says an extraction that is already open takes priority either way.
        /// </summary>
        internal static ConfigEntry<bool> CartExtractionFurthest;

        // ---- Hauler ----
        internal static ConfigEntry<bool> HaulerUnlimited;
        /// <summary>
        /// Its accepted values are exactly the HaulerModes array, and its default is
        /// HaulerModes[0], "All".
        /// </summary>
        internal static ConfigEntry<string> HaulerMode; // All / SmallOnly / BigOnly
        /// <summary>
        /// Serves as both the accepted-value list and the source of HaulerMode's default, so the
        /// two cannot drift apart.
        /// </summary>
        internal static readonly string[] HaulerModes = { "All", "SmallOnly", "BigOnly" };
        /// <summary>
        /// Bind accepts 0 to 100000. For example, 250 means a total of 250,000 dollars, and 0
        /// removes the cap.
        /// </summary>
        internal static ConfigEntry<int> HaulerMaxK;     // max value total, thousands (0 = truly unlimited)

        // ---- Anti-cheat ----
        internal static ConfigEntry<bool> AntiCheatNotify;

        // ---- Voice monitor ----
        internal static ConfigEntry<bool> VoiceMonitor;
        /// <summary>
        /// Bind accepts 0.05 to 1 with a default of 0.22. Per its description, that default sits
        /// inside the shouting band of 0.15 to 0.25.
        /// </summary>
        internal static ConfigEntry<float> VoiceLoudThreshold;
        /// <summary>
        /// Bind accepts 0.005 to 1 per second with a default of 0.05.
        /// </summary>
        internal static ConfigEntry<float> VoicePeakDecay;

        /// <summary>
        /// Assigns every field by calling ConfigFile.Bind with a section, a key, a default and
        /// either a plain description string or a ConfigDescription with an acceptable-value
        /// constraint. A value already saved under the same section and key is loaded in place of
        /// the default. The four speed entries are checked right after binding and moved off old
        /// defaults, so each check must come after its own Bind call.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Cosmetics
            TokenSpeed = c.Bind("Cosmetics", "TokenSpeed", 1f, new ConfigDescription(
                "How much faster the cosmetic machine runs through each token you put in. " +
                "1 = normal, 6 = six times faster. Host only.",
                new AcceptableValueRange<float>(1f, 25f)));

            // Its section is "Visuals", while TokenSpeed above sits in "Cosmetics". The section
            // and key together identify the saved value.
            EyeEffect = c.Bind("Visuals", "EyeEffect", EyeEffects[0], new ConfigDescription(
                "Permanent eye effect on your own player. The game syncs it, so everybody sees it.",
                new AcceptableValueList<string>(EyeEffects)));

            // The accepted values come from Lang.Names. The default "English" is checked against
            // that list like any other value.
            Language   = c.Bind("Menu", "Language", "English",
                new ConfigDescription("Language of the menu texts.", new AcceptableValueList<string>(Lang.Names)));
            // The seven theme names are written inline here rather than kept in a shared array.
            // The default "Dark" is one of them.
            Theme = c.Bind("Menu", "ColourTheme", "Dark", new ConfigDescription(
                "Colour theme of the menu.",
                new AcceptableValueList<string>("Violet", "Neon", "Gold", "Ice", "Crimson", "Mono", "Dark")));

            ThemePastel = c.Bind("Menu", "Pastel", 0f, new ConfigDescription(
                "How soft the theme colours are. 0 = the strong original colours, 1 = light pastel.",
                new AcceptableValueRange<float>(0f, 1f)));

            ThemeLight = c.Bind("Menu", "BackgroundLightness", 0f, new ConfigDescription(
                "How light the menu background is. 0 = dark, 1 = clearly lighter.",
                new AcceptableValueRange<float>(0f, 1f)));

            SpawnListMax = c.Bind("Menu", "SpawnListMax", 800, new ConfigDescription(
                "Most entries the Spawn lists draw at once (every one is a button, so thousands would stutter).",
                new AcceptableValueRange<int>(50, 3000)));

            // Passing a plain string as the description attaches no acceptable-value check, unlike
            // the float entries below.
            MenuLocked = c.Bind("Menu", "LockWindowSize", true,
                "On: the menu window keeps its size (it can still be moved). Off: a green corner appears so you can drag the window to the size you want.");
            // Position limits run from 0 to 6000 pixels. Width runs from 500 to 8000 and height
            // from 350 to 6000, which keeps a saved window from shrinking below a usable size.
            MenuX = c.Bind("Menu", "X", 24f, new ConfigDescription(
                "Remembered menu position (drag the title bar).",
                new AcceptableValueRange<float>(0f, 6000f)));
            MenuY = c.Bind("Menu", "Y", 24f, new ConfigDescription(
                "Remembered menu position (drag the title bar).",
                new AcceptableValueRange<float>(0f, 6000f)));
            MenuWidth = c.Bind("Menu", "Width", 1100f, new ConfigDescription(
                "Remembered menu width in pixels (drag the corner grip).",
                new AcceptableValueRange<float>(500f, 8000f)));
            MenuHeight = c.Bind("Menu", "Height", 700f, new ConfigDescription(
                "Remembered menu height in pixels (drag the corner grip).",
                new AcceptableValueRange<float>(350f, 6000f)));
            // Bound with a plain description. The default is off, so a map pick applies only to
            // the next level.
            MapPickSticky = c.Bind("Menu", "MapPickSticky", false,
                "Keep the map you picked for every next level instead of only the next one. "
                + "Off by default, because a permanent pick keeps the run on that map.");


            // Charging station
            ChargeHealRate = c.Bind("Station", "HealPerSecond", 5, new ConfigDescription(
                "Health per second the charging station heals (needs 'Charging station heals' on).",
                new AcceptableValueRange<int>(1, 100)));
            ChargeHealRadius = c.Bind("Station", "HealRadius", 3f, new ConfigDescription(
                "How close you must stand to the charging station, in metres.",
                new AcceptableValueRange<float>(0.5f, 15f)));

            // Upgrade ceilings
            UpgradeCapsEnabled = c.Bind("UpgradeCaps", "Enabled", false,
                "Turn the per-upgrade ceilings below on. The host holds them for everybody, also players without the mod.");
            // Bound in the "Lobby" section even though it sits among the upgrade-cap bindings, so
            // only its section and key decide where it is saved.
            LobbyLock = c.Bind("Lobby", "LockJoining", false,
                "Lock the lobby: nobody can join (also in the middle of a level). Switching it off opens the lobby again.");
            // Defaults to on. Its description points to LockJoining for closing the lobby on
            // demand.
            LobbyKeepOpen = c.Bind("Lobby", "JoinAnyTime", true,
                "Let players join any time: the lobby stays open after you press Start (Photon room and Steam lobby), so friends can join in the lobby, the truck, the shop and in the middle of a level. " +
                "Switch it off for the game's normal behaviour; 'Lock joining' closes the lobby whenever you want.");
            TagServerName = c.Bind("Lobby", "ShowTagInServerName", true,
                "Puts [LOBBY WARDEN] in front of your server name in the public server list, so other players can see the host uses Lobby Warden. " +
                "Only the name shown in the list changes; joining is not affected.");
            LobbyStatusOn = c.Bind("Lobby", "ServerStatusPanel", true,
                "Show the server status (open / closed, players, joining, leaving) in the bottom-left corner.");
            LobbyStatusSize = c.Bind("Lobby", "StatusSize", 1.2f, new ConfigDescription(
                "Text size of the server status in the bottom-left corner.",
                new AcceptableValueRange<float>(0.7f, 2.5f)));
            InviteButton = c.Bind("Lobby", "InviteButton", true,
                "Show an INVITE button in the pause menu that opens the Steam friends overlay.");
            // The default empty string means no upgrade is excluded, so every upgrade is shared.
            // ShareExcluded and SetShareExcluded read and write this text.
            ShareExclude = c.Bind("Upgrades", "ShareExclude", "",
                "Upgrades that are NOT shared when 'Team upgrades' is on (comma separated). Names: " +
                "Health, Stamina, ExtraJump, Launch, TumbleClimb, TumbleWings, Speed, CrouchRest, Strength, Throw, Range, MapPlayerCount, DeathHeadBattery.");
            // Defaults to empty, so ParseLimits returns an empty dictionary and LimitOf gives 0
            // for every name.
            UpgradeLimits = c.Bind("UpgradeCaps", "Limits", "",
                "Ceilings as Name:Limit pairs, comma separated (e.g. Speed:5, Strength:15). Names: " +
                "Health, Stamina, ExtraJump, Launch, TumbleClimb, TumbleWings, Speed, CrouchRest, Strength, Throw, Range, MapPlayerCount, DeathHeadBattery.");

            MapUpgradesRandom = c.Bind("UpgradesOnMap", "Random", false,
                "Roll a random amount (up to the count) every level instead of always the full count.");
            // Defaults to "MapPlayerCount", so that one upgrade is excluded from maps until the
            // user clears it.
            MapUpgradesExclude = c.Bind("UpgradesOnMap", "Exclude", "MapPlayerCount",
                "Upgrades that never spawn on the map, comma separated (same names as the caps).");

            // Amounts
            UpgradeAmount = c.Bind("Amounts", "UpgradeAmount", 20, new ConfigDescription(
                "Levels of every upgrade that 'give all upgrades' grants.",
                new AcceptableValueRange<int>(1, 1000)));
            TargetLevel = c.Bind("Amounts", "TargetLevel", 20, new ConfigDescription(
                "Default level number for 'set level'.",
                new AcceptableValueRange<int>(1, 999)));
            // Its range is 0 to 2,000,000 thousands, while FillMoney below counts plain dollars.
            CashAmount = c.Bind("Amounts", "CashAmount", 1000, new ConfigDescription(
                "Default cash (in thousands) for 'set cash'.",
                new AcceptableValueRange<int>(0, 2000000)));
            // The upper bound of 2,000,000,000 stays below int.MaxValue (2,147,483,647), so any
            // accepted value fits the int entry.
            FillMoney = c.Bind("Fill", "Money", 50000, new ConfigDescription(
                "Cash (in dollars) the Fill button puts in the extraction.",
                new AcceptableValueRange<int>(0, 2000000000)));
            FillCratesPerType = c.Bind("Fill", "CratesPerType", 4, new ConfigDescription(
                "How many crates of every selected rarity Fill puts in.",
                new AcceptableValueRange<int>(0, 100)));
            // Bound with a plain description, so any text is stored. The description names the
            // empty string as cash only.
            FillCrateTypes = c.Bind("Fill", "CrateTypes", "Common,Uncommon,Rare,UltraRare",
                "Which crate rarities Fill uses (comma separated). Empty = cash only.");
            FillHeight = c.Bind("Fill", "Height", 2.5f, new ConfigDescription(
                "How high crates are stacked, in metres.",
                new AcceptableValueRange<float>(0.5f, 30f)));
            FillGap = c.Bind("Fill", "Gap", 0.05f, new ConfigDescription(
                "Space between filled crates, in metres.",
                new AcceptableValueRange<float>(0f, 0.5f)));
            FillMaxObjects = c.Bind("Fill", "MaxObjects", 200, new ConfigDescription(
                "Safety cap on how many objects one Fill spawns (every one is a physics object).",
                new AcceptableValueRange<int>(1, 2000)));

            // Moderation
            AutoReviveWhere = c.Bind("Moderation", "AutoReviveWhere", "InPlace", new ConfigDescription(
                "Where an auto-revived player is put.",
                new AcceptableValueList<string>("InPlace", "Truck", "Extraction", "Me")));
            AutoReviveDelay = c.Bind("Moderation", "AutoReviveDelay", 5f, new ConfigDescription(
                "Seconds a player stays dead before the auto-revive rule brings them back.",
                new AcceptableValueRange<float>(1f, 60f)));
            PunishInterval = c.Bind("Moderation", "KillReviveInterval", 3f, new ConfigDescription(
                "Seconds between each kill / revive step of the punishment loop.",
                new AcceptableValueRange<float>(0.5f, 30f)));

            // God
            GodFullHealth = c.Bind("Godmode", "AlwaysFullHealth", false,
                "Keep players with god mode at full health all the time (this is what makes it work for players without the mod).");
            GodAutoRevive = c.Bind("Godmode", "AutoRevive", false,
                "If a protected player still dies, they are revived at once.");
            // Flight
            FlightSpeed = c.Bind("Flight", "Speed", 10f, new ConfigDescription(
                "Fly / noclip speed in metres per second (hold Shift for faster).",
                new AcceptableValueRange<float>(1f, 40f)));
            // Your own upgrades
            GuestSelfTeleport = c.Bind("Guest", "AllowSelfTeleport", false,
                "In somebody else's lobby you can only move yourself to the truck or to another player (never to an extraction point). Off until you switch it on.");
            OwnCapsEnabled    = c.Bind("Own", "CapsEnabled",   false,
                "Keep YOUR upgrades at the caps below in every lobby, also in somebody else's. Only your own upgrades, only on your PC; nobody else is touched.");
            // The default of 0 means no general cap. The ceiling still applies only while
            // CapsEnabled is on, as OwnCapFor shows.
            OwnUpgradeCap = c.Bind("Own", "UpgradeCap", 0, new ConfigDescription(
                "Highest level YOUR upgrades can reach (0 = no cap) while 'Keep my own caps' is on.",
                new AcceptableValueRange<int>(0, 100)));
            OwnUpgradeLimits  = c.Bind("Own", "Limits", "",
                "Your own ceilings as Name:Limit pairs, comma separated (Speed:7, Strength:15 ...).");
            OwnNeverEmpty     = c.Bind("Own", "NeverEmpty", false,
                "The weapons, drones and other batteries YOU hold never run empty, in every lobby. Only your own items, only on your PC.");
            // The range of 0 to 2 covers exactly the three values named in the description.
            OwnWings          = c.Bind("Own", "Wings", 0, new ConfigDescription(
                "Your own wings in every lobby: 0 = none, 1 = blue, 2 = pink. Players who also run Lobby Warden see them.",
                new AcceptableValueRange<int>(0, 2)));
            // Hotkeys
            GodKey          = c.Bind("Hotkeys", "GodMode",
                KeyCode.None, "Quick key: toggle your god mode.");
            OneShotKey      = c.Bind("Hotkeys", "OneShot",
                KeyCode.None, "Quick key: toggle one-shot kills.");
            MaxUpgradesKey  = c.Bind("Hotkeys", "MaxUpgrades",
                KeyCode.None, "Quick key: give yourself 'UpgradeAmount' levels of every upgrade.");
            PlayersPanelKey = c.Bind("Hotkeys", "PlayersPanel",
                KeyCode.None, "Quick key: open/close the standalone Players panel (players / banned players / history / settings), independent of the main menu.");

            PerfOverlayKey = c.Bind("Hotkeys", "PerfOverlay",
                KeyCode.None, "Quick key: show / hide the FPS + PING Performance Overlay.");

            // Gun
            GunItemName = c.Bind("Gun", "GunItemName", "shotgun",
                "Part of an item name used by the 'Spawn boomstick' button.");

            // Grenades
            GrenadeChainRadius = c.Bind("Grenades", "ChainRadius", 8f, new ConfigDescription(
                "How far a blast reaches to set off other grenades, in metres.",
                new AcceptableValueRange<float>(1f, 30f)));
            GrenadeChainMax = c.Bind("Grenades", "ChainMax", 10, new ConfigDescription(
                "Most grenades one blast may set off.",
                new AcceptableValueRange<int>(1, 100)));

            // Physics
            PhysSleepThreshold = c.Bind("Physics", "SleepThreshold", 0.12f, new ConfigDescription(
                "How still an object must be before it may sleep (game default 0.005). Higher = calmer scene.",
                new AcceptableValueRange<float>(0.005f, 0.3f)));
            PhysMaxDeltaTime = c.Bind("Physics", "MaxDeltaTime", 0.1f, new ConfigDescription(
                "Cap on physics catch-up after a slow frame (game default 0.333).",
                new AcceptableValueRange<float>(0.05f, 0.333f)));
            PhysSolverIterations = c.Bind("Physics", "SolverIterations", 4, new ConfigDescription(
                "Physics solver quality (game default 6). Lower = cheaper.",
                new AcceptableValueRange<int>(1, 12)));
            PhysSolverVelocityIterations = c.Bind("Physics", "SolverVelocityIterations", 1, new ConfigDescription(
                "Velocity solver passes (game default 1).",
                new AcceptableValueRange<int>(1, 8)));
            PhysTickRate = c.Bind("Physics", "TickRate", 50f, new ConfigDescription(
                "Physics updates per second (game default 50).",
                new AcceptableValueRange<float>(20f, 60f)));
            PhysSleepDistance = c.Bind("Physics", "SleepDistance", 50f, new ConfigDescription(
                "How far from every player loot must be before 'Freeze far-away loot' puts it to sleep.",
                new AcceptableValueRange<float>(8f, 120f)));

            // Performance overlay
            PerfOverlaySize = c.Bind("Performance", "OverlaySize", 1.4f, new ConfigDescription(
                "Size of the fps overlay (left side of the screen).",
                new AcceptableValueRange<float>(0.7f, 3f)));
            PerfOverlayX = c.Bind("Performance", "OverlayX", -1f,
                "Where you dragged the fps overlay (pixels from the left). -1 = the default place.");
            PerfOverlayY = c.Bind("Performance", "OverlayY", -1f,
                "Where you dragged the fps overlay (pixels from the top). -1 = the default place.");
            // Teleport
            TeleportAutoStand = c.Bind("Teleport", "AutoStand", true,
                "The game moves players by knocking them over for a moment. This lets them get up by themselves.");
            TeleportLog = c.Bind("Teleport", "LogArrival", true,
                "Write to the log whether each teleported player really arrived (helps finding other mods that move players back).");
            TeleportShield = c.Bind("Teleport", "ShieldItems", true,
                "Items and valuables that Lobby Warden teleports can't break while they move, and turn normal again after the seconds below.");
            TeleportShieldSeconds = c.Bind("Teleport", "ShieldSeconds", 6f, new ConfigDescription(
                "How long teleported items and valuables stay unbreakable.",
                new AcceptableValueRange<float>(1f, 30f)));

            // Publishing
            SaveInPublicLobbies = c.Bind("Host", "SaveInPublicLobbies", false,
                "Also save runs you host in public or matchmaking lobbies (the game only saves private lobbies).");
            RunInBackground = c.Bind("Compatibility", "RunInBackground", false,
                "Keep the game running when its window loses focus (stops lobbies dropping when you alt-tab).");
            // Spawning
            SpawnCount = c.Bind("Spawning", "Count", 1, new ConfigDescription(
                "How many of a thing every spawn click produces.",
                new AcceptableValueRange<int>(1, 100)));
            EnemiesStay = c.Bind("Spawning", "EnemiesStay", false,
                "Monsters spawned from the menu never despawn on their own.");

            // Cart
            CartCrushInside = c.Bind("CartOptions", "CrushEnemiesInside", false,
                "A monster that ends up inside the cart's bin dies instantly. Players are never harmed.");
            CartCrushImpact = c.Bind("CartOptions", "CrushEnemiesOnImpact", false,
                "A monster hit by a cart that is being pushed hard enough dies. Lets you use a cart as a weapon. Players are never harmed.");
            CartStoreCosmetics = c.Bind("CartOptions", "StoreCosmeticBoxes", false,
                "Also keep cosmetic boxes out of sight in the cart. They are hidden, never destroyed, so their reward stays intact and comes back at the extraction.");
            CartPocket = c.Bind("CartOptions", "PocketCartKeepsLoot", false,
                "The game's small pocket cart item keeps its contents while it is carried in an inventory slot.");
            CartPayoutRange = c.Bind("CartOptions", "PayoutRange", 4f, new ConfigDescription(
                "How close a loaded cart must get to the active extraction point before it unloads its banked value, in metres.",
                new AcceptableValueRange<float>(1f, 25f)));
            CartCrushSpeed = c.Bind("CartOptions", "CrushSpeed", 2.5f, new ConfigDescription(
                "How fast a cart must be moving before ramming a monster kills it, in metres per second. Higher = you have to really shove it.",
                new AcceptableValueRange<float>(0.5f, 12f)));
            CartVanishDelay = c.Bind("CartOptions", "VanishDelay", 0f, new ConfigDescription(
                "How long loot has to touch the cart before it vanishes into it, in seconds. 0 = the moment it touches.",
                new AcceptableValueRange<float>(0f, 5f)));
            // Cart autopilot
            AutopilotEnabled = c.Bind("CartRunner", "RunnerOn", false,
                "Let carts drive themselves with the keys below. Every key is one press: press to start, press the same key again to stop.");
            // The runner keys default to J, K, L, U and I. They are bound in the same "CartRunner"
            // section as RunnerOn.
            KeyCartToMe = c.Bind("CartRunner", "KeyCallCart", KeyCode.J,
                "Press: the cart drives to you. Press again to stop it.");
            KeyCartToExtraction = c.Bind("CartRunner", "KeySendToExtraction", KeyCode.K,
                "Press: the cart drives to the extraction point, presses the button and goes in. Press again to stop it.");
            KeyCartToTruck = c.Bind("CartRunner", "KeySendToTruck", KeyCode.L,
                "Press: the cart drives back to the truck. Press again to stop it.");
            KeyCartOpenExtraction = c.Bind("CartRunner", "KeyOpenAndEnter", KeyCode.U,
                "Press: the cart drives to the extraction point, presses the button itself and drives in. Press again to stop it.");
            KeyCartSelect = c.Bind("CartRunner", "KeyNextCart", KeyCode.I,
                "Press: switch which cart the runner controls (the log shows what each one holds).");
            // Default off. The description explains what on and off each choose.
            CartExtractionFurthest = c.Bind("CartRunner", "PreferFarExtraction", false,
                "Which extraction point the cart goes to: off = the unfinished one closest to the cart, on = the unfinished one furthest from the truck. An extraction that is already open always wins.");
            AutopilotSpeed = c.Bind("CartRunner", "DriveSpeed", 3f, new ConfigDescription(
                "How fast an self-driving cart drives, in metres per second.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            // Mathf.Approximately compares floats with a small tolerance, so a saved 4.5 matches
            // even with float rounding. Any saved value equal to 4.5 becomes 3 on every run of
            // Bind, whether it was left at the old default or chosen on purpose.
            if (Mathf.Approximately(AutopilotSpeed.Value, 4.5f))
            {
                // migration from the older default
                AutopilotSpeed.Value = 3f;
            }
            AutopilotStuckTimeout = c.Bind("CartRunner", "GiveUpAfterSeconds", 3f, new ConfigDescription(
                "Seconds a cart may make no progress before the runner gives up on that trip.",
                new AcceptableValueRange<float>(2f, 30f)));
            // The drive and the stairs
            ApCornerSpeed = c.Bind("CartRunner", "CornerSpeed", 2f, new ConfigDescription(
                "Speed through a sharp bend (gentle bends stay faster), in metres per second.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            // Works like the speed check above: a saved 2.8 is reset to the current default of
            // 2.0.
            if (Mathf.Approximately(ApCornerSpeed.Value, 2.8f))
            {
                // migration from the older default
                ApCornerSpeed.Value = 2f;
            }
            ApStairsSpeed = c.Bind("CartRunner", "StairsSpeed", 1.5f, new ConfigDescription(
                "Speed on stairs and just before them, in metres per second.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            // A saved 1.8 is reset to 1.5. Only this exact old default is moved, so for example
            // 1.7 is kept.
            if (Mathf.Approximately(ApStairsSpeed.Value, 1.8f))
            {
                // migration from the older default
                ApStairsSpeed.Value = 1.5f;
            }
            ApDoorSpeed = c.Bind("CartRunner", "DoorSpeed", 1.8f, new ConfigDescription(
                "Speed near doors (the cart breaks them open), in metres per second.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            // A saved 2.2 is reset to 1.8. Each of the four checks runs right after its own Bind,
            // so it sees the loaded value.
            if (Mathf.Approximately(ApDoorSpeed.Value, 2.2f))
            {
                // migration from the older default
                ApDoorSpeed.Value = 1.8f;
            }
            ApLookahead = c.Bind("CartRunner", "Lookahead", 1.8f, new ConfigDescription(
                "How far ahead on the route the cart steers at full speed, in metres. Lower = follows the line closer, higher = smoother.",
                new AcceptableValueRange<float>(0.5f, 5f)));
            ApBlockedReplan = c.Bind("CartRunner", "BlockedReplanTime", 2.5f, new ConfigDescription(
                "Seconds something (a wall, a door) may block the way before another route is planned.",
                new AcceptableValueRange<float>(0.5f, 15f)));
            ApQuickReplan = c.Bind("CartRunner", "BlockedByCreatureReplanTime", 0.9f, new ConfigDescription(
                "The same when a cart, a player or a monster blocks the way: go round it after this many seconds.",
                new AcceptableValueRange<float>(0.3f, 10f)));
            ApClearTime = c.Bind("CartRunner", "ClearTimeBeforeResume", 0.8f, new ConfigDescription(
                "Seconds the way must be clear before a waiting cart drives on.",
                new AcceptableValueRange<float>(0.2f, 5f)));
            ApBlockedLife = c.Bind("CartRunner", "BlockedAreaLifetime", 30f, new ConfigDescription(
                "Seconds a blocked spot is avoided when planning routes.",
                new AcceptableValueRange<float>(5f, 120f)));
            // Bind accepts 0 to 1 metre with a default of 0.35. Per its description, a change
            // takes effect the next time the map is made.
            ApComfort = c.Bind("CartRunner", "ExtraClearance", 0.35f, new ConfigDescription(
                "Extra room between cart and walls that the preferred (comfortable) route asks for, in metres. Used from the next time the map is made.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Bind accepts 0 to 1. At the default of 1, all of the weight is cancelled.
            ApStairsAssist = c.Bind("CartRunner", "WeightAssist", 1f, new ConfigDescription(
                "How much of the weight of cart and cargo is cancelled while it drives itself (0 = none, 1 = weightless).",
                new AcceptableValueRange<float>(0f, 1f)));
            CartRescue = c.Bind("CartOptions", "CartRecovery", false,
                "If a cart or a rideable vehicle is about to be wiped out (extraction point, pit, water, out-of-bounds), it is returned to the truck together with whatever it holds. Not active in the shop.");
            HaulerPit = c.Bind("CartOptions", "HaulerProtection", false,
                "A cart or a Hauler / Scout vehicle that is thrown or driven into a death pit comes back at the truck, with its load, after about half a second. Not active in the shop, and not while somebody holds it.");
            CartReturnLeaver = c.Bind("CartOptions", "LeaverLootToTruck", false,
                "When a player disconnects while carrying items, those items are put down at the truck so they are not lost for the rest of the level.");
            HaulerUnlimited = c.Bind("CartOptions", "HaulerUnlimited", false,
                "Hauler / Scout vehicles accept every size and value of loot: no TOO BIG, no TOO FULL, no value cap.");
            // Takes HaulerModes[0] as its default and HaulerModes as its accepted list, so only
            // "All", "SmallOnly" and "BigOnly" are kept.
            HaulerMode = c.Bind("CartOptions", "HaulerMode", HaulerModes[0], new ConfigDescription(
                "Which valuables bypass the Hauler caps when the above is on. All = every size, SmallOnly = only small ones, BigOnly = only big ones.",
                new AcceptableValueList<string>(HaulerModes)));
            // Bind accepts 0 to 100000 thousands, with 0 meaning no cap. Its description says it
            // applies only once HaulerUnlimited is on.
            HaulerMaxK = c.Bind("CartOptions", "HaulerMaxValueK", 0, new ConfigDescription(
                "Max value a Hauler may carry in total, in thousands of dollars. 0 = no cap (truly unlimited). Applies in every mode (All, SmallOnly, BigOnly) once Hauler Unlimited is on.",
                new AcceptableValueRange<int>(0, 100000)));

            // Anti-cheat
            AntiCheatNotify = c.Bind("AntiCheat", "NotifyOnFlag", false,
                "Show a message in the menu status bar the moment someone is flagged.");

            // Voice monitor
            VoiceMonitor = c.Bind("Voice", "Enabled", false,
                "Measure how loud every player is so a soundboard or screamer can be spotted (Players tab).");
            // Bind accepts 0.05 to 1 with a default of 0.22.
            VoiceLoudThreshold = c.Bind("Voice", "LoudThreshold", 0.22f, new ConfigDescription(
                "Loudness counted as too loud. Normal speech is under 0.1, shouting 0.15-0.25.",
                new AcceptableValueRange<float>(0.05f, 1f)));
            // Bind accepts 0.005 to 1 per second with a default of 0.05.
            VoicePeakDecay = c.Bind("Voice", "PeakDecay", 0.05f, new ConfigDescription(
                "How fast the peak reading falls back, per second.",
                new AcceptableValueRange<float>(0.005f, 1f)));
        }


        // ---- shared limit helpers ----

        internal static Dictionary<string, int> ParseLimits(string s)
        {
            // Names are matched without regard to case, so "speed" and "Speed" share one entry.
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Both null and empty input give an empty dictionary, which callers read as no limits
            // at all.
            if (string.IsNullOrEmpty(s))
            {
                return d;
            }
            // Each comma-separated piece is handled on its own, and a piece that fails to parse is
            // skipped without affecting the rest.
            foreach (var part in s.Split(','))
            {
                // Splitting on ':' or '=' accepts both "Speed:5" and "Speed=5". A piece like
                // "Speed" (one part) or "a:b:c" (three parts) fails the length check and is
                // skipped.
                var p = part.Split(':', '=');
                int v;
                // A value that is not a whole number, like "Speed:fast", is skipped. Surrounding
                // spaces are trimmed before parsing.
                if (p.Length == 2 && int.TryParse(p[1].Trim(), out v))
                {
                    // Negative values are stored as 0. For a repeated name the later value wins
                    // but the first spelling is kept as the key, so "speed:3, Speed:5" gives
                    // speed=5.
                    d[p[0].Trim()] = Mathf.Max(0, v);
                }
            }
            return d;
        }

        /// <summary>
        /// Sets the team ceiling for one upgrade by parsing UpgradeLimits, changing a single entry
        /// and writing all entries back. A limit of 0 or less removes the entry, which has the same
        /// effect as no ceiling.
        /// </summary>
        internal static void SetLimit(string upgrade, int limit)
        {
            // The dictionary is rebuilt from the stored text on each call, so there is no separate
            // cache to keep in step.
            var d = ParseLimits(UpgradeLimits.Value);
            if (limit <= 0)
            {
                // The dictionary compares names without regard to case, so "speed" removes a
                // stored "Speed" entry.
                d.Remove(upgrade);
            }
            else
            {
                d[upgrade] = limit;
            }
            // Writes the text back as "Name:Limit" pairs joined by ", ", in the dictionary's
            // enumeration order. For example, "Speed=5,bad, Jump:x" is rewritten as "Speed:5",
            // because pieces that failed to parse are dropped.
            UpgradeLimits.Value = string.Join(", ",
                d.Select(kv => kv.Key + ":" + kv.Value).ToArray());
        }

        /// <summary>
        /// Works like SetLimit on OwnUpgradeLimits: it parses the text, removes the entry for a
        /// limit of 0 or less, otherwise sets it, and writes the text back.
        /// </summary>
        internal static void SetOwnLimit(string upgrade, int limit)
        {
            var d = ParseLimits(OwnUpgradeLimits.Value);
            if (limit <= 0) { d.Remove(upgrade); } else { d[upgrade] = limit; }
            OwnUpgradeLimits.Value = string.Join(", ", d.Select(kv => kv.Key + ":" + kv.Value).ToArray());
        }
        /// <summary>
        /// Returns the per-upgrade entry from OwnUpgradeLimits, or 0 when the name is missing. The
        /// lookup does not depend on case.
        /// </summary>
        internal static int OwnLimitOf(string upgrade)
        {
            int v;
            return ParseLimits(OwnUpgradeLimits.Value).TryGetValue(upgrade, out v) ? v : 0;
        }
        // The ceiling that applies to YOUR OWN upgrades, or 0 when off.
        // The general level cap and an upgrade's own ceiling count together: the lower one wins.
        internal static int OwnCapFor(string upgrade)
        {
            // Returns 0 while the toggle is off and also before Bind has assigned the entry, so
            // callers can treat 0 as no ceiling at any time.
            if (OwnCapsEnabled == null || !OwnCapsEnabled.Value) { return 0; }
            int cap = OwnUpgradeCap.Value;
            int per = OwnLimitOf(upgrade);
            // Worked cases: a general cap of 10 with a per-upgrade ceiling of 7 gives 7, a cap of
            // 0 with 7 gives 7, 10 with no entry gives 10, and 0 with no entry gives 0, meaning no
            // ceiling.
            if (per > 0) { cap = cap > 0 ? Math.Min(cap, per) : per; }
            return cap;
        }

        /// <summary>
        /// Team counterpart of OwnLimitOf. It parses UpgradeLimits on every call and returns 0 for
        /// a missing name.
        /// </summary>
        internal static int LimitOf(string upgrade)
        {
            int v;
            return ParseLimits(UpgradeLimits.Value).TryGetValue(upgrade, out v) ? v : 0;
        }

        // ---- caps: the upgrades a team upgrade must NOT share ----

        private static HashSet<string> _exSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the text that _exSet was last built from. It starts as null, which never equals
        /// the non-null string ShareExcluded compares against, so the first call always builds the
        /// set.
        /// </summary>
        private static string _exSrc;

        /// <summary>
        /// Reports whether an upgrade is left out of team sharing. The setting is parsed only when
        /// its text differs from the cached source, so repeated calls cost a single set lookup.
        /// </summary>
        internal static bool ShareExcluded(string upgrade)
        {
            // A missing entry or a null value becomes "", so the comparison below and Split never
            // receive null.
            string s = ShareExclude == null ? "" : (ShareExclude.Value ?? "");
            // In C#, != on two strings compares their contents, so the set is rebuilt only when
            // the text really changed.
            if (s != _exSrc)
            {
                _exSrc = s;
                _exSet = Split(s);
            }
            // The lookup does not depend on case, so "health" matches a stored "Health".
            return _exSet.Contains(upgrade);
        }

        /// <summary>
        /// Adds or removes one upgrade in ShareExclude and writes the set back sorted and joined by
        /// ", ". Changing the text also makes the next ShareExcluded call rebuild its cache.
        /// </summary>
        internal static void SetShareExcluded(string upgrade, bool on)
        {
            // Reads ShareExclude.Value without a null check, so it needs Bind to have run first.
            var d = Split(ShareExclude.Value);
            if (on) { d.Add(upgrade); } else { d.Remove(upgrade); }
            // Duplicates that differ only in case collapse into one entry. For example, "Speed,
            // speed, Health" is written back as "Health, Speed".
            ShareExclude.Value = string.Join(", ", d.OrderBy(x => x).ToArray());
        }

        /// <summary>
        /// Turns comma-separated names into a set that ignores case. ShareExcluded and
        /// SetShareExcluded both use it.
        /// </summary>
        internal static HashSet<string> Split(string s)
        {
            var d = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(s))
            {
                foreach (var p in s.Split(','))
                {
                    // Pieces are trimmed and empty ones dropped, so "Health,, Speed ," becomes
                    // {Health, Speed}.
                    var t = p.Trim();
                    if (t.Length > 0) { d.Add(t); }
                }
            }
            return d;
        }
    }
}
