using System.Linq;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Talking to a hired villager with the talk key: it answers aloud, above its head.
    public class TalkTests
    {
        [Fact]
        public void AHiredVillagerLookedAtAnswersTheTalkKeyAloud()
        {
            Game.Ensure();
            const float x = 33000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            var chat = ModConfig.SmallTalk.Value;
            // With chat off a villager at leisure says nothing of its own; the talk key is still answered.
            ModConfig.SmallTalk.Value = LifeLevel.Off;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                PlayerLoop.Seconds(12f);
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, z));
                var hearth = GameHost.Objects("Jalnolor_ColonyHearth")
                    .First(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, z)) < 1f).GetComponent<ZNetView>().GetZDO();
                for (int frame = 0; frame < 1500 && !Colonies.Kolony.Sorted(hearth); frame++) PlayerLoop.Frame();

                Assert.True(GameHost.Give(Game.Player, "Coins", 50));
                Press(key);
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                Press(key);
                var villager = Villager.Instances.Single(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, z)) < 20f);
                var said = Chat.instance.m_npcTexts;

                // The talk key with nobody in view: nobody answers.
                GameHost.Look(Game.Player, x + 3f, z + 3f);
                Press(ModConfig.TalkHotkey.Value);
                Assert.DoesNotContain(said, t => t.m_talker == villager.gameObject);

                // Looking at the villager, it greets the player by name.
                var at = villager.transform.position;
                GameHost.Look(Game.Player, at.x, at.z);
                Press(ModConfig.TalkHotkey.Value);
                var line = said.Single(t => t.m_talker == villager.gameObject);
                Assert.Contains(Game.Player.GetPlayerName(), line.m_text);
            }
            finally
            {
                foreach (var thing in GameHost.Objects())
                    if (thing != Game.Player.gameObject && Utils.DistanceXZ(thing.transform.position, new Vector3(x, 0f, z)) < 50f)
                        ZNetScene.instance.Destroy(thing);
                Game.Player.transform.position = was;
                ModConfig.SmallTalk.Value = chat;
                PlayerLoop.Frame();
            }
        }
    }
}
