using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Watching as a player runs it: Villagers → a villager → W hands the game camera to the villager, and
    // Escape gives it back where it was.
    public class WatchTests
    {
        private static GameObject Near(string prefab, float x, float z) =>
            GameHost.Objects(prefab).FirstOrDefault(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, z)) < 1f);

        [Fact]
        public void TheCameraFollowsAWatchedVillagerAndComesBackOnLeaving()
        {
            Game.Ensure();
            const float x = 46000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            var pack = Game.Player.GetInventory();
            GameHost.Goto(Game.Player, x, z);
            try
            {
                PlayerLoop.Seconds(12f);
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, z));
                var hearth = Near("Jalnolor_ColonyHearth", x, z).GetComponent<ZNetView>().GetZDO();
                for (int frame = 0; frame < 1500 && !Kolony.Sorted(hearth); frame++) PlayerLoop.Frame();

                // A villager hired and opened on the Villagers panel.
                Assert.True(GameHost.Give(Game.Player, "Coins", 50));
                Press(key);
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                var villager = Villager.Instances.Single(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, z)) < 20f);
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
                foreach (var thing in GameHost.Objects())
                    if (thing != Game.Player.gameObject && Utils.DistanceXZ(thing.transform.position, new Vector3(x, 0f, z)) < 50f)
                        ZNetScene.instance.Destroy(thing);
                pack.RemoveAll();
                Game.Player.transform.position = was;
                PlayerLoop.Frame();
            }
        }
    }
}
