// Stand-in driver for the game (Assembly-CSharp): world builders for the tests - the truck's room,
// its charging station, items with a battery, a gun, a grenade, a soul orb, an extraction's crush
// zone, the cosmetic token machine. Nothing in src/ calls them.
using Photon.Pun;
using UnityEngine;

public static partial class StandIn
{
    // The truck's room: an 8 m box at the origin.
    public static RoomVolume Truck()
    {
        var rv = new GameObject("Truck Room").AddComponent<RoomVolume>();
        rv.Truck = true;
        rv.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 8f;
        return rv;
    }

    public static ChargingStation Station() => new GameObject("Charging Station").AddComponent<ChargingStation>();

    // An item of that name with its battery at that charge, grabbable, with its network view.
    public static ItemBattery Battery(string name, Vector3 at = default, float life = 100f)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var b = go.AddComponent<ItemBattery>();
        b.photonView = go.AddComponent<PhotonView>();
        b.batteryLife = life;
        go.AddComponent<PhysGrabObject>().rb = go.AddComponent<Rigidbody>();
        return b;
    }

    // A gun of that name with its battery, network view and bullet hurt collider (50 damage).
    public static ItemGun Gun(string name)
    {
        var g = Battery(name).gameObject.AddComponent<ItemGun>();
        g.hurtCollider = Part<HurtCollider>(g.gameObject, "Hurt Collider");
        g.hurtCollider.enemyDamage = 50;
        g.batteryDrain = 0.5f; g.batteryDrainFullBars = 1;
        return g;
    }

    public static ItemGrenade Grenade(Vector3 at = default)
    {
        var go = new GameObject("Item Grenade Explosive");
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        return go.AddComponent<ItemGrenade>();
    }

    // A monster's soul orb worth that much: a valuable with the orb part and a small box collider.
    public static EnemyValuable Orb(Vector3 at = default, float value = 100f)
    {
        var v = Valuable("Valuable Enemy Orb", at);
        v.dollarValueCurrent = v.dollarValueOriginal = value;
        v.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
        return v.gameObject.AddComponent<EnemyValuable>();
    }

    // The extraction point's crush zone: a heavy hurt collider with a 4 m box.
    public static HurtCollider CrushZone(ExtractionPoint ep)
    {
        var hc = Part<HurtCollider>(ep.gameObject, "Hurt Collider");
        hc.physImpact = HurtCollider.BreakImpact.Heavy;
        hc.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 4f;
        return hc;
    }

    // A box collider with that tag on the object, so casts find it.
    public static Collider Tagged(Component c, string tag = "Phys Grab Object")
    {
        c.gameObject.tag = tag;
        return c.gameObject.AddComponent<BoxCollider>();
    }

    // The cosmetic token machine, in a state that runs for that many seconds.
    public static CosmeticShopMachine TokenMachine(float seconds)
    {
        var m = new GameObject("Cosmetic Shop Machine").AddComponent<CosmeticShopMachine>();
        m.stateCurrent = CosmeticShopMachine.State.TokenMoveUp;
        m.stateTimer = seconds;
        return m;
    }
}
