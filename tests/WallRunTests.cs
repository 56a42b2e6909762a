using System;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GaaraMod.Tests
{
    /// <summary>Wall run: jump, move into a wall raised on the stage, run along it.</summary>
    public class WallRunTests : HostTest, IDisposable
    {
        public WallRunTests(HostFixture f) : base(f) { }

        GameObject wall;
        public void Dispose() { if (wall) Object.Destroy(wall); host.Release("Sprint"); host.Move = Vector3.zero; host.Frame(); }

        // Gaara jumps at `at` and moves into a wall 3 m ahead (along +z) until he runs on it.
        WallRun Mount(Vector3 at, float tilt, Vector3 move)
        {
            var g = host.SpawnGaara(at);
            wall = host.Wall(at + new Vector3(0f, 0f, 3f), 60f, 10f, 0f, tilt);
            host.Press("Jump");
            host.Move = move.normalized;
            host.Wait(0.4f);
            var run = g.GetComponent<WallRun>();
            Assert.True(run.ViewRunning);
            return run;
        }

        static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.02f, $"{want} != {got}");

        [Fact]
        public void MovingIntoAWallInTheAirRunsAlongItAtWallSpeedScaledByMoveSpeed()
        {
            var run = Mount(new Vector3(200f, 0f, 0f), 0f, new Vector3(1f, 0f, 1f));
            var g = host.Gaara;
            Assert.False(run.ViewStanding);
            Near(Vector3.right, run.ViewTravel);
            Near(Vector3.back, run.ViewNormal);
            Assert.Equal(2.5f, run.ViewContact.z, 2);
            foreach (var sprint in new[] { false, true })
            {
                if (sprint) host.Hold("Sprint");
                host.Wait(0.1f);
                var from = g.corePosition;
                host.Wait(0.5f);
                // 9 m/s at base speed, 13.05 m/s sprinting.
                float speed = Tuning.WallSpeed.Value * g.moveSpeed / g.baseMoveSpeed;
                Assert.Equal(speed * 0.5f, (g.corePosition - from).magnitude, 1);
                Near(Vector3.right * speed * 0.5f, g.corePosition - from);
            }
            Assert.True(g.moveSpeed > g.baseMoveSpeed);
            // Input straight into the wall holds him standing on it, still facing along it.
            host.Release("Sprint");
            host.Move = Vector3.forward;
            host.Wait(0.2f);
            var at = g.corePosition;
            host.Wait(0.3f);
            Assert.True(run.ViewRunning && run.ViewStanding);
            Near(at, g.corePosition);
            Assert.Equal(0f, Vector3.Dot(run.ViewTravel, run.ViewNormal), 3);
            Assert.Equal(1f, run.ViewTravel.magnitude, 3);
        }

        [Fact]
        public void APathMoreDownwardThanTheMinimumAngleEndsTheRun()
        {
            // An overhang leaning 10 degrees: moving into it at 45 degrees lays a path about 9.7
            // degrees downward (kept), at 70 degrees about 25 degrees downward (ends the run).
            var run = Mount(new Vector3(0f, 0f, 200f), -10f, new Vector3(1f, 0f, 1f));
            Assert.True(run.ViewNormal.y < 0f && run.ViewTravel.y < 0f);
            host.Wait(0.3f);
            Assert.True(run.ViewRunning);
            host.Move = new Vector3(0.34f, 0f, 0.94f).normalized;
            host.Frame();
            Assert.False(run.ViewRunning);
        }

        [Fact]
        public void AJumpPressOnTheWallIsTheWallsAndSpendsNoJump()
        {
            var run = Mount(new Vector3(-200f, 0f, 0f), 0f, new Vector3(1f, 0f, 1f));
            var motor = host.Gaara.characterMotor;
            int jumps = motor.jumpCount;
            var normal = run.ViewNormal;
            host.Press("Jump");
            host.Frame();
            Assert.False(run.ViewRunning);
            Assert.Equal(jumps, motor.jumpCount);
            Assert.True(Vector3.Dot(motor.velocity, normal) > 5f && motor.velocity.y > 10f);
            // The air jump is still there afterwards.
            host.Move = Vector3.zero;
            host.Wait(0.5f);
            host.Press("Jump");
            host.Frame();
            Assert.Equal(jumps + 1, motor.jumpCount);
        }
    }
}
