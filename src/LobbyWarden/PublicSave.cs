/*
 * Bind registers the settings and Apply attaches prefix hooks to seven game methods. A hook whose
 * target is missing is logged and skipped, so the other hooks still work. When enabled, CreatePre
 * opens the save screen in place of Create Server and stores it in _page. NewGamePre, LoadGamePre
 * and GoBackPre take over only that stored screen; both pick paths end in Create, which asks for a
 * name and then starts a public server. PopupPre wraps that name box so it is prefilled and
 * remembered. Sync runs before each save write and adds or removes Public and Matchmaking in the
 * game's saved lobby list, while DeletePre skips the team-wipe deletion for those lobbies.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;

namespace LobbyWarden
{
    /* ============================================================
       Public lobbies that have a save.

       The game only saves runs in the lobby types its saved list holds,
       and deletes the save when the whole team dies. With the options on,
       public (and optionally matchmaking) lobbies are saved, the save is
       kept when the team is lost, and the host chooses the save, or starts
       a new game, when the server is created.
       ============================================================ */
    internal static class PublicSave
    {
        /// <summary>
        /// These stay null until Bind has run, and most hooks check for null before reading Value.
        /// </summary>
        internal static ConfigEntry<bool> ChooseSave, Matchmaking, Protect, RememberName;
        /// <summary>
        /// Remember stores this trimmed, and ForgetName sets it back to empty.
        /// </summary>
        internal static ConfigEntry<string> LastName;

        // the save screen the mod opened for Create Server
        private static MenuPageSaves _page;

        /// <summary>
        /// All five entries go in the Saves section; the key names are what appear in the config
        /// file.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            ChooseSave = c.Bind("Saves", "ChooseSaveOnCreate", true,
                "Needs 'Save runs in public lobbies'. Create Server on the server list first shows the save screen: pick a save or start a new game, then give the server a name.");
            Matchmaking = c.Bind("Saves", "SaveInMatchmakingLobbies", false,
                "Also save runs in random-matchmaking lobbies.");
            Protect = c.Bind("Saves", "KeepSaveWhenTeamDies", true,
                "In a lobby that is saved, the save file is not deleted when the whole team dies.");
            RememberName = c.Bind("Saves", "RememberServerName", true,
                "The server-name box on Create Server starts with the name you used last time.");
            LastName = c.Bind("Saves", "LastServerName", "",
                "The server name used last time (filled in by the mod).");
        }

        // the mod changes the game's list of saved lobby types in memory and never
        // writes the save file itself.
        private static bool Wanted { get { return Cfg.SaveInPublicLobbies != null && Cfg.SaveInPublicLobbies.Value; } }

        /// <summary>
        /// Each hook is a prefix. A prefix that returns false stops the game's own method, which is
        /// how creation, the save-screen buttons and the delete check are replaced.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            Pre(h, typeof(MenuPageServerList), "ButtonCreateNew", "CreatePre");
            Pre(h, typeof(MenuPageSaves), "OnNewGame", "NewGamePre");
            Pre(h, typeof(MenuPageSaves), "OnLoadGame", "LoadGamePre");
            Pre(h, typeof(MenuPageSaves), "OnGoBack", "GoBackPre");
            Pre(h, typeof(StatsManager), "SaveFileSave", "SavePre");
            Pre(h, typeof(DataDirector), "SaveDeleteCheck", "DeletePre");
            Pre(h, typeof(MenuManager), "PagePopUpTextInput", "PopupPre");
        }

        /// <summary>
        /// A missing method or a failed patch only logs a warning, so one absent game method
        /// disables just its own part.
        /// </summary>
        private static void Pre(Harmony h, System.Type t, string method, string prefix)
        {
            try
            {
                MethodInfo m = AccessTools.Method(t, method);
                if (m == null) { Plugin.Log.LogWarning("[SAVES] not found, that part is off: " + t.Name + "." + method); return; }
                h.Patch(m, prefix: new HarmonyMethod(typeof(PublicSave), prefix));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[SAVES] could not hook " + t.Name + "." + method + ": " + e.Message); }
        }

        // The game creates the server first. This replaces that: the save screen is
        // opened instead, and the server name is asked after a save has been chosen.
        private static bool CreatePre(MenuPageServerList __instance)
        {
            // Returning true lets the game create the server directly, as it does when either
            // option is off.
            if (!Wanted || ChooseSave == null || !ChooseSave.Value) { return true; }
            try
            {
                FieldInfo f = AccessTools.Field(__instance.GetType(), "searchInProgress");
                // While a server search is still running, the click is swallowed: false blocks the
                // game's method and no screen opens.
                if (f != null && (bool)f.GetValue(__instance)) { return false; }
                SemiFunc.MainMenuSetMultiplayer();
                MenuManager.instance.PageCloseAll();
                // The page is stored so the save-screen hooks can tell this screen apart from one
                // the game opened itself.
                _page = MenuManager.instance.PageOpen(MenuPageIndex.Saves, false).GetComponent<MenuPageSaves>();
                Plugin.Log.LogInfo("[SAVES] Create Server: the save screen is shown first");
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[SAVES] could not show the save screen, the game's own Create Server is used: " + e.Message);
                // Clearing _page keeps the save-screen hooks out of the way, and true lets the
                // game's own creation run.
                _page = null;
                return true;
            }
        }

        private static bool Ours(MenuPageSaves p)
        {
            // With no page stored, every save screen keeps the game's behaviour.
            return _page != null && p == _page;
        }

        private static bool NewGamePre(MenuPageSaves __instance)
        {
            if (!Ours(__instance)) { return true; }
            try
            {
                FieldInfo sf = AccessTools.Field(__instance.GetType(), "saveFiles");
                System.Collections.ICollection s = sf == null ? null : sf.GetValue(__instance) as System.Collections.ICollection;
                // When the list is full, for example 5 saves with maxSaveFiles 5, the game's own
                // handler runs instead. A zero maxSaveFiles, or an unreadable list, counts as no
                // limit.
                if (s != null && __instance.maxSaveFiles > 0 && s.Count >= __instance.maxSaveFiles) { return true; }
                // A null name makes Create start a new save instead of loading one.
                Create(null, null);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[SAVES] New game: " + e.Message); }
            // False is returned even after an exception, so the game's new-game step never runs on
            // this screen.
            return false;
        }

        private static bool LoadGamePre(MenuPageSaves __instance)
        {
            if (!Ours(__instance)) { return true; }
            try
            {
                // If either private field is missing, null is passed on, and a null name ends up
                // creating a new save.
                FieldInfo fn = AccessTools.Field(__instance.GetType(), "currentSaveFileName");
                FieldInfo fb = AccessTools.Field(__instance.GetType(), "currentSaveFileBackups");
                string name = fn == null ? null : fn.GetValue(__instance) as string;
                List<string> backups = fb == null ? null : fb.GetValue(__instance) as List<string>;
                Plugin.Log.LogInfo("[SAVES] save chosen: " + name);
                Create(name, backups);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[SAVES] Load save: " + e.Message); }
            return false;
        }

        private static bool GoBackPre(MenuPageSaves __instance)
        {
            if (!Ours(__instance)) { return true; }
            try
            {
                // Cleared before the pages change, so a later save screen is not mistaken for this
                // one.
                _page = null;
                MenuManager.instance.PageCloseAll();
                // Back leads to the server list that Create Server was pressed on.
                MenuManager.instance.PageOpen(MenuPageIndex.ServerList, false);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[SAVES] Back: " + e.Message); }
            return false;
        }

        // After a save is chosen (or a new one started): the server name is asked,
        // then a public server is created on that save.
        private static void Create(string saveName, List<string> backups)
        {
            // PopupPre matches the "Create Server" header, so this box also gets the remembered
            // name. All the work happens in the confirm delegate, after a name is entered.
            MenuManager.instance.PagePopUpTextInput("Create Server", null, new Color(1f, 0.55f, 0f),
                "Enter a server name", null, "", "Confirm", null, false, 60, false,
                delegate (string text)
                {
                    try
                    {
                        // If the private server-name field is missing, the server is created
                        // without setting the name.
                        FieldInfo ni = AccessTools.Field(typeof(DataDirector), "networkServerName");
                        if (ni != null) { ni.SetValue(DataDirector.instance, text); }
                        MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Confirm, null, 1f, 1f, false, true);
                        RunManager.instance.ResetProgress();
                        GameManager.instance.SetConnectRandom(true);
                        GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Public);
                        // A null or empty name means a new save, whether from the new-game path or
                        // from a load whose name field could not be read.
                        if (!string.IsNullOrEmpty(saveName))
                        {
                            SemiFunc.SaveFileLoad(saveName, backups);
                            Plugin.Log.LogInfo("[SAVES] public server '" + text + "' on save '" + saveName + "'");
                        }
                        else
                        {
                            SemiFunc.SaveFileCreate();
                            Plugin.Log.LogInfo("[SAVES] public server '" + text + "' on a new save");
                        }
                        GameManager.instance.localTest = false;
                        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
                        FieldInfo fj = AccessTools.Field(typeof(RunManager), "lobbyJoin");
                        // lobbyJoin is set after ChangeLevel. If the field is missing, the step is
                        // skipped.
                        if (fj != null) { fj.SetValue(RunManager.instance, true); }
                        // Cleared only on success; after a failure, the save screen stays linked
                        // to the mod's hooks.
                        _page = null;
                    }
                    catch (System.Exception e)
                    {
                        Plugin.Log.LogWarning("[SAVES] creating the server failed: " + e);
                    }
                }, null);
        }

        // The "Create Server" name box starts with the name used last time, and the
        // name confirmed in it is remembered in the settings.
        private static void PopupPre(string popUpHeader, ref string defaultText, ref UnityAction<string> confirmEvent)
        {
            try
            {
                // Any popup with exactly this header is affected, whether it comes from Create or
                // from the game.
                if (popUpHeader != "Create Server" || RememberName == null || !RememberName.Value) { return; }

                // A default the caller already gave is kept; the stored name fills only an empty
                // box.
                if (string.IsNullOrEmpty(defaultText) && !string.IsNullOrEmpty(LastName.Value))
                {
                    defaultText = LastName.Value;
                }

                // The original confirm action is captured so it still runs after the name is
                // remembered.
                UnityAction<string> orig = confirmEvent;
                confirmEvent = delegate (string t)
                {
                    // An error while storing the name is swallowed, so the server is still
                    // created.
                    try { Remember(t); } catch { }
                    if (orig != null) { orig(t); }
                };
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[SAVES] server name box: " + e.Message); }
        }

        private static void Remember(string t)
        {
            // Blank names are not stored, so the last good name stays. For example, "  Night Crew
            // " is stored as "Night Crew".
            if (string.IsNullOrWhiteSpace(t)) { return; }
            string v = t.Trim();
            // Writing only on change leaves the setting untouched when the same name is confirmed
            // again.
            if (LastName.Value != v) { LastName.Value = v; }
        }

        internal static void ForgetName() { if (LastName != null) { LastName.Value = ""; } }

        // Runs just before the game writes the save file: this is the moment the list
        // is read. Checked every time, in case the options changed while in the lobby.
        private static void SavePre() { Sync(); }

        internal static void Sync()
        {
            try
            {
                StatsManager sm = StatsManager.instance;
                // With no stats manager or list yet, nothing changes until the next call.
                if (sm == null || sm.savedLobbyTypes == null) { return; }
                Want(sm.savedLobbyTypes, GameManager.LobbyTypes.Public, Wanted, ref _addedPublic);
                Want(sm.savedLobbyTypes, GameManager.LobbyTypes.Matchmaking,
                     Matchmaking != null && Matchmaking.Value, ref _addedMatch);
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged, since this runs on every save.
                if (!_logged) { _logged = true; Plugin.Log.LogWarning("[SAVES] " + e.Message); }
            }
        }

        /// <summary>
        /// _addedPublic and _addedMatch record whether this code put the type in the list, so Want
        /// never removes a type the game listed itself.
        /// </summary>
        private static bool _addedPublic, _addedMatch, _logged;

        /// <summary>
        /// Example: if Public is missing and wanted, it is added and added becomes true; once the
        /// option is off, the next call removes it. If Public was already listed, added stays false
        /// and turning the option off leaves it there.
        /// </summary>
        private static void Want(List<GameManager.LobbyTypes> list, GameManager.LobbyTypes type, bool want, ref bool added)
        {
            if (want)
            {
                if (!list.Contains(type)) { list.Add(type); added = true;
                    Plugin.Log.LogInfo("[SAVES] " + type + " lobbies are saved now"); }
            }
            else if (added && list.Contains(type))
            {
                list.Remove(type); added = false;
                Plugin.Log.LogInfo("[SAVES] " + type + " lobbies are no longer saved");
            }
        }

        /* The game deletes the save when the whole team is dead. This skips that
         * check in a public or matchmaking lobby that the options save. */
        private static bool DeletePre()
        {
            try
            {
                // With the option off or no game manager, the game's delete check runs unchanged.
                if (Protect == null || !Protect.Value || GameManager.instance == null) { return true; }
                FieldInfo fi = AccessTools.Field(typeof(GameManager), "lobbyType");
                if (fi == null) { return true; }
                // The lobby type is read from a private field; if that field is missing, the
                // game's check runs.
                GameManager.LobbyTypes lt = (GameManager.LobbyTypes)fi.GetValue(GameManager.instance);
                // The save is kept only for a lobby type that the options currently save.
                if ((lt == GameManager.LobbyTypes.Public && Wanted) ||
                    (lt == GameManager.LobbyTypes.Matchmaking && Matchmaking.Value))
                {
                    Plugin.Log.LogInfo("[SAVES] the save is kept (saved " + lt + " lobby)");
                    // False skips the game's whole delete check for this call.
                    return false;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[SAVES] delete check: " + e.Message); }
            // Errors fall through to true, so the game's own check runs.
            return true;
        }
    }
}
