/*
 * Tests Gaara's SandGuard blocks, which stop qualifying hits with no health loss and spend one
 * charge per hit event. Charges return one at a time and pass through OnSerialize/OnDeserialize to
 * a client component. Hits come either through the host's Hit and Shoot, or through Take, which
 * calls TakeDamage directly with the enemy's core as the hit position. Other tests check that a
 * block spawns a networked shield effect with a limited life, that a wall-destroyed projectile
 * spawns the wall-hit effect, and that the HUD pip row under the third skill icon follows the
 * charges.
 */
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace GaaraMod.Tests
{
    /// <summary>Absolute Defense (Sand Blocks), its HUD pips, and the shield and wall-hit effects.</summary>
    public class DefenseTests : HostTest
    {
        public DefenseTests(HostFixture f) : base(f) { }

        /// <summary>
        /// Set by Stage, which each test calls first because the base constructor only destroys
        /// enemies.
        /// </summary>
        CharacterBody gaara, enemy;
        SandGuard Guard => gaara.GetComponent<SandGuard>();
        float Hp => gaara.healthComponent.health;

        /// <summary>
        /// Gaara at the origin and one enemy 6 units ahead on +z, then one frame.
        /// </summary>
        void Stage()
        {
            gaara = host.SpawnGaara(Vector3.zero);
            enemy = host.SpawnEnemy(new Vector3(0f, 0f, 6f));
            host.Frame();
        }

        DamageInfo Take(GameObject attacker, float damage, GameObject inflictor = null)
        {
            // The inflictor defaults to the attacker. Repeated Take calls from one attacker in one
            // frame therefore count as one hit event.
            var info = new DamageInfo { attacker = attacker, inflictor = inflictor ?? attacker, damage = damage, position = enemy.corePosition };
            gaara.healthComponent.TakeDamage(info);
            return info;
        }

        [Fact]
        public void ThreeSandBlocksStopHeavyEnemyHitsThenTheHitLandsAndABlockReturns()
        {
            Stage();
            Assert.Equal(3, Guard.Charges);
            // Each hit on its own physics step, so none is taken for the same event.
            for (int i = 0; i < 3; i++) { host.Hit(enemy, 20f); host.Wait(0.03f); }
            // All three 20-damage hits were blocked, so health stays at its 140 maximum.
            Assert.Equal(140f, Hp);
            Assert.Equal(0, Guard.Charges);
            host.Hit(enemy, 20f); host.Frame();
            // With armor 12 (the 100/112 factor the ally test uses), a 20 hit deals about 17.9 and
            // leaves about 122.1, below the 125 bound.
            Assert.True(Hp < 125f, "with no block left the hit lands: " + Hp);
        }

        [Fact]
        public void BlockedHitSpawnsTheShieldEffectWhichEndsAfterItsLife()
        {
            // Both effect prefabs must be registered in the EffectCatalog.
            var defs = Enumerable.Range(0, EffectCatalog.effectCount).Select(i => EffectCatalog.GetEffectDef((EffectIndex)i).prefab).ToArray();
            Assert.Contains(SandFx.Shield, defs);
            Assert.Contains(SandFx.WallHit, defs);
            Stage();
            int mark = EffectManager.Spawned.Count;
            host.Hit(enemy, 20f);
            // Skipping to the mark isolates what this hit spawned, and Single requires exactly one
            // effect.
            var fx = EffectManager.Spawned.Skip(mark).Single();
            Assert.Same(SandFx.Shield, fx.prefab);
            Assert.True(fx.transmit);
            // The panel point sits radius + 0.55 out from the core, toward the attacker.
            Vector3 expect = gaara.corePosition + Vector3.forward * (gaara.radius + 0.55f);
            // The enemy stands at z = 6 on Gaara's level, so the direction toward it is
            // Vector3.forward. The 0.001 tolerance absorbs float error.
            Assert.True((fx.data.origin - expect).magnitude < 1e-3f, fx.data.origin + " vs " + expect);
            Assert.Equal(gaara.corePosition, fx.data.start);
            host.Frame();
            var shield = fx.instance.GetComponent<SandShieldFx>();
            // Reading FxBase's private data field by reflection shows the shield component
            // received the same EffectData object that was spawned.
            Assert.Same(fx.data, typeof(FxBase).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(shield));
            host.Wait(0.5f);
            Assert.True(fx.instance, "alive within its 0.56 s life");
            // 0.6 s in total is past the 0.56 s life, so the instance must be destroyed.
            host.Wait(0.1f);
            Assert.False(fx.instance, "gone after its life");
        }

        [Fact]
        public void ProjectileDeletedByTheBastionWallSpawnsTheWallHitEffect()
        {
            Stage();
            Object.Destroy(enemy.gameObject);
            enemy = host.SpawnEnemy(new Vector3(0f, 0f, 30f));
            // The enemy is moved to z = 30, and the wall is placed facing +z at z = 18, between it
            // and Gaara.
            BastionActor.Spawn(gaara, new Vector3(0f, 0f, 18f), Vector3.forward);
            host.Wait(1f);
            int mark = EffectManager.Spawned.Count;
            host.Shoot(enemy);
            host.Wait(1f);
            Assert.Contains(EffectManager.Spawned.Skip(mark), s => s.prefab == SandFx.WallHit);
            // The projectile never reached Gaara, so health is still full.
            Assert.Equal(140f, Hp);
            // The walls are destroyed here because the base constructor clears only enemies.
            foreach (var a in BastionActor.Active.ToArray()) if (a) Object.Destroy(a.gameObject);
            host.Frame();
        }

        [Fact]
        public void SmallDotAttackerlessSelfAndAllyHitsPassWithoutSpendingABlock()
        {
            Stage();
            var ally = host.SpawnEnemy(new Vector3(4f, 0f, 0f));
            // On Gaara's team, so its hit counts as an ally hit.
            ally.teamComponent.teamIndex = TeamIndex.Player;
            host.Frame();
            // 4% of 140 is 5.6: a 5.5 hit is below it, 5.6 is blocked.
            var infos = new[]
            {
                Take(enemy.gameObject, 5.5f),
                new DamageInfo { attacker = enemy.gameObject, damage = 20f, dotIndex = DotController.DotIndex.Bleed },
                new DamageInfo { attacker = enemy.gameObject, damage = 20f, damageType = DamageType.DoT },
                Take(null, 20f), Take(gaara.gameObject, 20f), Take(ally.gameObject, 20f),
            };
            // These two infos were built without Take, so they are applied here. One marks damage
            // over time by dotIndex, the other by the DoT damage type.
            gaara.healthComponent.TakeDamage(infos[1]); gaara.healthComponent.TakeDamage(infos[2]);
            Assert.All(infos, i => Assert.False(i.rejected));
            Assert.Equal(3, Guard.Charges);
            // The bound is 140 − 5·18·100/112 ≈ 59.6. If each passing hit is reduced only by
            // armor, even one blocked 20-damage hit would leave health near 63.7, above it.
            Assert.True(Hp < 140f - 5f * 18f * 100f / 112f, "every passing hit lands: " + Hp);
            // A new frame makes the next hit a separate event.
            host.Frame();
            Assert.True(Take(enemy.gameObject, 5.6f).rejected);
            Assert.Equal(2, Guard.Charges);
        }

        [Fact]
        public void SecondDamageInfoOfTheSameEventIsRejectedWithoutSpending()
        {
            Stage();
            var bullet = new GameObject("Bullet");
            Assert.True(Take(enemy.gameObject, 20f).rejected);
            Assert.True(Take(enemy.gameObject, 30f).rejected);
            // The second info from the same attacker and inflictor in one frame is rejected but
            // spends nothing: two rejections, one charge used.
            Assert.Equal(2, Guard.Charges);
            // Another inflictor on the same frame is another hit.
            Assert.True(Take(enemy.gameObject, 20f, bullet).rejected);
            Assert.Equal(1, Guard.Charges);
            host.Frame();
            // After a frame the same attacker makes a new event, which spends the last block.
            Assert.True(Take(enemy.gameObject, 20f).rejected);
            Assert.Equal(0, Guard.Charges);
            Assert.Equal(140f, Hp);
            Object.Destroy(bullet);
        }

        [Fact]
        public void OneBlockComesBackEveryThreeSeconds()
        {
            Stage();
            float t0 = Time.fixedTime;
            var bullet = new GameObject("Bullet");
            // The bullet is a different inflictor, so the second hit in this frame is its own
            // event and spends a second block.
            Take(enemy.gameObject, 20f); Take(enemy.gameObject, 20f, bullet);
            Object.Destroy(bullet);
            Assert.Equal(1, Guard.Charges);
            while (Guard.Charges == 1) host.Frame();
            // Time.fixedTime is measured from before the hits. The ranges allow a few steps past 3
            // s for the first returned block and 6 s for the second.
            Assert.InRange(Time.fixedTime - t0, 2.98f, 3.05f);
            while (Guard.Charges == 2) host.Frame();
            Assert.InRange(Time.fixedTime - t0, 5.98f, 6.1f);
            // The third block returns within 3.2 more seconds, restoring all three.
            host.Wait(3.2f);
            Assert.Equal(3, Guard.Charges);
        }

        [Fact]
        public void ChargesReachAClientThroughSerialisation()
        {
            // The server takes its number of blocks from the config; the client's default is 3.
            Tuning.ShieldCharges.Value = 5f;
            // The config is restored in finally so a failing Stage cannot leave five charges for
            // later tests. The guard spawned here keeps five, as the MaxCharges check shows.
            try { Stage(); }
            finally { Tuning.ShieldCharges.Value = 3f; }
            Take(enemy.gameObject, 20f); host.Frame();
            // Two hits on separate frames leave 3 of 5. Then 1.5 s of a 3 s recharge puts the next
            // block near 0.5, inside the 0.45–0.6 range checked below.
            Take(enemy.gameObject, 20f); host.Wait(1.5f);
            var w = new NetworkWriter();
            // OnSerialize with initialState false must report that it wrote data.
            Assert.True(Guard.OnSerialize(w, false));
            var client = new GameObject("ClientGaara").AddComponent<SandGuard>();
            // A bare SandGuard on a new object reads the bytes. Charges, maximum and recharge
            // fraction must all arrive.
            client.OnDeserialize(new NetworkReader(w.ToArray()), false);
            Assert.Equal(3, client.Charges);
            Assert.Equal(5, client.MaxCharges);
            Assert.InRange(client.RechargeFrac, Guard.RechargeFrac - 0.003f, Guard.RechargeFrac + 0.003f);
            Assert.InRange(client.RechargeFrac, 0.45f, 0.6f);
            Object.Destroy(client.gameObject);
        }

        [Fact]
        public void HudPipsFollowTheChargesAndHideForBodiesWithoutSandGuard()
        {
            Stage();
            // The pip row is found by name as a child of the third skill icon (index 2).
            var row = host.Hud.skillIcons[2].transform.Find("GaaraShieldPips");
            // Reads each pip's Fill image in child order.
            float[] Fills() => Enumerable.Range(0, row.childCount).Select(i => row.GetChild(i).Find("Fill").GetComponent<Image>().fillAmount).ToArray();
            Assert.True(row.gameObject.activeSelf);
            Assert.Equal(new[] { 1f, 1f, 1f }, Fills());
            Take(enemy.gameObject, 20f); host.Frame();
            // Two blocks on separate frames leave one charge, and 1.5 s recharges the second pip
            // about halfway while the third stays empty.
            Take(enemy.gameObject, 20f); host.Wait(1.5f);
            var f = Fills();
            Assert.Equal(1f, f[0]);
            Assert.InRange(f[1], 0.45f, 0.6f);
            Assert.Equal(0f, f[2]);
            // Pointing the HUD at the enemy, which has no SandGuard, must hide the row, and
            // pointing it back at Gaara shows it again.
            host.Hud.targetBodyObject = enemy.gameObject;
            host.Frame();
            Assert.False(row.gameObject.activeSelf);
            host.Hud.targetBodyObject = gaara.gameObject;
            host.Frame();
            Assert.True(row.gameObject.activeSelf);
        }
    }
}
