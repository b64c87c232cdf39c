// The start: boots as the host game does (the loader loads the plug-in, the game hosts, wakes the
// ship and loads its unlockables), then reads one host command a line from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HatHunt;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace HatHunt.Example
{
    /// <summary>
    /// Host drives the game from text commands; every command that changes the game runs at least
    /// one frame afterward, so its effects apply before the next line is read.
    /// </summary>
    public static class Host
    {
        static bool booted;

        /// <summary>Loads the plug-in and boots the host game under the game folder, once a process.</summary>
        public static void Boot(string gameFolder)
        {
            // The flag is set before the boot work runs, so a boot that throws partway through is
            // not attempted again in the same process.
            if (booted) return;
            booted = true;
            Paths.SetGameRoot(gameFolder);
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            HostGame.Boot();
            // Lets the freshly booted game run five frames before the first command arrives.
            Frames(5);
        }

        /// <summary>
        /// Each step is one pass of the player loop; a count of zero or less runs nothing.
        /// </summary>
        public static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.Frame(); }

        /// <summary>
        /// Sorting by NetworkObjectId keeps the indexes printed by `items` valid for `grab N` and
        /// `goto N`, as long as no items appear or vanish in between.
        /// </summary>
        static GrabbableObject[] Items() =>
            Object.FindObjectsOfType<GrabbableObject>().OrderBy(g => g.NetworkObjectId).ToArray();

        static Vector3 Target(string[] a)
        {
            // Three numbers after the command are a world position, so `goto 1 2 3` walks to (1,
            // 2, 3).
            if (a.Length >= 4) return new Vector3(F(a[1]), F(a[2]), F(a[3]));
            // A single integer selects an item by its `items` index; an index out of range throws.
            if (int.TryParse(a[1], out int i)) return Items()[i].transform.position;
            // Anything else is joined back into one object name, so `look Ship Door` searches for
            // "Ship Door".
            var go = GameObject.Find(string.Join(" ", a.Skip(1)));
            return go != null ? go.transform.position : throw new ArgumentException("nothing called " + a[1]);
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse as one and a half whatever the machine's locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Key names ignore case, so "space" and "Space" give the same key.
        /// </summary>
        static Key K(string s) => (Key)Enum.Parse(typeof(Key), s, true);

        /// <summary>Runs one command; returns false on quit.</summary>
        public static bool Run(string line)
        {
            // The line is split on spaces. `rest` is everything after the command word, with its
            // inner spacing kept, so `type view monitor` passes "view monitor".
            var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return true;
            string rest = line.Trim().Substring(a[0].Length).Trim();
            // `p` is used only by `stats`.
            var p = HostGame.Player;
            switch (a[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "frames": Frames(a.Length > 1 ? int.Parse(a[1]) : 1); break;
                // Seconds are turned into frames at 60 per second and truncated: `wait 0.5` runs
                // 30 frames.
                case "wait": Frames((int)(F(a[1]) * 60)); break;
                // A press holds the key down for one frame and releases it for one, two frames in
                // all.
                case "press": Keyboard.current.Press(K(a[1])); Frames(1); Keyboard.current.Release(K(a[1])); Frames(1); break;
                case "hold": Keyboard.current.Press(K(a[1])); Frames(1); break;
                case "release": Keyboard.current.Release(K(a[1])); Frames(1); break;
                case "terminal": HostGame.EnterTerminal(); Frames(1); break;
                case "leave": HostGame.LeaveTerminal(); Frames(1); break;
                case "type": HostGame.Type(rest); Frames(1); break;
                // Without a moon name, `land` goes to "rock".
                case "land": Say(HostGame.Land(a.Length > 1 ? a[1] : "rock") ? "Landed." : "Can't land there now."); Frames(2); break;
                case "company": Say(HostGame.Land("company") ? "Landed at the Company." : "Can't land there now."); Frames(2); break;
                case "takeoff": HostGame.TakeOff(); Frames(2); break;
                case "items":
                    var items = Items();
                    for (int i = 0; i < items.Length; i++)
                    {
                        var g = items[i];
                        var scan = g.GetComponentInChildren<ScanNodeProperties>();
                        Say($"{i}: {g.itemProperties?.itemName} at {g.transform.position.ToString("F1")}" +
                            (g.isHeld ? " (held)" : "") + (g.isInShipRoom ? " (ship)" : "") +
                            (scan != null ? $" [{scan.headerText}: {scan.subText}]" : ""));
                    }
                    break;
                case "goto": HostGame.GoTo(Target(a)); Frames(1); break;
                case "look": Say(HostGame.LookAt(Target(a)) ? "Looking." : "Can't look around now."); Frames(1); break;
                case "grab":
                    // Walks to a point 1.2 units along world -z from the item, faces the item, and
                    // only then tries to grab it.
                    var item = Items()[int.Parse(a[1])];
                    HostGame.GoTo(item.transform.position + Vector3.back * 1.2f);
                    HostGame.LookAt(item.transform.position);
                    Say(HostGame.Grab(item) ? "Grabbed " + item.itemProperties.itemName + "." : "Can't grab that.");
                    Frames(2);
                    break;
                case "use": Say(HostGame.Use() ? "Used." : "Nothing to use."); Frames(2); break;
                case "drop": HostGame.Drop(); Frames(2); break;
                case "scan": HostGame.Scan(); Frames(1); break;
                case "damage": HostGame.Damage(int.Parse(a[1]), a.Length > 2 && a[2] == "fall"); Frames(1); break;
                case "credits": HostGame.SetCredits(int.Parse(a[1])); Frames(1); break;
                case "store": Say(HostGame.Store(rest) ? "Stored." : "Nothing to store."); Frames(1); break;
                // For `set General/Speed = 2`, slash is 7 and eq is 14. The section is "General",
                // the key is the six characters "Speed " trimmed, and the value is "2". A line
                // without '/' or '=' makes Substring throw, and Main prints that error.
                case "set":
                    // set Section/Key = value
                    int slash = rest.IndexOf('/'), eq = rest.IndexOf('=');
                    var entry = Plugin.Cfg[rest.Substring(0, slash).Trim(), rest.Substring(slash + 1, eq - slash - 1).Trim()];
                    entry.SetSerializedValue(rest.Substring(eq + 1).Trim());
                    // Prints the value read back from the entry, which shows what the setting
                    // actually holds after parsing.
                    Say(entry.Definition + " = " + entry.GetSerializedValue());
                    Frames(1);
                    break;
                case "save": Say("Saved " + HostGame.SaveShip() + " items on the ship."); break;
                case "reload": HostGame.ReloadShip(); Frames(3); Say("Ship reloaded."); break;
                case "screen": Screen(); break;
                case "stats":
                    Say($"health {p.health}  sprint {p.sprintMeter:F2}  speed {p.movementSpeed:F2}  jump {p.jumpForce:F2}  " +
                        $"climb {p.climbSpeed:F2}  reach {p.grabDistance:F2}  dead {p.isPlayerDead}");
                    var worn = Collection.Equipped;
                    Say($"hats {Collection.Hats.Count}  keys {Collection.Keys}  crates {Collection.Crates.Sum()}  worn " +
                        (worn.HasValue ? HatGen.Generate(worn.Value).Name : "none"));
                    break;
                // Any unknown word, `help` included, prints this list.
                default: Say("Commands: frames N, wait S, press/hold/release KEY, terminal, leave, type TEXT, land MOON, company, takeoff, items, goto, look, grab N, use, drop, scan, damage N [fall], credits N, store NAME, set Section/Key = value, save, reload, screen, stats, quit"); break;
            }
            return true;
        }

        /// <summary>Prints the active UI texts, and the terminal while the player is at it.</summary>
        public static void Screen()
        {
            // Blank texts are skipped, and every line of a multi-line text gets the "| " prefix.
            foreach (var t in TMP_Text.VisibleTexts().Where(s => !string.IsNullOrWhiteSpace(s)))
                Say("| " + t.Replace("\n", "\n| "));
            if (HostGame.Player.inTerminalMenu) Say("[terminal]\n" + HostGame.Terminal.screenText.text);
        }

        static void Say(string s) => Console.WriteLine(s);
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The game folder is the first argument, or the current directory when none is given.
            Host.Boot(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
            Console.WriteLine("Ready. Type 'help' for the commands.");
            string line;
            // The loop ends at end of input or when a command returns false.
            while ((line = Console.ReadLine()) != null)
            {
                // A failing command prints "! " and its message, and the loop keeps reading.
                try { if (!Host.Run(line)) break; }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
            }
        }
    }
}
