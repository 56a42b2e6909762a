using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace GaaraMod.Tests
{
    /// <summary>M1, M2, Shift and R pressed through the host against enemies on the stage (level 1, damage 12).</summary>
    public class SkillTests : HostTest, IDisposable
    {
        // Every hit Gaara lands that was not rejected: victim, damage before armor, damage type.
        readonly List<(CharacterBody victim, float damage, DamageType type)> hits = new List<(CharacterBody, float, DamageType)>();
        readonly On.RoR2.HealthComponent.hook_TakeDamage record;

        public SkillTests(HostFixture f) : base(f)
        {
            record = (orig, self, info) =>
            {
                orig(self, info);
                if (!info.rejected && host.Gaara && info.attacker == host.Gaara.gameObject) hits.Add((self.body, info.damage, info.damageType.damageType));
            };
            On.RoR2.HealthComponent.TakeDamage += record;
        }
        public void Dispose() => On.RoR2.HealthComponent.TakeDamage -= record;

        CharacterBody Enemy(float x, float z) => host.SpawnEnemy(new Vector3(x, 0f, z), 5000f);
        float[] Dealt(CharacterBody e) => hits.Where(h => h.victim == e).Select(h => (float)Math.Round(h.damage, 2)).ToArray();
        static float Timer(CharacterBody b, BuffDef buff) => b.timedBuffs.Where(t => t.buffDef == buff).Select(t => t.timer).DefaultIfEmpty(0f).Max();
        bool Swinging => EntityStateMachine.FindByCustomName(host.Gaara.gameObject, "Weapon").state is DesertHands;

        [Fact]
        public void DesertHandsChainsFourHitsAroundTheTargetThenALatePressRestarts()
        {
            var g = host.SpawnGaara(Vector3.zero);
            var e = Enemy(0f, 6f); var beside = Enemy(1.5f, 6f); var far = Enemy(7f, 6f);
            host.AimPoint = e.corePosition;
            host.Wait(1f);
            // Each press comes 0.2-0.3 s after the last swing ended (1.2, 1.22, 1.36, 1.67 s).
            foreach (var swing in new[] { 1.4f, 1.45f, 1.6f, 1.9f })
            {
                host.Press("M1"); host.Wait(0.2f);
                Assert.Equal(7f * 0.8375f, g.moveSpeed, 3);
                host.Wait(swing - 0.2f);
            }
            Assert.Equal(7f, g.moveSpeed, 3);
            Assert.Equal(new[] { 28.8f, 28.8f, 33.6f, 55.2f }, Dealt(e));
            Assert.Equal(4, Dealt(beside).Length);
            Assert.Empty(Dealt(far));
            Assert.Equal(new[] { false, false, false, true }, hits.Where(h => h.victim == e).Select(h => (h.type & DamageType.Stun1s) != 0));
            Assert.InRange(Timer(e, Sanded.Buff), 6.5f, 8f);
            // The chain wraps to the first form; a press past 0.8 s after the second swing's end
            // opens at the first form again instead of the third.
            host.Press("M1"); host.Wait(1.4f);
            host.Press("M1"); host.Wait(2.3f);
            host.Press("M1"); host.Wait(1.3f);
            Assert.Equal(new[] { 28.8f, 28.8f, 28.8f }, Dealt(e).Skip(4));
        }

        [Fact]
        public void HeldM1QueuesEachNextSwingAndTheChainWraps()
        {
            host.SpawnGaara(Vector3.zero);
            var e = Enemy(0f, 6f);
            host.AimPoint = e.corePosition;
            host.Wait(1f);
            // Queued swings start at 0.86 of the previous one: the fifth hit lands at about 5.1 s.
            var visual = CharVisual.Find(host.Gaara);
            bool posed = true;
            float lag = Time.time - Time.fixedTime;
            host.Hold("M1");
            // At 50 fps each frame ends on a physics step, so a queued swing replaces the running
            // gesture at age zero; the rig keeps a finite pose through it.
            for (int f = 0; f < 265; f++)
            {
                host.Frame(Time.fixedTime + Time.fixedDeltaTime - Time.time);
                posed &= visual.Rig.GetComponentsInChildren<Transform>().All(b => float.IsFinite(b.localPosition.x));
            }
            // One frame of the old lag puts the physics clock back where it was, for the tests after this one.
            host.Release("M1"); host.Frame(lag);
            Assert.True(posed);
            Assert.Equal(5, Dealt(e).Length);
            Assert.Equal(28.8f, Dealt(e)[4]);
        }

        [Fact]
        public void M1GateHoldsTheSkillAndOneClickQueuesOnARepressOrALongHold()
        {
            var g = host.SpawnGaara(Vector3.zero);
            host.Wait(1f);
            M1Gate.Set(g, Time.fixedTime + 0.5f);
            host.Press("M1"); host.Wait(0.2f);
            Assert.False(Swinging);
            host.Wait(0.4f);
            host.Press("M1"); host.Wait(0.1f);
            Assert.True(Swinging);
            Assert.True(M1Gate.Open(null));

            var held = new InputBankTest.ButtonState { down = true };
            var click = new OneClick(false);
            Assert.False(click.Queue(held, true));
            host.Wait(0.25f);
            Assert.False(click.Queue(held, false));
            Assert.True(click.Queue(held, true));
            // A chained click keeps the running hold; a fresh one starts it again.
            Assert.True(new OneClick(true).Queue(held, true));
            Assert.False(new OneClick(false).Queue(held, true));
            var again = new OneClick(false);
            Assert.False(again.Queue(default, false));
            Assert.True(again.Queue(held, false));
        }

        [Fact]
        public void ComboSlowLeavesTheMoveSpeedFractionUntilItEnds()
        {
            var g = host.SpawnGaara(Vector3.zero);
            ComboSlow.Set(g, 0.5f); host.Frame();
            // It adds to the other reductions: with Slow50 the sum is 1 + 0.5 + (1 / 0.8375 - 1).
            g.AddTimedBuff(RoR2Content.Buffs.Slow50, 0.2f); host.Frame();
            Assert.Equal(7f / (0.5f + 1f / 0.8375f), g.moveSpeed, 3);
            host.Wait(0.6f);
            Assert.Equal(7f, g.moveSpeed, 3);
            ComboSlow.Set(g, 5f); host.Frame(); ComboSlow.Set(g, 0f); host.Frame();
            Assert.Equal(7f, g.moveSpeed, 3);
        }

        [Fact]
        public void SandShowerHitsWithEightPelletsAndSandsTheEnemy()
        {
            host.SpawnGaara(Vector3.zero);
            var e = Enemy(0f, 6f);
            host.AimPoint = e.corePosition;
            host.Press("M2"); host.Wait(1f);
            Assert.Equal(Enumerable.Repeat(11.04f, 8), Dealt(e));
            Assert.True(Sanded.Has(e));
        }

        [Fact]
        public void SandShowerHasTwoChargesOfTwoAndAHalfSeconds()
        {
            var g = host.SpawnGaara(Vector3.zero);
            var e = Enemy(0f, 6f);
            host.AimPoint = e.corePosition;
            host.Press("M2"); host.Wait(0.5f);
            host.Press("M2"); host.Wait(0.5f);
            host.Press("M2"); host.Wait(1f);
            Assert.Equal(16, Dealt(e).Length);
            Assert.Equal(0, g.skillLocator.secondary.stock);
            host.Wait(0.6f);
            Assert.Equal(1, g.skillLocator.secondary.stock);
            host.Wait(2.5f);
            Assert.Equal(2, g.skillLocator.secondary.stock);
        }

        [Fact]
        public void DesertSuspensionFliesRisesDescendsAndLands()
        {
            var g = host.SpawnGaara(Vector3.zero);
            int shown = SandPlatform.Shown;
            float Y() => g.footPosition.y;
            host.Press("Shift"); host.Wait(0.6f);
            Assert.True(GaaraFlight.IsFlying(g));
            Assert.Equal(shown + 1, SandPlatform.Shown);
            float y0 = Y(); host.Wait(1f);
            Assert.Equal(y0, Y(), 0.05f);
            host.Hold("Jump"); host.Wait(0.5f);
            y0 = Y(); host.Wait(0.5f);
            Assert.Equal(3.75f, Y() - y0, 0.1f);
            host.Release("Jump"); host.Wait(0.5f);
            // A jump press while flying does not jump.
            y0 = Y(); host.Press("Jump"); host.Wait(0.5f);
            Assert.InRange(Y() - y0, -0.05f, 0.3f);
            host.Move = Vector3.right; host.Wait(0.5f);
            float x0 = g.footPosition.x; host.Wait(0.5f);
            Assert.Equal(7f * 1.1f * 0.5f, g.footPosition.x - x0, 0.1f);
            host.Move = Vector3.zero; host.Wait(0.5f);
            // Sprint held under 0.18 s does not descend; held longer it descends at 7.5 m/s.
            y0 = Y(); host.Hold("Sprint"); host.Wait(0.15f);
            Assert.Equal(y0, Y(), 0.01f);
            host.Wait(0.45f); y0 = Y(); host.Wait(0.4f);
            Assert.Equal(-3f, Y() - y0, 0.1f);
            host.Release("Sprint");
            host.Press("Shift"); host.Wait(2f);
            Assert.False(GaaraFlight.IsFlying(g));
            Assert.True(g.characterMotor.isGrounded);
            // Death ends flight.
            host.Press("Shift"); host.Wait(0.6f);
            Assert.True(GaaraFlight.IsFlying(g));
            g.healthComponent.Suicide(); host.Wait(0.3f);
            Assert.False(GaaraFlight.IsFlying(g));
        }

        [Fact]
        public void SandTsunamiHitsEachEnemyInItsPathOnceAndLeavesQuicksand()
        {
            var g = host.SpawnGaara(Vector3.zero);
            var inPath = new[] { Enemy(0f, 10f), Enemy(-30f, 25f), Enemy(20f, 50f) };
            var outside = new[] { Enemy(0f, -10f), Enemy(45f, 20f), Enemy(0f, 75f) };
            host.AimPoint = new Vector3(0f, 1f, 20f);
            host.Press("R"); host.Wait(1.5f);
            // The front runs at 24 m/s: 50 m out it has not arrived yet.
            Assert.Empty(Dealt(inPath[2]));
            host.Wait(1f);
            var late = Enemy(0f, 20f);
            host.Wait(0.6f);
            foreach (var e in inPath)
            {
                Assert.Equal(new[] { 144f }, Dealt(e));
                Assert.True(Sanded.Has(e));
                Assert.InRange(Timer(e, RoR2Content.Buffs.Slow60), 0.1f, 3f);
            }
            foreach (var e in outside) Assert.Empty(Dealt(e));
            // Standing in the swept ground slows.
            Assert.True(late.HasBuff(RoR2Content.Buffs.Slow50));
            Assert.Equal(0, g.skillLocator.special.stock);
            Assert.InRange(g.skillLocator.special.cooldownRemaining, 36.5f, 37.5f);
            // The wave settles at 2.875 s; the ground stays quicksand for 4 s more.
            host.Wait(0.7f);
            var stepsIn = Enemy(-10f, 20f);
            host.Wait(0.6f);
            Assert.True(stepsIn.HasBuff(RoR2Content.Buffs.Slow50));
            host.Wait(2.7f);
            var afterField = Enemy(10f, 20f);
            host.Wait(0.6f);
            Assert.False(afterField.HasBuff(RoR2Content.Buffs.Slow50));
        }
    }
}
