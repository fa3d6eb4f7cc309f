using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    // Drives the back carry from Unity's frame callbacks. The first physics error is logged
    // once; later ones are swallowed so a broken carry cannot flood the log.
    internal class CarryRunner : MonoBehaviour
    {
        private void Update() { BackCarry.Update(); }

        private void FixedUpdate() {
            // Only the physics step is wrapped; an exception from the other callbacks reaches
            // Unity unchanged.
            try { BackCarry.HostFixed(); }
            catch (System.Exception e) { if (!_err) { _err = true; Plugin.Log.LogWarning("[CARRY] physics: " + e); } }
        }


        private void LateUpdate() { BackCarry.LateUpdate(); }
        private void OnGUI() { BackCarry.OnGUI(); }
        /// <summary>
        /// Set by the first caught physics error and never cleared, so each runner logs at most one
        /// warning.
        /// </summary>
        private bool _err;
    }
}
