// The host's part: loads a stand-in world as the server (a host player's game), has BepInEx create
// the plugin, then reads one player command a line from standard input (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

// Each press and wait step advances the engine clocks by this many seconds, so wait 1 runs about
// 20 steps.
const float FrameTime = 0.05f;
// This must be set before Chainloader.Start, because the plugin base class builds its ConfigFile
// from Paths.ConfigPath when the plugin is created. The first argument, if given, replaces the
// default BepInEx/config folder.
Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
// The plugin's Awake registers the Palantir prefab and applies the patches, so this runs before
// the world is loaded.
Chainloader.Start(Assembly.Load("Palantir"));
FejdStartup.LoadWorld(true);
Player player = Player.m_localPlayer;
List<GameObject> stones = new List<GameObject>();

string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped without being echoed.
    if (words.Length == 0 || words[0].StartsWith("#"))
    {
        continue;
    }

    Console.WriteLine("> " + line);
    switch (words[0])
    {
        case "place":
            // The piece is taken from the Hammer's piece table, where the ObjectDB_Awake patch
            // added it; First throws if no piece there is named Palantir.
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.First(p => p.name == "Palantir");
            // Words 1 to 3 are X, Y and Z. Stones are numbered from 1 in the order they are
            // placed, and look, remove and the wait report use that number.
            GameObject stone = UnityEngine.Object.Instantiate(prefab, new Vector3(Number(1), Number(2), Number(3)), Quaternion.identity);
            stones.Add(stone);
            Console.WriteLine($"stone {stones.Count} placed at {stone.transform.position}");
            break;
        case "look":
            // The first HoverText under the stone is read. GetHoverText goes through the
            // HoverText_GetHoverText prefix, so the printed text is what the stone's View fills
            // in.
            HoverText hover = Stone().GetComponentsInChildren<HoverText>()[0];
            player.m_hovering = hover.gameObject;
            Console.WriteLine(hover.GetHoverText());
            break;
        case "press":
            // Each word after press must be a KeyCode name, or Enum.Parse throws; the keys count
            // as pressed for this one step only.
            Engine.Step(FrameTime, words.Skip(1).Select(Enum.Parse<KeyCode>).ToArray());
            break;
        case "wait":
            for (float t = 0f; t < Number(1); t += FrameTime)
            {
                Engine.Step(FrameTime);
            }
            Console.WriteLine($"player {player.transform.position}, camera {GameCamera.instance.transform.position}, health {player.GetHealth():F1}, velocity {player.GetComponent<Rigidbody>().velocity}");
            foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
            {
                // For an effect that is not SE_Stats, stats is null and the two numbers print as
                // empty.
                SE_Stats? stats = se as SE_Stats;
                Console.WriteLine($"  effect {se.name}: health per tick {stats?.m_healthPerTick:F2}, stamina drain {stats?.m_staminaDrainPerSec:F2}, ttl {se.m_ttl:F1}");
            }
            GameObject? screen = GameObject.Find("Palantir_Media");
            // GameObject.Find skips inactive objects, so an absent or hidden screen counts as
            // alpha 0 and nothing about it is printed.
            float alpha = screen == null ? 0f : screen.GetComponent<CanvasGroup>().alpha;
            if (alpha > 0f)
            {
                Texture? shown = screen!.GetComponentsInChildren<UnityEngine.UI.RawImage>()[0].texture;
                string video = screen.GetComponent<UnityEngine.Video.VideoPlayer>().isPlaying ? ", video playing" : "";
                Console.WriteLine($"  transition screen: alpha {alpha:F2}, " + (shown == null ? "black" : $"picture {shown.width}x{shown.height}") + video);
            }
            for (int i = 0; i < stones.Count; i++)
            {
                // The ?. and == true cover stones with no Eye child; only an active Eye is
                // reported.
                if (stones[i].transform.Find("Eye")?.gameObject.activeSelf == true)
                {
                    Console.WriteLine($"  stone {i + 1} shows its eye");
                }
            }
            break;
        case "remove":
            // Going through ZNetScene.Destroy lets the ZNetScene_Destroy prefix clear the stone's
            // pairing. The list entry stays, so later stone numbers do not shift.
            ZNetScene.instance.Destroy(Stone());
            break;
        case "key":
            player.AddUniqueKey(words[1]);
            break;
        case "debug":
            Player.m_debugMode = !Player.m_debugMode;
            Console.WriteLine("debug mode " + (Player.m_debugMode ? "on" : "off"));
            break;
        default:
            Console.WriteLine("commands: place X Y Z, look N, press KEY..., wait SECONDS, remove N, key NAME, debug");
            break;
    }

    // Invariant culture, so 1.5 parses the same under every system locale.
    float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    // N is 1-based; a number outside 1 to the count of placed stones throws.
    GameObject Stone() => stones[int.Parse(words[1]) - 1];
}
