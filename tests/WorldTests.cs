using System;
using System.Linq;
using HarmonyLib;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;
using Xunit;
using P = Photon.Pun.StandIn;
using U = UnityEngine.StandIn;

// Upgrades, charger and items, soul orbs, loot on the map, kept items, crush list,
// physics, revive rules, cosmetic tokens.
public class WorldTests : Fresh
{
    static int Lvl(PlayerAvatar p, string u) => StatsManager.instance.Dict("playerUpgrade" + u).TryGetValue(p.steamID, out int n) ? n : 0;

    // A field the game keeps to itself.
    static T F<T>(object o, string field) => Traverse.Create(o).Field<T>(field).Value;

    static int Hp(PlayerAvatar p) => F<int>(p.playerHealth, "health");

    // The Team upgrades tab gives, takes, gives all and clears; the max-upgrades key.
    [Fact]
    public void UpgradesGivenTakenAllClearedAndKey()
    {
        Warden();
        var bob = StandIn.Avatar(P.AddPlayer("Bob"));
        Menu("TEAM UPGRADES");
        Click("Give Health to everyone");
        Assert.Equal(1, Lvl(bob, "Health"));
        Click("Take from everyone");
        Assert.Equal(0, Lvl(bob, "Health"));
        Click("All upgrades +20 for everyone");
        Assert.All(Extras.UpgradeNames, u => Assert.Equal(20, Lvl(bob, u)));
        Click("Clear upgrades of everyone");
        Assert.All(Extras.UpgradeNames, u => Assert.Equal(0, Lvl(bob, u)));
        Cfg.MaxUpgradesKey.Value = KeyCode.F8;
        U.Press(KeyCode.F8); U.Frame();
        Assert.Equal(20, Lvl(PlayerAvatar.instance, "Range"));
        Assert.Equal(0, Lvl(bob, "Range"));
    }

    // Rules: the host's cap and per-upgrade limits clamp menu grants and the game's own upgrades.
    [Fact]
    public void HostCapsClampUpgrades()
    {
        Warden();
        var bob = StandIn.Avatar(P.AddPlayer("Bob"));
        Rules.UpgradeCap.Value = 3;
        Cfg.UpgradeCapsEnabled.Value = true; Cfg.SetLimit("Speed", 2);
        Menu("TEAM UPGRADES");
        Click("All upgrades +20 for everyone");
        Assert.Equal(3, Lvl(bob, "Health"));
        Assert.Equal(2, Lvl(bob, "Speed"));
        PunManager.instance.UpgradePlayerHealth(bob.steamID, 1);
        PunManager.instance.UpgradePlayerSprintSpeed(bob.steamID, 5);
        Assert.Equal(3, Lvl(bob, "Health"));
        Assert.Equal(2, Lvl(bob, "Speed"));
    }

    // Team share: a used upgrade is copied to the others, not an 'Own only' one nor a menu grant;
    // a late joiner is brought up to the team's level.
    [Fact]
    public void TeamShareCopiesUpgrades()
    {
        Warden();
        var me = PlayerAvatar.instance;
        var bob = StandIn.Avatar(P.AddPlayer("Bob"));
        Rules.SharedUpgrades.Value = true;
        Cfg.SetShareExcluded("Speed", true);
        PunManager.instance.UpgradePlayerHealth(bob.steamID, 1);
        PunManager.instance.UpgradePlayerSprintSpeed(bob.steamID, 1);
        Assert.Equal(1, Lvl(me, "Health"));
        Assert.Equal(0, Lvl(me, "Speed"));
        Extras.Upgrade(bob, "Range", 2, true);
        Assert.Equal(0, Lvl(me, "Range"));
        var carl = StandIn.Avatar(P.AddPlayer("Carl"));
        U.Seconds(1.1f);
        Assert.Equal(1, Lvl(carl, "Health"));
        Assert.Equal(0, Lvl(carl, "Speed"));
        Assert.Equal(0, Lvl(carl, "Range"));
    }

    // Own caps: a guest's "Keep my own caps" holds his levels under his cap, whatever the host sends.
    [Fact]
    public void GuestOwnCapsHold()
    {
        Warden(host: false);
        var me = PlayerAvatar.instance;
        Cfg.OwnUpgradeCap.Value = 2;
        Menu("UPGRADES");
        Click("Keep my own caps");
        var pun = PunManager.instance.GetComponent<PhotonView>();
        P.Rpc(pun, "TesterUpgradeCommandRPC", PhotonNetwork.MasterClient, me.steamID, "Health", 5);
        Assert.Equal(2, Lvl(me, "Health"));
        var sync = new ExitGames.Client.Photon.Hashtable { { "playerUpgradeThrow", new ExitGames.Client.Photon.Hashtable { { me.steamID, 6 } } } };
        P.Rpc(pun, "ReceiveSyncData", PhotonNetwork.MasterClient, sync, true);
        U.Seconds(1.1f);
        Assert.Equal(2, Lvl(me, "Throw"));
        Assert.True(Logged("[OWNCAP] Throw: the lobby has 6, kept at my cap 2"));
    }

    // The Home tab's charger card: the station stays full and heals who stands by it, truck
    // batteries are put on charge (not a skipped item), then every battery stays full.
    [Fact]
    public void ChargerAndBatteries()
    {
        Warden();
        var bob = StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(1, 0, 0));
        bob.playerHealth.UpdateHealthRPC(50, 100, false, false);
        var cs = StandIn.Station();
        cs.chargeTotal = 10;
        StandIn.Truck();
        var inTruck = StandIn.Battery("Item Drone Zero Gravity", new Vector3(2, 0, 0), 30f);
        var outside = StandIn.Battery("Item Gun Handgun", new Vector3(50, 0, 0), 20f);
        var duck = StandIn.Battery("Item Rubber Duck", new Vector3(1, 0, 1), 20f);
        Menu("HOME");
        Click("Charging station never empties"); Click("Truck heals players"); Click("Automatic items recharging");
        U.Seconds(1.1f);
        Assert.Equal(1f, cs.chargeFloat);
        Assert.Equal(100, cs.chargeTotal);
        Assert.Equal(55, Hp(bob));
        Assert.Contains(inTruck, cs.itemsCharging);
        Assert.DoesNotContain(outside, cs.itemsCharging);
        Assert.DoesNotContain(duck, cs.itemsCharging);
        Click("Weapons and drones never run empty");
        Assert.Equal(100f, outside.batteryLife);
    }

    // Rules (config only): the boomstick kills in one shot and drains nothing, both back to the
    // gun's own values once off, other guns untouched; a blast sets off the grenades near it.
    [Fact]
    public void BoomstickAndGrenadeChain()
    {
        Warden();
        var bob = P.AddPlayer("Bob");
        var shotgun = StandIn.Gun("Item Gun Shotgun(Clone)");
        var handgun = StandIn.Gun("Item Gun Handgun(Clone)");
        void Shoot(ItemGun g) { var v = g.GetComponent<PhotonView>(); P.Rpc(v, "ShootRPC", bob); P.Rpc(v, "ShootBulletRPC", bob, Vector3.zero, true); }
        Rules.BoomstickOneShot.Value = Rules.BoomstickNoBattery.Value = true;
        Shoot(shotgun); Shoot(handgun);
        var hurt = shotgun.GetComponentInChildren<HurtCollider>();
        Assert.Equal(99999, hurt.enemyDamage);
        Assert.Equal(0f, shotgun.batteryDrain);
        Assert.Equal(50, handgun.GetComponentInChildren<HurtCollider>().enemyDamage);
        Assert.Equal(0.5f, handgun.batteryDrain);
        Rules.BoomstickOneShot.Value = Rules.BoomstickNoBattery.Value = false;
        Shoot(shotgun);
        Assert.Equal(50, hurt.enemyDamage);
        Assert.Equal(0.5f, shotgun.batteryDrain);

        Rules.GrenadeChain.Value = true;
        var a = StandIn.Grenade(); var near = StandIn.Grenade(new Vector3(5, 0, 0)); var far = StandIn.Grenade(new Vector3(20, 0, 0));
        P.Rpc(a.GetComponent<PhotonView>(), "TickEndRPC", bob);
        Assert.True(F<bool>(near, "isActive"));
        Assert.False(F<bool>(far, "isActive"));
    }

    // Own: a guest's "never run empty" keeps his own batteries full, nobody else's.
    [Fact]
    public void GuestKeepsOnlyOwnBatteriesFull()
    {
        Warden(host: false);
        Menu("EVERY SERVER");
        Click("My weapons and drones never run empty");
        var mine = StandIn.Battery("Item Drone Feather", default, 10f);
        mine.photonView.OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        var theirs = StandIn.Battery("Item Drone Torque", default, 10f);
        U.Frame();
        Assert.Equal(100f, mine.batteryLife);
        Assert.Equal(10f, theirs.batteryLife);
    }

    // The Valuables tab's soul orb switches: no drop ceiling, no explosion, touching orbs merge.
    [Fact]
    public void SoulOrbsUnlimitedMergedNotExploding()
    {
        Warden();
        RunManager.instance.moonLevel = 5;
        var duck = StandIn.Enemy("Enemy - Duck").GetComponentInChildren<EnemyHealth>();
        var old = StandIn.Orb(new Vector3(9, 0, 0));
        U.Frame();
        Assert.True(old.hasExplosion);
        Menu("VALUABLES");
        Click("Unlimited monster soul orbs"); Click("Monster soul orbs don't explode"); Click("Monster soul orb merge");
        Assert.Equal(int.MaxValue, duck.spawnValuableMax);
        Assert.False(old.hasExplosion);
        var a = StandIn.Orb(default, 100f); var b = StandIn.Orb(new Vector3(0.3f, 0, 0), 250f);
        U.Seconds(1.6f);
        Assert.True(a == null);
        Assert.False(b.hasExplosion);
        Assert.Equal(350f, F<float>(b.GetComponent<ValuableObject>(), "dollarValueCurrent"));
    }

    // All loot is on the map from the round's start (on by default), also loot that comes
    // later; the Map tab's switch takes the mod's marks off again and puts them back.
    [Fact]
    public void AllLootOnTheMap()
    {
        var map = new GameObject("Map").AddComponent<Map>();
        Warden();
        var vase = StandIn.Valuable("Valuable Vase");
        U.Seconds(0.6f);
        var late = StandIn.Valuable("Valuable Clock");
        U.Frame();
        Assert.Equal(new[] { vase, late }, map.valuables.Where(m => m != null).Select(m => m.target).OrderBy(v => v.name == "Valuable Clock"));
        Assert.True(F<bool>(vase, "discovered"));
        Menu("MAP");
        Click("All loot on the map");
        Assert.Empty(map.GetComponentsInChildren<MapValuable>());
        Assert.False(F<bool>(vase, "discovered") || F<bool>(late, "discovered"));
        Click("All loot on the map");
        Assert.Equal(2, map.GetComponentsInChildren<MapValuable>().Length);
        Assert.True(Logged("[LOOTMAP] switched on: 2 valuable(s) put on the map"));
    }

    // With "Spawned items stay" a spawned item counts as bought, and a bought item the game
    // lost is put back before the truck is filled.
    [Fact]
    public void SpawnedAndBoughtItemsKept()
    {
        Warden();
        StandIn.Spawnables();
        var gun = StatsManager.instance.itemDictionary["Item Gun Shotgun"];
        gun.prefab.Prefab.AddComponent<ItemAttributes>().item = gun;
        var items = new GameObject("Item Manager").AddComponent<ItemManager>();
        Menu("SPAWN"); U.Seconds(0.5f);
        Click("Spawned items stay");
        Click("Shotgun"); U.Seconds(0.2f);
        Assert.Equal(1, StatsManager.instance.itemsPurchased["Item Gun Shotgun"]);
        StatsManager.instance.itemsPurchased["Item Gun Shotgun"] = 0;
        items.GetPurchasedItems();
        Assert.Equal(new[] { gun }, items.purchasedItems);
        Assert.True(Logged("[BOUGHT] 'Item Gun Shotgun': the game had 0, bought and not used 1 - put back"));
    }

    // "Keep inventory" keeps the slots of a player who dies: nothing dropped, nothing cleared;
    // only his: the others' slots clear as usual.
    [Fact]
    public void InventoryKeptThroughDeath()
    {
        Warden();
        var inv = new GameObject("Inventory").AddComponent<Inventory>();
        var me = PlayerAvatar.instance;
        StatsManager.instance.PlayerInventoryUpdate(me.steamID, "Item Gun Handgun", 0);
        Menu("RULES");
        Click("Keep inventory");
        me.PlayerDeath(-1);
        StatsManager.instance.PlayerInventoryUpdate(me.steamID, "", 0);
        Assert.Equal(0, inv.unequipCount);
        Assert.Equal("Item Gun Handgun", StatsManager.instance.playerInventory[me.steamID][0]);
        // a living player's own clear still goes through while I am dead
        var bob = StandIn.Avatar(P.AddPlayer("Bob"));
        StatsManager.instance.PlayerInventoryUpdate(bob.steamID, "Item Gun Handgun", 1);
        StatsManager.instance.PlayerInventoryUpdate(bob.steamID, "", 1);
        Assert.Equal("", StatsManager.instance.playerInventory[bob.steamID][1]);
    }

    // The crush list names what stands in the active extraction's crush zone (loot, players,
    // monsters); the switch hides it.
    [Fact]
    public void ExtractionCrushList()
    {
        Warden();
        var ep = StandIn.Extraction("Extraction Point", new Vector3(30, 0, 0));
        StandIn.CrushZone(ep);
        P.Rpc(RoundDirector.instance.GetComponent<PhotonView>(), "ExtractionPointActivateRPC", null, ep.GetComponent<PhotonView>().ViewID);
        StandIn.Tagged(StandIn.Valuable("Valuable Vase", new Vector3(31, 0, 0)));
        StandIn.Tagged(StandIn.Valuable("Valuable Clock", new Vector3(40, 0, 0)));
        StandIn.Tagged(StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(29, 0, 0)), "Player");
        var duck = StandIn.Enemy("Enemy - Duck", new Vector3(30, 1, 0)).GetComponentInChildren<Enemy>();
        duck.gameObject.AddComponent<EnemyRigidbody>();
        StandIn.Tagged(duck.gameObject.AddComponent<PhysGrabObject>());
        U.Seconds(0.3f);
        Assert.Contains("CRUSH LIST", U.Drawn);
        Assert.Contains("Vase", U.Drawn);
        Assert.DoesNotContain("Clock", U.Drawn);
        Assert.Contains("Bob", U.Drawn);
        Assert.Contains("MONSTER: ", U.Drawn);
        Menu("MAP");
        Click("Show the crush list");
        U.Press(KeyCode.F1); U.Frame(2);
        Assert.DoesNotContain("CRUSH LIST", U.Drawn);
    }

    // The Rules tab's physics values and far-loot sleep, running in the background, and the
    // Me tab's eye effect; physics off puts the old values back.
    [Fact]
    public void PhysicsSleepBackgroundAndEyes()
    {
        Warden();
        var near = StandIn.Valuable("Valuable Vase", new Vector3(5, 0, 0)).GetComponent<Rigidbody>();
        var far = StandIn.Valuable("Valuable Piano", new Vector3(200, 0, 0)).GetComponent<Rigidbody>();
        near.useGravity = far.useGravity = false;   // no floor under them
        Menu("RULES");
        Click("Physics settings"); Click("Freeze far-away loot"); Click("Keep running in the background");
        U.Seconds(4.3f);
        Assert.Equal(0.12f, Physics.sleepThreshold);
        Assert.Equal(4, Physics.defaultSolverIterations);
        Assert.True(far.IsSleeping());
        Assert.False(near.IsSleeping());
        Assert.True(Application.runInBackground);
        Click("Physics settings"); U.Seconds(1.1f);
        Assert.Equal(0.005f, Physics.sleepThreshold);
        Click("ME"); Click("Red"); U.Seconds(0.3f);
        Assert.Equal(PlayerHealth.EyeOverrideState.Red, PlayerAvatar.instance.playerHealth.eyeOverrideState);
    }

    static void Dies(PlayerAvatar a, Photon.Realtime.Player who) => P.Rpc(a.photonView, "PlayerDeathRPC", who, -1);

    // The Home tab's auto-revive brings a dead player back after its delay, next to me, with its
    // health; revive on location brings back one whose head lies in the truck.
    [Fact]
    public void AutoReviveAndReviveOnLocation()
    {
        Warden();
        var bobP = P.AddPlayer("Bob");
        var bob = StandIn.Avatar(bobP, new Vector3(40, 0, 0));
        Cfg.AutoReviveDelay.Value = 1f;
        Menu("HOME");
        Click("Auto-revive"); Click("Me");
        Dies(bob, bobP);
        U.Seconds(2.2f);
        Assert.False(Game.IsDead(bob));
        U.Seconds(1.2f);
        Assert.True(Vector3.Distance(bob.transform.position, PlayerAvatar.instance.transform.position) < 3f);
        Assert.Equal(100, Hp(bob));
        Click("Auto-revive"); Click("Auto Revive on Location");
        var head = bob.playerDeathHead;
        head.physGrabObject = head.gameObject.AddComponent<PhysGrabObject>();
        head.roomVolumeCheck = head.gameObject.AddComponent<RoomVolumeCheck>();
        head.roomVolumeCheck.inTruck = true;
        Dies(bob, bobP);
        U.Seconds(1.1f);
        Assert.False(Game.IsDead(bob));
        Assert.True(Logged("[RULES] revive on location: Bob's head is at the truck"));
    }

    // A player who dies in the shop is revived after the set seconds; the game's "all dead"
    // restart is held meanwhile.
    [Fact]
    public void ReviveInTheShop()
    {
        Warden();
        RunManager.instance.levelCurrent = RunManager.instance.levelShop[0];
        ExtraShop.ReviveAfter.Value = 1f;
        var bobP = P.AddPlayer("Bob");
        var bob = StandIn.Avatar(bobP);
        Dies(bob, bobP);
        U.Seconds(0.5f);
        Assert.True(Game.IsDead(bob));
        Assert.True(RunManager.instance.allPlayersDeadCheckDisabled);
        U.Seconds(0.6f);
        Assert.False(Game.IsDead(bob));
        Assert.True(Logged("[SHOP] revive: Bob was dead for 1.0 s in the shop - revived"));
    }

    // The Shop options tab gives and takes cosmetic tokens of a rarity, and a typed token
    // machine speed runs the machine's states that much faster.
    [Fact]
    public void CosmeticTokensAndMachineSpeed()
    {
        Warden();
        var tokens = F<System.Collections.Generic.List<int>>(MetaManager.instance, "cosmeticTokens");
        var machine = StandIn.TokenMachine(1f);
        Menu("SHOP OPTIONS");
        Click("Rare"); Click("10"); Click("Give");
        Assert.Equal(Enumerable.Repeat((int)SemiFunc.Rarity.Rare, 10), tokens);
        Click("1"); Click("Take away");
        Assert.Equal(9, tokens.Count);
        Assert.Equal(2, MetaManager.instance.saves);
        U.Type("Type a speed", "5"); U.Frame(); Click("Set");
        Assert.Equal(5f, Cfg.TokenSpeed.Value);
        float before = F<float>(machine, "stateTimer");
        U.Frame(5);
        Assert.Equal(before - 0.5f, F<float>(machine, "stateTimer"), 3);
    }

    // Rule "keep bought items": what was used is not put back, only what the game lost; off, nothing.
    [Fact]
    public void KeepBoughtPutsBackOnlyUnused()
    {
        Warden();
        var drone = ScriptableObject.CreateInstance<Item>(); drone.name = "Item Drone Feather";
        var sm = StatsManager.instance;
        sm.itemDictionary[drone.name] = drone;
        var items = new GameObject("Item Manager").AddComponent<ItemManager>();
        MoreTools.KeepBought.Value = true;
        sm.ItemPurchase(drone.name); sm.ItemPurchase(drone.name);
        sm.ItemRemove(drone.name + "/1");
        sm.itemsPurchased[drone.name] = 0;
        items.GetPurchasedItems();
        Assert.Single(items.purchasedItems);
        MoreTools.KeepBought.Value = false;
        sm.itemsPurchased[drone.name] = 0;
        items.GetPurchasedItems();
        Assert.Empty(items.purchasedItems);
    }

    // Rule: orbs whose sum would pass the highest merged value stay apart.
    [Fact]
    public void OrbsPastTheMergeCeilingStayApart()
    {
        Warden();
        OrbTools.Merge.Value = true; OrbTools.MaxValue.Value = 300;
        var a = StandIn.Orb(default, 100f); var b = StandIn.Orb(new Vector3(0.3f, 0, 0), 250f);
        U.Seconds(1.6f);
        Assert.True(a != null && b != null);
        Assert.Equal(250f, F<float>(b.GetComponent<ValuableObject>(), "dollarValueCurrent"));
    }

    // Rule: with everybody dead nobody is auto-revived: the game ends the level.
    [Fact]
    public void NoAutoReviveWhenEverybodyIsDead()
    {
        Warden();
        Rules.AutoRevive.Value = true; Cfg.AutoReviveDelay.Value = 1f;
        var me = PlayerAvatar.instance;
        me.PlayerDeath(-1);
        U.Seconds(2.2f);
        Assert.True(Game.IsDead(me));
        Assert.True(Logged("[RULES] everybody is dead: no auto-revive, the game ends the level (game over)"));
    }
}
