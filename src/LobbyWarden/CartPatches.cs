/*
 * Registers two Harmony patches that connect game events to CartFeatures. A prefix on
 * PhysGrabObjectImpactDetector.DestroyObject can cancel the destruction after sending a cart or
 * vehicle to the truck, and a postfix on NetworkManager.OnPlayerLeftRoom returns the leaver's
 * equipped items. Each patch is applied on its own, so one that fails to apply is logged without
 * blocking the other.
 */
using HarmonyLib;
using System;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden;

internal static class CartPatches
{
    internal static void Apply(Harmony h)
    {
        Try(h, typeof(PhysGrabObjectImpactDetector), "DestroyObject", nameof(DestroyPre), null);
        Try(h, typeof(NetworkManager), "OnPlayerLeftRoom", null, nameof(LeftPost));
    }

    /// <summary>
    /// Finds the method by name through AccessTools and wraps the named static methods of
    /// CartPatches as a prefix and a postfix. A null name means no patch of that kind.
    /// </summary>
    private static void Try(Harmony h, Type t, string method, string pre, string post)
    {
        try
        {
            var m = AccessTools.Method(t, method);
            if (m == null)
            {
                Plugin.Log.LogWarning("Patch skipped (method not found): "
                    + t.Name + "." + method);
                return;
            }
            h.Patch(m,
                pre == null ? null : new HarmonyMethod(typeof(CartPatches), pre),
                post == null ? null : new HarmonyMethod(typeof(CartPatches), post));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Patch FAILED: " + t.Name + "." + method + " -> "
                + ex.Message);
        }
    }

    /// <summary>true = destroy proceeds normally; false = intercepted for rescue.</summary>
    internal static bool DestroyPre(PhysGrabObjectImpactDetector __instance)
    {
        // As a Harmony prefix, returning false skips the original DestroyObject. The object's
        // PhysGrabObject is looked up on the detector or on a parent.
        try
        {
            if (__instance == null)
            {
                return true;
            }
            var pgo = __instance.GetComponent<PhysGrabObject>()
                ?? __instance.GetComponentInParent<PhysGrabObject>();
            if (!CartFeatures.ShouldRescue(pgo))
            {
                return true;
            }
            // If the object was teleported, true is negated to false and the destroy is skipped.
            // With no truck spot, true is returned and the object is destroyed as usual.
            return !CartFeatures.SendToTruck(pgo);     // handled if a spot exists
        }
        catch { return true; }
    }

    internal static void LeftPost(Player otherPlayer)
    {
        // Harmony binds otherPlayer by name to the patched method's parameter. Exceptions are
        // swallowed so the game's own leave handling is not disturbed.
        try
        {
            CartFeatures.ReturnItemsOf(otherPlayer);
        }
        catch { }
    }
}
