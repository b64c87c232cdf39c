/*
 * Stores this client's hats, equipped hat, unopened crates per type and key count in static
 * fields, backed by a text file in the BepInEx config folder. Load clears everything and then
 * parses the file line by line. Save rewrites the whole file, and Add and RemoveAll save at once.
 * Version goes up on every Load and Save so readers can tell the data changed.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace HatHunt
{
    public static class Collection                      // local to this client, never synced
    {
        public static readonly List<HatKey> Hats = new List<HatKey>();
        /// <summary>
        /// Index into Hats, with -1 for none, so it must be recomputed whenever Hats is reordered
        /// or shrunk.
        /// </summary>
        public static int EquippedIndex = -1;
        public static readonly int[] Crates = new int[Economy.CrateTypeCount];   // owned crates by type, unopened
        public static int Keys;
        public static int Version;

        public static void Load()
        {
            Version++;
            // Reset before reading, so a missing or unreadable file leaves an empty collection.
            Hats.Clear(); EquippedIndex = -1;
            Keys = 0;
            for (int i = 0; i < Crates.Length; i++) Crates[i] = 0;
            try
            {
                if (File.Exists(FilePath))
                {
                    string equipped = null;
                    foreach (string raw in File.ReadAllLines(FilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;

                        // The equipped key is resolved after the loop, so it may come before the
                        // hat lines it refers to; a hat that is not in the list gives -1.
                        if (line.StartsWith("equipped=")) { equipped = line.Substring(9); continue; }
                        // A failed parse sets Keys to 0.
                        if (line.StartsWith("keys=")) { int.TryParse(line.Substring(5), out Keys); continue; }
                        if (line.StartsWith("crate="))
                        {
                            string[] p = line.Substring(6).Split(':');
                            // Malformed or out-of-range crate lines are ignored, and a repeated
                            // type keeps the last count.
                            if (p.Length == 2 && int.TryParse(p[0], out int ct) && int.TryParse(p[1], out int n) &&
                                ct >= 0 && ct < Crates.Length) Crates[ct] = n;
                            continue;
                        }
                        // Any other line that parses as a hat is added once; duplicates and
                        // unknown lines are dropped.
                        if (HatKey.TryParse(line, out HatKey k) && !Hats.Contains(k)) Hats.Add(k);
                    }
                    if (equipped != null && HatKey.TryParse(equipped, out HatKey eq)) EquippedIndex = Hats.IndexOf(eq);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError("Failed to load hat collection: " + e); }
        }

        public static void Save()
        {
            Version++;
            try
            {
                Directory.CreateDirectory(Dir);
                var lines = new List<string>
                {
                    "# HatHunt collection - seed,rarity,serial. Don't edit unless you like broken hats.",
                };
                if (Equipped is { } eq) lines.Add("equipped=" + eq.Serialize());
                lines.Add("keys=" + Keys);
                // Zero counts are not written; Load resets them to zero anyway.
                for (int i = 0; i < Crates.Length; i++) if (Crates[i] > 0) lines.Add("crate=" + i + ":" + Crates[i]);
                foreach (HatKey k in Hats) lines.Add(k.Serialize());
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (System.Exception e) { Plugin.Log.LogError("Failed to save hat collection: " + e); }
        }

        public static void RemoveAll(IList<HatKey> keys)
        {
            // The equipped key is captured before removal: with [A,B,C] and C equipped at index 2,
            // removing A moves C to index 1. If the equipped hat itself is removed, the index
            // becomes -1.
            HatKey? cur = Equipped;
            foreach (HatKey k in keys) Hats.Remove(k);
            EquippedIndex = cur == null ? -1 : Hats.IndexOf(cur.Value);
            Save();
        }

        public static bool Add(HatKey k)
        {
            // A duplicate returns false and does not save.
            if (Hats.Contains(k)) return false;
            Hats.Add(k);
            Save();
            return true;
        }

        public static HatKey? Equipped =>
            EquippedIndex >= 0 && EquippedIndex < Hats.Count ? Hats[EquippedIndex] : (HatKey?)null;

        static string Dir => Path.Combine(Paths.ConfigPath, "HatHunt");
        static string FilePath => Path.Combine(Dir, "my_hats.txt");
    }
}
