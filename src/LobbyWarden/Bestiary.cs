using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LobbyWarden
{
    // Friendly names and short descriptions for the game's enemies. Where a row names the enemy,
    // that name is shown; otherwise the game's own name, or else the cleaned-up file name. The
    // row's look is added in brackets when it differs from the name shown.
    internal static class Bestiary
    {
        // A key starting with "=" must match the whole normalised name; any other key matches
        // when the name contains it. The first matching row wins.
        private static readonly Row[] Rows = new[] {
            R("headgrab", "Headgrab", "goblin", "Quick goblin that jumps and kicks, latches onto your head and picks up dead players' heads."),
            R("=headman", "Headman", "floating head", "Big head that runs and flies to kill you."),
            R("=head",    "Headman", "floating head", "Big head that runs and flies to kill you."),
            R("bombthrow","Cleanup Crew", "head thrower", "Throws exploding heads from a distance and backs away when you get close."),
            R("birthday", "Birthday Boy", "balloon kid", "Puts up angry balloons, then dives at you from above or below."),
            R("beamer",   "Clown", "laser clown", "Fires a beam at you from range and hits hard up close."),
            R("ceilingeye","Peeper", "ceiling eye", "Hangs on the ceiling, locks onto you and follows you with its stare."),
            R("hearthug", "Heart Hugger", "flytrap", "Swells up when it spots you, gasses you and chomps."),
            R("slowmouth","Spewer", "flying mouth", "Slow, sticks onto you and pukes on you."),
            R("slowwalk", "Trudge", "mace giant", "Slow heavy walker that checks under things and hits hard."),
            R("valuablethrow","Rugrat", "valuable thrower", "Picks up loot and throws it at players."),
            R("thinman",  "Shadow Child", "tall and thin", "Tall and thin: teleports to random spots, hurts you while you look at it, long tentacles."),
            R("tricycle", "Bella", "tricycle kid", "Rides at you and dives in for a fast attack."),
            R("upscream", "Upscream", "face grabber", "Screams the moment it notices you and stuns you."),
            R("snatcher", "Pony", "ceiling kicker", "Jumps from the ceiling, kicks backwards and snatches players."),
            R("shadow",   "Loom", "clapping shadow", "Tall shadow that always knows where you are, follows you and claps its hands at you."),
            R("oogl",     "Oogly", "green fly", "Clings to the ceiling, teleports and drops on players."),
            R("floater",  "Mentalist", "floating mage", "Floats around, charges up and blasts a strong attack."),
            R("gnome",    "Gnome", "small group", "Small and quick, comes in groups and hits from all sides."),
            R("hidden",   "Hidden", "invisible grabber", "Hidden grabber that picks you up and carries you away."),
            R("hunter",   "Huntsman", "shotgun grandpa", "Armed hunter that aims and shoots you from a distance."),
            R("bowtie",   "Bowtie", "cloud screamer", "Spots you and yells loudly to call other monsters."),
            R("spinny",   "Gambit", "wheel hand", "Spins a roulette that puts a random effect on you."),
            R("gambler",  "Gambit", "wheel hand", "Spins a roulette that puts a random effect on you."),
            R("tumbler",  "", "roller", "Rolls into players to knock them over."),
            R("runner",   "Reaper", "fast runner", "Fast runner that charges straight at you."),
            R("animal",   "Animal", "four-legged", "Fast predator that roams, then hunts you down."),
            R("robe",     "Robe", "robed stalker", "Robed monster that attacks when you stay in its sight and looks under cover."),
            R("duck",     "Apex Predator", "duck", "Waddles after you, then takes off and flies at you."),
            R("elsa",     "Elsa", "dog", "Comes in a big and a small form, both jump over obstacles to reach you."),
            R("virus",    "", "virus", "Pops up near you, sneaks around and attacks."),
            R("tick",     "Tick", "bug", "Latches onto you, bites, and heals other monsters near it."),
            R("bang",     "Banger", "walking bomb", "Walking bomb: lights its fuse near you and explodes."),
        };

        private static Row R(string key, string name, string look, string line) {
            return new Row { Key = key, Name = name, Look = look, Line = line };
        }

        /// <summary>
        /// Strips a leading "Enemy " or "Enemy - " (any case), "(Clone)", spaces, underscores and
        /// hyphens, then lowercases. For example, "Enemy - Head Grab(Clone)" becomes "headgrab".
        /// Null becomes "".
        /// </summary>
        private static string Norm(string raw) {
            return Regex.Replace(raw ?? "", @"^Enemy (- )?", "", RegexOptions.IgnoreCase).Replace("(Clone)", "")
                .Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
        }

        // No row: null.
        private static Row Find(string raw) {
            // The first match wins, so a contains-key must come before any shorter key that would
            // also match the same name.
            string n = Norm(raw);
            // An empty or null name never matches a row.
            if (n.Length == 0) return null;
            // A row with the "=" flag answers for the whole name instead of being looked for inside
            // one, so "head" does not swallow every name that merely contains it.
            foreach (Row r in Rows)
                if (r.Key[0] == '=' ? n == r.Key.Substring(1) : n.Contains(r.Key)) return r;
            return null;
        }

        // "Group-N" is not part of a monster's name: it is shown as a count instead.
        private static string GroupCount(string raw) {
            try {
                // Accepts "Group-3", "Group 3" or "group3" and uses only the first match. "Gnome
                // Group - 4" gives " x4".
                Match m = Regex.Match(raw ?? "", @"Group\s*-?\s*(\d+)", RegexOptions.IgnoreCase);
                return m.Success ? " x" + m.Groups[1].Value : "";
            } catch { return ""; }
        }

        private static string Clean(string raw) {
            // Unlike Norm, this keeps case, spaces and hyphens, so the result stays readable.
            return Regex.Replace(raw ?? "", @"^Enemy (- )?", "", RegexOptions.IgnoreCase).Replace("(Clone)", "").Trim();
        }

        // The game's own name for an enemy, read from EnemyParent.enemyName; null when it is
        // empty or only repeats the object's name.
        internal static string GameName(EnemyParent ep) {
            try {
                if (ep == null) return null;
                // Looked up by reflection on every call, whether the field is public or not.
                FieldInfo fi = typeof(EnemyParent).GetField("enemyName", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                string s = fi == null ? null : fi.GetValue(ep) as string;
                if (string.IsNullOrWhiteSpace(s)) return null;
                s = s.Trim();
                // For example, enemyName "Head Grab" on object "Enemy - Head Grab(Clone)"
                // normalises to "headgrab" on both sides and gives null.
                if (string.Equals(Norm(s), Norm(ep.name), StringComparison.OrdinalIgnoreCase)) return null;   // nothing the game actually supplied
                return s;
            } catch { return null; }
        }

        internal static string GameName(EnemySetup setup) {
            try {
                if (setup == null || setup.spawnObjects == null) return null;
                // The first prefab that has an EnemyParent decides. If its name comes back null,
                // later prefabs are not tried.
                foreach (PrefabRef spawn in setup.spawnObjects)
                    if (spawn != null && spawn.Prefab != null) {
                        EnemyParent ep = spawn.Prefab.GetComponent<EnemyParent>();
                        if (ep != null) return GameName(ep);
                    }
            } catch { }
            return null;
        }

        internal static string Title(string raw, string gameName) {
            Row row = Find(raw);
            string plain = Clean(raw);
            // Priority is the row's name, then the game's name, then the cleaned object name. A
            // row with an empty Name, such as tumbler, falls through.
            string show = row != null && row.Name.Length > 0 ? row.Name :
                          !string.IsNullOrEmpty(gameName) ? gameName : plain;
            // The count goes before the look, giving e.g. "Gnome x4 (small group)".
            show += GroupCount(raw);
            if (row == null) return show;                                                                   // unknown: the file, no side name invented
            // No second name beside one that is the same name said twice.
            if (string.IsNullOrEmpty(row.Look) || string.Equals(row.Look, show, StringComparison.OrdinalIgnoreCase))
                return show;
            return show + " (" + row.Look + ")";
        }

        internal static string Title(string raw)              { return Title(raw, null); }
        internal static string TitleOf(EnemyParent ep)        { return ep == null ? "" : Title(ep.name, GameName(ep)); }
        internal static string NameOf(EnemyParent ep) {
            if (ep == null) return "";
            Row row = Find(ep.name);
            // Same name priority as Title, but never with the look in brackets.
            if (row != null && row.Name.Length > 0) return row.Name + GroupCount(ep.name);
            return (GameName(ep) ?? Clean(ep.name)) + GroupCount(ep.name);
        }
        internal static string TitleFor(EnemySetup setup)     { return setup == null ? "" : Title(setup.name, GameName(setup)); }

        // The log line for a setup's spawn: file name, then the name shown, the game's own name
        // when it has one, and "[no row]" on an enemy without a row.
        internal static string LogLine(EnemySetup setup) {
            try {
                string gameName = GameName(setup);
                // A null setup throws at setup.name and the catch returns "".
                return setup.name + " -> " + TitleFor(setup) +
                    (gameName == null ? "" : "   [game name: " + gameName + "]") +
                    (Find(setup.name) == null ? "   [no row]" : "");
            } catch { return setup == null ? "" : setup.name; }
        }

        // A short description of the enemy, or "" when it has no row.
        internal static string Describe(string name) {
            Row row = Find(name);
            return row == null ? "" : row.Line;
        }

        /// <summary>
        /// Key may begin with "=" for a whole-name match. An empty Name means the row gives only a
        /// look and description.
        /// </summary>
        private class Row { internal string Key, Name, Look, Line; }
    }
}
