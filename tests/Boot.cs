/*
 * Boots the example host once through xUnit's collection fixture and shares it with the test
 * classes in the "host" collection. Before each test body runs, the base constructor destroys the
 * previous test's enemies, releases the listed buttons, zeroes movement and advances one frame.
 * Tests therefore share one host but start from the same input and enemy state. The load test
 * checks the boot log, then spawns a body and a master-made body to check stats, catalog entries
 * and spawning.
 */
using System.Linq;
using GaaraMod.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace GaaraMod.Tests
{
    /// <summary>The plug-in is loaded once per test run through the example's host code; each test makes fresh bodies.</summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }

    public class HostFixture
    {
        public Host Host { get; } = Host.Boot();
    }

    [Collection("host")]
    public abstract class HostTest
    {
        protected readonly Host host;
        protected HostTest(HostFixture f)
        {
            host = f.Host;
            // A fresh stage for each test: old bodies gone, buttons up, no move input.
            foreach (var e in host.Enemies) if (e) Object.Destroy(e.gameObject);
            host.Enemies.Clear();
            // Releases each button a previous test may have left pressed.
            foreach (var k in new[] { "M1", "M2", "Shift", "R", "X", "C", "Jump", "Sprint" }) host.Release(k);
            host.Move = Vector3.zero;
            // The frame lets the destroys and released buttons take effect before the test body
            // starts.
            host.Frame();
        }
        /// <summary>
        /// Taking the log's length now and passing it to LogSince returns only the lines added
        /// afterwards; a mark of 10 on a 13-line log gives the last 3.
        /// </summary>
        protected int LogMark => host.Log.Count;
        protected string[] LogSince(int mark) => host.Log.Skip(mark).ToArray();
    }

    public class LoadTests : HostTest
    {
        public LoadTests(HostFixture f) : base(f) { }

        [Fact]
        public void LoadingRegistersGaaraWithItsStatsSkillsAndSkins()
        {
            // The boot line must report eight skills and end with four skins.
            Assert.Contains(host.Log, l => l.Contains("GAARA_READY body=") && l.Contains(" skills=8 ") && l.EndsWith(" skins=4"));
            var gaara = host.SpawnGaara(Vector3.zero);
            Assert.Equal(140f, gaara.maxHealth);
            Assert.Equal(12f, gaara.damage);
            Assert.Equal(12f, gaara.armor);
            Assert.Equal(7f, gaara.moveSpeed);
            Assert.Equal(2, gaara.maxJumpCount);
            Assert.Equal("GaaraBody", BodyCatalog.GetBodyName(BodyCatalog.FindBodyIndex(Plugin.Body)));
            Assert.Same(Plugin.Body, SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("Gaara")).bodyPrefab);
            var master = Object.Instantiate(Plugin.Master).GetComponent<CharacterMaster>();
            // A copy of the registered master must spawn a body named after the body prefab. Both
            // objects are destroyed afterwards, since the base constructor clears only enemies.
            var spawned = master.SpawnBody(new Vector3(30f, 0f, 30f), Quaternion.identity);
            Assert.StartsWith("GaaraBody", spawned.name);
            Object.Destroy(master.gameObject); Object.Destroy(spawned.gameObject);
        }
    }
}
