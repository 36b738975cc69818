using Jalnolor.Gui;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Watching as a player runs it: Villagers → a villager → W hands the game camera to the villager, and
    // Escape gives it back where it was.
    public class WatchTests
    {
        [Fact]
        public void TheCameraFollowsAWatchedVillagerAndComesBackOnLeaving()
        {
            Game.Ensure();
            const float x = 46000f, z = 0f;
            var was = Game.Player.transform.position;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // A villager hired and opened on the Villagers panel.
                var villager = Game.Hire(x, z, open: true);
                Click(villager.DisplayName());

                var camera = Utils.GetMainCamera().transform;
                Vector3 before = camera.position;
                Quaternion turned = camera.rotation;
                Press(KeyCode.W);
                Assert.True(WatchCamera.Watching);
                Assert.False(GameCamera.instance.enabled);
                Assert.StartsWith("Watching " + villager.DisplayName(), Jalnolor.Core.Report.Last);

                // The camera eases in behind the villager and stays with them as they walk off.
                PlayerLoop.Seconds(1f);
                Assert.True(Utils.DistanceXZ(camera.position, villager.transform.position) < 10f);
                villager.transform.position += new Vector3(8f, 0f, 0f);
                PlayerLoop.Seconds(1f);
                Assert.True(Utils.DistanceXZ(camera.position, villager.transform.position) < 10f);

                // Escape leaves: the game camera is given back where it was.
                Press(KeyCode.Escape);
                Assert.False(WatchCamera.Watching);
                Assert.True(GameCamera.instance.enabled);
                Assert.Equal(before, camera.position);
                Assert.Equal(turned, camera.rotation);
            }
            finally
            {
                if (WatchCamera.Watching) Press(KeyCode.Escape);
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
