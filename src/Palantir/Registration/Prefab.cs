using HarmonyLib;
using Palantir.Core;
using UnityEngine;

namespace Palantir.Registration
{
    /// <summary>
    /// The Palantir piece: its prefab from the asset bundle, with View attached. The patches below
    /// add it to ZNetScene's prefabs and the Hammer's piece table.
    /// </summary>
    public static class Prefab
    {
        public static GameObject PalantirPrefab { get; private set; } = null!;

        public static void Register(AssetBundle bundle)
        {
            PalantirPrefab = bundle.LoadAsset<GameObject>("Palantir");
            PalantirPrefab.AddComponent<View>();
        }
    }
}

namespace Palantir.Patches
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake
    {
        // Added before Awake indexes the prefabs by name.
        private static void Prefix(ZNetScene __instance)
        {
            __instance.m_prefabs.Add(Registration.Prefab.PalantirPrefab);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake
    {
        private static void Postfix(ObjectDB __instance)
        {
            PieceTable? table = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table != null && !table.m_pieces.Contains(Registration.Prefab.PalantirPrefab))
            {
                table.m_pieces.Add(Registration.Prefab.PalantirPrefab);
            }
        }
    }
}
