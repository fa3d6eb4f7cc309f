using System;
using System.Collections.Generic;
using System.Linq;
using LobbyWarden;
using UnityEngine;
using Xunit;
using P = Photon.Pun.StandIn;
using U = UnityEngine.StandIn;

// The cart runner, the cart protections, carrying on the back.
public class CartsTests : Fresh
{
    // The menu takes no second F1 within 0.7 s of the last.
    static void Close() { U.Seconds(0.8f); U.Press(KeyCode.F1); U.Frame(2); }

    // The runner switched on in the menu makes the cart map early; J calls the cart, which
    // drives the stand-in's straight path to the host under the progress line, shared with guests.
    [Fact]
    public void CartComesToMe()
    {
        Warden();
        var cart = StandIn.Cart(new Vector3(12, 0, 0));
        Menu("CART OPTIONS");
        Click("Cart runner");
        Close(); U.Seconds(2);
        Assert.True(Logged("cart map is being made ahead"));
        U.Press(KeyCode.J); U.Seconds(1);
        Assert.Contains("Cart 1", U.Drawn);
        Assert.StartsWith("1|", (string)Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties["lw.hud"]);
        U.Seconds(6);
        Assert.True(Logged("cart 1: arrived"));
        Assert.True(Vector3.Distance(cart.transform.position, PlayerAvatar.instance.transform.position) < 2.5f);
    }

    // K drives to the extraction, presses it and waits in front; U drives onto it.
    [Fact]
    public void CartOpensTheExtractionAndDrivesIn()
    {
        Warden();
        var ep = StandIn.Extraction("Extraction Point", new Vector3(0, 0, 20));
        StandIn.Floor(Vector3.zero, 100f);
        ep.transform.rotation = Quaternion.Euler(0, 180, 0);
        Game.Set(RoundDirector.instance, "extractionPointCurrent", ep);
        var cart = StandIn.Cart(new Vector3(0, 0, 3));
        Cfg.AutopilotEnabled.Value = true;
        U.Seconds(1); U.Press(KeyCode.K);
        U.Seconds(8);
        Assert.True(Logged("waiting in front of the extraction"));
        Assert.NotEqual(ExtractionPoint.State.Idle, Game.StateOfExtraction(ep));
        Assert.InRange(Vector3.Distance(cart.transform.position, ep.transform.position), 3f, 5f);
        U.Press(KeyCode.U); U.Seconds(5);
        Assert.True(Vector3.Distance(cart.transform.position, ep.transform.position) < 1f);
    }

    // Two carts numbered by place; the second is picked with I and sent to the truck while
    // the first still rolls to the host, and both keep their numbers; the menu stops them all.
    [Fact]
    public void SeveralCartsKeepTheirNumbers()
    {
        Warden();
        var a = StandIn.Cart(new Vector3(3, 0, 0));
        var b = StandIn.Cart(new Vector3(4.5f, 0, 4));
        PlayerAvatar.instance.transform.position = new Vector3(30, 0, 0);
        Cfg.AutopilotEnabled.Value = true;
        U.Seconds(1); U.Press(KeyCode.I); U.Frame();
        U.Press(KeyCode.J); U.Seconds(3);
        U.Press(KeyCode.I); U.Frame();
        U.Press(KeyCode.L); U.Seconds(1);
        Assert.Equal("Cart 1", Autopilot.CartLabel(a));
        Assert.Equal("Cart 2", Autopilot.CartLabel(b));
        Assert.True(AutopilotFleet.Driven(a, out _) && AutopilotFleet.Driven(b, out _));
        Menu("CART OPTIONS");
        Assert.Contains("Also driving: cart 1", U.Drawn);
        Click("Stop all carts");
        Assert.False(AutopilotFleet.Driven(a, out _) || AutopilotFleet.Driven(b, out _));
        Close();
    }

    // A guest allowed the cart asks for it in his player data, and the host's cart rolls to him.
    [Fact]
    public void GuestAsksForTheCart()
    {
        Warden();
        var bob = P.AddPlayer("Bob");
        var av = StandIn.Avatar(bob, new Vector3(0, 0, 10));
        StandIn.Cart(new Vector3(0, 0, 2));
        Cfg.AutopilotEnabled.Value = true;
        Perms.AllowCart.Add(av.steamID);
        U.Seconds(1);
        bob.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "lw.q", "x1|9||-1" } });
        U.Seconds(1);
        Assert.True(Logged("[AUTO] cart 1 (empty) -> rolling to you at (0.0, 0.0, 10.0)"));
    }

    // A guest's J goes to the host as a request, and the guest draws the host's cart line.
    [Fact]
    public void GuestSendsKeysAndSeesTheLine()
    {
        Warden(host: false);
        var me = PlayerAvatar.instance;
        Photon.Pun.PhotonNetwork.MasterClient.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "lw.allowC", me.steamID }, { "lw.hud", "1|12|40|rolling to you" } });
        U.Seconds(1.5f);
        Assert.Contains("12 m", U.Drawn);
        U.Press(KeyCode.J); U.Frame();
        Assert.True(Logged("guest key: cart request 9 sent to the host"));
        Assert.Contains("|9|", (string)Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties["lw.q"]);
    }

    // Rules: the runner answers when it is off or has no cart, keeps the cart it drives
    // dynamic, and the same job again stops it.
    [Fact]
    public void RunnerRefusesAndToggles()
    {
        Warden();
        Assert.Equal("Turn Cart runner ON  (Cart options)", Autopilot.Press(Autopilot.Job.ToTruck));
        Cfg.AutopilotEnabled.Value = true;
        Assert.Equal("no cart in reach", Autopilot.Press(Autopilot.Job.ToTruck));
        var cart = StandIn.Cart(new Vector3(8, 0, 0)); var body = cart.GetComponent<Rigidbody>();
        U.Seconds(1);
        Assert.Equal("Cart 1: heading for the truck", Autopilot.Press(Autopilot.Job.ToTruck));
        U.Seconds(1); body.isKinematic = true; U.Frame();   // the game freezes a quiet cart
        Assert.False(body.isKinematic);
        Assert.Equal("Cart stopped.", Autopilot.Press(Autopilot.Job.ToTruck));
        // A new job that can't start lets go of the glide the job it replaced had set.
        Autopilot.Press(Autopilot.Job.ToTruck); U.Frame();
        Assert.Same(cart.physMaterialSlippery, cart.GetComponent<CapsuleCollider>().material);
        Assert.Equal("no extraction point to go to", Autopilot.Press(Autopilot.Job.ToExtraction));
        Assert.Same(cart.physMaterialNormal, cart.GetComponent<CapsuleCollider>().material);
    }

    // Rules: a player lying in a driven cart rides along in his spot without bumping the cart,
    // also on a second trip right after the first; once he climbs out his collisions come back.
    [Fact]
    public void LyingPlayerRidesAlong()
    {
        Warden();
        var cart = StandIn.Cart(new Vector3(10, 0, 0));
        var bob = StandIn.Body(StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(10, 0, 0)));
        var bit = bob.tumble.gameObject.AddComponent<BoxCollider>();
        bob.tumble.colliders = new Collider[] { bit };
        bob.tumble.transform.position = cart.inCart.position; bob.tumble.isTumbling = true;
        Cfg.AutopilotEnabled.Value = true;
        U.Seconds(1); U.Press(KeyCode.L); U.Seconds(2);
        Assert.True(Logged("Bob lies down in the cart"));
        var cap = cart.GetComponent<CapsuleCollider>();
        Assert.True(Physics.GetIgnoreCollision(cap, bit));
        Assert.True(Vector3.Distance(bob.tumble.transform.position, cart.inCart.position) < 0.1f);
        U.Press(KeyCode.L); U.Frame();
        PlayerAvatar.instance.transform.position = new Vector3(-10, 0, 0);
        U.Press(KeyCode.J); U.Seconds(3.5f);
        Assert.False(Logged("cart 1: arrived"));
        Assert.True(Physics.GetIgnoreCollision(cap, bit));
        bob.tumble.isTumbling = false; U.Seconds(4);
        Assert.False(Physics.GetIgnoreCollision(cap, bit));
    }

    // Switched on in the menu, a monster in a cart's bin is crushed, and a cart the game
    // would destroy comes back to the truck instead.
    [Fact]
    public void CartCrushesAndIsRescued()
    {
        Warden();
        var cart = StandIn.Cart(new Vector3(10, 0, 10));
        var duck = StandIn.Enemy("Enemy - Duck", cart.inCart.position);
        duck.GetComponentInChildren<Enemy>().gameObject.AddComponent<BoxCollider>();
        Menu("CART OPTIONS");
        Click("Monster in the cart dies"); Click("Cart recovery");
        Close();
        Assert.True(Logged("[CART] crushed a monster (in the bin)"));
        cart.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        U.Frame();
        Assert.True(cart != null && cart.transform.position.magnitude < 2f);
    }

    // Rules: a cart the runner drives runs over a monster in its way, also with the impact
    // switch off.
    [Fact]
    public void DrivenCartRunsOverAMonster()
    {
        Warden();
        StandIn.Cart(new Vector3(10, 0, 0));
        var duck = StandIn.Enemy("Enemy - Duck", new Vector3(5, 0, 0));
        Cfg.AutopilotEnabled.Value = true;
        U.Seconds(1); U.Press(KeyCode.L); U.Seconds(3);
        Assert.True(Logged("[CART] crushed a monster (run over)"));
        Assert.True(Game.Get<bool>(duck.GetComponentInChildren<EnemyHealth>(), "dead"));
    }

    // Rules: a hauler in a death pit and a cart fallen out of the level go back to the truck.
    [Fact]
    public void PitAndFallenCartGoBackToTheTruck()
    {
        Warden();
        Cfg.HaulerPit.Value = true; Cfg.CartRescue.Value = true;
        var pit = new GameObject("Pit").AddComponent<HurtCollider>();
        pit.gameObject.AddComponent<BoxCollider>().size = new Vector3(4, 4, 4);
        pit.transform.position = new Vector3(20, -3, 0);
        Game.Set(pit, "deathPit", true);
        var hauler = StandIn.Hauler(new Vector3(20, -3, 0));
        var cart = StandIn.Cart(new Vector3(0, -50, 30));
        U.Seconds(1.5f);
        Assert.True(Logged("'Item Vehicle Hauler' was in a death pit and is back at the truck"));
        Assert.True(hauler.transform.position.magnitude < 2f && cart.transform.position.magnitude < 2f);
    }

    // Rules: "Hauler: no cap" opens the size and item caps, holds the value cap at the set
    // thousands, leaves the speed, and gives every cap back when switched off.
    [Fact]
    public void HaulerCapsOpenedAndGivenBack()
    {
        Warden();
        var v = StandIn.Hauler(new Vector3(5, 0, 5));
        Cfg.HaulerMaxK.Value = 5;
        Menu("CART OPTIONS");
        Click("Hauler: no cap");
        Close(); U.Seconds(1);
        Assert.Equal((100000000, 5000f, 6f), (v.maxItems, v.maxValue, v.maxSpeed));
        Cfg.HaulerUnlimited.Value = false;
        U.Seconds(1);
        Assert.Equal((8, 50000f), (v.maxItems, v.maxValue));
    }

    // The items a leaver had equipped are put by the truck.
    [Fact]
    public void LeaversItemsGoBackToTheTruck()
    {
        Warden();
        Cfg.CartReturnLeaver.Value = true;
        var bob = P.AddPlayer("Bob");
        var av = StandIn.Avatar(bob, new Vector3(30, 0, 0));
        var item = new GameObject("Item Gun");
        item.transform.position = new Vector3(30, 1, 0);
        var eq = item.AddComponent<ItemEquippable>();
        eq.isEquipped = true; Game.Set(eq, "ownerPlayerId", av.photonView.ViewID);
        item.AddComponent<PhysGrabObject>();
        P.RemovePlayer(bob); U.Frame();
        Assert.True(item.transform.position.magnitude < 2f);
        Assert.True(Logged("[CART] returned 1 item(s) of a player who left"));
    }

    // The stabilizer carries the load of a held cart, and loose items follow a slow cart.
    [Fact]
    public void StabilizerCarriesTheLoad()
    {
        Warden();
        var cart = StandIn.Cart(new Vector3(5, 0, 0));
        var body = cart.GetComponent<Rigidbody>();
        var gold = StandIn.Valuable("Valuable Gold", cart.inCart.position).GetComponent<PhysGrabObject>();
        gold.massOriginal = 2f; gold.rb.useGravity = false;   // nothing rests on a floor in the stand-in
        Game.Get<List<PhysGrabObject>>(cart, "itemsInCart").Add(gold);
        cart.GetComponent<PhysGrabObject>().playerGrabbing.Add(PlayerAvatar.instance.physGrabber);
        Cfg.CartStabilizer.Value = false; U.Seconds(1);
        Assert.Equal(0f, body.linearVelocity.y);
        Cfg.CartStabilizer.Value = true; U.Frame();
        Assert.True(body.linearVelocity.y > 0.05f);
        cart.GetComponent<PhysGrabObject>().playerGrabbing.Clear();
        body.linearVelocity = new Vector3(0.5f, 0, 0);
        U.Frame(3);
        Assert.True(gold.rb.linearVelocity.x > 0.1f);
    }

    // With the cart bank on, valuables put in a cart go into one hidden money box, the menu
    // and the cart's screen show the bank, and a cosmetic box is parked far away.
    [Fact]
    public void CartBanksValuablesAndParksBoxes()
    {
        Warden();
        var cart = StandIn.Cart(new Vector3(5, 0, 0));
        var a = StandIn.Valuable("Valuable Vase", cart.inCart.position);
        var b = StandIn.Valuable("Valuable Clock", cart.inCart.position);
        var box = new GameObject("Cosmetic Box");
        box.AddComponent<CosmeticWorldObject>();
        Game.Get<List<PhysGrabObject>>(cart, "itemsInCart").AddRange(new[] { a.GetComponent<PhysGrabObject>(), b.GetComponent<PhysGrabObject>(), box.AddComponent<PhysGrabObject>() });
        Menu("CART OPTIONS");
        Click("Cart bank"); Click("Store cosmetic boxes");
        U.Seconds(0.5f);
        Assert.Contains("Waiting in carts: $200", U.Drawn);
        Close();
        Assert.Equal(200, cart.valueScreen.value);
        Assert.True(b == null);
        Assert.True(box.transform.position.x < -3000f);
    }

    // The local player's eyes, looking at a spot.
    static void Look(Vector3 at)
    {
        var me = PlayerAvatar.instance;
        me.localCamera = new GameObject("Camera").AddComponent<Camera>();
        me.localCamera.transform.position = me.transform.position + Vector3.up * 1.5f;
        me.localCamera.transform.rotation = Quaternion.LookRotation(at - me.localCamera.transform.position);
    }

    static void HoldKey(KeyCode k) { U.Hold(k, true); U.Seconds(0.8f); U.Hold(k, false); U.Frame(); }

    // With the rule switched on in the menu, the host holds X looking at a standing player:
    // he is knocked over and pulled onto the host's back, and the room hears of it.
    [Fact]
    public void HostCarriesAPlayerOnHisBack()
    {
        Warden();
        StandIn.Body(PlayerAvatar.instance);
        var bob = StandIn.Body(StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(0, 0, 2)));
        Menu("PLAYERS");
        Click("Players rules revive / carry");
        Click("Carry players and heads on your back");
        Close();
        Look(bob.transform.position + Vector3.up * 0.8f);
        HoldKey(KeyCode.X);
        U.Seconds(0.5f);
        Assert.True(Logged("[CARRY] Host carries Bob on the back (1 of at most 20)"));
        Assert.True(bob.tumble.isTumbling);
        Assert.InRange(bob.tumble.rb.position.y, 0.8f, 2f);
        Assert.Equal("1|20|1.25|" + PlayerAvatar.instance.photonView.ViewID + ":" + bob.tumble.physGrabObject.photonView.ViewID + ":p", Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties["lw_carry"]);
    }

    static int Count(string part) => BepInEx.StandIn.Log.Count(l => l.Contains(part));

    // Rules: a carried player who stands up gets off; with "Locked on the back" he is knocked
    // over again and stays on.
    [Fact]
    public void LockedOnTheBack()
    {
        Warden();
        StandIn.Body(PlayerAvatar.instance);
        var bob = StandIn.Body(StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(0, 0, 2)));
        BackCarry.On.Value = true;
        Look(bob.transform.position + Vector3.up * 0.8f);
        HoldKey(KeyCode.X);
        bob.tumble.isTumbling = false; U.Frame(2);
        Assert.True(Logged("Bob is off the back: the player got down (stood up)"));
        BackCarry.Lock.Value = true;
        U.Seconds(1);
        bob.tumble.rb.useGravity = false; bob.tumble.rb.linearVelocity = Vector3.zero;   // he stands up where he is:
        bob.tumble.transform.localPosition = Vector3.zero;                               // no floor holds him in the stand-in
        HoldKey(KeyCode.X);
        bob.tumble.isTumbling = false; U.Frame(2);
        Assert.Equal(2, Count("Host carries Bob on the back"));
        Assert.Equal(1, Count("Bob is off the back"));
        Assert.True(bob.tumble.isTumbling && bob.tumble.tumbleOverride);
    }

    // Rules: a dead player's head looked at goes on the back, and comes off when he lives again.
    [Fact]
    public void DeadPlayersHeadOnTheBack()
    {
        Warden();
        var bob = StandIn.Body(StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(0, 0, 2)));
        BackCarry.On.Value = true;
        bob.PlayerDeath(0);
        var head = bob.playerDeathHead;
        head.transform.position = new Vector3(0, 0.5f, 2);
        head.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        Look(head.transform.position);
        HoldKey(KeyCode.X);
        Assert.True(Logged("[CARRY] Host carries Bob (head) on the back"));
        bob.Revive(false);
        U.Frame(2);
        Assert.True(Logged("Bob (head) is off the back: the player is alive again"));
    }

    // The host holds R looking at a player to ride on his back, and holds R again to get off.
    [Fact]
    public void HostRidesOnAPlayer()
    {
        Warden();
        var me = StandIn.Body(PlayerAvatar.instance);
        var bob = StandIn.Body(StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(0, 0, 2)));
        BackCarry.On.Value = true;
        Look(bob.transform.position + Vector3.up * 0.8f);
        HoldKey(KeyCode.R);
        Assert.True(Logged("[CARRY] Host gets on the back of Bob (ride key)"));
        Assert.True(BackCarry.IsCarriedPlayer(me.tumble));
        U.Seconds(1); HoldKey(KeyCode.R);
        Assert.True(Logged("Host is off the back"));
    }

    // A guest allowed to carry asks the host over his player data and gets another player
    // on his back; one not allowed is refused.
    [Fact]
    public void GuestAsksTheHostToCarry()
    {
        Warden();
        BackCarry.On.Value = true;
        var bob = StandIn.Body(StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(5, 0, 0)));
        var carl = StandIn.Body(StandIn.Avatar(P.AddPlayer("Carl"), new Vector3(6, 0, 0)));
        void Ask() { bob.photonView.Owner.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "lw.cq", Photon.Pun.PhotonNetwork.ServerTimestamp + ":p:" + carl.tumble.physGrabObject.photonView.ViewID } }); U.Seconds(0.3f); }
        Ask();
        Assert.True(Logged("Bob asked to carry, but you have not ticked 'Allow carry players' for him"));
        Perms.AllowCarry.Add(bob.steamID);
        Ask();
        Assert.True(Logged("[CARRY] Bob carries Carl on the back"));
    }

    // A guest the host allows to carry holds X looking at a player: the ask goes into his
    // player data for the host.
    [Fact]
    public void GuestAsksWithHisKey()
    {
        Warden(host: false);
        var me = StandIn.Body(PlayerAvatar.instance);
        var master = Photon.Pun.PhotonNetwork.MasterClient;
        var host = StandIn.Body(StandIn.Avatar(master, new Vector3(0, 0, 2)));
        master.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "lw.allowK", me.steamID } });
        Photon.Pun.PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "lw_carry", "1|20|1.25|" } });
        Look(host.transform.position + Vector3.up * 0.8f);
        U.Seconds(0.5f); HoldKey(KeyCode.X);
        Assert.True(Logged("[CARRY] asked the host: put it on my back"));
        Assert.EndsWith(":p:" + host.tumble.physGrabObject.photonView.ViewID, (string)Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties["lw.cq"]);
    }

    // The CarryFriend bridge answers a hello with its settings and carries on a CarryFriend ask.
    [Fact]
    public void CarryFriendBridgeAnswers()
    {
        Warden();
        BackCarry.On.Value = true;
        var bob = StandIn.Body(StandIn.Avatar(P.AddPlayer("Bob"), new Vector3(5, 0, 0)));
        var carl = StandIn.Body(StandIn.Avatar(P.AddPlayer("Carl"), new Vector3(6, 0, 0)));
        U.Frame();
        int n = bob.photonView.Owner.ActorNumber;
        P.Event(bob.photonView.Owner, 188, new object[] { n, 0, 0, 3 });
        var sent = P.Events.Where(e => e.Code == 188).Select(e => (object[])e.Content).ToList();
        Assert.Contains(sent, d => (int)d[1] == n && (int)d[3] == 4);
        Assert.Contains(sent, d => (int)d[3] == 7 && (int)d[0] == 20);
        Perms.AllowCarry.Add(bob.steamID);
        P.Event(bob.photonView.Owner, 188, new object[] { bob.photonView.ViewID, carl.photonView.ViewID, 1, 5 });
        Assert.True(Logged("[CARRY] Bob carries Carl on the back"));
    }
}
