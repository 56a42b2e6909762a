using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace GaaraMod.Tests
{
    /// <summary>X Desert Wave (Sand Bastion) and C Sand Coffin / Mass Sand Burial through the extra keys.</summary>
    public class ExtraSkillTests : HostTest
    {
        public ExtraSkillTests(HostFixture f) : base(f) { }

        GenericSkill X => host.Gaara.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraFirst;
        GenericSkill C => host.Gaara.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;
        BastionActor Wall => BastionActor.Active.FirstOrDefault(a => a && a.owner == host.Gaara.gameObject);

        // An enemy with 400 health and no regeneration, so health shows exactly what it took.
        CharacterBody Foe(float x, float z)
        {
            var e = host.SpawnEnemy(new Vector3(x, 0f, z), 400f);
            e.baseRegen = 0f; e.levelRegen = 0f; e.RecalculateStats();
            return e;
        }
        void Press(string key, Vector3 aim) { host.AimPoint = aim; host.Press(key); host.Frame(); }

        [Fact]
        public void WallStopsEnemiesAndTheirShotsLetsGaaraThroughAndCollapsesForward()
        {
            var gaara = host.SpawnGaara(Vector3.zero);
            var walker = Foe(6f, 30f);
            var behind = Foe(3f, 10f);
            // A binding that shows X but carries Z's element id fires on Z: applying the profile rebuilds it on X, and X fires.
            var kb = host.User.userProfile.keyboardMap;
            int first = ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId;
            kb.AllMaps.First(m => m.actionId == first).elementIdentifierId = Rewired.Keyboard.GetElementIdentifierId(Rewired.KeyboardKeyCode.Z);
            host.User.ApplyUserProfileBindingsToRewiredPlayer();
            Assert.Equal(Rewired.Keyboard.GetElementIdentifierId(Rewired.KeyboardKeyCode.X), kb.AllMaps.Single(m => m.actionId == first).elementIdentifierId);
            Press("X", new Vector3(0f, 0f, 20f));
            host.Wait(1f);
            Assert.True((Wall.center - new Vector3(0f, 0f, 20f)).magnitude < 0.1f);
            Assert.Equal(44f, Wall.width); Assert.Equal(22f, Wall.height);

            walker.inputBank.moveVector = Vector3.back;
            host.Wait(2f);
            walker.inputBank.moveVector = Vector3.zero;
            Assert.InRange(walker.footPosition.z, 22f, 23.5f);

            var shot = host.Shoot(walker);
            host.Wait(0.5f);
            Assert.True(shot == null);

            host.Move = Vector3.forward;
            host.Wait(3.5f);
            host.Move = Vector3.zero;
            Assert.True(gaara.footPosition.z > 23f);

            Press("X", new Vector3(0f, 0f, 40f));
            host.Wait(0.6f);
            Assert.Equal(316f, walker.healthComponent.health, 2);
            Assert.True(Sanded.Has(walker));
            Assert.Equal(400f, behind.healthComponent.health);
            Assert.Equal(0, X.stock);
            Assert.InRange(X.cooldownRemaining, 13f, 14f);
        }

        [Fact]
        public void WallHoldsItsStockWhileStandingAndReleasesItAtItsNaturalEnd()
        {
            host.SpawnGaara(Vector3.zero);
            var far = Foe(0f, 34f);
            Press("X", new Vector3(0f, 0f, 60f));
            host.Wait(0.2f);
            // The sand tube thrown from the gourd keeps its rings turned alike along its arc
            // (25 rings of 10 vertices, the last closing the ring).
            var v = Object.FindObjectsOfType<SandTube>().Single().GetComponent<MeshFilter>().sharedMesh.vertices;
            var spoke = Enumerable.Range(0, 25).Select(i => (v[i * 10] - Enumerable.Range(0, 9).Aggregate(Vector3.zero, (c, k) => c + v[i * 10 + k]) / 9f).normalized).ToArray();
            Assert.All(Enumerable.Range(1, 24), i => Assert.True(Vector3.Dot(spoke[i - 1], spoke[i]) > 0.8f));
            host.Wait(0.3f);
            Assert.InRange(Wall.center.z, 29.9f, 30f);
            host.Wait(9f);
            Assert.Equal(1, X.stock);
            Assert.Equal(0f, X.rechargeStopwatch);
            // Past its 10 s the wall sinks: the stock is gone and the cooldown runs, so a press
            // in the sinking window neither collapses it nor raises another.
            host.Wait(0.7f);
            Assert.Equal(0, X.stock);
            Assert.InRange(X.cooldownRemaining, 13f, 14f);
            Press("X", Vector3.zero);
            host.Wait(1.2f);
            Assert.Null(Wall);
            // The sand that returns from 30 m reaches the gourd and puffs there.
            var mouth = CharVisual.Find(host.Gaara).GourdMouth.position;
            Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "GaaraSandFx" && (p.transform.position - mouth).magnitude < 0.5f);
            Assert.Equal(400f, far.healthComponent.health);
            Assert.Equal(0, X.stock);
        }

        [Fact]
        public void CoffinsHoldSandedEnemiesAndOneBurialCrushesThemAll()
        {
            host.SpawnGaara(Vector3.zero);
            var a = Foe(0f, 8f);
            var b = Foe(1.5f, 8f);
            Press("M1", a.corePosition);
            host.Wait(1f);
            Assert.True(Sanded.Has(a) && Sanded.Has(b));
            float hpA = a.healthComponent.health, hpB = b.healthComponent.health;

            Press("C", a.corePosition);
            host.Wait(2f);
            Assert.Equal(hpA - 2.4f, a.healthComponent.health, 2);
            Assert.True(a.footPosition.y > 3f);
            Press("C", b.corePosition);
            host.Wait(1f);
            Assert.Equal(2, CoffinActor.CountFor(host.Gaara.gameObject));
            Assert.Equal(1, C.stock);

            // Pressed anywhere: both coffins crush 0.45 s later, each prisoner taking 108 and
            // the other coffin's 30 blast.
            hpA = a.healthComponent.health; hpB = b.healthComponent.health;
            Press("C", new Vector3(0f, 0f, -10f));
            host.Wait(0.3f);
            Assert.InRange(hpA - a.healthComponent.health, 0f, 1.3f);
            host.Wait(0.3f);
            // A holding tick of 1.2 may fall in the window.
            Assert.InRange(hpA - a.healthComponent.health, 138f, 139.3f);
            Assert.InRange(hpB - b.healthComponent.health, 138f, 139.3f);
            Assert.Equal(0, C.stock);
            Assert.InRange(C.cooldownRemaining, 5f, 6f);
        }

        [Fact]
        public void CoffinTakesTheSandedTargetAndAimingAtACoffinBuriesEveryOne()
        {
            host.SpawnGaara(Vector3.zero);
            var plain = Foe(0f, 10f);
            var side = Foe(2.5f, 10f);
            var other = Foe(-6f, 6f);
            // No Sanded enemy and no coffin: nothing.
            Press("C", plain.corePosition);
            host.Wait(0.5f);
            Assert.Equal(0, CoffinActor.CountFor(host.Gaara.gameObject));
            Assert.Equal(1, C.stock);
            Assert.Equal(0f, C.cooldownRemaining);

            // Aimed at a plain enemy, the Sanded one beside it in the aim cone is taken.
            Sanded.Apply(side); Sanded.Apply(other);
            Press("C", plain.corePosition);
            host.Wait(0.5f);
            Assert.True(CoffinActor.IsCoffined(side.gameObject));
            Assert.False(CoffinActor.IsCoffined(plain.gameObject));
            Press("C", other.corePosition);
            host.Wait(0.5f);
            Assert.True(CoffinActor.IsCoffined(other.gameObject));

            // Aimed at one coffin: every coffin is buried.
            float hpSide = side.healthComponent.health, hpOther = other.healthComponent.health;
            Press("C", side.corePosition);
            host.Wait(0.6f);
            Assert.InRange(hpSide - side.healthComponent.health, 108f, 109.3f);
            Assert.InRange(hpOther - other.healthComponent.health, 108f, 109.3f);
            Assert.Equal(0, CoffinActor.CountFor(host.Gaara.gameObject));
        }
    }
}
