/*
 * Saves, lists, loads and deletes named snapshots of the plug-in's BepInEx config, plus eight live
 * switches, as tab-separated text files in a profiles folder under the config path. Save writes
 * every bound entry in its serialized form and appends one "#live" line of 0/1 flags; Load feeds
 * those strings back only into entries that still exist and differ, and applies the live flags
 * only when Game.IsHost() is true. Load, AllOff and Defaults make their changes inside Quiet, so
 * the .cfg file is written once at the end rather than once per change. Every public call passes
 * the name through Clean first, so the UI may hand in raw text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace LobbyWarden
{
    // Mod profiles: every entry of the plug-in's own config (colours, switches, sliders, keys)
    // written to BepInEx/config/LobbyWarden/profiles/<name>.txt, one "section<TAB>key<TAB>value"
    // a line, plus the live switches of the Me page, which come back on a load as the host.
    internal static class Profiles
    {
        /// <summary>
        /// Live marks the one line that holds the live switches; it sits where a section name
        /// would, so Load tests for it before treating a line as a setting.
        /// </summary>
        private const string Ext = ".txt", Live = "#live";

        private static string Dir => Path.Combine(Paths.ConfigPath, "LobbyWarden", "profiles");
        private static string FileOf(string name) => Path.Combine(Dir, name + Ext);
        private static ConfigFile Conf => Plugin.Instance.Config;

        internal static List<string> Names()
        {
            try
            {
                if (!Directory.Exists(Dir)) return new List<string>();
                // A missing folder or any IO error gives an empty list instead of an exception;
                // names come back without ".txt" and sorted ignoring case.
                return Directory.GetFiles(Dir, "*" + Ext).Select(Path.GetFileNameWithoutExtension)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] list: " + e.Message); return new List<string>(); }
        }

        internal static string Save(string name)
        {
            name = Clean(name);
            // Cleaning can empty a name made only of spaces or forbidden characters, for example "
            // /:" becomes "", and that is refused before anything touches disk.
            if (name.Length == 0) return "Type a name for the profile first.";
            try
            {
                Directory.CreateDirectory(Dir);
                var lines = new List<string>();
                // Keys is copied with ToList before the loop; each line holds section, key and the
                // value as its converter writes it, so Load can hand it straight back to
                // SetSerializedValue.
                foreach (ConfigDefinition d in Conf.Keys.ToList())
                    lines.Add(d.Section + "\t" + d.Key + "\t" + Conf[d].GetSerializedValue());
                lines.Add(Live + "\t" + string.Join(",", LiveNow().Select(b => b ? "1" : "0")));
                // An existing profile of the same name is overwritten without asking.
                File.WriteAllLines(FileOf(name), lines);
                // lines.Count - 1 leaves out the #live line, so the count is of config entries
                // only.
                Plugin.Log.LogInfo("[PROFILE] saved '" + name + "' (" + (lines.Count - 1) + " settings)");
                return "Saved '" + name + "' (" + (lines.Count - 1) + " settings)";
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] save: " + e.Message); return "Could not save: " + e.Message; }
        }

        internal static string Load(string name)
        {
            try
            {
                string f = FileOf(Clean(name));
                if (!File.Exists(f)) return "There is no profile '" + name + "'.";
                int n = 0;
                bool[] live = null;
                Quiet(() =>
                {
                    foreach (string line in File.ReadAllLines(f))
                    {
                        // At most three parts, so a value that itself holds a tab stays whole in
                        // p[2].
                        string[] p = line.Split(new[] { '\t' }, 3);
                        // For example "#live<TAB>1,0,0,1" gives {true,false,false,true}; SetLive
                        // treats the four flags that are missing as off.
                        if (p[0] == Live && p.Length > 1) { live = p[1].Split(',').Select(s => s == "1").ToArray(); continue; }
                        if (p.Length < 3) continue;
                        // A key this version no longer has is skipped.
                        var d = new ConfigDefinition(p[0], p[1]);
                        if (!Conf.ContainsKey(d)) continue;
                        ConfigEntryBase e = Conf[d];
                        // Entries already at the saved value are not set again, so n counts only
                        // the settings that actually changed.
                        if (e.GetSerializedValue() == p[2]) continue;
                        e.SetSerializedValue(p[2]);
                        n++;
                    }
                });
                string more = "";
                // The note is only added when some switch in the file was on; as a non-host the
                // switches are not applied, but the config values above are already loaded.
                if (live != null && live.Contains(true))
                    more = Game.IsHost() ? ", live switches back on" : " (the live switches come back when you load it as the host)";
                if (live != null && Game.IsHost()) SetLive(live);
                Plugin.Log.LogInfo("[PROFILE] loaded '" + name + "': " + n + " setting(s) changed" + more);
                return "Loaded '" + name + "': " + n + " setting(s) changed" + more;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] load: " + e.Message); return "Could not load: " + e.Message; }
        }

        // The date it was saved, for the list.
        internal static string Describe(string name)
        {
            // Gives empty text for a missing file or any error, so the list shows nothing instead
            // of failing; the stamp is local time as day, short month and 24-hour time.
            try { string f = FileOf(Clean(name)); return File.Exists(f) ? "saved " + File.GetLastWriteTime(f).ToString("d MMM HH:mm") : ""; }
            catch { return ""; }
        }

        internal static bool Delete(string name)
        {
            try
            {
                string f = FileOf(Clean(name));
                // Returns false both for a missing file and for a failed delete, so the caller
                // can't tell the two apart.
                if (!File.Exists(f)) return false;
                File.Delete(f);
                Plugin.Log.LogInfo("[PROFILE] deleted '" + name + "'");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PROFILE] delete: " + e.Message); return false; }
        }

        // Every switch of the config that is on goes off; the number switched.
        internal static int AllOff()
        {
            int n = 0;
            Quiet(() =>
            {
                // Only ConfigEntry<bool> entries count as switches; each one set to false raises
                // its SettingChanged at once, while the file write waits until Quiet ends.
                foreach (ConfigDefinition d in Conf.Keys.ToList())
                    if (Conf[d] is ConfigEntry<bool> b && b.Value) { b.Value = false; n++; }
            });
            Plugin.Log.LogInfo("[PROFILE] every tick switched off (" + n + ")");
            return n;
        }

        // Every setting back to its default; the number changed.
        internal static int Defaults()
        {
            int n = 0;
            Quiet(() =>
            {
                foreach (ConfigDefinition d in Conf.Keys.ToList())
                {
                    ConfigEntryBase e = Conf[d];
                    // Equals on the boxed values compares by value, so an entry already at its
                    // default is not counted; assigning BoxedValue goes through the typed Value
                    // setter and its clamping.
                    if (Equals(e.BoxedValue, e.DefaultValue)) continue;
                    e.BoxedValue = e.DefaultValue;
                    n++;
                }
            });
            Plugin.Log.LogInfo("[PROFILE] " + n + " setting(s) back to default");
            return n;
        }

        // Many changes, one write of the file.
        private static void Quiet(Action a)
        {
            bool was = Conf.SaveOnConfigSet;
            Conf.SaveOnConfigSet = false;
            // The earlier SaveOnConfigSet comes back and Save runs once even when the action
            // throws, because both sit in finally.
            try { a(); }
            finally { Conf.SaveOnConfigSet = was; Conf.Save(); }
        }

        private static string Clean(string name)
        {
            // Forbidden characters are removed, not replaced, so "a/b:c" becomes "abc"; the extra
            // set covers characters Windows refuses that a Unix host's own list lets through.
            name = (name ?? "").Trim();
            // also what other systems refuse, so a file can go to a friend as it is
            foreach (char c in Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|")) name = name.Replace(c.ToString(), "");
            return name;
        }

        // god, never tire, no overcharge, fly, noclip, one shot, enemies ignore me, no tumbling
        private static bool[] LiveNow() => new[] { Actions.GodMe, Powers.InfStamina, Powers.NoOvercharge, Powers.Fly,
            Powers.Noclip, Powers.OneShot, Powers.NoAggro, Powers.NoTumble };

        /// <summary>
        /// Indexes follow the order of LiveNow; changing one without the other would restore flags
        /// onto the wrong powers.
        /// </summary>
        private static void SetLive(bool[] v)
        {
            // An index past the end of the array counts as off, so a file with fewer flags still
            // loads.
            bool At(int i) => i < v.Length && v[i];
            Actions.GodMe = At(0); Powers.InfStamina = At(1); Powers.NoOvercharge = At(2);
            Powers.SetFly(At(3));
            // Noclip is only ever switched on here, never off, so a profile saved with noclip off
            // leaves the current noclip as it is.
            if (At(4)) Powers.SetNoclip(true);
            Powers.OneShot = At(5);
            // NoAggro and NoTumble are only touched when the stored value differs, so their setter
            // and the DebugNoTumble write on PlayerController.instance run only on a real change.
            if (Powers.NoAggro != At(6)) Powers.SetNoAggro(At(6));
            if (Powers.NoTumble != At(7)) { Game.Set(PlayerController.instance, "DebugNoTumble", At(7)); Powers.NoTumble = At(7); }
        }
    }
}
