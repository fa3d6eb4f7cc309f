// Stand-in for the game's own classes (Assembly-CSharp): what the spawn menu, monster placement and loot reach (setups, prefab references, valuables, level points). Plain: fields and methods under the names LobbyWarden uses; a method does the plain thing its name says.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class EnemyDirector
{
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    internal EnemySetup[] debugEnemy = new EnemySetup[0];
    internal float despawnedDecreaseMultiplier = 1f, despawnedDecreaseTimer = 300f, despawnedDecreaseMinutes = 5f;
}

public partial class EnemyParent
{
    public bool firstSpawnPointUsed;
    internal float DespawnedTimer, SpawnedTimerPaused;
    public void SpawnedTimerPause(float time) { SpawnedTimerPaused = time; }
    void Spawn() { Spawned = true; gameObject.SetActive(true); }
}

public partial class Enemy
{
    public LevelPoint TeleportToPoint(float minDistance, float maxDistance)
    {
        LevelPoint p = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, minDistance);
        if (p != null) EnemyTeleported(p.transform.position);
        return p;
    }
}

public partial class EnemySetup : ScriptableObject { public List<PrefabRef> spawnObjects = new List<PrefabRef>(); }
public partial class EnemyFloaterHalloweenState : MonoBehaviour { }

public partial class PrefabRef
{
    public string PrefabName = "", ResourcePath = "";
    public bool IsValid() { return Prefab != null || !string.IsNullOrEmpty(ResourcePath); }
}

public partial class Level { public List<LevelValuables> ValuablePresets = new List<LevelValuables>(); }
public partial class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(), big = new List<PrefabRef>(),
        wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
}

public partial class LevelGenerator { internal Component NavMeshSurface; }
public partial class RunManager { public bool levelIsShop; }
public partial class StatsManager { public Dictionary<string, int> item = new Dictionary<string, int>(); }

public partial class ValuableDirector { public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>(); }
public partial class CosmeticWorldObjectSetup { public PrefabRef prefab = new PrefabRef(); }

public partial class Value : ScriptableObject { public float valueMin = 100f, valueMax = 200f; }
public partial class ValuableObject
{
    public Value valuePreset;
    internal PhotonView photonView;
    internal PhysGrabObjectImpactDetector impactDetector;
    public void DollarValueSetLogic()
    {
        if (valuePreset != null) dollarValueOriginal = dollarValueCurrent = (valuePreset.valueMin + valuePreset.valueMax) / 2f;
        dollarValueSet = true;
    }
}

public static partial class SemiFunc
{
    public static void SaveFileSave() { if (StatsManager.instance != null) StatsManager.instance.SaveFileSave(); }
    public static List<LevelPoint> LevelPointsGetAll()
    { LevelGenerator g = LevelGenerator.Instance; return g == null ? new List<LevelPoint>() : new List<LevelPoint>(g.LevelPathPoints); }
    public static bool EnemySpawn(Enemy enemy) { return enemy != null && enemy.TeleportToPoint(0f, 999f) != null; }
}

public partial class NotValuableObject : MonoBehaviour { }
