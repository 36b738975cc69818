using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnolor.Tests
{
    // The world every test runs in: the plug-in loaded as BepInEx loads it, then the stand-in game
    // started once with the example's content; a world left is started again on the next Ensure.
    internal static class Game
    {
        private static Player _player;
        private static bool _loaded;

        internal static Player Player => Ensure();

        internal static Player Ensure()
        {
            if (_player != null) return _player;
            if (!_loaded)
                foreach (var type in typeof(JalnolorPlugin).Assembly.GetTypes()
                    .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                    new GameObject(type.Name).AddComponent(type);
            _loaded = true;
            _player = GameHost.Start("Player", Content.Add);
            return _player;
        }

        /// <summary>Leaves the world the way the game does (a world is started first if none runs).</summary>
        internal static void Leave()
        {
            Ensure();
            GameHost.Quit();
            _player = null;
        }

        /// <summary>What the console printed for these lines, with the cheats on as these commands ask.</summary>
        internal static string Cheating(params string[] lines)
        {
            var was = System.Console.Out;
            var said = new StringWriter();
            System.Console.SetOut(said);
            try
            {
                global::Console.instance.TryRunCommand("devcommands");
                foreach (var line in lines) global::Console.instance.TryRunCommand(line);
                global::Console.instance.TryRunCommand("devcommands");
            }
            finally { System.Console.SetOut(was); }
            return said.ToString();
        }

        // ---- What a job test does at its own x: found a Kolony, hire, look about, take down ----

        /// <summary>The first <paramref name="prefab"/> standing within a metre of (x, z), or null.</summary>
        internal static GameObject Near(string prefab, float x, float z) =>
            GameHost.Objects(prefab).FirstOrDefault(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, z)) < 1f);

        /// <summary>How many of the item named <paramref name="token"/> the chest holds.</summary>
        internal static int Held(Container chest, string token) => Held(chest.GetInventory(), token);

        internal static int Held(Inventory inventory, string token) =>
            inventory.GetAllItems().Where(i => i.m_shared.m_name == token).Sum(i => i.m_stack);

        /// <summary>Once the world's Kolonies are known (some seconds after it loads), the player builds a hearth at
        /// (x, z) and frames run until the sorter has taken it up; the hearth's record.</summary>
        internal static ZDO Found(float x, float z)
        {
            PlayerLoop.Seconds(12f);
            Assert.True(GameHost.Place(Player, "Jalnolor_ColonyHearth", x, z));
            var hearth = Near("Jalnolor_ColonyHearth", x, z).GetComponent<ZNetView>().GetZDO();
            for (int frame = 0; frame < 1500 && !Kolony.Sorted(hearth); frame++) PlayerLoop.Frame();
            return hearth;
        }

        /// <summary>A villager hired for 50 coins with Ctrl+N on the Villagers section (the panel opened first, or
        /// closed after, when asked): the one now within 20 m of (x, z).</summary>
        internal static Villager Hire(float x, float z, bool open = false, bool close = false)
        {
            Hire(1, open, close);
            return Villager.Instances.Single(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, z)) < 20f);
        }

        /// <summary>That many villagers hired together: their coins given, then Ctrl+N pressed once for each.</summary>
        internal static void Hire(int villagers, bool open = false, bool close = false)
        {
            var key = ModConfig.ColonyScreenHotkey.Value;
            Assert.True(GameHost.Give(Player, "Coins", 50 * villagers));
            if (open) Hands.Press(key);
            Hands.Press(KeyCode.Alpha2);
            for (int i = 0; i < villagers; i++) Hands.Press(KeyCode.N, KeyCode.LeftControl);
            if (close) Hands.Press(key);
        }

        /// <summary>Everything but the player within <paramref name="radius"/> of (x, z) taken away.</summary>
        internal static void Sweep(float x, float z, float radius)
        {
            foreach (var thing in GameHost.Objects())
                if (thing != Player.gameObject && Utils.DistanceXZ(thing.transform.position, new Vector3(x, 0f, z)) < radius)
                    ZNetScene.instance.Destroy(thing);
        }

        /// <summary>A test's taking down: the panel closed if asked (and open), everything but the player within
        /// <paramref name="radius"/> of (x, z) taken away, the player put back where it was and a frame run.</summary>
        internal static void Clear(float x, float z, float radius, Vector3 was, bool close = false)
        {
            if (close && KolonyApp.IsOpen) KolonyApp.Close();
            Sweep(x, z, radius);
            Player.transform.position = was;
            PlayerLoop.Frame();
        }
    }

    // A player's hands on the keyboard and the panel: each press or click is given two frames to land.
    internal static class Hands
    {
        internal static void Press(params KeyCode[] keys)
        {
            Input.Press(keys);
            PlayerLoop.Frame();
            PlayerLoop.Frame();
        }

        internal static void Click(string words)
        {
            Assert.True(GameHost.Click(words), "no button " + words);
            PlayerLoop.Frame();
            PlayerLoop.Frame();
        }

        /// <summary>The villager's card opened by its name on the Villagers section, and on Work each job added.</summary>
        internal static void Assign(string villager, params string[] jobs)
        {
            Click(villager);
            Click("Work");
            Click("+ Add job");
            foreach (var job in jobs) Click(job);
        }
    }
}
