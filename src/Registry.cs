using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;

namespace HatHunt
{
    public static class Registry                        // the host's: every new hat and the ids saved hat items carry
    {
        static bool loaded;
        static int lastSerial;                          // the highest serial handed out so far
        static readonly List<HatKey> items = new List<HatKey>();   // item id i + 1 -> key
        static readonly Dictionary<HatKey, int> ids = new Dictionary<HatKey, int>();

        /// <summary>The serial the next new hat gets; serials count up from 1.</summary>
        public static int NextSerial { get { EnsureLoaded(); return lastSerial + 1; } }

        public static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                var inv = CultureInfo.InvariantCulture;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("serial=")) { int.TryParse(line.Substring(7), NumberStyles.Integer, inv, out lastSerial); continue; }
                    // "id=seed,rarity,serial"; ids are written in order, one a line.
                    int eq = line.IndexOf('=');
                    if (eq > 0 && int.TryParse(line.Substring(0, eq), NumberStyles.Integer, inv, out int id) && id == items.Count + 1 &&
                        HatKey.TryParse(line.Substring(eq + 1), out HatKey k))
                    { items.Add(k); ids[k] = id; }
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Failed to load hat registry: " + e); }
        }

        /// <summary>
        /// A new hat of that rarity with the next serial. With a filter, seeds are drawn until
        /// HatGen.Generate makes a hat that passes it.
        /// </summary>
        public static HatKey CreateUnique(System.Random rng, Rarity rarity, Func<Hat, bool> filter = null)
        {
            int serial = NextSerial;
            HatKey k;
            do k = new HatKey(rng.Next(int.MinValue, int.MaxValue), rarity, serial);
            while (filter != null && !filter(HatGen.Generate(k)));
            lastSerial = serial;
            Save();
            return k;
        }

        /// <summary>The key's item id, given on first ask; 0 means no hat.</summary>
        public static int ItemId(HatKey k)
        {
            EnsureLoaded();
            if (ids.TryGetValue(k, out int id)) return id;
            items.Add(k);
            ids[k] = items.Count;
            Save();
            return items.Count;
        }

        public static bool TryItem(int id, out HatKey k)
        {
            EnsureLoaded();
            bool ok = id > 0 && id <= items.Count;
            k = ok ? items[id - 1] : default;
            return ok;
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var inv = CultureInfo.InvariantCulture;
                var lines = new List<string>
                {
                    "# HatHunt registry (host) - the last serial, then item id=seed,rarity,serial.",
                    "serial=" + lastSerial.ToString(inv),
                };
                for (int i = 0; i < items.Count; i++) lines.Add((i + 1).ToString(inv) + "=" + items[i].Serialize());
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogError("Failed to save hat registry: " + e); }
        }

        static string Dir => Path.Combine(Paths.ConfigPath, "HatHunt");
        static string FilePath => Path.Combine(Dir, "registry.txt");
    }
}
