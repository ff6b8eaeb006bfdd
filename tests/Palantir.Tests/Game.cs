using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Palantir;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Palantir.Tests
{
    /// <summary>
    /// Creates the plugin once, as BepInEx does, with its config folder in a new temporary
    /// folder; each test then loads its own world.
    /// </summary>
    internal static class Game
    {
        public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "palantir-tests-" + Guid.NewGuid().ToString("N"));

        static Game()
        {
            Paths.ConfigPath = ConfigPath;
            Chainloader.Start(typeof(PalantirPlugin).Assembly);
        }

        public static Player Load(bool server = true)
        {
            FejdStartup.LoadWorld(server);
            return Player.m_localPlayer;
        }

        public static void Frames(float seconds, params KeyCode[] pressed)
        {
            Engine.Step(0.05f, pressed);
            for (float t = 0.05f; t < seconds; t += 0.05f)
            {
                Engine.Step(0.05f);
            }
        }
    }
}
