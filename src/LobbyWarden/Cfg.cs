/*
 * Declares the mod's BepInEx settings, binds them to the config file and offers helpers that read
 * and write the comma-separated upgrade strings. Bind must run once with the plugin's ConfigFile
 * before any other member reads a setting, because every ConfigEntry field stays null until it
 * does. Besides binding, Bind runs one-time value migrations, each guarded by an internal flag
 * entry, and hooks SettingChanged handlers that pin or link some entries. ParseLimits turns
 * "Name:Limit" text into a case-insensitive dictionary, which SetLimit, SetOwnLimit, LimitOf,
 * OwnLimitOf and OwnCapFor build on. Split does the same for plain name lists, used by
 * ShareExcluded (with a cache keyed on the raw text) and SetShareExcluded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// All state is static, so every caller in the process reads and writes the same entries and
    /// the same share-exclusion cache.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Allowed values for EyeEffect. BepInEx's AcceptableValueList replaces a value outside the
        /// list with its first entry, so "None" acts as the fallback for a hand-edited file.
        /// </summary>
        internal static readonly string[] EyeEffects =
            {"None","Red","Green","Love","CeilingEye","Inverted","Energy"};

        /// <summary>
        /// Allowed values for HaulerMode, with "All" first so an unknown value falls back to it.
        /// </summary>
        internal static readonly string[] HaulerModes =
            {"All","SmallOnly","BigOnly"};

        // ----- config -----
        internal static ConfigEntry<float> TokenSpeed;
        /// <summary>
        /// Bound against EyeEffects, so only those seven names are kept.
        /// </summary>
        internal static ConfigEntry<string> EyeEffect;

        // Menu: colour theme
        internal static ConfigEntry<string> Theme, Language;
        /// <summary>
        /// 0..1 range, clamped by AcceptableValueRange when loaded or set.
        /// </summary>
        internal static ConfigEntry<float> ThemePastel;
        // how light the menu background is (0 = the dark original)

        internal static ConfigEntry<float> ThemeLight;

        // how many entries one spawn list draws (every one is its own button)
        internal static ConfigEntry<int> SpawnListMax;
        /// <summary>
        /// Remembered window geometry. The bound ranges clamp any saved value, so a width below 500
        /// comes back as 500.
        /// </summary>
        internal static ConfigEntry<float> MenuX, MenuY, MenuWidth, MenuHeight, MenuWinScale;
        /// <summary>
        /// Defaults to true, so the resize grip stays hidden until this is switched off.
        /// </summary>
        internal static ConfigEntry<bool> MenuLocked;

        // the corner grip was dragged once, so the size is remembered between restarts
        internal static ConfigEntry<bool> MenuUserSized, NavCollapsed;
        /// <summary>
        /// Geometry of the standalone Players panel, kept apart from the main menu's values.
        /// </summary>
        internal static ConfigEntry<float> PanelX, PanelY, PanelWidth, PanelHeight;

        // true = the cards cannot be dragged to another place

        internal static ConfigEntry<bool> CardsLocked;
        /// <summary>
        /// Text format Tab:Card|Card;Tab:Card|Card, and an empty string means the standard order.
        /// </summary>
        internal static ConfigEntry<string> CardOrder;

        // the join sound when somebody joins the lobby (file next to the mod's DLL)
        internal static ConfigEntry<float> JoinSoundVolume;
        /// <summary>
        /// Works together with JoinSoundVolume.
        /// </summary>
        internal static ConfigEntry<bool> JoinSoundOn;
        // keep the map you picked at the station for every next level (off = one level only)

        internal static ConfigEntry<bool> MapPickSticky;

        // the charging station heals the players standing next to it
        internal static ConfigEntry<int> ChargeHealRate;
        /// <summary>
        /// Radius in metres, clamped to 0.5..15.
        /// </summary>
        internal static ConfigEntry<float> ChargeHealRadius;

        // ceilings on every upgrade (only when 'Use the caps below' is on)
        internal static ConfigEntry<bool> UpgradeCapsEnabled;
        /// <summary>
        /// Read together with MapUpgradesExclude.
        /// </summary>
        internal static ConfigEntry<bool> MapUpgradesRandom;
        /// <summary>
        /// Raw "Name:Limit" text. It is read only through ParseLimits and rewritten by SetLimit,
        /// which also normalises it.
        /// </summary>
        internal static ConfigEntry<string> UpgradeLimits;

        // upgrades never put in the map, even when they are among the map's upgrades
        internal static ConfigEntry<string> MapUpgradesExclude;
        /// <summary>
        /// Plain comma list of upgrade names, read through the cached ShareExcluded.
        /// </summary>
        internal static ConfigEntry<string> ShareExclude;
        /// <summary>
        /// Defaults for the 'give all upgrades', 'set level' and 'set cash' actions. CashAmount
        /// counts thousands.
        /// </summary>
        internal static ConfigEntry<int> UpgradeAmount, TargetLevel, CashAmount;

        // the Fill button: what it puts in the extraction point (cash and crates)
        internal static ConfigEntry<int> FillMoney, FillCratesPerType, FillMaxObjects;
        /// <summary>
        /// Metres, clamped to 0.5..30 and 0..0.5.
        /// </summary>
        internal static ConfigEntry<float> FillHeight, FillGap;
        // rarities used for Fill crates: Common, Uncommon, Rare, UltraRare (empty = cash only)

        internal static ConfigEntry<string> FillCrateTypes;

        /// <summary>
        /// Only "InPlace", "Truck", "Extraction" and "Me" are accepted, and an unknown value falls
        /// back to "InPlace".
        /// </summary>
        internal static ConfigEntry<string> AutoReviveWhere;
        /// <summary>
        /// Seconds, 1..60.
        /// </summary>
        internal static ConfigEntry<float> AutoReviveDelay;
        /// <summary>
        /// Seconds between punishment steps, 0.5..30.
        /// </summary>
        internal static ConfigEntry<float> PunishInterval;
        // the host's auto-revive and kill punishments (on their own, and in the extras)

        internal static ConfigEntry<int> AutoReviveHp;
        /// <summary>
        /// Percentage 1..100, used while AutoReviveByPercent is on.
        /// </summary>
        internal static ConfigEntry<int> AutoRevivePercent;
        /// <summary>
        /// Holds the fixed HP saved when percent mode was switched on. 0 means nothing is saved.
        /// </summary>
        internal static ConfigEntry<int> AutoReviveHpBefore;
        // auto-revive with a share of his maximum health instead of a fixed HP (remembers the HP to put back)

        internal static ConfigEntry<bool> AutoReviveByPercent;

        // the crown: whose head wears it (reset when someone else is chosen)
        internal static ConfigEntry<string> CrownHolder;
        /// <summary>
        /// Two independent god-mode switches, both off by default.
        /// </summary>
        internal static ConfigEntry<bool> GodFullHealth, GodAutoRevive;

        // which heads revive a player (only these places count, so a head thrown nearby never does)
        internal static ConfigEntry<bool> ReviveAtTruck, ReviveAtExtraction, ReviveAtCart, ReviveAtHost;

        // fly / noclip
        internal static ConfigEntry<float> FlightSpeed;

        // guest: move yourself (off until you switch it on)
        internal static ConfigEntry<bool> GuestSelfTeleport;
        // your own upgrades on every host (never touches other players)

        internal static ConfigEntry<bool> OwnCapsEnabled, OwnNeverEmpty;

        /// <summary>
        /// OwnUpgradeCap 0 means no overall cap. OwnCapFor combines it with the per-upgrade
        /// OwnUpgradeLimits. OwnWings is 0..2.
        /// </summary>
        internal static ConfigEntry<int> OwnUpgradeCap, OwnWings;
        /// <summary>
        /// Off by default.
        /// </summary>
        internal static ConfigEntry<bool> OwnCartSafe;
        /// <summary>
        /// Same "Name:Limit" format as UpgradeLimits, parsed by the same ParseLimits.
        /// </summary>
        internal static ConfigEntry<string> OwnUpgradeLimits;
        /// <summary>
        /// Every hotkey defaults to KeyCode.None, except SlotViewKey, which defaults to G.
        /// </summary>
        internal static ConfigEntry<KeyCode> GodKey, OneShotKey, MaxUpgradesKey, PerfOverlayKey, PlayersPanelKey, SlotViewKey;
        /// <summary>
        /// Picks between the automatic size and SlotViewWidth/SlotViewHeight.
        /// </summary>
        internal static ConfigEntry<bool> SlotViewFreeSize;
        /// <summary>
        /// Only used while SlotViewFreeSize is on.
        /// </summary>
        internal static ConfigEntry<float> SlotViewWidth, SlotViewHeight;

        // boomstick spawn: any item whose name contains this


        internal static ConfigEntry<string> GunItemName;

        // grenade chain: a blast sets off the grenades that are close enough

        internal static ConfigEntry<float> GrenadeChainRadius;
        /// <summary>
        /// At most 100 grenades per blast, with a default of 10.
        /// </summary>
        internal static ConfigEntry<int> GrenadeChainMax;
        // physics tuning: make still loot sleep

        internal static ConfigEntry<float> PhysSleepThreshold, PhysMaxDeltaTime, PhysTickRate;
        /// <summary>
        /// PhysSleepDistance is in metres, 8..120. The two Size values are scale factors.
        /// </summary>
        internal static ConfigEntry<float> PhysSleepDistance, PerfOverlaySize, LobbyStatusSize;
        /// <summary>
        /// -1 on either axis means the default overlay position. These have no range, so any float
        /// is kept.
        /// </summary>
        internal static ConfigEntry<float> PerfOverlayX, PerfOverlayY;

        // solver quality: fewer iterations = fewer physics ticks at peak

        internal static ConfigEntry<int> PhysSolverIterations, PhysSolverVelocityIterations;

        /// <summary>
        /// Host save, background run and auto-stand switches. Only TeleportAutoStand defaults to
        /// on.
        /// </summary>
        internal static ConfigEntry<bool> SaveInPublicLobbies, RunInBackground, TeleportAutoStand;

        /// <summary>
        /// TagServerName is forced back to true right after binding, so its stored value never
        /// survives a start.
        /// </summary>
        internal static ConfigEntry<bool> TeleportLog, TeleportShield, LobbyLock, LobbyKeepOpen, LobbyStatusOn, TagServerName, InviteButton;

        /// <summary>
        /// Seconds, 1..30.
        /// </summary>
        internal static ConfigEntry<float> TeleportShieldSeconds;

        // spawning: bigger groups, mobs that stay around
        internal static ConfigEntry<int> SpawnCount;
        /// <summary>
        /// Monsters spawned from the menu keep existing when this is on.
        /// </summary>
        internal static ConfigEntry<bool> EnemiesStay;
        // a started lobby stays open: keep the run open for joining

        internal static ConfigEntry<bool> LateJoinOpen;

        // optional cart behaviour: crush enemies inside the bin
        internal static ConfigEntry<bool> CartCrushInside, CartCrushImpact;

        /// <summary>
        /// Cart safety and loot options, all off by default.
        /// </summary>
        internal static ConfigEntry<bool> CartRescue, CartReturnLeaver, HaulerPit, CartStoreCosmetics, CartPocket;

        // cart payout: loaded cart unloads its value into the extraction bank

        internal static ConfigEntry<float> CartPayoutRange, CartVanishDelay;
        /// <summary>
        /// Master switch for the cart runner keys.
        /// </summary>
        internal static ConfigEntry<bool> AutopilotEnabled;
        // cart runner keys
        internal static ConfigEntry<KeyCode> KeyCartToMe, KeyCartToExtraction, KeyCartToTruck,
            KeyCartOpenExtraction, KeyCartSelect;
        // cart runner tuning

        internal static ConfigEntry<float> AutopilotSpeed, AutopilotStuckTimeout;
        // cart runner special points: straight stairs, smart route, old front steering

        internal static ConfigEntry<bool> ApStairsStraight, ApSmartRoute, ApLeadFront, ApSeveralCarts, ApPocketCarts, CartStabilizer;
        /// <summary>
        /// Metres per second. Bind may rewrite these through the migration chain further down.
        /// </summary>
        internal static ConfigEntry<float> ApCornerSpeed, ApStairsSpeed, ApDoorSpeed;
        /// <summary>
        /// Lookahead is in metres. The other three are seconds.
        /// </summary>
        internal static ConfigEntry<float> ApLookahead, ApBlockedReplan, ApQuickReplan, ApClearTime;
        /// <summary>
        /// ApStairsAssist is bound under the key "WeightAssist". It is a 0..1 share of weight
        /// cancelled, not a speed.
        /// </summary>
        internal static ConfigEntry<float> ApBlockedLife, ApComfort, ApStairsAssist, ApRiderSpeed;

        /// <summary>
        /// Both off by default.
        /// </summary>
        internal static ConfigEntry<bool> CartExtractionFurthest, HaulerUnlimited;
        // Hauler valuables mode: All / SmallOnly / BigOnly + value cap (k = thousands of $)

        internal static ConfigEntry<string> HaulerMode;
        /// <summary>
        /// Thousands of dollars. 0 means no value cap.
        /// </summary>
        internal static ConfigEntry<int> HaulerMaxK;
        /// <summary>
        /// Voice and anti-cheat settings.
        /// </summary>
        internal static ConfigEntry<bool> AntiCheatNotify;
        /// <summary>
        /// Off by default.
        /// </summary>
        internal static ConfigEntry<bool> VoiceMonitor;
        /// <summary>
        /// Loudness threshold, 0.05..1.
        /// </summary>
        internal static ConfigEntry<float> VoiceLoudThreshold;
        /// <summary>
        /// Per-second fall of the peak reading, 0.005..1.
        /// </summary>
        internal static ConfigEntry<float> VoicePeakDecay;

        /// <summary>
        /// Must run exactly once, before anything reads a setting. The order of the binds matters
        /// where a later step reads an earlier entry: the AutoReviveByPercent handler uses
        /// AutoReviveHp and AutoReviveHpBefore, and the speed migrations use every speed bound
        /// above them.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Multiplier from 1 to 25, where 1 is normal speed.
            TokenSpeed = c.Bind("Cosmetics","TokenSpeed",1f,
                new ConfigDescription("How much faster the cosmetic machine runs through each token you put in. 1 = normal, 6 = six times faster. Host only.",
                    new AcceptableValueRange<float>(1f,25f)));
            // Any value outside EyeEffects is replaced by "None".
            EyeEffect = c.Bind("Visuals","EyeEffect","None",
                new ConfigDescription("Permanent eye effect on your own player. The game syncs it, so everybody sees it.",
                    new AcceptableValueList<string>(EyeEffects)));
            // Lang.Names must already hold its list when Bind runs, because it becomes the
            // accepted value list here.
            Language = c.Bind("Menu","Language","English",
                new ConfigDescription("Language of the menu texts.", new AcceptableValueList<string>(Lang.Names)));
            // The default "Dark" is the last entry, so an unknown saved theme falls back to
            // "Violet", the first in this list, not to "Dark".
            Theme = c.Bind("Menu","ColourTheme","Dark",
                new ConfigDescription("Colour theme of the menu.",
                    new AcceptableValueList<string>(new[]{"Violet","Neon","Gold","Ice","Crimson","Mono","Dark"})));
            // 0..1, where 0 keeps the strong colours.
            ThemePastel = c.Bind("Menu","Pastel",0f,
                new ConfigDescription("How soft the theme colours are. 0 = the strong original colours, 1 = light pastel.",
                    new AcceptableValueRange<float>(0f,1f)));
            // 0..1, where 0 is dark.
            ThemeLight = c.Bind("Menu","BackgroundLightness",0f,
                new ConfigDescription("How light the menu background is. 0 = dark, 1 = clearly lighter.",
                    new AcceptableValueRange<float>(0f,1f)));
            // Clamped to 50..3000 because every entry drawn is its own button.
            SpawnListMax = c.Bind("Menu","SpawnListMax",800,
                new ConfigDescription("Most entries the Spawn lists draw at once (every one is a button, so thousands would stutter).",
                    new AcceptableValueRange<int>(50,3000)));
            // Defaults to true, so the window starts fixed in size.
            MenuLocked = c.Bind("Menu","LockWindowSize",true,
                "On: the menu window keeps its size (it can still be moved). Off: a green corner appears so you can drag the window to the size you want.");
            // Defaults to false, so cards can be dragged from the first start.
            CardsLocked = c.Bind("Menu","LockCardOrder",false,
                "On: the cards of the menu cannot be dragged to another place (a click on a title still folds the card). Off: hold a card's title and drag it up or down.");
            // An empty string means the standard order.
            CardOrder = c.Bind("Menu","CardOrder","",
                "The order of the cards per tab, made by dragging them in the menu (Tab:Card|Card;Tab:Card|Card). Empty = the standard order.");
            // On by default.
            JoinSoundOn = c.Bind("Menu","JoinSound",true,
                "Play a sound when somebody joins the lobby.");
            // Volume 0..1, default 0.8.
            JoinSoundVolume = c.Bind("Menu","JoinSoundVolume",0.8f,
                new ConfigDescription("How loud the join sound is when somebody joins the lobby (the file LobbyWarden_join.mp3 next to the mod's DLL). 0 = off.",
                    new AcceptableValueRange<float>(0f,1f)));
            // Coordinates are clamped to 0..6000 pixels.
            MenuX = c.Bind("Menu","X",24f,
                new ConfigDescription("Remembered menu position (drag the title bar).",
                    new AcceptableValueRange<float>(0f,6000f)));
            // Same range as X.
            MenuY = c.Bind("Menu","Y",24f,
                new ConfigDescription("Remembered menu position (drag the title bar).",
                    new AcceptableValueRange<float>(0f,6000f)));
            // Lower bound of 500 keeps the window usable.
            MenuWidth = c.Bind("Menu","Width",1100f,
                new ConfigDescription("Remembered menu width in pixels (drag the corner grip).",
                    new AcceptableValueRange<float>(500f,8000f)));
            // Lower bound of 350.
            MenuHeight = c.Bind("Menu","Height",700f,
                new ConfigDescription("Remembered menu height in pixels (drag the corner grip).",
                    new AcceptableValueRange<float>(350f,6000f)));
            // Off by default, so the tab list starts expanded.
            NavCollapsed = c.Bind("Menu","NavCollapsed",false,
                "The list of menu tabs on the left is folded to icons only.");
            // Internal flag, written when the corner grip is used.
            MenuUserSized = c.Bind("Menu","UserSized",false,
                "Internal: the menu size was chosen with the corner grip (kept after a restart).");
            // Panel geometry has its own ranges, with a width of at least 640 and a height of at
            // least 420.
            PanelX = c.Bind("Menu","PanelX",60f,
                new ConfigDescription("Remembered place of the standalone Players panel.",
                    new AcceptableValueRange<float>(0f,6000f)));
            // Same range as PanelX.
            PanelY = c.Bind("Menu","PanelY",40f,
                new ConfigDescription("Remembered place of the standalone Players panel.",
                    new AcceptableValueRange<float>(0f,6000f)));
            // Clamped to 640..8000.
            PanelWidth = c.Bind("Menu","PanelWidth",920f,
                new ConfigDescription("Remembered width of the standalone Players panel.",
                    new AcceptableValueRange<float>(640f,8000f)));
            // Clamped to 420..6000.
            PanelHeight = c.Bind("Menu","PanelHeight",720f,
                new ConfigDescription("Remembered height of the standalone Players panel.",
                    new AcceptableValueRange<float>(420f,6000f)));
            // Off means the picked map applies to one level only.
            MapPickSticky = c.Bind("Menu","MapPickSticky",false,
                "Keep the map you picked for every next level instead of only the next one. Off by default, because a permanent pick keeps the run on that map.");
            // Whole health points per second, 1..100.
            ChargeHealRate = c.Bind("Station","HealPerSecond",5,
                new ConfigDescription("Health per second the charging station heals (needs 'Charging station heals' on).",
                    new AcceptableValueRange<int>(1,100)));
            // Metres from the station.
            ChargeHealRadius = c.Bind("Station","HealRadius",3f,
                new ConfigDescription("How close you must stand to the charging station, in metres.",
                    new AcceptableValueRange<float>(0.5f,15f)));
            // LimitOf does not look at this switch itself. SetLimit turns it on whenever a
            // positive cap is set.
            UpgradeCapsEnabled = c.Bind("UpgradeCaps","Enabled",false,
                "Turn the per-upgrade ceilings below on. The host holds them for everybody, also players without the mod.");
            // Separate from LobbyKeepOpen, and both can be set at once.
            LobbyLock = c.Bind("Lobby","LockJoining",false,
                "Lock the lobby: nobody can join (also in the middle of a level). Switching it off opens the lobby again.");
            // The field LobbyKeepOpen is stored under the key "JoinAnyTime", while the key
            // "KeepLobbyOpen" belongs to LateJoinOpen further down. Match fields by the key
            // string, not by name.
            LobbyKeepOpen = c.Bind("Lobby","JoinAnyTime",true,
                "Let players join any time: the lobby stays open after you press Start (Photon room and Steam lobby), so friends can join in the lobby, the truck, the shop and in the middle of a level. Switch it off for the game's normal behaviour; 'Lock joining' closes the lobby whenever you want.");
            // On by default.
            InviteButton = c.Bind("Lobby","InviteButton",true,
                "Show an INVITE button in the pause menu that opens the Steam friends overlay.");
            // Names listed here are matched ignoring case by ShareExcluded.
            ShareExclude = c.Bind("Upgrades","ShareExclude","",
                "Upgrades that are NOT shared when 'Team upgrades' is on (comma separated). Names: Health, Stamina, ExtraJump, Launch, TumbleClimb, TumbleWings, Speed, CrouchRest, Strength, Throw, Range, MapPlayerCount, DeathHeadBattery.");
            // ParseLimits also accepts '=' as separator and drops names not in
            // Extras.UpgradeNames.
            UpgradeLimits = c.Bind("UpgradeCaps","Limits","",
                "Ceilings as Name:Limit pairs, comma separated (for example Speed:5, Strength:15). Names: Health, Stamina, ExtraJump, Launch, TumbleClimb, TumbleWings, Speed, CrouchRest, Strength, Throw, Range, MapPlayerCount, DeathHeadBattery.");
            // Off by default.
            MapUpgradesRandom = c.Bind("UpgradesOnMap","Random",false,
                "Roll a random amount (up to the count) every level instead of always the full count.");
            // Defaults to excluding MapPlayerCount.
            MapUpgradesExclude = c.Bind("UpgradesOnMap","Exclude",
                "MapPlayerCount",
                "Upgrades that never spawn on the map, comma separated (same names as the caps).");
            // 1..1000 levels.
            UpgradeAmount = c.Bind("Amounts","UpgradeAmount",20,
                new ConfigDescription("Levels of every upgrade that 'give all upgrades' grants.",
                    new AcceptableValueRange<int>(1,1000)));
            // 1..999.
            TargetLevel = c.Bind("Amounts","TargetLevel",20,
                new ConfigDescription("Default level number for 'set level'.",
                    new AcceptableValueRange<int>(1,999)));
            // In thousands, so 1000 means one million.
            CashAmount = c.Bind("Amounts","CashAmount",1000,
                new ConfigDescription("Default cash (in thousands) for 'set cash'.",
                    new AcceptableValueRange<int>(0,2000000)));
            // Dollars, up to 2,000,000,000, which still fits in an int.
            FillMoney = c.Bind("Fill","Money",150000,
                new ConfigDescription("Cash (in dollars) the Fill button puts in the extraction.",
                    new AcceptableValueRange<int>(0,2000000000)));
            // 0..100 crates per rarity.
            FillCratesPerType = c.Bind("Fill","CratesPerType",1,
                new ConfigDescription(
                    "How many crates of every selected rarity Fill puts in.",
                    new AcceptableValueRange<int>(0,100)));
            // the standard values changed, so a remembered config keeps the OLD ones.
            // put the new values in once, after that the value stays whatever the host sets.
            var fillDefaults = c.Bind("Fill","NewDefaultsOnce",false,
                "Internal: the new standard values were applied once.");
            // One-time migration. Only values exactly equal to the old defaults are replaced, so a
            // saved 50000 becomes 150000 while a saved 60000 stays as it is.
            if (!fillDefaults.Value)
            {
                // The flag is set before the checks, so the block never runs again even when
                // neither value matched.
                fillDefaults.Value = true;
                if (FillMoney.Value == 50000) FillMoney.Value = 150000;
                if (FillCratesPerType.Value == 4) FillCratesPerType.Value = 1;
            }
            // An empty string means Fill puts in cash only.
            FillCrateTypes = c.Bind("Fill","CrateTypes","Common,Uncommon,Rare,UltraRare",
                "Which crate rarities Fill uses (comma separated). Empty = cash only.");
            // Metres, 0.5..30.
            FillHeight = c.Bind("Fill","Height",2.5f,
                new ConfigDescription("How high crates are stacked, in metres.",
                    new AcceptableValueRange<float>(0.5f,30f)));
            // Metres, 0..0.5.
            FillGap = c.Bind("Fill","Gap",0.05f,
                new ConfigDescription("Space between filled crates, in metres.",
                    new AcceptableValueRange<float>(0f,0.5f)));
            // Caps the objects spawned by one Fill at 1..2000.
            FillMaxObjects = c.Bind("Fill","MaxObjects",200,
                new ConfigDescription(
                    "Safety cap on how many objects one Fill spawns (every one is a physics object).",
                    new AcceptableValueRange<int>(1,2000)));
            // Range 1..500. The value 1 is also what percent mode forces while it is on.
            AutoReviveHp = c.Bind("Moderation","AutoReviveHp",100,
                new ConfigDescription(
                    "Health an auto-revived player gets (never more than his own maximum; more than 100 needs health upgrades).",
                    new AcceptableValueRange<int>(1,500)));
            // An empty string means nobody wears the crown.
            CrownHolder = c.Bind("Moderation","CrownHolder","",
                "Steam id of the player the host gave the crown to with the Crown button. The crown stays on him through restarts and new levels until the host gives it to somebody else. Empty = nobody.");
            // Linked to AutoReviveHp by the handler below.
            AutoReviveByPercent = c.Bind("Moderation","AutoReviveByPercent",false,
                "Auto-revive brings a player back with a share of his own maximum health (the percentage below) instead of the fixed HP.");
            // No range is given, so only the handler keeps it meaningful. 0 means nothing is
            // saved.
            AutoReviveHpBefore = c.Bind("Moderation","AutoReviveHpBeforePercent",0,
                "Internal: the 'Revive with health (HP)' value from before 'Revive with a % of the HP' was switched on (0 = none). Put back when the % switch goes off.");
            // Subscribed after binding, so loading the file does not fire it. Only later changes
            // swap the HP values.
            AutoReviveByPercent.SettingChanged += (_,__) =>
            {
                // Any exception inside the swap is swallowed, so a failed swap leaves the values
                // as they were at that point.
                try
                {
                    // Switching on saves the fixed HP and forces it to 1. For example, HP 80
                    // becomes Before 80 and HP 1.
                    if (AutoReviveByPercent.Value)
                    {
                        // The save is skipped when HP is already 1, so a second switch-on does not
                        // overwrite a saved 80 with 1.
                        if (AutoReviveHp.Value > 1) AutoReviveHpBefore.Value = AutoReviveHp.Value;
                        AutoReviveHp.Value = 1;
                    }
                    else if (AutoReviveHpBefore.Value > 0)
                    {
                        // Switching off restores the saved HP and clears the slot, so HP 1 with
                        // Before 80 becomes HP 80 with Before 0. With nothing saved, HP stays at
                        // 1.
                        AutoReviveHp.Value = AutoReviveHpBefore.Value;
                        // Clearing the slot keeps a later switch-off from restoring a stale value.
                        AutoReviveHpBefore.Value = 0;
                    }
                }
                catch {}
            };
            // 1..100 percent of maximum health.
            AutoRevivePercent = c.Bind("Moderation","AutoRevivePercent",50,
                new ConfigDescription(
                    "Share of his maximum health an auto-revived player gets when 'Revive with a % of the HP' is on.",
                    new AcceptableValueRange<int>(1,100)));
            // "InPlace" is first in the list, so it is also the fallback.
            AutoReviveWhere = c.Bind("Moderation","AutoReviveWhere","InPlace",
                new ConfigDescription("Where an auto-revived player is put.",
                    new AcceptableValueList<string>(new[]{"InPlace","Truck","Extraction","Me"})));
            // The four ReviveAt switches each allow one place. Only truck and extraction are on by
            // default.
            ReviveAtTruck = c.Bind("Moderation","ReviveAtTruck",true,
                "Auto Revive on Location: a head in the truck revives the player.");
            // On by default.
            ReviveAtExtraction = c.Bind("Moderation","ReviveAtExtraction",true,
                "Auto Revive on Location: a head on an extraction point revives the player.");
            // Off by default.
            ReviveAtCart = c.Bind("Moderation","ReviveAtCart",false,
                "Auto Revive on Location: a head in a cart revives the player.");
            // Off by default.
            ReviveAtHost = c.Bind("Moderation","ReviveNextToHost",false,
                "Auto Revive on Location: a head lying next to the host (2 m) revives the player.");
            // Seconds, 1..60.
            AutoReviveDelay = c.Bind("Moderation","AutoReviveDelay",5f,
                new ConfigDescription("Seconds a player stays dead before the auto-revive rule brings them back.",
                    new AcceptableValueRange<float>(1f,60f)));
            // Seconds, 0.5..30.
            PunishInterval = c.Bind("Moderation","KillReviveInterval",3f,
                new ConfigDescription("Seconds between each kill / revive step of the punishment loop.",
                    new AcceptableValueRange<float>(0.5f,30f)));
            // Off by default.
            GodFullHealth = c.Bind("Godmode","AlwaysFullHealth",false,
                "Keep players with god mode at full health all the time (this is what makes it work for players without the mod).");
            // Off by default.
            GodAutoRevive = c.Bind("Godmode","AutoRevive",false,
                "If a protected player still dies, they are revived at once.");
            // Metres per second, 1..40.
            FlightSpeed = c.Bind("Flight","Speed",10f,
                new ConfigDescription("Fly / noclip speed in metres per second (hold Shift for faster).",
                    new AcceptableValueRange<float>(1f,40f)));
            // Master switch. While it is off, OwnCapFor returns 0 whatever the limits say.
            OwnCapsEnabled = c.Bind("Own","CapsEnabled",false,
                "Keep YOUR upgrades at the caps below in every lobby, also in somebody else's. Only your own upgrades, only on your PC; nobody else is touched.");
            // 0..100, where 0 means no overall cap.
            OwnUpgradeCap = c.Bind("Own","UpgradeCap",0,
                new ConfigDescription("Highest level YOUR upgrades can reach (0 = no cap) while 'Keep my own caps' is on.",
                    new AcceptableValueRange<int>(0,100)));
            // Edited through SetOwnLimit and read through OwnLimitOf.
            OwnUpgradeLimits = c.Bind("Own","Limits","",
                "Your own ceilings as Name:Limit pairs, comma separated (Speed:7, Strength:15 ...).");
            // Off by default.
            OwnNeverEmpty = c.Bind("Own","NeverEmpty",false,
                "The weapons, drones and other batteries YOU hold never run empty, in every lobby. Only your own items, only on your PC.");
            // Off by default.
            OwnCartSafe = c.Bind("Own","CartCantHit",false,
                "In somebody else's lobby: when a hit, a cart or a throw knocks you over, you are stood up again at once (the host's game decides the fall, so a short flicker is possible). Only you.");
            // 0 = none, 1 = blue, 2 = pink.
            OwnWings = c.Bind("Own","Wings",0,
                new ConfigDescription("Your own wings in every lobby: 0 = none, 1 = blue, 2 = pink. Players who also run Lobby Warden see them.",
                    new AcceptableValueRange<int>(0,2)));
            // Off by default.
            GuestSelfTeleport = c.Bind("Guest","AllowSelfTeleport",false,
                "In somebody else's lobby you can only move yourself to the truck or to another player (never to an extraction point). Off until you switch it on.");
            // KeyCode.None means no key is bound.
            GodKey = c.Bind("Hotkeys","GodMode",KeyCode.None,
                "Quick key: toggle your god mode.");
            // Unbound by default.
            OneShotKey = c.Bind("Hotkeys","OneShot",KeyCode.None,
                "Quick key: toggle one-shot kills.");
            // Unbound by default.
            MaxUpgradesKey = c.Bind("Hotkeys","MaxUpgrades",KeyCode.None,
                "Quick key: give yourself 'UpgradeAmount' levels of every upgrade.");
            // Unbound by default.
            PlayersPanelKey = c.Bind("Hotkeys","PlayersPanel",KeyCode.None,
                "Quick key: open/close the standalone Players panel (players / banned players / history / settings), independent of the main menu.");
            // Unbound by default.
            PerfOverlayKey = c.Bind("Hotkeys","PerfOverlay",KeyCode.None,
                "Quick key: show / hide the FPS + PING Performance Overlay.");
            // The only hotkey bound by default.
            SlotViewKey = c.Bind("Hotkeys","SlotViewer",KeyCode.G,
                "Quick key: show / hide the player slot viewer, the little window with what every player carries in his slots.");
            // Off means the window sizes itself.
            SlotViewFreeSize = c.Bind("Menu","SlotViewerFreeSize",false,
                "Player slot viewer: off = the window fits itself around the list, on = you set the size yourself.");
            // Pixels, 160..700.
            SlotViewWidth = c.Bind("Menu","SlotViewerWidth",232f,
                new ConfigDescription("Player slot viewer: width when the size is set by hand.",
                    new AcceptableValueRange<float>(160f,700f)));
            // Pixels, 120..900.
            SlotViewHeight = c.Bind("Menu","SlotViewerHeight",240f,
                new ConfigDescription("Player slot viewer: height when the size is set by hand.",
                    new AcceptableValueRange<float>(120f,900f)));
            // Substring match against item names, default "shotgun".
            GunItemName = c.Bind("Gun","GunItemName","shotgun",
                "Part of an item name used by the 'Spawn boomstick' button.");
            // Metres, 1..30.
            GrenadeChainRadius = c.Bind("Grenades","ChainRadius",8f,
                new ConfigDescription("How far a blast reaches to set off other grenades, in metres.",
                    new AcceptableValueRange<float>(1f,30f)));
            // 1..100 grenades.
            GrenadeChainMax = c.Bind("Grenades","ChainMax",10,
                new ConfigDescription("Most grenades one blast may set off.",
                    new AcceptableValueRange<int>(1,100)));
            // Range 0.005..0.3. Higher lets more objects sleep.
            PhysSleepThreshold = c.Bind("Physics","SleepThreshold",0.12f,
                new ConfigDescription("How still an object must be before it may sleep (game default 0.005). Higher = calmer scene.",
                    new AcceptableValueRange<float>(0.005f,0.3f)));
            // Seconds, 0.05..0.333.
            PhysMaxDeltaTime = c.Bind("Physics","MaxDeltaTime",0.1f,
                new ConfigDescription("Cap on physics catch-up after a slow frame (game default 0.333).",
                    new AcceptableValueRange<float>(0.05f,0.333f)));
            // 1..12 iterations.
            PhysSolverIterations = c.Bind("Physics","SolverIterations",4,
                new ConfigDescription("Physics solver quality (game default 6). Lower = cheaper.",
                    new AcceptableValueRange<int>(1,12)));
            // 1..8 passes.
            PhysSolverVelocityIterations = c.Bind("Physics","SolverVelocityIterations",1,
                new ConfigDescription("Velocity solver passes (game default 1).",
                    new AcceptableValueRange<int>(1,8)));
            // Updates per second, 20..60.
            PhysTickRate = c.Bind("Physics","TickRate",50f,
                new ConfigDescription("Physics updates per second (game default 50).",
                    new AcceptableValueRange<float>(20f,60f)));
            // Metres, 8..120.
            PhysSleepDistance = c.Bind("Physics","SleepDistance",50f,
                new ConfigDescription("How far from every player loot must be before 'Freeze far-away loot' puts it to sleep.",
                    new AcceptableValueRange<float>(8f,120f)));
            // Scale factor 0.7..3.
            PerfOverlaySize = c.Bind("Performance","OverlaySize",1.4f,
                new ConfigDescription("Size of the fps overlay (left side of the screen).",
                    new AcceptableValueRange<float>(0.7f,3f)));
            // No range, so -1 stays valid as the default marker.
            PerfOverlayX = c.Bind("Performance","OverlayX",-1f,
                "Where you dragged the fps overlay (pixels from the left). -1 = the default place.");
            // Same -1 marker as OverlayX.
            PerfOverlayY = c.Bind("Performance","OverlayY",-1f,
                "Where you dragged the fps overlay (pixels from the top). -1 = the default place.");
            // Its value is overwritten right below.
            TagServerName = c.Bind("Lobby","ShowTagInServerName",true,
                "Puts [LOBBY WARDEN] in front of your server name in the public server list, so other players can see the host uses Lobby Warden. Only the name shown in the list changes; joining is not affected.");
            // Assigned after the bind, so each start overwrites whatever the file held. No change
            // handler is attached, so an in-session change lasts until the next start.
            TagServerName.Value = true; // always forced back on
            // On by default.
            LobbyStatusOn = c.Bind("Lobby","ServerStatusPanel",true,
                "Show the server status (open / closed, players, joining, leaving) in the bottom-left corner.");
            // Scale factor 0.7..2.5.
            LobbyStatusSize = c.Bind("Lobby","StatusSize",1.2f,
                new ConfigDescription("Text size of the server status in the bottom-left corner.",
                    new AcceptableValueRange<float>(0.7f,2.5f)));
            // On by default.
            TeleportAutoStand = c.Bind("Teleport","AutoStand",true,
                "The game moves players by knocking them over for a moment. This lets them get up by themselves.");
            // On by default.
            TeleportLog = c.Bind("Teleport","LogArrival",true,
                "Write to the log whether each teleported player really arrived (helps finding other mods that move players back).");
            // On by default.
            TeleportShield = c.Bind("Teleport","ShieldItems",true,
                "Items and valuables that Lobby Warden teleports can't break while they move, and turn normal again after the seconds below.");
            // Seconds, 1..30.
            TeleportShieldSeconds = c.Bind("Teleport","ShieldSeconds",6f,
                new ConfigDescription("How long teleported items and valuables stay unbreakable.",
                    new AcceptableValueRange<float>(1f,30f)));
            // Off by default.
            SaveInPublicLobbies = c.Bind("Host","SaveInPublicLobbies",false,
                "Also save runs you host in public or matchmaking lobbies (the game only saves private lobbies).");
            // Off by default.
            RunInBackground = c.Bind("Compatibility","RunInBackground",false,
                "Keep the game running when its window loses focus (stops lobbies dropping when you alt-tab).");
            // 1..100 things per spawn click.
            SpawnCount = c.Bind("Spawning","Count",1,
                new ConfigDescription("How many of a thing every spawn click produces.",
                    new AcceptableValueRange<int>(1,100)));
            // Off by default.
            EnemiesStay = c.Bind("Spawning","EnemiesStay",false,
                "Monsters spawned from the menu never despawn on their own.");
            // Off by default.
            CartCrushInside = c.Bind("CartOptions","CrushEnemiesInside",false,
                "A monster that ends up inside the cart's bin dies instantly. Players are never harmed.");
            // Bound under "KeepLobbyOpen" although the field is LateJoinOpen. See LobbyKeepOpen
            // above.
            LateJoinOpen = c.Bind("Lobby","KeepLobbyOpen",false,
                "Host: the lobby stays open after you press Start, so players can still join during the run. Off = the game closes it as it normally does; nobody can join once the run has started.");

            // Off by default.
            CartCrushImpact = c.Bind("CartOptions","CrushEnemiesOnImpact",false,
                "A monster that a cart runs over dies. Works for a cart that drives itself and for one a player pushes hard enough. Players are never harmed.");
            // Off by default.
            CartStoreCosmetics = c.Bind("CartOptions","StoreCosmeticBoxes",false,
                "Also keep cosmetic boxes out of sight in the cart. They are hidden, never destroyed, so their reward stays intact and comes back at the extraction.");
            // Off by default.
            CartPocket = c.Bind("CartOptions","PocketCartKeepsLoot",false,
                "The game's small pocket cart item keeps its contents while it is carried in an inventory slot.");
            // Metres, 1..25.
            CartPayoutRange = c.Bind("CartOptions","PayoutRange",4f,
                new ConfigDescription("How close a loaded cart must get to the active extraction point before it unloads its banked value, in metres.",
                    new AcceptableValueRange<float>(1f,25f)));
            // Seconds 0..5, where 0 means at first touch.
            CartVanishDelay = c.Bind("CartOptions","VanishDelay",0f,
                new ConfigDescription("How long loot has to touch the cart before it vanishes into it, in seconds. 0 = the moment it touches.",
                    new AcceptableValueRange<float>(0f,5f)));
            // Off by default. The keys below only matter once this is on.
            AutopilotEnabled = c.Bind("CartRunner","RunnerOn",false,
                "Let carts drive themselves with the keys below. Every key is one press: press to start, press the same key again to stop.");
            // Defaults to J.
            KeyCartToMe = c.Bind("CartRunner","KeyCallCart",KeyCode.J,
                "Press: the cart drives to you. Press again to stop it.");
            // Defaults to K.
            KeyCartToExtraction = c.Bind("CartRunner","KeySendToExtraction",KeyCode.K,
                "Press: the cart drives to 4 m in front of the extraction point, presses the button and waits there (it does not drive in). Press again to stop it.");
            // Defaults to L.
            KeyCartToTruck = c.Bind("CartRunner","KeySendToTruck",KeyCode.L,
                "Press: the cart drives back to the truck. Press again to stop it.");
            // Defaults to U.
            KeyCartOpenExtraction = c.Bind("CartRunner","KeyOpenAndEnter",KeyCode.U,
                "Press: the cart drives to the extraction point, presses the button itself and drives in. Press again to stop it.");
            // Defaults to I.
            KeyCartSelect = c.Bind("CartRunner","KeyNextCart",KeyCode.I,
                "Press: switch which cart the runner controls (the log shows what each one holds).");
            // Off picks the unfinished extraction nearest the cart.
            CartExtractionFurthest = c.Bind("CartRunner","PreferFarExtraction",false,
                "Which extraction point the cart goes to: off = the unfinished one closest to the cart, on = the unfinished one furthest from the truck. An extraction that is already open always wins.");
            // Default 2.7. The migrations below can change a saved value.
            AutopilotSpeed = c.Bind("CartRunner","DriveSpeed",2.7f,
                new ConfigDescription("How fast an self-driving cart drives, in metres per second.",
                    new AcceptableValueRange<float>(0.5f,10f)));
            // Seconds, 2..30.
            AutopilotStuckTimeout = c.Bind("CartRunner","GiveUpAfterSeconds",3f,
                new ConfigDescription("Seconds a cart may make no progress before the runner gives up on that trip.",
                    new AcceptableValueRange<float>(2f,30f)));
            // Default 2.2, also the end point of the corner-speed migration chain.
            ApCornerSpeed = c.Bind("CartRunner","CornerSpeed",2.2f,
                new ConfigDescription("Speed through a sharp bend (gentle bends stay faster), in metres per second.",
                    new AcceptableValueRange<float>(0.5f,10f)));
            // Default 2, also the end point of the stairs-speed migration chain.
            ApStairsSpeed = c.Bind("CartRunner","StairsSpeed",2f,
                new ConfigDescription("Speed on stairs and just before them, in metres per second.",
                    new AcceptableValueRange<float>(0.5f,10f)));
            // Default 1.5, also the end point of the door-speed migration chain.
            ApDoorSpeed = c.Bind("CartRunner","DoorSpeed",1.5f,
                new ConfigDescription("Speed near doors (the cart breaks them open), in metres per second.",
                    new AcceptableValueRange<float>(0.5f,10f)));
            // Metres, 0.5..5.
            ApLookahead = c.Bind("CartRunner","Lookahead",1.8f,
                new ConfigDescription("How far ahead on the route the cart steers at full speed, in metres. Lower = follows the line closer, higher = smoother.",
                    new AcceptableValueRange<float>(0.5f,5f)));
            // Seconds, 0.5..15.
            ApBlockedReplan = c.Bind("CartRunner","BlockedReplanTime",2.5f,
                new ConfigDescription("Seconds something (a wall, a door) may block the way before another route is planned.",
                    new AcceptableValueRange<float>(0.5f,15f)));
            // Default 2.5, the same value the 0.9 migration writes.
            ApQuickReplan = c.Bind("CartRunner","BlockedByCreatureReplanTime",2.5f,
                new ConfigDescription("A cart, a player or a monster in the way: the cart swerves round it at once and crawls past without stopping. Only when that does not work, after this many seconds, the whole route is planned again round it.",
                    new AcceptableValueRange<float>(0.3f,10f)));
            // Seconds, 0.2..5.
            ApClearTime = c.Bind("CartRunner","ClearTimeBeforeResume",0.8f,
                new ConfigDescription("Seconds the way must be clear before a waiting cart drives on.",
                    new AcceptableValueRange<float>(0.2f,5f)));
            // Seconds, 5..120.
            ApBlockedLife = c.Bind("CartRunner","BlockedAreaLifetime",30f,
                new ConfigDescription("Seconds a blocked spot is avoided when planning routes.",
                    new AcceptableValueRange<float>(5f,120f)));
            // Metres, 0..1.
            ApComfort = c.Bind("CartRunner","ExtraClearance",0.35f,
                new ConfigDescription("Extra room between cart and walls that the preferred (comfortable) route asks for, in metres. Used from the next time the map is made.",
                    new AcceptableValueRange<float>(0f,1f)));
            // Pinned to true below.
            ApStairsStraight = c.Bind("CartRunner","StraightOnStairs",true,
                "On stairs the route is one straight line through the middle: the cart lines up before the first step and only turns after the last one.");
            // Pinned to true below.
            ApSmartRoute = c.Bind("CartRunner","FitRouteToCart",true,
                "Before driving, the route is checked with a box as big as the cart: corners away from walls, points moved off posts, square through doorways, slower near doors and in narrow spots.");
            // Pinned to false below.
            ApLeadFront = c.Bind("CartRunner","SteerFromFront",false,
                "Off: the cart steers from its middle, so the back does not cut corners into door frames. On: the old way, led from the front end.");
            // Pinned to true below.
            ApSeveralCarts = c.Bind("CartRunner","SeveralCartsAtOnce",true,
                "Several carts can drive at the same time: pick another cart (next-cart key) and send it too; the first one keeps going.");

            // Not pinned, so this keeps the user's choice.
            ApPocketCarts = c.Bind("CartRunner","PocketCartRunner",true,
                "Pocket carts can be picked with the next-cart key and drive themselves too. Off: the cart runner only uses the big carts.");
            // On by default.
            CartStabilizer = c.Bind("CartRunner","CartStabilizer",true,
                "A cart with loot or players in it handles as if the load weighs nothing: the cart counts heavier than its load, the load is carried while a player holds the cart, and loot goes along with a slow cart. Also used while the cart runner drives. Host only.");
            // several carts, fitted route and straight stairs always stay on; front steering always stays off
            {
                // These three are forced to true at every start, whatever the file holds.
                var forcedDefaults = new[]{ApSeveralCarts,ApSmartRoute,ApStairsStraight};
                foreach (var entry in forcedDefaults)
                {
                    // Skips an entry that is null.
                    if (entry == null) continue;
                    // Overwrites the loaded value.
                    entry.Value = true;
                    // Setting the value back to true fires SettingChanged once more, and the
                    // handler then sees true and stops. The foreach variable is fresh per loop
                    // pass, so each handler guards its own entry.
                    entry.SettingChanged += (s,a) => { if (!entry.Value) entry.Value = true; };
                }
                // Same pinning, with the value held at false.
                if (ApLeadFront != null)
                {
                    // Overwrites the loaded value with false.
                    ApLeadFront.Value = false;
                    // A switch to true is turned straight back to false.
                    ApLeadFront.SettingChanged += (s,a) => { if (ApLeadFront.Value) ApLeadFront.Value = false; };
                }
            }
            // raise the driving speed once
            var speedRaise = c.Bind("CartRunner","SpeedRaisedOnce",false,
                "Internal: the driving speed was raised one step once.");
            // One-time migration guarded by its own flag. A saved speed of 2.2 becomes 2.7, while
            // 3 is left alone here.
            if (!speedRaise.Value)
            {
                // The flag is set first, so the raise never repeats.
                speedRaise.Value = true;
                // Only raises the speed, never lowers it.
                if (AutopilotSpeed.Value < 2.7f) AutopilotSpeed.Value = 2.7f;
            }
            // Bound after the speed raise. Its key "WeightAssist" differs from the field name.
            ApStairsAssist = c.Bind("CartRunner","WeightAssist",1f,
                new ConfigDescription("How much of the weight of cart and cargo is cancelled while it drives itself (0 = none, 1 = weightless).",
                    new AcceptableValueRange<float>(0f,1f)));
            // old remembered speeds are moved step by step to the current ones
            if (Mathf.Approximately(AutopilotSpeed.Value,4.5f)) AutopilotSpeed.Value = 3f;
            // These checks have no once-flag, so they run at every start in this order, and each
            // reads the result of the ones before. A saved corner speed of 2.8 becomes 2, then
            // 1.6, then 2.2 further down.
            if (Mathf.Approximately(ApCornerSpeed.Value,2.8f)) ApCornerSpeed.Value = 2f;
            if (Mathf.Approximately(ApStairsSpeed.Value,1.8f)) ApStairsSpeed.Value = 1.5f;
            if (Mathf.Approximately(ApDoorSpeed.Value,2.2f)) ApDoorSpeed.Value = 1.8f;
            // Chains with the 4.5 check above, so a saved 4.5 ends at 2.2. Because there is no
            // flag, a speed set to exactly 3 also becomes 2.2 at the next start.
            if (Mathf.Approximately(AutopilotSpeed.Value,3f)) AutopilotSpeed.Value = 2.2f;
            if (Mathf.Approximately(ApCornerSpeed.Value,2f)) ApCornerSpeed.Value = 1.6f;
            if (Mathf.Approximately(ApStairsSpeed.Value,1.5f)) ApStairsSpeed.Value = 1.2f;
            if (Mathf.Approximately(ApDoorSpeed.Value,1.8f)) ApDoorSpeed.Value = 1.5f;
            // A saved 0.9 becomes the current default of 2.5.
            if (Mathf.Approximately(ApQuickReplan.Value,0.9f)) ApQuickReplan.Value = 2.5f;
            // Runs after the 1.5 to 1.2 step, so a saved 1.8 passes 1.5 and 1.2 and ends at 2.
            if (Mathf.Approximately(ApStairsSpeed.Value,1.2f)) ApStairsSpeed.Value = 2f;
            // Final corner step. Any value on the chain (2.8, 2, 1.6) ends at 2.2.
            if (Mathf.Approximately(ApCornerSpeed.Value,1.6f)) ApCornerSpeed.Value = 2.2f;
            // Metres per second, 0.5..5.
            ApRiderSpeed = c.Bind("CartRunner","SpeedWithPassengers",1.6f,
                new ConfigDescription("Top speed while the cart FLIES with players in it, in metres per second. On the ground a cart with players drives at the normal speed as long as the cart stabilizer is on; with the stabilizer off it pulls away more gently.",
                    new AcceptableValueRange<float>(0.5f,5f)));
            // Off by default.
            CartRescue = c.Bind("CartOptions","CartRecovery",false,
                "If a cart or a rideable vehicle is about to be wiped out (extraction point, pit, water, out-of-bounds), it is returned to the truck together with whatever it holds. Not active in the shop.");
            // Off by default.
            HaulerPit = c.Bind("CartOptions","HaulerProtection",false,
                "A cart or a Hauler / Scout vehicle that is thrown or driven into a death pit comes back at the truck, with its load, after about half a second. Not active in the shop, and not while somebody holds it.");
            // Off by default.
            CartReturnLeaver = c.Bind("CartOptions","LeaverLootToTruck",false,
                "When a player disconnects while carrying items, those items are put down at the truck so they are not lost for the rest of the level.");
            // HaulerMode and HaulerMaxK only matter while this is on.
            HaulerUnlimited = c.Bind("CartOptions","HaulerUnlimited",false,
                "Hauler / Scout vehicles accept every size and value of loot: no TOO BIG, no TOO FULL, no value cap.");
            // "All" is the default and the fallback.
            HaulerMode = c.Bind("CartOptions","HaulerMode","All",
                new ConfigDescription("Which valuables bypass the Hauler caps when the above is on. All = every size, SmallOnly = only small ones, BigOnly = only big ones.",
                    new AcceptableValueList<string>(HaulerModes)));
            // 0..100000 thousand dollars, where 0 means no cap.
            HaulerMaxK = c.Bind("CartOptions","HaulerMaxValueK",0,
                new ConfigDescription("Max value a Hauler may carry in total, in thousands of dollars. 0 = no cap (truly unlimited). Applies in every mode (All, SmallOnly, BigOnly) once Hauler Unlimited is on.",
                    new AcceptableValueRange<int>(0,100000)));
            // Off by default.
            AntiCheatNotify = c.Bind("AntiCheat","NotifyOnFlag",false,
                "Show a message in the menu status bar the moment someone is flagged.");
            // Off by default.
            VoiceMonitor = c.Bind("Voice","Enabled",false,
                "Measure how loud every player is so a soundboard or screamer can be spotted (Players tab).");
            // Range 0.05..1.
            VoiceLoudThreshold = c.Bind("Voice","LoudThreshold",0.12f,
                new ConfigDescription("Loudness counted as too loud. Normal speech is under 0.1, shouting 0.15-0.25.",
                    new AcceptableValueRange<float>(0.05f,1f)));
            // Per second, 0.005..1.
            VoicePeakDecay = c.Bind("Voice","PeakDecay",0.05f,
                new ConfigDescription("How fast the peak reading falls back, per second.",
                    new AcceptableValueRange<float>(0.005f,1f)));
        }

        // "UpgradeName:Limit, UpgradeName:Limit"
        internal static Dictionary<string,int> ParseLimits(string s)
        {
            // Keys ignore case, so "speed" and "Speed" land on one entry.
            var d = new Dictionary<string,int>(System.StringComparer.OrdinalIgnoreCase);
            // Null or empty text gives an empty dictionary, which every caller treats as no
            // limits.
            if (string.IsNullOrEmpty(s)) return d;
            // Each comma part is one pair.
            foreach (var part in s.Split(','))
            {
                // Accepts ':' or '='. Parts with no separator or with more than one, such as
                // "Speed" or "a:b:c", are skipped.
                var kv = part.Split(':','=');
                if (kv.Length!=2) continue;
                int v;
                // The name must be in Extras.UpgradeNames (ignoring case) and the value must parse
                // as an int, so an overflowing number is dropped. Negative values become 0, and a
                // later duplicate overwrites an earlier one. For example, "Speed:5, range=3,
                // Foo:2, Throw:x" gives Speed 5 and range 3.
                if (int.TryParse(kv[1].Trim(), out v) && Extras.UpgradeNames.Contains(kv[0].Trim(), System.StringComparer.OrdinalIgnoreCase))
                    d[kv[0].Trim()] = Mathf.Max(0, v);
            }
            // Keys keep the spelling found in the text, for example "range".
            return d;
        }

        /// <summary>
        /// A limit of 0 or less removes the cap. Any other value sets it. The name is not checked
        /// here, but an unknown one is dropped on the next parse.
        /// </summary>
        internal static void SetLimit(string upgrade, int limit)
        {
            // Re-parsing first normalises the stored text: '=' becomes ':', and invalid or
            // duplicate parts disappear when the text is written back.
            var d = ParseLimits(UpgradeLimits.Value);
            // Updating an existing key keeps its stored spelling, so a stored "speed" stays lower
            // case.
            if (limit <= 0) d.Remove(upgrade); else d[upgrade] = limit;
            // Writes pairs as "Name:Limit" joined by ", ", the same format ParseLimits reads.
            UpgradeLimits.Value = string.Join(", ",
                d.Select(kv => kv.Key+":"+kv.Value).ToArray());
            // a cap is worthless while its switches are off, so a cap set in the menu switches it on
            if (limit>0 && UpgradeCapsEnabled!=null && !UpgradeCapsEnabled.Value)
            {
                UpgradeCapsEnabled.Value = true;
                // Logged so the automatic switch-on shows up in the log.
                Plugin.Log.LogInfo("[CAP] a cap was set, so 'Use the caps below' switched itself on");
            }
            // Called on every change, including removals. Exceptions from it are swallowed.
            try { RulePatches.CapChanged(); } catch {}
        }

        // your own upgrade caps, on your PC only: "Speed:7, Strength:15"
        internal static void SetOwnLimit(string upgrade, int limit)
        {
            // Same rebuild as SetLimit, but it neither switches OwnCapsEnabled on nor calls
            // RulePatches.
            var d = ParseLimits(OwnUpgradeLimits.Value);
            if (limit <= 0) d.Remove(upgrade); else d[upgrade] = limit;
            OwnUpgradeLimits.Value = string.Join(", ",
                d.Select(kv => kv.Key+":"+kv.Value).ToArray());
        }

        /// <summary>
        /// Re-parses the text on every call. A missing upgrade gives 0.
        /// </summary>
        internal static int OwnLimitOf(string upgrade)
        {
            int v; return ParseLimits(OwnUpgradeLimits.Value).TryGetValue(upgrade, out v) ? v : 0;
        }

        // the cap that applies to YOUR upgrade: the overall cap lowered by a per-upgrade one, 0 = none
        internal static int OwnCapFor(string upgrade)
        {
            // 0 before Bind or while the switch is off, even if limits are stored.
            if (OwnCapsEnabled==null || !OwnCapsEnabled.Value) return 0;
            // 0 here means no overall cap.
            int cap = OwnUpgradeCap.Value;
            int own = OwnLimitOf(upgrade);
            // The lower positive value wins. Cap 10 with Speed:7 gives 7, cap 0 with Speed:7 gives
            // 7, cap 5 with Speed:8 gives 5, and cap 0 with no entry gives 0.
            if (own>0) cap = cap>0 ? Math.Min(cap, own) : own;
            return cap;
        }

        /// <summary>
        /// Returns the stored cap without checking UpgradeCapsEnabled, so callers check the switch
        /// themselves. A missing upgrade gives 0.
        /// </summary>
        internal static int LimitOf(string upgrade)
        {
            int v; return ParseLimits(UpgradeLimits.Value).TryGetValue(upgrade, out v) ? v : 0;
        }

        /// <summary>
        /// Cache for ShareExcluded. _exSrc starts null, so the first call always parses, even for
        /// empty text.
        /// </summary>
        static string _exSrc; static HashSet<string> _exSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // cached by the config string, so it is not parsed again on every call
        internal static bool ShareExcluded(string upgrade)
        {
            // Before Bind, or with a null value, this is treated as an empty list.
            string s = ShareExclude == null ? "" : (ShareExclude.Value ?? "");
            // Re-splits only when the text differs from the last parsed text.
            if (s != _exSrc) { _exSrc = s; _exSet = Split(s); }
            // Matches the whole trimmed name, ignoring case.
            return _exSet.Contains(upgrade);
        }

        /// <summary>
        /// Reads the current text directly rather than the cache. The new text then differs from
        /// _exSrc, so the next ShareExcluded call re-parses.
        /// </summary>
        internal static void SetShareExcluded(string upgrade, bool on)
        {
            // Re-parse drops empty parts and duplicates that differ only in case.
            var set = Split(ShareExclude.Value);
            // Adding a name already present, or removing one that is absent, leaves the set as it
            // was.
            if (on) set.Add(upgrade); else set.Remove(upgrade);
            // Names are written sorted, so the stored order does not depend on click order.
            ShareExclude.Value = string.Join(", ", set.OrderBy(x => x).ToArray());
        }

        /// <summary>
        /// Null or empty text gives an empty set.
        /// </summary>
        internal static HashSet<string> Split(string s)
        {
            // Ignores case, so "Speed, speed" collapses into one name.
            var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(s))
                foreach (var p in s.Split(','))
                {
                    // Trimming lets "Speed ,  Range" match the names exactly.
                    var t = p.Trim();
                    // Empty parts from ",," or a trailing comma are skipped.
                    if (t.Length>0) set.Add(t);
                }
            // Returns a new set on each call, so callers can change it freely.
            return set;
        }
    }
}
