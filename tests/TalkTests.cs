using System.Linq;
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
            var chat = ModConfig.SmallTalk.Value;
            // With chat off a villager at leisure says nothing of its own; the talk key is still answered.
            ModConfig.SmallTalk.Value = LifeLevel.Off;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                var villager = Game.Hire(x, z, open: true, close: true);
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
                ModConfig.SmallTalk.Value = chat;
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
