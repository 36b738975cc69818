using System.Linq;
using System.Reflection;
using BepInEx;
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
    }
}
