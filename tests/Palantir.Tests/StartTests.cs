/*
 * Checks plugin startup and stone placement. The first test checks default config values, that
 * Harmony patched each listed game method, that the Palantir prefab has a View component and is on
 * the Hammer's build pieces, and that the Image and Video media folders exist. The second places
 * two stones and reads the name and camera height each stored in its ZDO.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Palantir.Core;
using Palantir.Registration;
using UnityEngine;
using Xunit;

namespace Palantir.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginBindsSettingsPatchesAndRegistersThePiece()
        {
            Game.Load();
            Assert.Equal(1.5f, Config.CameraHeight.Value);
            Assert.Equal("Image", Config.TransitionMediaType.Value);
            Assert.Equal(KeyCode.F, Config.PairingKeybind.Value.MainKey);

            // Methods are matched as type name plus method name, so overloads sharing a name are
            // not told apart.
            string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType!.Name + "." + m.Name).ToArray();
            foreach (string method in new[] { "ZNetScene.InActiveArea", "ZNetScene.OutsideActiveArea", "ZDOMan.FindSectorObjects", "ZDOMan.FindDistantObjects", "ZoneSystem.CreateLocalZones",
                "ZNetScene.Awake", "ObjectDB.Awake", "ZNet.Awake", "ZNet.Update", "HoverText.GetHoverText", "Player.Interact", "GameCamera.LateUpdate", "ZNetScene.Destroy", "ZNet.OnNewConnection", "ZNet.OnDestroy" })
            {
                Assert.Contains(method, patched);
            }

            GameObject prefab = ZNetScene.instance.GetPrefab("Palantir");
            Assert.NotNull(prefab.GetComponent<View>());
            Assert.Contains(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.True(Directory.Exists(Path.Combine(Game.ConfigPath, "WelriDor", "Palantir", "Image")));
            Assert.True(Directory.Exists(Path.Combine(Game.ConfigPath, "WelriDor", "Palantir", "Video")));
        }

        [Fact]
        public void PlacedStoneTakesNextNameAndStoresItsCameraPoint()
        {
            Game.Load();
            GameObject first = Game.Place(0f, 30f, 0f);
            GameObject second = Game.Place(200f, 10f, 0f);

            string name = Game.Zdo(first).GetString("Palantir_Name");
            // Each placed stone gets a non-empty name, different from the next stone's.
            Assert.NotEqual("", name);
            Assert.NotEqual(name, Game.Zdo(second).GetString("Palantir_Name"));
            // The sphere's renderer tops out 1 above the base, the camera 1.5 above that.
            Assert.Equal(32.5f, Game.Zdo(first).GetFloat("Palantir_CameraY"));
            // x = 200 falls in zone 3 of the 64-unit zones, so this shows a zone was created
            // around the second stone.
            Assert.True(ZoneSystem.instance.m_zones.ContainsKey(new Vector2i(3, 0)));
        }
    }
}
