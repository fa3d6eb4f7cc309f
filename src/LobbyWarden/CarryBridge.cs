using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden;

/// Bridges back-carrying between Lobby Warden and players who run the CarryFriend mod.
///
///  * CarryFriend installed on this side -> the bridge stays idle;
///  * a client with CarryFriend says hello to the host, the host answers with its carry
///    settings and the carries running right now;
///  * such a client asks the host to carry, to be let off or to drop everything, and the
///    host does it through Lobby Warden's own carry.
///
/// Nothing here references CarryFriend, so the server is able to start without it. Everything
/// goes over Photon on event code 188.
internal static class CarryBridge
{
    /// <summary>
    /// Every message is four values with the action last: 1 carry started, 2 carry ended or let
    /// off, 3 hello, 4 hello answered, 5 carry request, 6 drop all, 7 host settings.
    /// </summary>
    const byte Code = 188;

    /// <summary>
    /// Compared with the current room name in Tick; a change, including leaving to "", resets all
    /// bridge state.
    /// </summary>
    static string _room = "";
    static bool _hooked;

    // actors that run CarryFriend, gathered from their hello
    static readonly HashSet<int> _cfActors = new HashSet<int>();

    // CarryFriend target id -> (carrier view id, type), as told by the host
    static readonly Dictionary<int, KeyValuePair<int, int>> _carries = new Dictionary<int, KeyValuePair<int, int>>();

    static float _helloNext;
    static int _helloSent;

    /// Set on a client once the host has answered its hello through this bridge.
    internal static bool HostHasCarryFriend;

    internal static bool HasCarryFriend(PlayerAvatar p)
    {
        try
        {
            return p != null && p.photonView != null && _cfActors.Contains(p.photonView.OwnerActorNr);
        }
        catch { return false; }
    }

    static bool CarryFriendHere
    {
        get
        {
            try { return Chainloader.PluginInfos.ContainsKey("example.carryfriend"); } catch { return false; }
        }
    }

    /// The bridge is only meaningful when CarryFriend is not installed on this side.
    static bool Active => PhotonNetwork.InRoom && SemiFunc.IsMultiplayer() && !CarryFriendHere;
    /// <summary>
    /// The host records hellos even when this is false, but it serves requests only while
    /// back-carry is switched on.
    /// </summary>
    static bool HostServes => Game.IsHost() && BackCarry.On != null && BackCarry.On.Value;

    /// CF's target id: photonView on the PLAYER's own avatar, PlayerDeathHead for a body.
    internal static int CfId(PhysGrabObject pgo, char kind)
    {
        try
        {
            // Zero means "no target" throughout; Tell and AskCarry drop messages carrying it.
            if (pgo == null) return 0;
            if (kind == 'p')
            {
                var t = pgo.GetComponent<PlayerTumble>();
                return t != null && t.playerAvatar != null && t.playerAvatar.photonView != null ? t.playerAvatar.photonView.ViewID : 0;
            }
            var head = pgo.GetComponent<PlayerDeathHead>();
            var pv = head != null ? head.GetComponent<PhotonView>() : null;
            return pv != null ? pv.ViewID : 0;
        }
        catch { return 0; }
    }

    static PhysGrabObject PgoOf(int cfTarget, int type)
    {
        try
        {
            var pv = PhotonView.Find(cfTarget);
            if (pv == null) return null;
            if (type == 1)
            {
                var pa = pv.GetComponent<PlayerAvatar>();
                return pa != null && pa.tumble != null ? pa.tumble.physGrabObject : null;
            }
            var head = pv.GetComponent<PlayerDeathHead>();
            // For a body, a view without PlayerDeathHead falls back to its own PhysGrabObject.
            return head != null ? head.physGrabObject : pv.GetComponent<PhysGrabObject>();
        }
        catch { return null; }
    }

    static void Send(object[] data, RaiseEventOptions to)
    {
        try { PhotonNetwork.RaiseEvent(Code, data, to, SendOptions.SendReliable); }
        catch { }
    }

    static void Hook()
    {
        // If subscribing throws, _hooked stays false, so the next Tick tries again.
        if (_hooked) return;
        try
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _hooked = true;
        }
        catch { }
    }

    /// The host tells the other players about a carry starting or ending, as long as
    /// someone with CarryFriend is in the room.
    internal static void Tell(int carrierView, int cfTarget, int type, int action)
    {
        // Nothing is broadcast until at least one CarryFriend hello has been recorded.
        if (!Active || !Game.IsHost() || carrierView == 0 || cfTarget == 0 || _cfActors.Count == 0) return;
        Send(new object[] { carrierView, cfTarget, type, action }, new RaiseEventOptions { Receivers = ReceiverGroup.Others });
    }

    internal static void Tick()
    {
        Hook();
        var room = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "";
        if (room != _room)
        {
            _room = room;
            HostHasCarryFriend = false;
            _helloSent = 0;
            _helloNext = 0f;
            _carries.Clear();
            _cfActors.Clear();
        }
        if (!Active || Game.IsHost() || HostHasCarryFriend) return;
        // The first hello goes out at once, then one every 2 seconds; after six unanswered tries
        // the client stops.
        if (_helloSent >= 6 || Time.unscaledTime < _helloNext) return;
        _helloNext = Time.unscaledTime + 2f;
        _helloSent++;
        Send(new object[] { PhotonNetwork.LocalPlayer.ActorNumber, 0, 0, 3 }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
    }

    static void OnEvent(EventData ev)
    {
        if (ev == null || ev.Code != Code) return;
        try
        {
            if (!Active) return;
            var data = ev.CustomData as object[];
            if (data == null || data.Length < 4) return;
            // The action is read before the first three slots because for action 7 they hold
            // settings values, not ids.
            var action = Convert.ToInt32(data[data.Length - 1]);

            // the host's carry settings
            if (action == 7) { if (!Game.IsHost()) HostHasCarryFriend = true; return; }

            var a = Convert.ToInt32(data[0]);
            var b = Convert.ToInt32(data[1]);
            var type = Convert.ToInt32(data[2]);

            if (Game.IsHost()) { AsHost(ev.Sender, action, a, b, type); return; }

            switch (action)
            {
                case 4: // the host answered our hello
                    // The answer is sent to everyone, so each client only accepts the one naming
                    // its own actor number.
                    if (PhotonNetwork.LocalPlayer != null && b == PhotonNetwork.LocalPlayer.ActorNumber && !HostHasCarryFriend)
                    {
                        HostHasCarryFriend = true;
                        Plugin.Log.LogInfo("[CARRY] the host runs CarryFriend: carrying works here through CarryFriend's messages");
                    }
                    break;
                // Keyed by target, so a target has at most one recorded carrier; a new start
                // replaces the old one.
                case 1: _carries[b] = new KeyValuePair<int, int>(a, type); break;
                case 2: _carries.Remove(b); break;
            }
        }
        catch { }
    }

    /// The host. a = the sender's actor number for 3 (hello), the carrier's photonView for
    /// 5 (carry), 2 (let off) and 6 (drop all); b = CarryFriend target id;
    /// type: 1 player, 2 body.
    static void AsHost(int sender, int action, int a, int b, int type)
    {
        // The host's own answer goes to all receivers and comes back here; without this check it
        // would be handled as a request.
        if (PhotonNetwork.LocalPlayer != null && sender == PhotonNetwork.LocalPlayer.ActorNumber) return;

        // Recorded before the HostServes check, so Tell and HasCarryFriend still know this actor
        // when back-carry is off.
        if (action == 3 && _cfActors.Add(sender))
            Plugin.Log.LogInfo("[CARRY] player " + sender + " runs CarryFriend: he carries in this server only with your tick 'Allow carry players'");

        if (!HostServes) return; // only while back-carry is on in the server we host

        switch (action)
        {
            case 3:
            {
                // the answer, then the settings, then the carries running now
                var only = new RaiseEventOptions { TargetActors = new[] { a } };
                Send(new object[] { PhotonNetwork.LocalPlayer.ActorNumber, a, 0, 4 }, new RaiseEventOptions { Receivers = ReceiverGroup.All });
                // Hold falls back to 0.6 when that setting is missing.
                Send(new object[] { BackCarry.Max.Value, BackCarry.Hold != null ? BackCarry.Hold.Value : 0.6f, BackCarry.Height.Value, 7 }, only);
                foreach (var c in BackCarry.CfList())
                    Send(new object[] { c.Key, c.Value.Key, c.Value.Value, 1 }, only);
                Plugin.Log.LogInfo("[CARRY] a player with CarryFriend said hello (actor " + a + "): answered, he can carry through Lobby Warden");
                break;
            }
            case 5: // CF asked to carry
            {
                var asker = PhotonView.Find(a) != null ? PhotonView.Find(a).GetComponent<PlayerAvatar>() : null;
                var pgo = PgoOf(b, type);
                if (asker == null || pgo == null) break;
                if (asker.photonView == null) break;
                var targetTumble = type == 1 ? pgo.GetComponent<PlayerTumble>() : null;
                // The sender owns the target, not the carrier: a rider is asking to get on
                // someone's back. This path skips the carry permission.
                if (asker.photonView.OwnerActorNr != sender && targetTumble != null && targetTumble.playerAvatar != null && targetTumble.playerAvatar.photonView != null && targetTumble.playerAvatar.photonView.OwnerActorNr == sender)
                {
                    Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(targetTumble.playerAvatar) + " gets on the back of " + Game.NameOf(asker) + " (CarryFriend R)");
                    // A target without a photonView is passed as view id 0.
                    BackCarry.HostRequest(asker, 'p', pgo.photonView != null ? pgo.photonView.ViewID : 0, false);
                    break;
                }
                // Otherwise the sender must own the carrier's view, so nobody can start a carry in
                // someone else's name.
                if (asker.photonView.OwnerActorNr != sender) break;
                if (!Perms.CanCarry(Extras.SteamId(asker)))
                {
                    Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(asker) + " asked to carry with CarryFriend, but you have not ticked 'Allow carry players' for him");
                    break;
                }
                BackCarry.HostRequest(asker, 'p', pgo.photonView != null ? pgo.photonView.ViewID : 0, false);
                break;
            }
            case 2: // CF let the player off
            case 6: // CF drops everything at once
            {
                var pgo = PgoOf(b, type);
                if (pgo == null || pgo.photonView == null) break;
                var carrierPv = PhotonView.Find(a);
                // True only when the sender owns the carrier view and the host's own list shows
                // that carrier holding this target.
                var carrierLetGo = carrierPv != null && carrierPv.OwnerActorNr == sender
                    && BackCarry.CfList().Any(c => c.Key == a && c.Value.Key == b); // the carrier himself let go
                var targetTumble = pgo.GetComponent<PlayerTumble>();
                var getsOff = targetTumble != null && targetTumble.playerAvatar != null && targetTumble.playerAvatar.photonView != null && targetTumble.playerAvatar.photonView.OwnerActorNr == sender;
                // A locked rider may not get off by himself. The current carry is sent again so
                // clients that dropped it locally restore it.
                if (getsOff && !carrierLetGo && BackCarry.IsLockedTarget(pgo.photonView.ViewID))
                {
                    Plugin.Log.LogInfo("[CARRY] " + Game.NameOf(targetTumble.playerAvatar) + " tried to get off with CarryFriend, but he is locked on the back");
                    foreach (var c in BackCarry.CfList())
                        if (c.Value.Key == b)
                            Send(new object[] { c.Key, c.Value.Key, c.Value.Value, 1 }, new RaiseEventOptions { Receivers = ReceiverGroup.Others });
                }
                else if (carrierLetGo || getsOff)
                {
                    BackCarry.HostEnd(pgo.photonView.ViewID, "put down (CarryFriend)");
                }
                break;
            }
        }
    }

    /// A player with CarryFriend asks the host to put the target on his back.
    internal static void AskCarry(PlayerAvatar me, PhysGrabObject pgo, char kind)
    {
        if (me == null || me.photonView == null || pgo == null) return;
        var cf = CfId(pgo, kind);
        if (cf == 0) return;
        Send(new object[] { me.photonView.ViewID, cf, kind == 'p' ? 1 : 2, 5 }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
        Plugin.Log.LogInfo("[CARRY] asked the CarryFriend host to put it on my back");
    }

    /// A player on someone's back asks to be let off.
    internal static void AskOffMe(int carrierView, PlayerAvatar me)
    {
        if (me == null || me.photonView == null || carrierView == 0 || !Active) return;
        // Sent to all receivers so other clients also remove this carry from their lists. The type
        // is always 1 because the sender is a player.
        Send(new object[] { carrierView, me.photonView.ViewID, 1, 2 }, new RaiseEventOptions { Receivers = ReceiverGroup.All });
        Plugin.Log.LogInfo("[CARRY] asked the CarryFriend host to let me off the back");
    }

    /// Asks the host to drop everything this player carries, per the carries the host told us.
    internal static void AskDropAll(PlayerAvatar me)
    {
        if (me == null || me.photonView == null) return;
        var my = me.photonView.ViewID;
        // Only carries the host reported for this carrier are sent. A carry the host never
        // announced cannot be dropped this way.
        foreach (var c in _carries.Where(x => x.Value.Key == my).ToList())
            Send(new object[] { my, c.Key, c.Value.Value, 6 }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
    }

    internal static void AddSeen(List<BackCarry.Seen> list)
    {
        if (!HostHasCarryFriend) return; // only while the host bridges
        foreach (var c in _carries)
        {
            var pgo = PgoOf(c.Key, c.Value.Value);
            if (pgo == null || pgo.photonView == null) continue;
            // Carries learned from the host are marked Foreign. A body is given kind 'h'.
            list.Add(new BackCarry.Seen { Carrier = c.Value.Key, Target = pgo.photonView.ViewID, Kind = c.Value.Value == 1 ? 'p' : 'h', Foreign = true });
        }
    }
}
