using System;
using System.Linq;
using HarmonyLib;
using LobbyWarden;
using UnityEngine;
using Xunit;
using U = UnityEngine.StandIn;

// Extraction points, the Extraction Commander, filling the extraction, level travel,
// monsters, doors, the spawn menu and valuables.
public class RoundTests : Fresh
{
    static string Screen(ExtractionPoint ep) => string.Join(" ", ep.GetComponentsInChildren<TMPro.TextMeshPro>(true).Take(3).Select(t => t.text));

    // The points listed with their state and goal; one opened, finished, then stopped.
    [Fact]
    public void ExtractionPointsListedOpenedFinishedAndStopped()
    {
        Warden();
        StandIn.Extraction("Extraction Point A", new Vector3(10, 0, 0));
        var b = StandIn.Extraction("Extraction Point B", new Vector3(-10, 0, 0), goal: 2000);
        Menu("ROUND");
        Assert.Contains("ready   goal $2,000", U.Drawn);
        U.Click("Open", 1); U.Seconds(0.5f);
        Assert.Equal(ExtractionPoint.State.Haul, Game.StateOfExtraction(b));
        Assert.Contains("active   goal $2,000", U.Drawn);
        U.Click("Finish", 1); U.Seconds(6f);
        Assert.Equal(2000, RoundDirector.instance.extractionPointSurplus);
        Assert.True(Logged("[EXT] finish: filled up to the goal, button pressed"));
        b.StateSet(ExtractionPoint.State.Success);       // the game sends the haul
        U.Frame(2);
        U.Click(U.Drawn.First(t => t.StartsWith("Stop point 2"))); U.Frame(2);
        Assert.Equal(ExtractionPoint.State.Cancel, Game.StateOfExtraction(b));
    }

    // The haul waits at its goal for a press on the box; the press sends it after the
    // cancel window; the box screen tells what to do.
    [Fact]
    public void CommanderHoldsTheHaulUntilTheBoxIsPressed()
    {
        Warden();
        var ep = StandIn.Extraction("Extraction Point A");
        U.Seconds(1.1f);
        ep.OnClick();
        RoundDirector.instance.currentHaul = 1000;
        U.Frame(2);
        Assert.StartsWith("PRESS TO EXTRACT $1000 GOAL $1000", Screen(ep));
        ep.StateSet(ExtractionPoint.State.Success);      // the game would extract by itself
        Assert.Equal(ExtractionPoint.State.Haul, Game.StateOfExtraction(ep));
        var bob = StandIn.Avatar(Photon.Pun.StandIn.AddPlayer("Bob"));
        StandIn.Grab(ep, bob);
        U.Frame(2);
        Assert.True(Logged("Extraction Point A: sent by Bob"));
        Assert.StartsWith("SENDING IN 3 - PRESS TO CANCEL", Screen(ep));
        U.Seconds(3f);
        Assert.Equal(ExtractionPoint.State.Success, Game.StateOfExtraction(ep));
    }

    // The extraction filled with money and cosmetic crates, and its surplus cleared.
    [Fact]
    public void ExtractionFilledWithMoneyAndCratesThenCleared()
    {
        Warden();
        StandIn.Spawnables();
        StandIn.Extraction("Extraction Point A");
        Menu("ROUND");
        U.Type("Money $", "5000"); U.Frame(1);
        U.Click("Fill it up"); U.Frame(2);
        Assert.Equal(5000, RoundDirector.instance.extractionPointSurplus);
        Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<CosmeticWorldObject>().Length);
        Assert.Contains("now $5,000", U.Drawn);
        U.Click("Clear (0)"); U.Frame(2);
        Assert.Equal(0, RoundDirector.instance.extractionPointSurplus);
    }

    // Next level, save, cash, run level, the next map picked (sticky) and swapped now.
    [Fact]
    public void LevelTravelFromTheMenu()
    {
        Warden();
        var arctic = ScriptableObject.CreateInstance<Level>(); arctic.name = "Level - Arctic";
        RunManager.instance.levels.Add(arctic);
        Menu("ROUND", "Round");
        U.Click("Save run"); U.Frame(2);
        Assert.Equal(1, StatsManager.instance.saves);
        U.Type("Cash $K", "50"); U.Frame(1); U.Click("Set cash"); U.Frame(1); U.Click("+10K"); U.Frame(2);
        Assert.Equal(60, StatsManager.instance.Dict("runStats")["currency"]);
        StatsManager.instance = null;                     // no run to keep the cash in
        U.Click("+10K"); U.Frame(2);
        Assert.Contains("Could not set the cash", U.Drawn);
        U.Click("MAP"); U.Frame(2); U.Click("Arctic"); U.Frame(1); U.Click("Keep the pick for every level"); U.Frame(1);
        U.Click("Launch to the next level"); U.Frame(2);
        Assert.Equal(1, RunManager.instance.levelsCompleted);
        Assert.Same(arctic, RunManager.instance.levelCurrent);
        U.Click("Random"); U.Frame(1); U.Click("Change map now"); U.Frame(2);
        Assert.Equal("Level - Manor", RunManager.instance.levelCurrent.name);
    }

    // The run level set (everyone to the shop), a level gone to and the scene reloaded,
    // each after its "Yes, go".
    [Fact]
    public void RunLevelSetAndLevelsGoneTo()
    {
        Warden();
        var arctic = ScriptableObject.CreateInstance<Level>(); arctic.name = "Level - Arctic";
        RunManager.instance.levels.Add(arctic);
        Menu("MAP");
        U.Type("Level", "5"); U.Frame(1); U.Click("Set level"); U.Frame(2);
        Assert.Equal(4, RunManager.instance.levelsCompleted);
        Assert.Equal("Level - Shop", RunManager.instance.levelCurrent.name);
        U.Click("Arctic", 1); U.Frame(2); U.Click("Yes, go"); U.Frame(2);
        Assert.Same(arctic, RunManager.instance.levelCurrent);
        Menu("HOME"); U.Click("Reload this scene"); U.Frame(2); U.Click("Yes, go"); U.Frame(2);
        Assert.Same(arctic, RunManager.instance.levelCurrent);
        Assert.Equal(3, BepInEx.StandIn.Log.Count(l => l.Contains("[CACHE] level change")));
    }

    // Monsters listed by their friendly names; one killed, all brought to me, the respawn
    // speed applied and the director refreshed.
    [Fact]
    public void MonstersHandledFromTheMenu()
    {
        Warden();
        var duck = StandIn.Enemy("Enemy - Duck", new Vector3(30, 0, 0));
        var other = StandIn.Enemy("Enemy - Duck", new Vector3(40, 0, 0));
        Menu("ROUND", "Monsters");
        Assert.Equal(2, U.Drawn.Count(t => t == "Apex Predator (duck)"));
        U.Click("Kill"); U.Frame(2);
        Assert.True(Game.Get<bool>(duck.GetComponentInChildren<EnemyHealth>(), "dead"));
        U.Click("Bring all monsters to me"); U.Frame(2);
        Assert.True(other.GetComponentInChildren<Enemy>().transform.position.magnitude < 5f);
        Rules.RespawnSpeed.Value = 4f; U.Seconds(0.3f);
        Assert.Equal(0.25f, Game.Get<float>(EnemyDirector.instance, "despawnedDecreaseMultiplier"));
        U.Click("Refresh director timers"); U.Frame(2);
        Assert.Equal(1f, Game.Get<float>(EnemyDirector.instance, "despawnedDecreaseMultiplier"));
        Assert.Equal(1f, Rules.RespawnSpeed.Value);
    }

    // Rows: one monster brought, one despawned, one removed, the rest wiped out.
    [Fact]
    public void MonstersDespawnedRemovedAndWiped()
    {
        Warden();
        var a = StandIn.Enemy("Enemy - Duck"); var b = StandIn.Enemy("Enemy - Duck"); var c = StandIn.Enemy("Enemy - Duck", new Vector3(50, 0, 0));
        Menu("ROUND", "Monsters");
        U.Click("Bring", 2); U.Frame(2);
        Assert.True(c.GetComponentInChildren<Enemy>().transform.position.magnitude < 5f);
        U.Click("Despawn"); U.Frame(2);
        Assert.False(a.gameObject.activeSelf);
        U.Click("Remove"); U.Frame(2);
        Assert.True(b == null);
        Assert.DoesNotContain(b, EnemyDirector.instance.enemiesSpawned);
        U.Click("Wipe out all monsters"); U.Frame(2);
        Assert.True(Game.Get<bool>(c.GetComponentInChildren<EnemyHealth>(), "dead"));
    }

    // Every door smashed.
    [Fact]
    public void EveryDoorSmashed()
    {
        Warden();
        for (int i = 0; i < 3; i++) StandIn.Door("Door " + i);
        Menu("ROUND", "Round");
        U.Click("Smash every door"); U.Frame(3);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>());
        Assert.True(Logged("[WORLD] destroyed 3 door(s)"));
    }

    // Valuables brought to me by filter and amount.
    [Fact]
    public void ValuablesBroughtToMe()
    {
        Warden();
        var near = StandIn.Valuable("Vase", new Vector3(20, 0, 0));
        var far = StandIn.Valuable("Clock", new Vector3(40, 0, 0));
        var big = StandIn.Valuable("Piano", new Vector3(25, 0, 0), ValuableVolume.Type.Big);
        Menu("VALUABLES");
        U.Click("Small items"); U.Frame(1); U.Click("1"); U.Frame(1);
        U.Click("Bring valuables to me"); U.Seconds(1f);
        Assert.True(near.transform.position.x < 5f);
        Assert.Equal(40f, far.transform.position.x);
        Assert.Equal(25f, big.transform.position.x);
    }

    // The spawn list built from the game's setups; an entry spawned N times, several at once,
    // the boomstick; the last one and then everything cleared.
    [Fact]
    public void SpawnMenuSpawnsChosenEntries()
    {
        Warden();
        StandIn.Spawnables();
        GameManager.instance.gameMode = 1;                // a lobby: room objects, not local copies
        Menu("SPAWN"); U.Seconds(0.5f);
        U.Click("3"); U.Frame(1);
        U.Click("Shotgun"); U.Seconds(0.2f);
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Count(o => o.name.Contains("Shotgun")));
        Assert.Equal(3, Photon.Pun.StandIn.Events.Count(e => "Items/Item Gun Shotgun".Equals(e.Content)));
        U.Click("Select several"); U.Frame(1); U.Click("Vase"); U.Frame(1); U.Click("Apex Predator (duck)"); U.Frame(1);
        U.Click("Spawn selected (2)"); U.Seconds(0.5f);
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<ValuableObject>().Length);
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<EnemyParent>().Length);
        U.Click("Spawn boomstick"); U.Frame(2);
        Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Count(o => o.name.Contains("Shotgun")));
        U.Click("Clear last"); U.Frame(2);
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Count(o => o.name.Contains("Shotgun")));
        U.Click("Clear everything"); U.Frame(2);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ValuableObject>());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<EnemyParent>());
    }

    // Options: only the host may press, an early press fills up to the goal, a second press
    // calls it off, and nobody pressing sends it after N s.
    [Fact]
    public void CommanderHostOnlySendEarlyCancelAndAuto()
    {
        Warden();
        var ep = StandIn.Extraction("Extraction Point A");
        U.Seconds(1.1f);
        ep.OnClick();
        LobbyWarden.ExtractionCommander.ECfg.HostOnly.Value = true;
        LobbyWarden.ExtractionCommander.ECfg.SendEarly.Value = true;
        RoundDirector.instance.currentHaul = 400;
        var bob = StandIn.Avatar(Photon.Pun.StandIn.AddPlayer("Bob"));
        StandIn.Grab(ep, bob); U.Frame(2);
        Assert.True(Logged("Bob pressed, but only the host can"));
        StandIn.Grab(ep, bob, false); U.Frame(1);
        StandIn.Grab(ep, Game.Me()); U.Frame(2);
        Assert.Equal(600, RoundDirector.instance.extractionPointSurplus);
        StandIn.Grab(ep, Game.Me(), false); U.Frame(1);
        StandIn.Grab(ep, Game.Me()); U.Frame(2);
        Assert.True(Logged("Extraction Point A: called off by Host"));
        ep.StateSet(ExtractionPoint.State.Success);
        U.Seconds(3.5f);
        Assert.Equal(ExtractionPoint.State.Haul, Game.StateOfExtraction(ep));
        LobbyWarden.ExtractionCommander.ECfg.AutoExtractAfter.Value = 5;
        U.Seconds(2f);
        Assert.Equal(ExtractionPoint.State.Success, Game.StateOfExtraction(ep));
    }

    // Undo: Stop during a Finish puts back the goal it lowered, or the money it found, and the
    // Finish never presses on.
    [Fact]
    public void StopDuringFinishPutsTheGoalBack()
    {
        Warden();
        var ep = StandIn.Extraction("Extraction Point A");
        ep.haulGoalFetched = false;                       // the game has not told its goal
        RoundDirector.instance.extractionPointSurplus = 300;
        Menu("ROUND");
        U.Click("Finish"); U.Seconds(3f);
        Assert.Equal(0, ep.haulGoal);                     // lowered, as the goal was unknown
        U.Click(U.Drawn.First(t => t.StartsWith("Stop point 1"))); U.Frame(2);
        Assert.Equal(1000, ep.haulGoal);
        U.Click("Finish"); U.Seconds(1.5f);
        Assert.Equal(1000, RoundDirector.instance.extractionPointSurplus);
        U.Click(U.Drawn.First(t => t.StartsWith("Stop point 1"))); U.Seconds(5f);
        Assert.Equal(300, RoundDirector.instance.extractionPointSurplus);
        Assert.DoesNotContain(BepInEx.StandIn.Log, l => l.Contains("[EXT] finish:") && l.Contains(", button "));
    }

    // To the extraction: a destroyed active point is passed over for the first live one.
    [Fact]
    public void TeleportToExtractionSkipsADestroyedActivePoint()
    {
        Warden();
        var a = StandIn.Extraction("Extraction Point A", new Vector3(10, 0, 0));
        StandIn.Extraction("Extraction Point B", new Vector3(-10, 0, 0));
        a.OnClick();
        UnityEngine.Object.Destroy(a.gameObject);
        Menu("HOME");
        U.Click("Everyone to extraction"); U.Seconds(0.5f);
        Assert.True(Logged("[TP] extraction 'Extraction Point B': standing next to the platform"));
    }

    // Rules: our monsters kept from despawning; what I look at deleted.
    [Fact]
    public void SpawnedMonstersStayAndLookedAtIsDeleted()
    {
        Warden();
        StandIn.Spawnables();
        Cfg.EnemiesStay.Value = true;
        Menu("SPAWN"); U.Seconds(0.5f);
        U.Click("Apex Predator (duck)"); U.Seconds(1.2f);
        Assert.Equal(5f, Game.Get<float>(UnityEngine.Object.FindObjectOfType<EnemyParent>(), "SpawnedTimerPaused"));
        var vase = StandIn.Valuable("Vase");
        PhysGrabber.instance.currentlyLookingAtPhysGrabObject = vase.GetComponent<PhysGrabObject>();
        U.Click("Delete what I'm looking at"); U.Frame(2);
        Assert.True(vase == null);
    }

    // Rules: a loot group moved to the truck, shielded while it moves; an unbreakable class.
    [Fact]
    public void LootGroupMovedShieldedAndUnbreakable()
    {
        Warden();
        var vase = StandIn.Valuable("Vase", new Vector3(20, 0, 0));
        Cfg.TeleportShield.Value = true;
        Menu("VALUABLES");
        U.Click("Truck"); U.Frame(1); U.Click("Send"); U.Seconds(0.5f);
        Assert.True(Vector3.Distance(vase.transform.position, TruckSafetySpawnPoint.instance.transform.position) < 5f);
        Assert.True(vase.GetComponent<PhysGrabObject>().indestructibleTimer > 0f);
        var clock = StandIn.Valuable("Clock", new Vector3(30, 0, 0));
        Rules.UnbValuables.Value = true; U.Seconds(1.5f);
        Assert.True(clock.GetComponent<PhysGrabObject>().indestructibleTimer > 0f);
    }

    // Off: the Commander switched off in the menu lets the held haul go and hides its box.
    [Fact]
    public void CommanderSwitchedOffLetsTheHaulGo()
    {
        Warden();
        var ep = StandIn.Extraction("Extraction Point A");
        U.Seconds(1.1f);
        ep.OnClick();
        RoundDirector.instance.currentHaul = 1000;
        ep.StateSet(ExtractionPoint.State.Success);
        Assert.Equal(ExtractionPoint.State.Haul, Game.StateOfExtraction(ep));
        Menu("ROUND");
        U.Click("Extraction Commander on"); U.Frame(2);
        Assert.Equal(ExtractionPoint.State.Success, Game.StateOfExtraction(ep));
        Assert.NotEmpty(ep.GetComponentsInChildren<TMPro.TextMeshPro>(true));
        Assert.Empty(ep.GetComponentsInChildren<TMPro.TextMeshPro>());
    }

    // Map: upgrades scattered over the level's path points from the Rules tab.
    [Fact]
    public void UpgradesScatteredOnTheMap()
    {
        Warden();
        StandIn.Spawnables();
        Menu("RULES");
        U.Click("Scatter a few now"); U.Frame(2);
        var ups = UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Where(o => o.name.Contains("Upgrade")).ToList();
        Assert.Equal(6, ups.Count);
        Assert.All(ups, u => Assert.Equal(20f, Mathf.Abs(u.transform.position.x), 1));
    }
}
