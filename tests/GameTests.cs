/*
 * Runs the built example as a separate process twice in a throwaway folder, first on defaults and
 * then with config edits, and checks its printed output and the config file it leaves behind. The
 * two starts happen once per test process, inside a lazily built tuple that three of the tests
 * share. The death test instead runs inside the shared host, checking flight, the voice event and
 * the ragdoll log line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace GaaraMod.Tests
{
    /// <summary>
    /// Config, extra skill keys, verbose log and death. The plug-in boots once per process, so what
    /// rests on a start runs the built example twice as its own process, in a folder of its own.
    /// </summary>
    public class GameTests : HostTest
    {
        public GameTests(HostFixture f) : base(f) { }

        /// <summary>
        /// Config section that holds the remembered extra skill keys; used both in the second
        /// start's set command and in the list of sections the config must contain.
        /// </summary>
        const string Keys = "Extra skill keys (managed automatically)";

        // First start on defaults; the second after editing the config.
        static readonly Lazy<(string first, string second, string config)> Starts = new Lazy<(string, string, string)>(() =>
        {
            // A fresh folder per run means no config exists yet, so the first start runs on
            // defaults and no other run can share or alter the file.
            var dir = Path.Combine(Path.GetTempPath(), "gaara-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only the example entry files plus the mod and stub assemblies are copied from the
            // test output folder.
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.*"))
                if (Path.GetFileName(f).StartsWith("Example.") || f.EndsWith("GaaraMod.dll") || f.EndsWith("Stubs.dll")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets"), "*", SearchOption.AllDirectories))
            {
                // Keeps each asset's path relative to the output folder, so the example finds the
                // Assets tree laid out as it was.
                var to = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Both starts replay this same script, so the health and damage lines in their outputs
            // can be compared directly.
            const string play = "gaara 0 0; enemy 0 6; aim enemy 0; press M2; wait 0.6";
            var first = Start(dir, play);
            // Runs in the same folder as the first start, so it reads the config that start wrote
            // before applying its own set commands, the two description texts, the play script and
            // the rebind of extra key 1 to B.
            var second = Start(dir, "set Body | Base health | 200; set M2 Sand Shower | Pellets | 5; set M2 Sand Shower | Charges | 3; " +
                "set Passive Absolute Defense | Sand Block charges | 5; set Debug | Verbose log | true; set " + Keys + " | Profile Player | R,V; " +
                "text GAARA_SKILL_M2_DESC; text GAARA_PASSIVE_DESC; " + play + "; bind 1 B");
            // Read only after both processes have exited, so the file holds the second start's
            // writes, including the B binding.
            var config = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "henry.Gaara.cfg"));
            Directory.Delete(dir, true);
            return (first, second, config);
        });

        static string Start(string dir, string commands)
        {
            // Standard output is redirected so the whole printed run comes back as one string.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(dir, "Example.dll"));
            psi.ArgumentList.Add(commands);
            using var p = Process.Start(psi);
            // Reading to the end before WaitForExit keeps a full output pipe from blocking the
            // child while this side waits.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void ConfigIsWrittenWithEverySectionAndItsValuesTakeEffectOnTheNextStart()
        {
            var (first, second, config) = Starts.Value;
            foreach (var s in new[] { "Body", "Passive Absolute Defense", "M1 Desert Hands", "Sanded", "M2 Sand Shower", "C Sand Coffin",
                "Shift Desert Suspension", "X Desert Wave", "R Sand Tsunami", "Voice", "Wall Run", "Debug", Keys })
                Assert.Contains("[" + s + "]", config);
            // Defaults are 140 health and 3 Sand Blocks; the second start raises them to 200 and
            // 5.
            Assert.Contains("gaara hp=140/140 blocks=3/3", first);
            Assert.Contains("M2=2/2", first);
            Assert.Contains("gaara hp=200/200 blocks=5/5", second);
            Assert.Contains("M2=3/3", second);
            Assert.Contains("5 pellets for", second);
            Assert.Contains("Holds <style=cIsUtility>3 charges", second);
            Assert.Contains("holds <style=cIsUtility>5 Sand Blocks", second);
            // Eight pellets of about 11 each, then five.
            Assert.Contains("enemy 0 hp=22.", first);
            Assert.Contains("enemy 0 hp=55.", second);
        }

        [Fact]
        public void VerboseLogCarriesTheTraceLinesOnlyWhenOn()
        {
            var (first, second, _) = Starts.Value;
            // Verbose log is off on the first start, so it prints no DAMAGE or SFX trace lines.
            Assert.DoesNotContain("log Info: DAMAGE ", first);
            Assert.DoesNotContain("log Info: SFX ", first);
            Assert.Contains("buffs=[GaaraSanded]", first);
            // Five DAMAGE lines, one per pellet after Pellets was set to 5.
            Assert.Equal(5, second.Split('\n').Count(l => l.StartsWith("log Info: DAMAGE source=M2 ")));
        }

        [Fact]
        public void ExtraSkillKeysAreSeededRestoredAndRememberedWithoutTakingAKeyInUse()
        {
            var (first, second, config) = Starts.Value;
            // Actions 100 and 101 are the two extra skill slots, seeded with X and C on a first
            // launch.
            Assert.Contains("GAARA_KEYS action 100 -> X (first launch default)", first);
            Assert.Contains("GAARA_KEYS action 101 -> C (first launch default)", first);
            // R is the special skill's key (action 10): not taken. V, the remembered choice, is restored.
            Assert.Contains("GAARA_KEYS not assigning R to action 100 (restoring this profile's own choice): already used by action 10", second);
            Assert.Contains("GAARA_KEYS action 101 -> V (restoring this profile's own choice)", second);
            // A rebind in the settings is remembered.
            Assert.Contains("GAARA_KEYS remembered profile Player extra skill keys B,V", second);
            // The B from "bind 1 B" is written back to the profile's entry.
            Assert.Contains("Profile Player = B,V", config);
        }

        [Fact]
        public void AtZeroHealthTheDeathStatePlaysTheDeathVoiceSpawnsTheRagdollAndEndsFlight()
        {
            // Gaara and the enemy are placed far from the origin, 6 m apart.
            var g = host.SpawnGaara(new Vector3(0f, 0f, -200f));
            var enemy = host.SpawnEnemy(new Vector3(0f, 0f, -194f));
            host.Press("Shift");
            // Past the flight's own voice line, which a death line does not talk over.
            host.Wait(2f);
            Assert.True(GaaraFlight.IsFlying(g));
            // Marks taken here mean only log lines and sound posts from the lethal hits onward are
            // checked.
            int mark = LogMark, posted = AkSoundEngine.Posted.Count;
            // The Sand Blocks take the first hits (one per frame: hits of one frame are one event).
            for (int i = 0; i < 10 && g.healthComponent.alive; i++) { host.Hit(enemy, 1000f); host.Frame(); }
            host.Wait(0.2f);
            Assert.False(g.healthComponent.alive);
            Assert.Contains(AkSoundEngine.Posted.Skip(posted), e => e.gameObject == g.gameObject && e.eventName.StartsWith("Play_Gaara_V") && e.eventName.Contains("_Death") && e.playingId != 0);
            Assert.Contains("Info: GAARA_RAGDOLL spawned", LogSince(mark));
            Assert.False(GaaraFlight.IsFlying(g));
        }
    }
}
