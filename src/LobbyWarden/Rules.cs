/*
 * Declares the plugin's configuration entries and binds them to a BepInEx ConfigFile with
 * defaults, descriptions and allowed ranges. Bind must run before any entry is read, since every
 * field stays null until then. Three combat rules are written back to false right after binding,
 * so they begin switched off on every load. Unbreakables gathers the seven CantBeBroken switches
 * into an array for callers that treat them together.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Rules
    {
        /// <summary>
        /// Every field is null until Bind has run.
        /// </summary>
        internal static ConfigEntry<bool> SharedUpgrades,
            UpgradesOnMap, GrenadeChain, BoomstickOneShot, BoomstickNoBattery, AutoRevive,
            ReviveOnLocation, KeepInv,
            Anticheat, PhysicsTuning, SleepDistant, PerfOverlay, CartStorage,
            ChargeInfinite, ChargeHeal, ItemsNeverEmpty,
            ShareModList,
            UnbValuables, UnbOrbs, UnbWeapons, UnbCarts, UnbCrates, UnbItems, UnbCash;
        internal static ConfigEntry<int> UpgradeCap;

        internal static ConfigEntry<int> LobbySize, UpgradesPerLevel;
        internal static ConfigEntry<float> RespawnSpeed;
        internal static ConfigEntry<string> FlagWords;
        internal static ConfigEntry<KeyCode> FlyKey, NoclipKey, DeleteKey;

        /// <summary>
        /// BepInEx identifies each entry by its section and key strings. Changing either one binds
        /// a different entry, and the value saved under the old name is no longer read.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            SharedUpgrades = c.Bind("Rules", "SharedUpgrades", true,
                "Every upgrade a player gets is also given to everybody else. Do not combine it with another mod that also shares upgrades.");
            UpgradesOnMap = c.Bind("Rules", "UpgradesOnMap", false,
                "Hide a few player-upgrade pickups around every level.");
            // AcceptableValueRange makes BepInEx clamp this value to 1..40.
            UpgradesPerLevel = c.Bind("Rules", "UpgradesPerLevel", 6,
                new ConfigDescription("How many upgrade pickups 'Upgrades on the map' / 'Scatter some now' spawn.",
                    new AcceptableValueRange<int>(1, 40)));
            // 0 means no cap. The description says each PC applies the cap itself, so the value
            // should match across players.
            UpgradeCap = c.Bind("Rules", "UpgradeCap", 0,
                new ConfigDescription("Highest level an upgrade can reach (0 = no cap). Works on every PC that runs Lobby Warden with the same value.",
                    new AcceptableValueRange<int>(0, 100)));
            GrenadeChain = c.Bind("Rules", "GrenadeChainReactions", false,
                "A grenade that explodes sets off the grenades close to it.");
            BoomstickOneShot = c.Bind("Rules", "BoomstickOneShots", false,
                "The shotgun (boomstick) kills any monster in one shot.");
            BoomstickNoBattery = c.Bind("Rules", "BoomstickNeedsNoBattery", false,
                "The shotgun (boomstick) never uses battery.");
            // These three run after their Bind calls, so a saved true is replaced with false on
            // every load whatever the file held.
            if (GrenadeChain.Value) GrenadeChain.Value = false;
            if (BoomstickOneShot.Value) BoomstickOneShot.Value = false;
            if (BoomstickNoBattery.Value) BoomstickNoBattery.Value = false;
            AutoRevive = c.Bind("Rules", "AutoRevive", false,
                "Dead players are revived by the host after a few seconds.");
            ReviveOnLocation = c.Bind("Rules", "ReviveOnLocation", false,
                "A dead player's head brought to the truck, onto an extraction point, onto a cart or next to the host brings that player back.");
            KeepInv = c.Bind("Rules", "KeepInventory", false,
                "What is in your inventory slots stays there when you die, in the truck, in the shop and in the next level. Items in your hands still drop.");
            Anticheat = c.Bind("Rules", "Anticheat", false,
                "Flag players whose shared mod list contains a word from FlagWords (host review only, nobody is kicked).");
            // The default is a single comma-separated string, and splitting and matching it happen
            // wherever FlagWords is read.
            FlagWords = c.Bind("Rules", "FlagWords",
                "cheat,hack,trainer,godmode,noclip,flyhack,speedhack,gametools,hostmenu,adminmenu,spawner,unlimited",
                "Comma separated words. A guest mod whose name contains one of them is flagged.");
            PhysicsTuning = c.Bind("Rules", "PhysicsTuning", false,
                "Cheaper physics for levels full of loot (more sleeping, fewer solver steps).");
            SleepDistant = c.Bind("Rules", "SleepDistantObjects", false,
                "Loot far away from every player is put to sleep (saves CPU).");
            PerfOverlay = c.Bind("Rules", "PerfOverlay", true,
                "Small box on the left of the screen with fps, frame time and ping.");
            CartStorage = c.Bind("Rules", "CartStorage", false,
                "Carts swallow valuables placed in them and bank the value on that cart (shown on its screen). Near the active extraction the bank is paid into it.");
            ChargeInfinite = c.Bind("Rules", "ChargingStationInfinite", false, "The charging station never runs empty.");
            ChargeHeal = c.Bind("Rules", "ChargingStationHeals", false,
                "Players near the charging station get healed 5 HP per second by the host.");
            ItemsNeverEmpty = c.Bind("Rules", "ItemsNeverRunEmpty", false,
                "Every item with a battery (weapons, drones, ...) is topped up to full all the time, so none of them ever runs empty. Works for everybody's items, done by the host.");
            // This one sits in the Privacy section and controls only whether mod names are shared.
            ShareModList = c.Bind("Privacy", "ShareModList", false,
                "Share the names of your installed mods with other Lobby Warden users in the lobby (shown in their Cheating moderation list). Lobby Warden always tells other Lobby Warden users that you run it - that is what 'Allow Lobby Warden' needs - but without the mod names while this is off.");
            // Each CantBeBroken switch is read separately and also gathered by Unbreakables.
            UnbValuables = c.Bind("CantBeBroken", "Valuables", false,
                "Valuables (the loot of the map) cannot break. Monster soul orbs have their own switch.");
            UnbOrbs = c.Bind("CantBeBroken", "Orbs", false,
                "Monster soul orbs cannot break.");
            UnbItems = c.Bind("CantBeBroken", "Items", false,
                "Items cannot break: orbs from the shop, drones, the Void Staff and every other item that is not a weapon or a cart.");
            UnbWeapons = c.Bind("CantBeBroken", "Weapons", false, "Weapons cannot break.");
            UnbCarts = c.Bind("CantBeBroken", "Carts", false, "Carts cannot break.");
            UnbCrates = c.Bind("CantBeBroken", "Crates", false, "Crates cannot break.");
            UnbCash = c.Bind("CantBeBroken", "CashBags", false,
                "The cash bags the extraction pays out cannot break (the game's own money valuables). Only these, so the rest of the loot can still break.");
            // 0 leaves the game's own lobby size alone, and values up to 20 are allowed.
            LobbySize = c.Bind("Lobby", "LobbySize", 0,
                new ConfigDescription("Max players the host keeps applying every round (0 = leave the game's own value).",
                    new AcceptableValueRange<int>(0, 20)));
            // The float range 1..10 means the multiplier can only keep or speed up respawns, never
            // slow them.
            RespawnSpeed = c.Bind("Monsters", "RespawnSpeed", 1f,
                new ConfigDescription("Monster respawn speed multiplier (1 = normal).",
                    new AcceptableValueRange<float>(1f, 10f)));
            // KeyCode.None means no key is bound until the user sets one.
            FlyKey = c.Bind("Keys", "FlyKey", KeyCode.None, "Toggles fly.");
            NoclipKey = c.Bind("Keys", "NoclipKey", KeyCode.None, "Toggles noclip (walk through walls). F8 may be used by other plugins.");
            DeleteKey = c.Bind("Keys", "DeleteLookedAtKey", KeyCode.None, "Deletes the item you are looking at (host only).");
        }
        /// <summary>
        /// Builds a new array on every read, in a fixed order: valuables, orbs, weapons, carts,
        /// crates, items, cash. Read before Bind, every element is null.
        /// </summary>
        internal static ConfigEntry<bool>[] Unbreakables => new[] { UnbValuables, UnbOrbs, UnbWeapons, UnbCarts, UnbCrates, UnbItems, UnbCash };
    }
}
