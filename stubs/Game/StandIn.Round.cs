// Stand-in driver for the game (Assembly-CSharp): round builders for the tests - an extraction
// point with the box players grab, a monster, a valuable, a door. Nothing in src/ calls it.
using Photon.Pun;
using UnityEngine;

public static partial class StandIn
{
    // An extraction point in the round director's list, with its area and its grab box.
    public static ExtractionPoint Extraction(string name, Vector3 at = default, int goal = 1000)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        var ep = go.AddComponent<ExtractionPoint>();
        ep.haulGoal = goal; ep.haulGoalFetched = true;
        ep.extractionArea = new GameObject("Extraction Area");
        ep.extractionArea.transform.SetParent(go.transform, false);
        Part<StaticGrabObject>(go, "Extraction Button");
        RoundDirector.instance.extractionPointList.Add(go);
        return ep;
    }

    // A spawned monster: its parent in the director's list, the brain with its health.
    public static EnemyParent Enemy(string name, Vector3 at = default)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var p = go.AddComponent<EnemyParent>();
        p.enemyName = name.Replace("Enemy - ", "");
        p.Enemy = Part<Enemy>(go, "Enable");
        p.Enemy.EnemyParent = p; p.Enemy.CenterTransform = p.Enemy.transform;
        p.Enemy.Health = p.Enemy.gameObject.AddComponent<EnemyHealth>();
        EnemyDirector.instance.enemiesSpawned.Add(p);
        return p;
    }

    // A valuable of that size, grabbable, with its network view.
    public static ValuableObject Valuable(string name, Vector3 at = default, ValuableVolume.Type size = ValuableVolume.Type.Small)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        var v = go.AddComponent<ValuableObject>();
        v.volumeType = size;
        v.photonView = go.GetComponent<PhotonView>();
        var g = go.AddComponent<PhysGrabObject>();
        g.rb = go.AddComponent<Rigidbody>();
        v.impactDetector = g.impactDetector = go.AddComponent<PhysGrabObjectImpactDetector>();
        return v;
    }

    // A door on its hinge.
    public static PhysGrabHinge Door(string name, Vector3 at = default)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        return go.AddComponent<PhysGrabHinge>();
    }

    // A player grabs (true) or lets go of (false) the extraction point's box, his grab point on it.
    public static void Grab(ExtractionPoint ep, PlayerAvatar who, bool on = true)
    {
        var box = ep.GetComponentInChildren<StaticGrabObject>();
        who.physGrabber.physGrabPoint = box.transform;
        if (on) box.playerGrabbing.Add(who.physGrabber); else box.playerGrabbing.Remove(who.physGrabber);
    }

    // What the spawn menu lists: a monster setup, a shop gun and an upgrade, a valuable of the
    // current level and a cosmetic crate per rarity; each a prefab in an inactive holder, known to
    // Photon by its path. Also two level path points, 20 m either side.
    public static void Spawnables()
    {
        var duck = ScriptableObject.CreateInstance<EnemySetup>(); duck.name = "Enemy - Duck";
        duck.spawnObjects.Add(Prefab("Enemies/Enemy - Duck", g =>
        { var p = g.AddComponent<EnemyParent>(); p.Enemy = Part<Enemy>(g, "Enable"); p.Enemy.EnemyParent = p; }));
        EnemyDirector.instance.enemiesDifficulty1.Add(duck);
        var gun = ScriptableObject.CreateInstance<Item>(); gun.name = "Item Gun Shotgun"; gun.itemType = SemiFunc.itemType.gun;
        gun.prefab = Prefab("Items/Item Gun Shotgun", g => g.AddComponent<PhysGrabObject>());
        StatsManager.instance.itemDictionary[gun.name] = gun;
        var set = ScriptableObject.CreateInstance<LevelValuables>();
        set.small.Add(Prefab("Valuables/Valuable Vase", g => { g.AddComponent<ValuableObject>().valuePreset = ScriptableObject.CreateInstance<Value>(); g.AddComponent<PhysGrabObject>(); }));
        RunManager.instance.levelCurrent.ValuablePresets.Add(set);
        var up = ScriptableObject.CreateInstance<Item>(); up.name = "Item Upgrade Player Health"; up.itemType = SemiFunc.itemType.item_upgrade;
        up.prefab = Prefab("Items/Item Upgrade Player Health", g => g.AddComponent<PhysGrabObject>());
        StatsManager.instance.itemDictionary[up.name] = up;
        foreach (var x in new[] { 20f, -20f })
        {
            var lp = Part<LevelPoint>(LevelGenerator.Instance.gameObject, "Level Point");
            lp.transform.position = new Vector3(x, 0, 0);
            LevelGenerator.Instance.LevelPathPoints.Add(lp);
        }
        foreach (SemiFunc.Rarity r in System.Enum.GetValues(typeof(SemiFunc.Rarity)))
            ValuableDirector.instance.cosmeticWorldObjectSetups.Add(new CosmeticWorldObjectSetup { prefab = Prefab("Cosmetics/Box " + r, g => g.AddComponent<CosmeticWorldObject>()) });
    }

    static GameObject _prefabs;
    static PrefabRef Prefab(string path, System.Action<GameObject> fill)
    {
        if (!_prefabs) { _prefabs = new GameObject("Prefabs"); _prefabs.SetActive(false); }
        var go = new GameObject(path.Substring(path.IndexOf('/') + 1));
        go.transform.SetParent(_prefabs.transform, false);
        go.AddComponent<PhotonView>();
        fill(go);
        Photon.Pun.StandIn.Prefabs[path] = go;
        return new PrefabRef { Prefab = go, PrefabName = go.name, ResourcePath = path };
    }
}
