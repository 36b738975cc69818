using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnolor.Tests
{
    // The world every test runs in: the plug-in loaded as BepInEx loads it, then the stand-in game
    // started once.
    internal static class Game
    {
        private static Player _player;

        internal static Player Player => Ensure();

        internal static Player Ensure()
        {
            if (_player != null) return _player;
            foreach (var type in typeof(JalnolorPlugin).Assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                new GameObject(type.Name).AddComponent(type);
            _player = GameHost.Start();
            return _player;
        }
    }
}
