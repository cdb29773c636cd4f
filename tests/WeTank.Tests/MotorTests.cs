using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class MotorTests
    {
        [Fact]
        public void WDrivesTheLocalTankForward()
        {
            // Play.Start moves the bots to (82, 64), away from this spot.
            TankActor me = Play.Start(1);
            // Yaw 0 heads along +z, so x should stay at 30.
            Play.Place(me, 30f, 30f, 0f);
            Input.SetKey(KeyCode.W, true);
            // Releasing W in finally keeps a failure from leaving the key held for later tests.
            try { Game.Frames(60); }
            finally { Input.SetKey(KeyCode.W, false); }
            Assert.InRange(me.Position.z - 30f, 7f, 10.5f);     // up to 10 m/s after a short ramp
            Assert.Equal(30f, me.Position.x, 2);
            Game.BackToMenu();
        }

        [Fact]
        public void TheTankSlidesAlongWallsAndStaysInsideThePlayArea()
        {
            TankActor me = Play.Start(1);
            var pilot = new Pilot { Throttle = 1f };
            me.InputSource = pilot;
            GameObject wall = Play.Wall(30f, 40f, 40f, 1f);        // its face at z = 39.5
            try
            {
                // Diagonally into the wall: the hull (4.42 m from centre to corner at 45°) stops at it
                // and keeps the motion along it (7 m/s of the 10).
                Play.Place(me, 20f, 31f, 45f);
                Game.Frames(120);
                // The centre stops 4.42 m short of the face, allowing up to 0.3 m further back.
                Assert.InRange(me.Position.z, 39.5f - 4.42f - 0.3f, 39.5f - 4.42f + 0.01f);
                // It started at x = 20, so past 31 means it slid more than 11 m along the wall.
                Assert.True(me.Position.x > 31f, $"stuck at x={me.Position.x:F2}");

                // Driving on from outside the play area, it is clamped back 1 m inside.
                Rect area = SceneRefs.PlayArea;
                // 10 m outside the east and south edges of the play area.
                Play.Place(me, area.xMax + 10f, area.yMin - 10f, 135f);
                Game.Frames(3);
                Assert.InRange(me.Position.x, area.xMin + 1f, area.xMax - 1f);
                Assert.InRange(me.Position.z, area.yMin + 1f, area.yMax - 1f);
            }
            finally { Object.Destroy(wall); }
            Game.BackToMenu();
        }

        [Fact]
        public void TheControllerJumpsAfterStandingAndNotAgainInTheAir()
        {
            Game.BackToMenu();
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Centred at y -0.5 with a height of 1, so the top is at y 0, far from any arena.
            ground.transform.position = new Vector3(500f, -0.5f, 500f);
            ground.transform.localScale = new Vector3(20f, 1f, 20f);
            var jumper = new GameObject("Jumper").AddComponent<Controller>();
            // Starts 1.5 m up and settles onto the ground during the 180 frames.
            jumper.transform.position = new Vector3(500f, 1.5f, 500f);
            Physics.SyncTransforms();
            try
            {
                Game.Frames(180);                                  // three seconds on the ground
                float floor = jumper.transform.position.y;
                float top = floor;
                Game.Press(KeyCode.Space);
                for (int i = 0; i < 60; i++)
                {
                    // A second jump would push the peak past the 1.6 m bound.
                    if (i == 20) Game.Press(KeyCode.Space);        // in the air: no second jump
                    Game.Frames(1);
                    top = Mathf.Max(top, jumper.transform.position.y);
                }
                Assert.InRange(top - floor, 1f, 1.6f);             // v² / 2g = 1.5 m for a 1 m jump height
            }
            finally { Object.Destroy(jumper.gameObject); Object.Destroy(ground); }
        }
    }
}
