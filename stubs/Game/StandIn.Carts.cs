// Stand-in driver for the game (Assembly-CSharp): cart builders for the tests - a cart with its
// body, grab object, bin ("In Cart"), value screen and capsule colliders, a hauler, a square of floor, a player's body and head as grab objects. Nothing in
// src/ calls them.
using Photon.Pun;
using UnityEngine;

public static partial class StandIn
{
    // A cart at that spot (a pocket cart when small), floating: the stand-in's bodies do not rest on floors.
    public static PhysGrabCart Cart(Vector3 at = default, bool small = false)
    {
        var go = new GameObject(small ? "Item Cart Small" : "Item Cart Medium");
        go.layer = LayerMask.NameToLayer("PhysGrabObjectCart");
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        var g = go.AddComponent<PhysGrabObject>();
        g.rb = go.AddComponent<Rigidbody>(); g.rb.useGravity = false; g.rb.mass = g.massOriginal = 4f;
        g.photonView = go.GetComponent<PhotonView>();
        g.impactDetector = go.AddComponent<PhysGrabObjectImpactDetector>();
        var c = go.AddComponent<PhysGrabCart>();
        c.isSmallCart = small;
        var cap = go.AddComponent<CapsuleCollider>(); cap.radius = 0.6f; cap.height = 2.2f; cap.direction = 2; cap.center = Vector3.up * 0.65f;
        c.capsuleColliders.Add(cap);
        c.physMaterialSlippery = new PhysicsMaterial(); c.physMaterialNormal = new PhysicsMaterial();
        var bin = Part<BoxCollider>(go, "In Cart"); c.inCart = bin.transform; bin.isTrigger = true;
        c.valueScreen = Part<ValueScreen>(go, "Value Screen");
        c.inCart.localPosition = Vector3.up * 0.6f; c.inCart.localScale = new Vector3(1f, 0.8f, 2f);
        return c;
    }

    // A square of floor, its top at that spot, for the casts that look for one.
    public static void Floor(Vector3 top, float size)
    {
        var f = new GameObject("Floor").AddComponent<BoxCollider>();
        f.size = new Vector3(size, 1f, size); f.transform.position = top + Vector3.down * 0.5f;
    }

    // A hauler: a grabbable vehicle with its load caps.
    public static ItemVehicle Hauler(Vector3 at = default)
    {
        var go = new GameObject("Item Vehicle Hauler");
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        var g = go.AddComponent<PhysGrabObject>();
        g.rb = go.AddComponent<Rigidbody>(); g.rb.useGravity = false;
        return go.AddComponent<ItemVehicle>();
    }

    // The player's tumble body and death head as grab objects with their network views, which
    // carrying picks up.
    public static PlayerAvatar Body(PlayerAvatar a)
    {
        a.tumble.physGrabObject = Grab(a.tumble.gameObject, a.tumble.rb);
        a.playerDeathHead.physGrabObject = Grab(a.playerDeathHead.gameObject, a.playerDeathHead.gameObject.AddComponent<Rigidbody>());
        return a;
    }

    static PhysGrabObject Grab(GameObject go, Rigidbody rb)
    {
        var g = go.AddComponent<PhysGrabObject>();
        g.rb = rb; rb.useGravity = false;
        g.photonView = go.AddComponent<PhotonView>();
        return g;
    }
}
