/*
 * Test harness shared by every test class. Tests call Load for a fresh world as server or client,
 * Place stones, Hover one to make it the player's target, and drive input through Frames in fixed
 * 0.05-second engine steps; Pair and PlacePair chain these for two stones. Config, Log and the
 * plugin are process-wide static state, so parallel test runs are turned off for the whole
 * assembly.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Palantir.Registration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Palantir.Tests
{
    /// <summary>
    /// Creates the plugin once, as BepInEx does, with its config folder in a new temporary
    /// folder; each test then loads its own world. What the player is told is kept in Log.
    /// </summary>
    internal static class Game
    {
        public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "palantir-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly StringWriter Log = new StringWriter();

        static Game()
        {
            Console.SetOut(Log);
            Paths.ConfigPath = ConfigPath;
            Chainloader.Start(typeof(PalantirPlugin).Assembly);
        }

        public static Player Load(bool server = true)
        {
            FejdStartup.LoadWorld(server);
            // Cleared after the world loads, so each test sees only messages from its own actions.
            Log.GetStringBuilder().Clear();
            return Player.m_localPlayer;
        }

        public static void Frames(float seconds, params KeyCode[] pressed)
        {
            // Keys are held only during the first step; the loop then adds steps until seconds is
            // reached, so Frames(0.05f) runs one step and Frames(1f) about twenty.
            Engine.Step(0.05f, pressed);
            for (float t = 0.05f; t < seconds; t += 0.05f)
            {
                Engine.Step(0.05f);
            }
        }

        public static GameObject Place(float x, float y, float z) => UnityEngine.Object.Instantiate(Prefab.PalantirPrefab, new Vector3(x, y, z), Quaternion.identity);

        public static ZDO Zdo(GameObject stone) => stone.GetComponent<ZNetView>().GetZDO();

        public static string Hover(GameObject stone)
        {
            // Setting the player's hover target makes the next key press in Frames act on this
            // stone.
            HoverText sphere = stone.GetComponentsInChildren<HoverText>()[0];
            Player.m_localPlayer.m_hovering = sphere.gameObject;
            return sphere.GetHoverText();
        }

        public static (GameObject, GameObject) PlacePair()
        {
            GameObject first = Place(0f, 30f, 0f);
            GameObject second = Place(300f, 40f, 0f);
            Pair(first, second);
            return (first, second);
        }

        public static void Pair(GameObject first, GameObject second)
        {
            // The first Alt+F press selects the hovered stone and the second, on another stone,
            // completes the pairing.
            Hover(first);
            Frames(0.05f, KeyCode.LeftAlt, KeyCode.F);
            Hover(second);
            Frames(0.05f, KeyCode.LeftAlt, KeyCode.F);
        }
    }
}
