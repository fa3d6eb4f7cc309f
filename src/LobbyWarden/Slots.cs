using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Extra inventory slots: clone the game's third InventorySpot (index 2),
    /// give the clones indices 3-9, and bind a key to each of them.
    /// Enabling: set MoreSlots; it takes effect when the next level loads.
    /// The host needs the same setting to accept an item in an extra slot.
    /// </summary>
    internal static class Slots
    {
        internal const int Builtin = 3;
        internal const int MaxExtra = 7;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Extra;
        internal static ConfigEntry<KeyCode>[] Keys = new ConfigEntry<KeyCode>[MaxExtra];

        // keys 4-9 and 0 by default
        static readonly KeyCode[] DefaultKeys = {
            KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7,
            KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0,
        };

        // the game's private HandleInput, invoked for extra slots from our own keys
        private static MethodInfo _handleInput;
        // slot count announced by the host (modded clients); the max wins
        internal static int Remote;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Slots", "MoreSlots", false,
                "Adds extra inventory slots next to the game's three. Takes effect " +
                "when the next level loads. The host needs the same setting (or more " +
                "slots) for an item to be accepted in an extra slot.");
            Extra = c.Bind("Slots", "ExtraSlots", 4,
                new ConfigDescription(
                    "How many slots to add (the game has 3, ten is the most).",
                    new AcceptableValueRange<int>(1, MaxExtra)));
            for (int i = 0; i < MaxExtra; i++)
                Keys[i] = c.Bind("Slots", "KeySlot" + (Builtin + i + 1), DefaultKeys[i],
                    "Key that equips / unequips slot " + (Builtin + i + 1) + ".");
        }

        private static int Count
        {
            get
            {
                // host and clients need the same count for an item in an
                // extra slot to survive the round trip
                int own = Enabled != null && Enabled.Value
                    ? Mathf.Clamp(Extra.Value, 0, MaxExtra) : 0;
                // The larger of our own count and the host-announced count wins, each clamped to
                // 0..7; e.g. own 4, Remote 6 gives 6 extra spots. With MoreSlots off, only Remote
                // counts.
                return Mathf.Max(own, Mathf.Clamp(Remote, 0, MaxExtra));
            }
        }
        // the game's three plus the extra ones
        internal static int Total { get { return Builtin + Count; } }

        internal static void Apply(Harmony h)
        {
            try
            {
                // If the method is missing, this is null and the Update postfix returns without
                // acting.
                _handleInput = AccessTools.Method(typeof(InventorySpot), "HandleInput");
                Patch(h, typeof(InventoryUI), "Awake", "UiAwakePre", null);
                Patch(h, typeof(Inventory), "InventorySpotAddAtIndex", "AddPre", null);
                Patch(h, typeof(InventorySpot), "Update", null, "SpotUpdatePost");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Slots patches: " + e.Message); }
        }

        private static void Patch(Harmony h, Type t, string method, string pre, string post)
        {
            try
            {
                MethodInfo m = AccessTools.Method(t, method);
                if (m == null) { Plugin.Log.LogWarning("Slots: not found " + t.Name + "." + method); return; }
                // A missing or failing patch is logged and skipped, so the other patches still
                // apply.
                h.Patch(m,
                    prefix: pre == null ? null : new HarmonyMethod(typeof(Slots), pre),
                    postfix: post == null ? null : new HarmonyMethod(typeof(Slots), post));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Slots patch failed " + t.Name + "." + method + ": " + e.Message); }
        }

        // skip the arena
        internal static void UiAwakePre(InventoryUI __instance)
        {
            try
            {
                if (__instance == null) return;
                bool arena;
                // If the arena check throws, the bar is left unchanged rather than guessing.
                try { arena = SemiFunc.RunIsArena(); } catch { return; }
                if (arena) return;
                Extend(__instance, Count, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Slots UI: " + e.Message); }
        }

        // clone the spot with index 2 until there are `n` extra spots,
        // named Slot 4..10 (indices 3..9), optionally relaying the bar out
        private static void Extend(InventoryUI ui, int n, bool relayout)
        {
            if (n <= 0) return;
            InventorySpot[] all = ui.GetComponentsInChildren<InventorySpot>(true);
            InventorySpot template = null;
            int have = 0;
            foreach (InventorySpot s in all)
            {
                if (s.inventorySpotIndex == Builtin - 1) template = s;
                if (s.inventorySpotIndex >= Builtin) have++;
            }
            // Needs a spot with index 2 to clone; if none exists nothing is added. If the bar
            // already has n or more extra spots, it is left as is, so calling again is a no-op and
            // never removes slots.
            if (template == null || have >= n) return;
            for (int k = have; k < n; k++)
            {
                int idx = Builtin + k;
                GameObject go = UnityEngine.Object.Instantiate(
                    template.gameObject, template.transform.parent);
                go.name = "Slot " + (idx + 1);
                InventorySpot spot = go.GetComponent<InventorySpot>();
                spot.inventorySpotIndex = idx;
                PhotonView pv = go.GetComponent<PhotonView>();
                // The clone copies the template's PhotonView; removing it keeps the copy out of
                // the template's network identity.
                if (pv != null) UnityEngine.Object.DestroyImmediate(pv);
                LabelKey(spot, k);
            }
            if (relayout)
            {
                // reset the cached layout values and run the layout again
                Type ut = typeof(InventoryUI);
                // Zeroing these cached values before LayoutSetup lets the bar be measured again
                // with the new spots; only the live path needs it, since Awake runs its own layout
                // afterwards.
                AccessTools.Field(ut, "slotCenterX")?.SetValue(ui, 0f);
                AccessTools.Field(ut, "itemWidth")?.SetValue(ui, 0f);
                AccessTools.Method(ut, "LayoutSetup")?.Invoke(ui, null);
            }
            Plugin.Log.LogInfo("[SLOTS] " + (n - have) + " extra slot(s) added" + (relayout ? " (live)" : ""));
        }

        internal static void EnsureLive()
        {
            try
            {
                int n = Count;
                if (n <= 0 || SemiFunc.RunIsArena() || InventoryUI.instance == null) return;
                // Only extends once the level has finished generating; before that, the Awake
                // prefix handles the bar.
                if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
                Extend(InventoryUI.instance, n, true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Slots live: " + e.Message); }
        }

        // point each clone's key glyph at our binding
        private static void LabelKey(InventorySpot spot, int i)
        {
            string name = KeyName(Keys[i].Value);
            foreach (InputGlyphText g in spot.GetComponentsInChildren<InputGlyphText>(true))
            {
                TMP_Text t = g.GetComponent<TMP_Text>();
                // The noItem text is skipped, and only the first other glyph text is relabelled.
                if (t == null || t == spot.noItem) continue;
                g.template = name;
                g.label = t;
                t.text = name;
                return;
            }
        }

        private static string KeyName(KeyCode k)
        {
            string s = k.ToString();
            // E.g. Alpha4 shows as "4", Keypad7 as "N7", and None as "-".
            if (s.StartsWith("Alpha")) return s.Substring(5);
            if (s.StartsWith("Keypad")) return "N" + s.Substring(6);
            return s == "None" ? "-" : s;
        }

        // keep the spots list long enough for indices up to 20
        internal static void AddPre(Inventory __instance, int index)
        {
            try
            {
                // Indices outside 0..20 leave the list untouched and the original method runs as
                // usual.
                if (index < 0 || index > 20) return;
                List<InventorySpot> all = __instance.GetAllSpots();
                while (all.Count <= index) all.Add(null);
            }
            catch { }
        }

        // drive HandleInput per extra slot from our own keys
        internal static void SpotUpdatePost(InventorySpot __instance)
        {
            try
            {
                int i = __instance.inventorySpotIndex - Builtin;
                // Built-in spots give a negative i and are left to the game's own input; the extra
                // ones map 3..9 to key 0..6.
                if (i < 0 || i >= MaxExtra || _handleInput == null || HostMenu.IsOpen) return;
                if (InputCompat.GetKeyDown(Keys[i].Value))
                    _handleInput.Invoke(__instance, null);
            }
            catch { }
        }
    }
}
