/*
 * Holds the local player's personal power switches and applies them. Turning noclip on also turns
 * fly on, and turning fly off also turns noclip off. Noclip works by disabling the player's solid
 * colliders and remembering them so they can be re-enabled. FlyPost drives the rigidbody from
 * camera-relative keys for the local controller. Tick clears the host-only switches for non-hosts
 * and runs other periodic checks. OneShotPre and SetNoAggro act only for the host or through a
 * request sent to the master client.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    internal static class Powers
    {
        internal static bool Fly, Noclip, InfStamina, OneShot, NoAggro, NoTumble, NoOvercharge;
        /// <summary>
        /// Only colliders disabled here are stored, so restoring never enables ones that were
        /// already off.
        /// </summary>
        private static readonly HashSet<Collider> _off = new HashSet<Collider>();

        /// <summary>
        /// Turning fly on only sets the flag, and FlyPost does the movement. Turning it off also
        /// drops noclip and restores gravity.
        /// </summary>
        internal static void SetFly(bool on)
        {
            Fly = on;
            if (!on)
            {
                if (Noclip) SetNoclip(false);
                try
                {
                    PlayerController pc = PlayerController.instance;
                    if (pc != null && pc.rb != null) pc.rb.useGravity = true;
                }
                catch { }
            }
        }
        /// <summary>
        /// Turning noclip off leaves Fly as it was.
        /// </summary>
        internal static void SetNoclip(bool on)
        {
            Noclip = on;
            if (on) Fly = true;
            ApplyNoclip();
        }

        private static void ApplyNoclip()
        {
            try
            {
                PlayerController pc = PlayerController.instance;
                if (Noclip && pc != null)
                {
                    // The true argument includes inactive children. Trigger colliders are skipped
                    // so trigger volumes keep working.
                    foreach (Collider c in pc.GetComponentsInChildren<Collider>(true))
                    {
                        if (c != null && c.enabled && !c.isTrigger) { c.enabled = false; _off.Add(c); }
                    }
                }
                else
                {
                    foreach (Collider c in _off)
                        if (c != null) c.enabled = true;
                    _off.Clear();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ME] noclip: " + e.Message); }
        }


        /// <summary>
        /// Acts only for the local PlayerController. The main collider is disabled again on every
        /// call in case something else re-enabled it. While the host menu is open the player is
        /// held still.
        /// </summary>
        internal static void FlyPost(PlayerController __instance)
        {
            try
            {
                if (!Fly || __instance == null || __instance != PlayerController.instance || __instance.rb == null) return;
                if (Noclip && __instance.col != null && __instance.col.enabled) { __instance.col.enabled = false; _off.Add(__instance.col); }
                __instance.rb.useGravity = false;
                if (HostMenu.IsOpen) { __instance.rb.linearVelocity = Vector3.zero; return; }
                Camera cam = Camera.main;
                if (cam == null) return;
                Transform t = cam.transform;
                Vector3 dir = Vector3.zero;
                if (InputCompat.GetKey(KeyCode.W)) dir += t.forward;
                if (InputCompat.GetKey(KeyCode.S)) dir -= t.forward;
                if (InputCompat.GetKey(KeyCode.D)) dir += t.right;
                if (InputCompat.GetKey(KeyCode.A)) dir -= t.right;
                if (InputCompat.GetKey(KeyCode.Space)) dir += Vector3.up;
                if (InputCompat.GetKey(KeyCode.LeftControl) || InputCompat.GetKey(KeyCode.C)) dir -= Vector3.up;
                // Example: a FlightSpeed of 10 gives 24 while Shift is held.
                float sp = Cfg.FlightSpeed.Value * (InputCompat.GetKey(KeyCode.LeftShift) ? 2.4f : 1f);
                // Opposite keys cancel out, and the 0.01 threshold avoids normalizing a near-zero
                // vector, so the player stops instead.
                __instance.rb.linearVelocity = dir.sqrMagnitude > 0.01f ? dir.normalized * sp : Vector3.zero;
            }
            catch { }
        }

        internal static void Tick()
        {
            try
            {
                PlayerController pc = PlayerController.instance;
                if (pc == null) return;
                // One-shot and no-aggro are host-only, so a guest has them cleared here.
                if (!Game.IsHost() && (OneShot || NoAggro))
                {
                    OneShot = false; NoAggro = false;
                    Plugin.Log.LogInfo("[POWERS] one-shot / enemies-ignore switched off (you are not the host)");
                }
                RulePatches.StuckTumbleTick();
                Perms.OwnCartSafeTick();
                RulePatches.TumbleDiagTick();
                RulePatches.FallStuckTick();
                // _infWasOn makes DebugEnergy get reset only once after stamina is switched off,
                // instead of being forced false on every tick.
                if (InfStamina) { pc.DebugEnergy = true; _infWasOn = true; }
                else if (_infWasOn) { pc.DebugEnergy = false; _infWasOn = false; }
            }
            catch { }
        }
        private static bool _infWasOn;

        /// <summary>
        /// keepOwnTools keeps infinite stamina, GodMe and NoTumble, and still clears fly, noclip,
        /// one-shot and no-aggro.
        /// </summary>
        internal static void ForceOff(bool keepOwnTools = false)
        {
            try
            {
                SetNoclip(false);
                SetFly(false);
                OneShot = false;
                // Only the host sends the off request. A guest just clears its local flag.
                if (NoAggro) { if (Game.IsHost()) SetNoAggro(false); NoAggro = false; }
                if (!keepOwnTools)
                {
                    InfStamina = false;
                    Actions.GodMe = false;
                    if (NoTumble) { NoTumble = false; Game.Set(PlayerController.instance, "DebugNoTumble", false); }
                }
                Plugin.Log.LogInfo("[POWERS] all personal powers switched off" + (Game.IsHost() ? "" : " (you are not the host)"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[GUEST] power reset: " + e.Message); }
        }

        /// <summary>
        /// Replaces the first argument by reference with 99999 when one-shot is on and this client
        /// is host.
        /// </summary>
        internal static void OneShotPre(ref int __0)
        {
            if (OneShot && Game.IsHost()) __0 = 99999;
        }

        /// <summary>
        /// In multiplayer this sends the request to the master client, and in single player it
        /// calls the handler directly. The flag changes only after sending, and false is returned
        /// when the avatar or manager is missing or when the call throws.
        /// </summary>
        internal static bool SetNoAggro(bool on)
        {
            try
            {
                PlayerAvatar me = Game.Me();
                PunManager pm = PunManager.instance;
                if (me == null || pm == null) return false;
                string steam = Extras.SteamId(me);
                if (SemiFunc.IsMultiplayer())
                    pm.GetComponent<PhotonView>().RPC("TesterNoAggroCommandRPC", RpcTarget.MasterClient, steam, on);
                else
                    pm.TesterNoAggroCommandRPC(steam, on, default(PhotonMessageInfo));
                NoAggro = on;
                Plugin.Log.LogInfo("[ENEMY] Enemies ignore me: " + (on ? "ON" : "OFF") + (SemiFunc.IsMultiplayer() ? "" : " (single player)"));
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ME] no aggro: " + e.Message); return false; }
        }
    }
}
