/*
 * Installs Harmony patches that make monsters disregard every player that PlayerPowers reports as
 * ignored, and adds a few host-side tweaks: protection for the god set, cart storage, a faster
 * cosmetic machine timer and tracking of destroyed grab objects. Apply runs once with the Harmony
 * instance and finds each target by reflection. Each patch is wrapped on its own, so a target that
 * is missing or has a changed signature only logs a warning. A prefix that returns false skips the
 * game's method, and a postfix rewrites its result. Nearly every handler exits early when
 * PlayerPowers.AnyIgnored() is false and swallows its own exceptions. HideFromBrainPre and
 * HideFromBrainFin share static state to swap GameDirector.PlayerList around guarded monster code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    internal static class FeaturePatches
    {
        /// <summary>
        /// Unscaled time of the last fallback-point log entry, used to write that entry at most
        /// once every 5 seconds.
        /// </summary>
        private static float _leaveLog;
        /// <summary>
        /// Result of PlayerPowers.AnyIgnored() cached for the current frame, because
        /// HideFromBrainPre runs before a very large number of monster methods.
        /// </summary>
        private static bool _hideAny;
        /// <summary>
        /// Reflected GameDirector.PlayerList field, looked up on the first list swap; while it
        /// stays null, no swap is done.
        /// </summary>
        private static FieldInfo _fPlayerList;
        /// <summary>
        /// Number of guarded calls that are currently running while every player is masked as
        /// disabled; only the call that brings it back to zero undoes the mask.
        /// </summary>
        private static int _maskDepth;
        /// <summary>
        /// Set after the everyone-ignored message has been logged, so that message appears only
        /// once.
        /// </summary>
        private static bool _maskLogged;
        /// <summary>
        /// Unscaled time of the last Loom log entry, used to write that entry at most once every 3
        /// seconds.
        /// </summary>
        private static float _shadowLog;

        /// <summary>
        /// Each step is independent: a failed lookup or patch logs a warning and the following
        /// steps still run. The order matters only where a comment says so.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                // AccessTools.Method returns null when the method is not there, so the patch is
                // skipped with a warning instead of throwing.
                MethodInfo m = AccessTools.Method(typeof(CosmeticShopMachine), "Update");
                if (m == null) Plugin.Log.LogWarning("Patch skipped (method not found): CosmeticShopMachine.Update");
                else h.Patch(m, postfix: new HarmonyMethod(typeof(FeaturePatches), "TokenPost"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: CosmeticShopMachine.Update -> " + e.Message); }
            try
            {
                MethodInfo m = AccessTools.Method(typeof(ValueScreen), "UpdateValue");
                if (m == null) Plugin.Log.LogWarning("Patch skipped (method not found): ValueScreen.UpdateValue");
                else h.Patch(m, prefix: new HarmonyMethod(typeof(FeaturePatches), "CartScreenPre"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: ValueScreen.UpdateValue -> " + e.Message); }
            // Both grab object kinds report their destruction through the same prefix, so CatchUp
            // hears about either one.
            PatchOne(h, typeof(PhysGrabObject), "DestroyPhysGrabObject", "GonePre", null);
            PatchOne(h, typeof(StaticGrabObject), "DestroyPhysGrabObject", "GonePre", null);
            PatchOne(h, typeof(SemiFunc), "PlayerGetAllPlayerAvatarWithinRange", null, "HideIgnoredPlayersPost");
            PatchOne(h, typeof(SemiFunc), "PlayerGetAllPlayerAvatarWithinRangeAndVision", null, "HideIgnoredPlayersPost");
            try
            {
                // The return type is checked because NearestPlayerPost writes a PlayerAvatar
                // through ref __result, which only binds when the method returns that type.
                MethodInfo m = AccessTools.Method(typeof(SemiFunc), "PlayerGetNearestPlayerAvatarWithinRange");
                if (m == null) Plugin.Log.LogWarning("Patch skipped (method not found): SemiFunc.PlayerGetNearestPlayerAvatarWithinRange");
                else if (m.ReturnType != typeof(PlayerAvatar)) Plugin.Log.LogWarning("Patch skipped (unexpected return type): SemiFunc.PlayerGetNearestPlayerAvatarWithinRange -> " + m.ReturnType.Name);
                else h.Patch(m, postfix: new HarmonyMethod(typeof(FeaturePatches), "NearestPlayerPost"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: nearest player -> " + e.Message); }
            try
            {
                MethodInfo m = AccessTools.Method(typeof(EnemyOnScreen), "GetOnScreen");
                // OnScreenPost binds its first argument as a PlayerAvatar and __result as a bool,
                // so any other signature is skipped rather than patched.
                if (m == null || m.ReturnType != typeof(bool) || m.GetParameters().Length != 1 || m.GetParameters()[0].ParameterType != typeof(PlayerAvatar))
                    Plugin.Log.LogWarning("Patch skipped (method not as expected): EnemyOnScreen.GetOnScreen");
                else h.Patch(m, postfix: new HarmonyMethod(typeof(FeaturePatches), "OnScreenPost"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: EnemyOnScreen.GetOnScreen -> " + e.Message); }
            try
            {
                MethodInfo m = AccessTools.Method(typeof(EnemyThinMan), "SetTarget");
                // The short-circuit keeps p from being read when m is null.
                ParameterInfo[] p = m == null ? null : m.GetParameters();
                if (m == null || p.Length < 1 || p[0].ParameterType != typeof(PlayerAvatar))
                    Plugin.Log.LogWarning("Patch skipped (method not as expected): EnemyThinMan.SetTarget");
                else h.Patch(m, prefix: new HarmonyMethod(typeof(FeaturePatches), "ThinManTargetPre"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: EnemyThinMan.SetTarget -> " + e.Message); }
            // ----- "Enemies ignore": a monster does not notice, chase or investigate an ignored player
            PatchOne(h, typeof(EnemyVision), "VisionTrigger", "VisionTriggerPre", null);
            // ChaseTargetPre binds the argument by its name playerAvatar, so the game's parameter
            // must carry that name.
            PatchOne(h, typeof(Enemy), "SetChaseTarget", "ChaseTargetPre", null);
            PatchOne(h, typeof(EnemyDirector), "SetInvestigate", "InvestigatePre", null);
            // Before the guard below, which hides the ignored players this prefix looks for.
            PatchOne(h, typeof(EnemyBirthdayBoy), "CheckForPoppedBalloons", "BirthdayPoppedPre", null);
            try  // every monster's own script - one guard covers all of them
            {
                // Counts the guarded methods. Once more than 4500 are patched, every further
                // method is skipped.
                int n = 0;
                foreach (Type t in typeof(Enemy).Assembly.GetTypes())
                {
                    // Only MonoBehaviour types whose name starts with "Enemy" qualify, and the
                    // types that EnemyForget.IsPlumbing names are left out.
                    if (!t.Name.StartsWith("Enemy", StringComparison.Ordinal) || !typeof(MonoBehaviour).IsAssignableFrom(t) || EnemyForget.IsPlumbing(t.Name)) continue;
                    // DeclaredOnly means each method is patched once, on the type that declares
                    // it, and not again through every subclass.
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // IsSpecialName drops property accessors and operators. Generic methods
                        // are skipped because they have no single concrete body to patch.
                        if (mi == null || mi.IsAbstract || mi.IsSpecialName || mi.IsGenericMethod || n > 4500) continue;
                        string nm = mi.Name;
                        // the AI thinks in Update/FixedUpdate; any other method of an Enemy*-script is guarded too,
                        // except the housekeeping that has nothing to do with a player; coroutines are left out.
                        if (t.Name == "EnemyDirector" || t.Name == "EnemyParent") { if (nm != "Update" && nm != "FixedUpdate") continue; }
                        // Lifecycle, serialization and gizmo methods are left out. So is any
                        // method returning IEnumerator, because a coroutine's body runs later in
                        // its enumerator and not in the call that creates it.
                        if (nm == "Awake" || nm == "Start" || nm == "OnEnable" || nm == "OnDisable" || nm == "OnDestroy" || nm == "OnPhotonSerializeView"
                            || nm == "OnDrawGizmos" || nm == "OnDrawGizmosSelected" || typeof(IEnumerator).IsAssignableFrom(mi.ReturnType)) continue;
                        // A method that Harmony refuses to patch is skipped silently and is not
                        // counted.
                        try { h.Patch(mi, prefix: new HarmonyMethod(typeof(FeaturePatches), "HideFromBrainPre"), finalizer: new HarmonyMethod(typeof(FeaturePatches), "HideFromBrainFin")); n++; }
                        catch { }
                    }
                }
                Plugin.Log.LogInfo("Monster scripts covered by 'Enemies ignore': " + n);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: monster scripts -> " + e.Message); }
            // ----- and when a monster hits a player anyway, an ignored player is not the one hurt
            PatchOne(h, typeof(HurtCollider), "PlayerHurt", "HurtPre", null);
            PatchOne(h, typeof(PlayerHealth), "Hurt", "HealthHurtPre", null);
            try  // the monster's own "touched the player" reactions: skip the reaction against an ignored player
            {
                // Counts the reaction methods patched with ReactionPre.
                int r = 0;
                foreach (Type t in typeof(Enemy).Assembly.GetTypes())
                {
                    if (!t.Name.StartsWith("Enemy", StringComparison.Ordinal) || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                    // ReactionPre works out the player from the name of the method it runs for, so
                    // these four names must match its own branches.
                    foreach (string nm in new string[] { "OnTouchPlayer", "OnTouchPlayerGrabbedObject", "OnGrabbed", "OnObjectHurt" })
                    {
                        // Type.EmptyTypes limits the match to the parameterless overload of each
                        // name.
                        MethodInfo mi = t.GetMethod(nm, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (mi == null || mi.IsAbstract) continue;
                        try { h.Patch(mi, prefix: new HarmonyMethod(typeof(FeaturePatches), "ReactionPre")); r++; }
                        catch { }
                    }
                }
                Plugin.Log.LogInfo("Monster touch reactions covered by 'Enemies ignore': " + r);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: monster reactions -> " + e.Message); }
            // ----- "Enemies ignore": where a monster looks for a point to walk off to and finds none
            // because every player is ignored, it gets a far-away point instead of standing still
            PatchOne(h, typeof(SemiFunc), "LevelPointGetFurthestFromPlayer", null, "LeavePointFallbackPost");
            PatchOne(h, typeof(SemiFunc), "LevelPointGetPlayerDistance", null, "LeavePointFallbackPost");
            // ----- a Duck hurt while targeting an ignored player does not react to it
            PatchOne(h, typeof(EnemyDuck), "OnHurt", "DuckHurtPre", null);
            // ----- monsters whose target is ignored drop it
            PatchOne(h, typeof(EnemyElsa), "Update", null, "ElsaGuardPost");
            // The base Enemy.Update postfix handles every monster through the shared Enemy
            // component; Elsa and the Loom get their own guards as well.
            PatchOne(h, typeof(Enemy), "Update", null, "EnemyGuardPost");
            PatchOne(h, typeof(EnemyHealth), "Hurt", null, "IgnoredHitStunPost");     // when an ignored player hits a stunnable monster
            PatchOne(h, typeof(EnemyHunter), "InvestigateTransformGet", null, "HunterLookPost");  // the Hunter does not investigate an ignored player
            PatchOne(h, typeof(EnemyTriggerAttack), "OnTriggerStay", "TriggerAttackPre", null);  // trigger attacks skip an ignored player inside the reach
            // ----- the player-distance coroutine runs with the ignored players hidden too
            try
            {
                MethodInfo logic = AccessTools.Method(typeof(EnemyPlayerDistance), "Logic");
                // The coroutine's body runs in its enumerator's MoveNext, so that is patched and
                // each step of the coroutine runs with the ignored players hidden.
                MethodInfo move = logic == null ? null : AccessTools.EnumeratorMoveNext(logic);
                if (move == null) Plugin.Log.LogWarning("Patch skipped (method not found): EnemyPlayerDistance.Logic");
                else h.Patch(move, prefix: new HarmonyMethod(typeof(FeaturePatches), "HideFromBrainPre"),
                                   finalizer: new HarmonyMethod(typeof(FeaturePatches), "HideFromBrainFin"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: EnemyPlayerDistance.Logic -> " + e.Message); }
            PatchOne(h, typeof(EnemyTricycle), "IsPlayerBlockingNavmeshPath", null, "TricycleBlockPost");   // ignored players do not block the tricycle
            // ----- snatcher hits, gas and annoyance are skipped for an ignored player
            PatchOne(h, typeof(EnemySnatcher), "BackKickHitApply", "SkipIgnoredPre", null);
            PatchOne(h, typeof(EnemySnatcher), "FrontPunchHitApply", "SkipIgnoredPre", null);
            PatchOne(h, typeof(EnemySnatcher), "DeathZapPlayerApply", "SkipIgnoredPre", null);
            PatchOne(h, typeof(EnemyHeartHugger), "PlayerInGas", "SkipIgnoredPre", null);    // an ignored player is not gassed
            PatchOne(h, typeof(EnemyShadow), "GetAnnoyed", "SkipIgnoredPre", null);          // ignored players never annoy the Loom
            PatchOne(h, typeof(EnemyShadow), "Update", null, "ShadowGuardPost");             // ...and a Loom after an ignored target leaves
            PatchOne(h, typeof(PlayerHealth), "HurtOther", "GodHurtOtherPre", null);
            // BombHeadForgetPre runs before every Update of the bomb thrower's head.
            PatchOne(h, typeof(EnemyBombThrowerHead), "Update", "BombHeadForgetPre", null);
        }

        // ----- Birthday Boy: the popped-balloons check (EnemyForget.BirthdayPopped)
        internal static void BirthdayPoppedPre(EnemyBirthdayBoy __instance) { EnemyForget.BirthdayPopped(__instance); }

        // ----- the Bomb thrower's head (EnemyForget.BombHead)
        internal static void BombHeadForgetPre(EnemyBombThrowerHead __instance) { EnemyForget.BombHead(__instance); }

        // ----- Powers.God: on the host, a remote player in the god set is not hurt by another player
        internal static bool GodHurtOtherPre(PlayerHealth __instance)
        {
            try
            {
                // With an empty god set, or on a client, the hurt goes ahead unchanged.
                if (__instance == null || Actions.GodSet.Count == 0 || !Game.IsHost()) return true;
                PlayerAvatar p = Game.Get<PlayerAvatar>(__instance, "playerAvatar");
                // The local player is never shielded here; only remote players in the god set are
                // protected. Returning false skips HurtOther entirely.
                if (p != null && !Game.IsLocal(p) && Actions.InSet(Actions.GodSet, p)) return false;
            }
            catch { }
            // Any exception or a player outside the set lets the original run.
            return true;
        }

        // ----- "Enemies ignore": an ignored player does not block the Tricycle's path
        internal static void TricycleBlockPost(EnemyTricycle __instance, ref bool __result)
        {
            try
            {
                // Acts only when the game has just reported the path as blocked.
                if (!__result || __instance == null || !PlayerPowers.AnyIgnored()) return;
                PlayerAvatar blocker = Game.Get<PlayerAvatar>(__instance, "isBlockedByPlayerAvatar");
                if (blocker == null || !PlayerPowers.Ignored(blocker)) return;
                // Both blocked fields are cleared so that the tricycle's own state agrees with the
                // false result returned below.
                Game.Set(__instance, "isBlockedByPlayer", false);
                Game.Set(__instance, "isBlockedByPlayerAvatar", null);
                __result = false;
            }
            catch { }
        }

        // (snatcher hits, gas, annoyance against an ignored player are skipped)
        internal static bool SkipIgnoredPre(PlayerAvatar __0)
        {
            // __0 binds the first argument, so every method patched with this prefix must take the
            // player as its first parameter.
            try { if (PlayerPowers.AnyIgnored() && PlayerPowers.Ignored(__0)) return false; }
            catch { }
            return true;
        }

        // destroyed grab objects are noted for the catch-up
        internal static void GonePre(object __instance) { CatchUp.NoteGone(__instance); }

        /// <summary>
        /// Resolves the method by name and attaches the named prefix and postfix from this class. A
        /// null name leaves that side out, so one helper covers prefix-only, postfix-only or both.
        /// </summary>
        private static void PatchOne(Harmony h, Type t, string method, string pre, string post)
        {
            try
            {
                MethodInfo m = AccessTools.Method(t, method);
                if (m == null) { Plugin.Log.LogWarning("Patch skipped (method not found): " + t.Name + "." + method); return; }
                h.Patch(m, prefix: pre == null ? null : new HarmonyMethod(typeof(FeaturePatches), pre),
                           postfix: post == null ? null : new HarmonyMethod(typeof(FeaturePatches), post));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: " + t.Name + "." + method + " -> " + e.Message); }
        }

        // ----- enemies: ignored players are left out of the players-within-range lists
        internal static void HideIgnoredPlayersPost(ref List<PlayerAvatar> __result)
        {
            try
            {
                // A null or empty list, or nobody ignored, leaves the result alone.
                if (__result == null || __result.Count == 0 || !PlayerPowers.AnyIgnored()) return;
                // The list the game returned is filtered in place, so the caller receives the same
                // list object without the ignored players.
                __result.RemoveAll(p => PlayerPowers.Ignored(p));
            }
            catch { }
        }

        // ...and when the monster asks for the single closest one
        internal static void NearestPlayerPost(object[] __args, ref PlayerAvatar __result)
        {
            try
            {
                // Acts only when the game picked an ignored player; otherwise the game's choice
                // stands.
                if (__result == null || !PlayerPowers.AnyIgnored() || !PlayerPowers.Ignored(__result)) return;
                // The search origin is the first Vector3 argument and the range is the first float
                // argument. Without a float argument, the range stays float.MaxValue.
                Vector3? origin = null; float range = float.MaxValue; bool haveRange = false;
                if (__args != null) foreach (object a in __args)
                {
                    if (!origin.HasValue && a is Vector3) origin = (Vector3)a;
                    else if (!haveRange && a is float) { range = (float)a; haveRange = true; }
                }
                PlayerAvatar best = null;
                // Starting at range squared keeps the search inside the original range. For
                // example, a range of 10 gives 100: a player 6 m away (36) wins, and one 8 m away
                // (64) then loses. float.MaxValue squared becomes infinity, so every distance
                // qualifies.
                float bestSqr = range * range;
                if (origin.HasValue) foreach (PlayerAvatar p in Game.Players())
                {
                    if (p == null || PlayerPowers.Ignored(p)) continue;
                    float sq = (p.transform.position - origin.Value).sqrMagnitude;
                    // Because of <=, a later player at exactly the same distance replaces the
                    // earlier one.
                    if (sq <= bestSqr) { bestSqr = sq; best = p; }
                }
                // With no origin argument or no candidate in range, the result becomes null, so
                // the monster sees nobody.
                __result = best;
            }
            catch { }
        }

        // a monster never counts as on an ignored player's screen
        internal static void OnScreenPost(PlayerAvatar __0, ref bool __result)
        {
            // A true result is only ever turned into false, never the other way around.
            try { if (__result && PlayerPowers.AnyIgnored() && PlayerPowers.Ignored(__0)) __result = false; }
            catch { }
        }

        // ----- Thin Man: ignored players are never claimed as his target
        internal static bool ThinManTargetPre(PlayerAvatar __0)
        {
            // Returning false skips SetTarget, so an ignored player is never set as the target and
            // the current target stays.
            try { if (PlayerPowers.AnyIgnored() && PlayerPowers.Ignored(__0)) return false; }
            catch { }
            return true;
        }

        // vision never triggers on an ignored player
        internal static bool VisionTriggerPre(PlayerAvatar player)
        {
            // Harmony binds player by parameter name, so the game's VisionTrigger must name its
            // parameter exactly that.
            try { if (PlayerPowers.AnyIgnored() && PlayerPowers.Ignored(player)) return false; }
            catch { }
            return true;
        }

        // no monster takes an ignored player as its chase target
        internal static bool ChaseTargetPre(PlayerAvatar playerAvatar)
        {
            try { if (PlayerPowers.AnyIgnored() && PlayerPowers.Ignored(playerAvatar)) return false; }
            catch { }
            return true;
        }

        // a trigger attack does not grab an ignored player inside its reach
        internal static bool TriggerAttackPre(Collider other)
        {
            try
            {
                if (other == null || !PlayerPowers.AnyIgnored()) return true;
                PlayerTrigger trigger = other.GetComponent<PlayerTrigger>();
                if (trigger != null && trigger.PlayerAvatar != null && PlayerPowers.Ignored(trigger.PlayerAvatar)) return false;
            }
            catch { }
            return true;
        }

        // a small investigate call close to an ignored player is dropped
        internal static bool InvestigatePre(Vector3 position, float radius)
        {
            try
            {
                // Investigations with a radius above 60 always go through; only smaller ones are
                // checked.
                if (radius > 60f || !PlayerPowers.AnyIgnored()) return true;
                foreach (PlayerAvatar p in Game.Players())
                {
                    if (p == null || !PlayerPowers.Ignored(p)) continue;
                    // 9 is 3 m squared, so a point within 3 m of any ignored player cancels the
                    // investigation.
                    if ((p.transform.position - position).sqrMagnitude < 9f) return false;
                }
            }
            catch { }
            return true;
        }

        // no leave point found: pick a random path point (not in the truck) far enough away
        internal static void LeavePointFallbackPost(ref LevelPoint __result, Vector3 __0, float __1)
        {
            try
            {
                // Runs only when the game found no point itself, so an existing choice is never
                // replaced.
                if (__result != null || !PlayerPowers.AnyIgnored()) return;
                LevelGenerator gen = LevelGenerator.Instance;
                if (gen == null || gen.LevelPathPoints == null) return;
                // The minimum distance is 15 m or the requested distance, whichever is larger; for
                // example, a request of 20 gives 20 m and a request of 8 gives 15 m.
                float minDist = Mathf.Max(15f, __1);
                List<LevelPoint> candidates = new List<LevelPoint>();
                foreach (LevelPoint lp in gen.LevelPathPoints)
                {
                    if (lp == null) continue;
                    // Points in rooms marked as the truck are never picked.
                    if (lp.Room != null && lp.Room.Truck) continue;
                    if (Vector3.Distance(lp.transform.position, __0) >= minDist) candidates.Add(lp);
                }
                // With no point far enough away, the result stays null and the game's own handling
                // applies.
                if (candidates.Count == 0) return;
                // The integer overload of Random.Range excludes its upper bound, so the index
                // always stays within the list.
                __result = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                if (Time.unscaledTime - _leaveLog > 5f)
                {
                    _leaveLog = Time.unscaledTime;
                    Plugin.Log.LogInfo("[ENEMY] a monster had no place to walk off to (everybody is ignored): it got a far-away point instead of standing still");
                }
            }
            catch { }
        }

        // ----- while a monster script runs, GameDirector.PlayerList holds only the players that are not ignored;
        //       if every player is ignored, they are marked disabled for that time instead
        private static int _hideFrame = -1;
        /// <summary>
        /// Non-null, non-ignored players, rebuilt once per frame. While guarded code runs, this
        /// list is installed as GameDirector.PlayerList.
        /// </summary>
        private static readonly List<PlayerAvatar> _hideCopy = new List<PlayerAvatar>();
        /// <summary>
        /// The frame in which _hideCopy was last rebuilt. A change in who is ignored shows only
        /// from the next frame on.
        /// </summary>
        private static int _hideCopyFrame = -1;
        /// <summary>
        /// Only the players that this code switched to disabled, so that the unmask re-enables them
        /// and nobody else.
        /// </summary>
        private static readonly List<PlayerAvatar> _masked = new List<PlayerAvatar>();
        /// <summary>
        /// A marker that is never filled. When it comes back through __state, the finalizer knows
        /// it has to undo a mask rather than restore a list.
        /// </summary>
        private static readonly List<PlayerAvatar> _maskMark = new List<PlayerAvatar>();

        /// <summary>
        /// Harmony passes __state to HideFromBrainFin. Null means there is nothing to undo,
        /// _maskMark means undo the disabled mask, and any other list is the original PlayerList to
        /// put back.
        /// </summary>
        internal static void HideFromBrainPre(ref List<PlayerAvatar> __state)
        {
            __state = null;
            try
            {
                // Checks who is ignored once per frame instead of once per guarded call.
                if (_hideFrame != Time.frameCount)
                {
                    _hideFrame = Time.frameCount;
                    _hideAny = PlayerPowers.AnyIgnored();
                }
                if (!_hideAny) return;
                GameDirector director = GameDirector.instance;
                if (director == null || director.PlayerList == null) return;
                List<PlayerAvatar> all = director.PlayerList;
                // The list is already swapped because this is a call nested inside another guarded
                // call. __state stays null, so only the outer finalizer restores the list.
                if (ReferenceEquals(all, _hideCopy)) return;
                if (_hideCopyFrame != Time.frameCount)
                {
                    _hideCopyFrame = Time.frameCount;
                    _hideCopy.Clear();
                    for (int i = 0; i < all.Count; i++)
                        if (all[i] != null && !PlayerPowers.Ignored(all[i])) _hideCopy.Add(all[i]);
                }
                // Equal counts mean nothing was filtered out, so the game's list is left in place.
                if (_hideCopy.Count == all.Count) return;
                // An empty copy means no usable player remains; instead of installing an empty
                // list, every player is marked disabled for the duration of the call.
                if (_hideCopy.Count == 0)
                {
                    // Only the outermost masked call marks the players; nested calls only raise
                    // the depth.
                    if (_maskDepth == 0)
                    {
                        for (int i = 0; i < all.Count; i++)
                        {
                            PlayerAvatar p = all[i];
                            // Players that were already disabled are neither marked nor recorded,
                            // so unmasking will not re-enable them.
                            if (p != null && !p.isDisabled) { p.isDisabled = true; _masked.Add(p); }
                        }
                        if (_masked.Count > 0 && !_maskLogged)
                        {
                            _maskLogged = true;
                            Plugin.Log.LogInfo("[ENEMY] everybody in the lobby is ignored (" + all.Count + " player(s)): while a monster script runs, the ignored players look like dead players to it");
                        }
                    }
                    // If everyone was already disabled, nothing needs undoing, so no state is
                    // returned.
                    if (_masked.Count == 0) return;
                    _maskDepth++;
                    __state = _maskMark;
                    return;
                }
                if (_fPlayerList == null) _fPlayerList = AccessTools.Field(typeof(GameDirector), "PlayerList");
                if (_fPlayerList == null) return;
                // The filtered list is put in place through reflection on the GameDirector
                // instance.
                _fPlayerList.SetValue(director, _hideCopy);
                __state = all;
            }
            catch { }
        }

        /// <summary>
        /// As a finalizer this runs after the patched method even when that method throws, so the
        /// list or the mask is always put back.
        /// </summary>
        internal static void HideFromBrainFin(List<PlayerAvatar> __state)
        {
            if (__state == null) return;
            if (ReferenceEquals(__state, _maskMark))
            {
                try
                {
                    // Only the call that brings the depth to zero undoes the mask. For example, an
                    // outer call raises it to 1 and a nested call to 2; the nested finalizer
                    // lowers it to 1 and returns, and the outer one lowers it to 0 and re-enables
                    // the players.
                    if (--_maskDepth > 0) return;
                    // Clamps the depth at zero in case it dropped below zero.
                    _maskDepth = 0;
                    for (int i = 0; i < _masked.Count; i++)
                        if (_masked[i] != null) _masked[i].isDisabled = false;
                    _masked.Clear();
                }
                catch
                {
                    // On failure the state is reset, so the next masked call starts from an empty
                    // record.
                    _maskDepth = 0;
                    _masked.Clear();
                }
                return;
            }
            // Puts back the original list that the prefix saved.
            try { if (_fPlayerList != null) _fPlayerList.SetValue(GameDirector.instance, __state); }
            catch { }
        }

        // a monster's HurtCollider does not hurt an ignored player
        internal static bool HurtPre(HurtCollider __instance, PlayerAvatar _player)
        {
            try
            {
                if (_player == null || __instance == null || !PlayerPowers.AnyIgnored() || !PlayerPowers.Ignored(_player)) return true;
                // The hurt is blocked only when the collider belongs to a monster, through
                // enemyHost or an Enemy or EnemyParent above it. Other hurt sources still hurt an
                // ignored player.
                if (__instance.enemyHost != null || (__instance.GetComponentInParent<Enemy>() != null) || (__instance.GetComponentInParent<EnemyParent>() != null)) return false;
            }
            catch { }
            return true;
        }

        // an ignored player's health takes no damage
        internal static bool HealthHurtPre(PlayerHealth __instance, int __2)
        {
            try
            {
                // __2 is the third argument. A negative value always lets the call through, and so
                // does an empty ignored set.
                if (__2 < 0 || !PlayerPowers.AnyIgnored()) return true;
                PlayerAvatar owner = Game.Get<PlayerAvatar>(__instance, "playerAvatar");
                if (owner != null && PlayerPowers.Ignored(owner)) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Finds the player that a monster's touch, grab or hurt reaction concerns. It reads a
        /// field of the enemy's Rigidbody, or of its Health for OnObjectHurt, chosen by the name of
        /// the patched method, and skips the reaction when that player is ignored.
        /// </summary>
        internal static bool ReactionPre(MonoBehaviour __instance, MethodBase __originalMethod)
        {
            try
            {
                if (__instance == null || !PlayerPowers.AnyIgnored()) return true;
                // Uses the script's own enemy field if it has one, and otherwise the Enemy
                // component on a parent object.
                Enemy enemy = Game.Get<Enemy>(__instance, "enemy") ?? __instance.GetComponentInParent<Enemy>();
                if (enemy == null) return true;
                object rb = Game.Get<object>(enemy, "Rigidbody");
                PlayerAvatar who = null;
                string name = __originalMethod.Name;
                if (name == "OnTouchPlayer") who = Game.Get<PlayerAvatar>(rb, "onTouchPlayerAvatar");
                else if (name == "OnTouchPlayerGrabbedObject") who = Game.Get<PlayerAvatar>(rb, "onTouchPlayerGrabbedObjectAvatar");
                else if (name == "OnGrabbed") who = Game.Get<PlayerAvatar>(rb, "onGrabbedPlayerAvatar");
                else if (name == "OnObjectHurt") who = Game.Get<PlayerAvatar>(Game.Get<object>(enemy, "Health"), "onObjectHurtPlayer");
                if (who != null && PlayerPowers.Ignored(who))
                {
                    // Being grabbed is handled per monster: Elsa keeps her normal reaction and a
                    // Duck is petted; every other monster skips it.
                    if (name == "OnGrabbed")
                    {
                        if (__instance is EnemyElsa) return true;
                        if (__instance is EnemyDuck) { DuckPet((EnemyDuck)__instance, enemy); return false; }   // pet, not bitten
                    }
                    return false;
                }
            }
            catch { }
            return true;
        }

        // a duck grabbed by an ignored player is petted: it is released and shows hearts (at most every 1.5 s)
        private static readonly Dictionary<int, float> _duckPetAt = new Dictionary<int, float>();
        /// <summary>
        /// Petting is throttled per duck by instance ID to once every 1.5 seconds. Only the master
        /// client or a singleplayer game releases the grab, while the hearts appear wherever this
        /// runs.
        /// </summary>
        private static void DuckPet(EnemyDuck duck, Enemy enemy)
        {
            try
            {
                int k = duck.GetInstanceID();
                float now = Time.unscaledTime;
                if (_duckPetAt.TryGetValue(k, out float at) && now - at < 1.5f) return;
                _duckPetAt[k] = now;
                if (SemiFunc.IsMasterClientOrSingleplayer() && enemy != null && enemy.Rigidbody != null) enemy.Rigidbody.GrabRelease(false, 1f);
                // The hearts appear 0.9 m above the duck's position.
                Hearts.Burst(duck.transform.position + Vector3.up * 0.9f);
            }
            catch { }
        }

        // a generic brain: a chaser whose target is ignored gets its chase timer cut to nothing, so it drops the target
        internal static void EnemyGuardPost(Enemy __instance)
        {
            try
            {
                // Runs only on the master client or in singleplayer.
                if (__instance == null || !PlayerPowers.AnyIgnored() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Each enemy is checked on one frame in six, offset by its instance ID so the
                // checks spread across frames. For example, an ID of 7 is checked on frames 5, 11,
                // 17 and so on.
                if ((Time.frameCount + __instance.GetInstanceID()) % 6 != 0) return;
                PlayerAvatar target = __instance.TargetPlayerAvatar;
                if (target == null || !PlayerPowers.Ignored(target)) return;
                __instance.ChaseTimer = 0f;
                // DisableChaseTimer is raised to at least 1.5 and never lowered.
                if (__instance.DisableChaseTimer < 1.5f) __instance.DisableChaseTimer = 1.5f;
            }
            catch { }
        }

        // The Loom: with an ignored target, or annoyed while only ignored players are around, it stops and leaves
        internal static void ShadowGuardPost(EnemyShadow __instance)
        {
            try
            {
                if (__instance == null || !PlayerPowers.AnyIgnored() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                if ((Time.frameCount + __instance.GetInstanceID()) % 6 != 0) return;
                // The state is read through reflection and converted to its integer value.
                int state = Convert.ToInt32(Game.Get<object>(__instance, "currentState"));
                // Only the states with the values 1, 3, 5, 6 and 7 are handled; every other state
                // leaves the Loom alone.
                if (state != 1 && state != 3 && state != 5 && state != 6 && state != 7) return;
                PlayerAvatar t1 = Game.Get<PlayerAvatar>(__instance, "playerTarget");
                PlayerAvatar t2 = Game.Get<PlayerAvatar>(__instance, "actualPlayerTarget");
                // Without an ignored target, the Loom is sent away only in state 1, and only when
                // every player is ignored.
                if (!((t1 != null && PlayerPowers.Ignored(t1)) || (t2 != null && PlayerPowers.Ignored(t2))))
                {
                    if (state != 1) return;
                    bool any = false;
                    foreach (PlayerAvatar p in Game.Players()) if (p != null && !PlayerPowers.Ignored(p)) { any = true; break; }
                    if (any) return;
                }
                // Annoyance and the target are cleared first, so the state change below starts
                // from a clean state.
                Game.Set(__instance, "annoyed", false);
                Game.Set(__instance, "actualPlayerTarget", null);
                MethodInfo upd = AccessTools.Method(typeof(EnemyShadow), "UpdateState");
                if (upd == null) return;
                // The value 8 is converted to the parameter's own enum type, because Invoke needs
                // that exact type and not an int.
                upd.Invoke(__instance, new object[] { Enum.ToObject(upd.GetParameters()[0].ParameterType, 8) });   // leave
                if (Time.unscaledTime - _shadowLog > 3f)
                {
                    _shadowLog = Time.unscaledTime;
                    Plugin.Log.LogInfo("[ENEMY] the Loom dropped an ignored player (was state " + state + ") and leaves");
                }
            }
            catch { }
        }

        // a monster hit by an ignored player is stunned
        internal static void IgnoredHitStunPost(EnemyHealth __instance)
        {
            try
            {
                if (__instance == null || !PlayerPowers.AnyIgnored() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                // The hitter is the player recorded as having hurt the monster with an object.
                PlayerAvatar hitter = Game.Get<PlayerAvatar>(__instance, "onObjectHurtPlayer");
                if (hitter == null || !PlayerPowers.Ignored(hitter)) return;
                Enemy enemy = Game.Get<Enemy>(__instance, "enemy");
                // Only monsters that have a stun state are affected.
                if (enemy == null || !enemy.HasStateStunned || enemy.StateStunned == null) return;
                enemy.StateStunned.Set(5f);
                int k = __instance.GetInstanceID();
                float now = Time.unscaledTime;
                // Logs at most once every 4 seconds per EnemyHealth instance.
                if (!_vulnAt.TryGetValue(k, out float at) || now - at > 4f)
                {
                    _vulnAt[k] = now;
                    Plugin.Log.LogInfo("[ENEMY] " + enemy.name + " is vulnerable (hit by " + Game.NameOf(hitter) + ", who is ignored by the monsters)");
                }
            }
            catch { }
        }
        /// <summary>
        /// Time of the last vulnerability log entry, keyed by the instance ID of each EnemyHealth.
        /// </summary>
        private static readonly Dictionary<int, float> _vulnAt = new Dictionary<int, float>();

        /// <summary>
        /// Staggered one frame in six, like EnemyGuardPost. When Elsa's target is ignored and she
        /// is in one of the listed states, the anger timer is cleared and she is moved into a
        /// different state through UpdateState.
        /// </summary>
        internal static void ElsaGuardPost(EnemyElsa __instance)
        {
            try
            {
                if (__instance == null || !PlayerPowers.AnyIgnored() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                if ((Time.frameCount + __instance.GetInstanceID()) % 6 != 0) return;
                PlayerAvatar target = Game.Get<PlayerAvatar>(__instance, "playerTarget");
                if (target == null || !PlayerPowers.Ignored(target)) return;
                int state = Convert.ToInt32(Game.Get<object>(__instance, "currentState"));
                // State values from 18 to 23 count as chasing; values from 5 to 8, plus 14, count
                // as winding up.
                bool chasing = state >= 18 && state <= 23;
                bool winding = (state >= 5 && state <= 8) || state == 14;
                if (!chasing && !winding) return;
                Game.Set(__instance, "angryTimer", 0f);
                MethodInfo upd = AccessTools.Method(typeof(EnemyElsa), "UpdateState");
                if (upd == null) return;
                // A chasing Elsa is moved to state value 25 and a winding one to state value 1.
                int calm = chasing ? 25 : 1;
                upd.Invoke(__instance, new object[] { Enum.ToObject(upd.GetParameters()[0].ParameterType, calm) });
                Plugin.Log.LogInfo("[ENEMY] Elsa dropped an ignored player (was state " + state + ")");
            }
            catch { }
        }

        /// <summary>
        /// Skips the whole OnHurt reaction while the duck's current target is an ignored player.
        /// </summary>
        internal static bool DuckHurtPre(EnemyDuck __instance)
        {
            try
            {
                if (__instance == null || !PlayerPowers.AnyIgnored()) return true;
                PlayerAvatar target = Game.Get<PlayerAvatar>(__instance, "playerTarget");
                if (target != null && PlayerPowers.Ignored(target)) return false;
            }
            catch { }
            return true;
        }

        // Hunter: an investigate point on or near an ignored player is cleared
        internal static void HunterLookPost(EnemyHunter __instance)
        {
            try
            {
                if (__instance == null || !PlayerPowers.AnyIgnored()) return;
                // The point counts as belonging to an ignored player if it sits under that
                // player's object, or if it lies within 2 m of an ignored player (4 is 2 m
                // squared).
                Transform t = Game.Get<Transform>(__instance, "investigatePointTransform");
                if (t == null) return;
                bool ignored = false;
                PlayerAvatar owner = t.GetComponentInParent<PlayerAvatar>();
                if (owner != null) ignored = PlayerPowers.Ignored(owner);
                else foreach (PlayerAvatar p in Game.Players()) if (p != null && PlayerPowers.Ignored(p) && (p.transform.position - t.position).sqrMagnitude < 4f) { ignored = true; break; }
                if (!ignored) return;
                // Both fields are cleared together, so the Hunter has no point left to
                // investigate.
                Game.Set(__instance, "investigatePointHasTransform", false);
                Game.Set(__instance, "investigatePointTransform", null);
            }
            catch { }
        }

        // ----- cart storage: the cart's value screen adds the value banked for that cart
        internal static void CartScreenPre(ValueScreen __instance, ref int __0)
        {
            try
            {
                // Runs only on the host, and only while the CartStorage rule is on.
                if (!Rules.CartStorage.Value || __instance == null || !Game.IsHost()) return;
                PhysGrabCart cart = __instance.GetComponentInParent<PhysGrabCart>();
                if (cart == null) return;
                float banked = Round.BankedFor(cart);
                // Amounts below 1 are not added. For example, 2.6 banked with an incoming value of
                // 1000 shows 1003.
                if (banked >= 1f) __0 = __0 + Mathf.RoundToInt(banked);
            }
            catch { }
        }

        // ----- the cosmetic shop machine's state timer runs faster by the configured factor
        internal static void TokenPost(CosmeticShopMachine __instance)
        {
            try
            {
                float m = Cfg.TokenSpeed.Value;
                // A factor of 1.01 or less leaves the timer alone.
                if (m <= 1.01f || __instance == null || !Game.IsHost()) return;
                float t = Game.Get<float>(__instance, "stateTimer");
                // An expired timer is not pushed further down.
                if (t <= 0f) return;
                // After each Update this takes off an extra deltaTime times (m − 1). With m = 3
                // and a deltaTime of 0.02, that removes 0.04 more per frame.
                Game.Set(__instance, "stateTimer", t - Time.deltaTime * (m - 1f));
            }
            catch { }
        }
    }
}
