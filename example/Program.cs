/*
 * Commands come from the arguments or from standard input, and each is echoed and passed to Run.
 * Run boots the Host on the first game command, passes the command to a Host method, and then
 * calls Report. Report prints Gaara's and every enemy's state, plus only the hits and log lines
 * added since the last report. `set` never boots the Host and writes the config file text
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace GaaraMod.Example
{
    /// <summary>
    /// Runs commands (arguments separated by ';', or standard input one per line) against the
    /// loaded plug-in and prints what happened after each. `help` lists them.
    /// </summary>
    public static class Program
    {
        const string Help = @"commands:
  set <section> | <key> | <value>   edit the config file (before the first game command)
  gaara <x> <z>                     spawn Gaara (the local player) there
  enemy <x> <z> [health]            spawn an enemy there
  wall <x> <z> [width] [yaw] [tilt] raise a world wall there (tilt < 0: overhang)
  aim <x> <y> <z> | aim enemy <n>   aim at a point or an enemy
  press|hold|release <key>          M1 M2 Shift R X C Jump Sprint
  move <x> <z> | stop               move input (world directions)
  walk <n> <x> <z>                  enemy n walks that way (0 0 stops it)
  wait <seconds>
  hit <n> <damage>                  enemy n hits Gaara
  shoot <n>                         enemy n fires a projectile at Gaara
  skin <index> | voice jp|en        loadout choices (apply on the next spawn and in character select)
  select | leave                    open or leave character select with Gaara chosen
  bind 1|2 <key>                    rebind extra skill 1 or 2 in the profile (settings menu)
  text <token>                      the game's text for a language token
  status";

        public static int Main(string[] args)
        {
            // The arguments are joined with spaces and then split on ';', so `gaara 0 0;wait 1`
            // gives two commands. Standard input is read lazily, one line at a time.
            var lines = args.Length > 0 ? string.Join(" ", args).Split(';') : ReadAll(Console.In);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Empty entries, such as the one after a trailing ';', are skipped.
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                // A failing command prints its message and the loop moves on, so the exit code is
                // 0 either way.
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            return 0;
        }

        static IEnumerable<string> ReadAll(TextReader r) { string l; while ((l = r.ReadLine()) != null) yield return l; }

        /// <summary>
        /// Null until the first game command boots it; every later command reuses it.
        /// </summary>
        static Host host;
        /// <summary>
        /// How many Log and Hits entries have already been printed.
        /// </summary>
        static int logSeen, hitSeen;

        static void Run(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The trimmed line is not empty, so `a` has at least one element.
            string cmd = a[0].ToLowerInvariant();
            if (cmd == "help") { Console.WriteLine(Help); return; }
            // The first three characters are dropped whatever their case, and SetConfig trims the
            // leading space that remains.
            if (cmd == "set") { SetConfig(line.Substring(3)); return; }
            host ??= Host.Boot();
            // The invariant culture reads "1.5" the same under any system locale.
            float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
            switch (cmd)
            {
                case "gaara": host.SpawnGaara(new Vector3(F(1), 0f, F(2))); break;
                // An omitted health passes 0, and SpawnEnemy keeps the stock health for that
                // value.
                case "enemy": host.SpawnEnemy(new Vector3(F(1), 0f, F(2)), a.Length > 3 ? F(3) : 0f); host.Frame(); break;
                case "wall": host.Wall(new Vector3(F(1), 0f, F(2)), a.Length > 3 ? F(3) : 20f, 10f, a.Length > 4 ? F(4) : 0f, a.Length > 5 ? F(5) : 0f); break;
                case "aim":
                    // `aim enemy n` copies that enemy's position at this moment; the aim does not
                    // follow the enemy afterwards.
                    host.AimPoint = a[1] == "enemy" ? host.Enemies[int.Parse(a[2])].corePosition : new Vector3(F(1), F(2), F(3));
                    host.Frame();
                    break;
                case "press": host.Press(a[1]); host.Frame(); break;
                case "hold": host.Hold(a[1]); host.Frame(); break;
                case "release": host.Release(a[1]); host.Frame(); break;
                // Normalized, so `move 3 4` gives (0.6, 0, 0.8); `move 0 0` gives zero.
                case "move": host.Move = new Vector3(F(1), 0f, F(2)).normalized; host.Frame(); break;
                case "stop": host.Move = Vector3.zero; host.Frame(); break;
                // Writes straight into the enemy's input bank; the new direction takes effect from
                // the next frame on.
                case "walk": host.Enemies[int.Parse(a[1])].inputBank.moveVector = new Vector3(F(2), 0f, F(3)).normalized; host.Frame(); break;
                case "wait": host.Wait(F(1)); break;
                case "hit": host.Hit(host.Enemies[int.Parse(a[1])], F(2)); host.Frame(); break;
                case "shoot": host.Shoot(host.Enemies[int.Parse(a[1])]); host.Frame(); break;
                case "skin": host.Skin(uint.Parse(a[1])); host.Frame(); break;
                case "voice":
                    // "en" picks variant 1 and any other word picks variant 0, Japanese. The row
                    // is found by its order among the body prefab's GenericSkills.
                    host.User.userProfile.loadout.bodyLoadoutManager.SetSkillVariant(host.GaaraIndex, host.SlotIndex("GaaraVoice"), a[1] == "en" ? 1u : 0u);
                    host.Frame();
                    break;
                // Waits 0.2 s (twelve frames), so the display model has frames to pick up the
                // skin.
                case "select": host.CharacterSelect(true); host.Wait(0.2f); break;
                case "leave": host.CharacterSelect(false); host.Frame(); break;
                case "bind": host.Bind(int.Parse(a[1]), (KeyCode)Enum.Parse(typeof(KeyCode), a[2], true)); host.Frame(); break;
                // Prints the text and then falls through to Report, like `status`; only an unknown
                // command skips the report.
                case "text": Console.WriteLine(Language.GetString(a[1])); break;
                case "status": break;
                default: Console.WriteLine("unknown command (try help)"); return;
            }
            Report();
        }

        static void SetConfig(string spec)
        {
            // The spec has the form "Section | Key | Value", and each part is trimmed.
            var p = spec.Split('|').Select(s => s.Trim()).ToArray();
            var file = Host.ConfigFile;
            var text = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
            // A header must equal "[Section]" exactly. A missing one is appended after a blank
            // line.
            int section = text.IndexOf("[" + p[0] + "]");
            if (section < 0) { text.Add(""); text.Add("[" + p[0] + "]"); section = text.Count - 1; }
            // The section ends at the next line that starts with '[', or at the end of the file.
            int end = text.FindIndex(section + 1, l => l.StartsWith("["));
            if (end < 0) end = text.Count;
            // Only the section's body is searched. With the header at index 2 and the next header
            // at 5, the search covers indices 3 and 4.
            int key = text.FindIndex(section + 1, end - section - 1, l => l.StartsWith(p[1] + " ="));
            // An existing key is replaced in place, and a new one goes just before the next
            // section's header.
            if (key >= 0) text[key] = p[1] + " = " + p[2]; else text.Insert(end, p[1] + " = " + p[2]);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, text);
            Console.WriteLine("config: [" + p[0] + "] " + p[1] + " = " + p[2]);
        }

        static void Report()
        {
            var g = host.Gaara;
            // Unity's bool test is false for a destroyed body as well as a null one.
            if (g)
            {
                var guard = g.GetComponent<SandGuard>();
                var wall = g.GetComponent<WallRun>();
                Console.WriteLine($"gaara hp={g.healthComponent.health:0.##}/{g.maxHealth:0.##} blocks={guard?.Charges}/{guard?.MaxCharges} " +
                    $"flying={GaaraFlight.IsFlying(g)} wallrun={(wall && wall.ViewRunning)} pos={g.footPosition} speed={g.moveSpeed:0.###}");
                var extra = g.GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
                var slots = new[] { ("M1", g.skillLocator.primary), ("M2", g.skillLocator.secondary), ("Shift", g.skillLocator.utility),
                    ("R", g.skillLocator.special), ("X", extra?.extraFirst), ("C", extra?.extraSecond) };
                Console.WriteLine("skills " + string.Join(" ", slots.Where(s => s.Item2).Select(s => $"{s.Item1}={s.Item2.stock}/{s.Item2.maxStock} cd={s.Item2.cooldownRemaining:0.##}")));
            }
            else if (host.Gaara is object) Console.WriteLine("gaara dead");
            for (int i = 0; i < host.Enemies.Count; i++)
            {
                var e = host.Enemies[i];
                // Dead enemies stay in the list, so enemy numbers in later commands do not shift.
                if (!e) { Console.WriteLine($"enemy {i} dead"); continue; }
                Console.WriteLine($"enemy {i} hp={e.healthComponent.health:0.##}/{e.maxHealth:0.##} pos={e.footPosition} buffs=[{string.Join(",", e.activeBuffDefs.Select(b => b.name))}]");
            }
            // Continues from the saved counts, so each hit and log line prints once.
            for (; hitSeen < host.Hits.Count; hitSeen++) Console.WriteLine("hit " + host.Hits[hitSeen]);
            for (; logSeen < host.Log.Count; logSeen++) Console.WriteLine("log " + host.Log[logSeen]);
        }
    }
}
