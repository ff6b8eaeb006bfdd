using HarmonyLib;
using Palantir.Core;
using UnityEngine;

namespace Palantir.Patches
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class ZNet_Awake
    {
        // ZNet creates the routed RPCs as it starts.
        private static void Postfix()
        {
            ZoneLoader.Register();
        }
    }

    [HarmonyPatch(typeof(ZNet), "Update")]
    public static class ZNet_Update
    {
        // While viewing, the reference position stays at the remote point instead of the player.
        private static void Postfix(ZNet __instance)
        {
            if (ZoneLoader.OverrideRefPos)
            {
                __instance.m_referencePosition = ZoneLoader.RefPosOverride;
            }
        }
    }

    [HarmonyPatch(typeof(HoverText), "GetHoverText")]
    public static class HoverText_GetHoverText
    {
        // A sphere's text is filled by its stone's View before it is read.
        private static void Prefix(HoverText __instance)
        {
            View.SphereReference? sphere = __instance.GetComponent<View.SphereReference>();
            sphere?.view?.UpdateHoverText(__instance.gameObject.GetComponentInParent<Piece>());
        }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    public static class Player_Interact
    {
        // Use on a sphere starts viewing through its stone; anything else is left to the game.
        private static bool Prefix(Player __instance, GameObject go)
        {
            View? view = go.GetComponent<View.SphereReference>()?.view;
            if (view == null)
            {
                return true;
            }

            view.StartViewing(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    public static class GameCamera_LateUpdate
    {
        private static void Postfix(GameCamera __instance)
        {
            if (View.IsViewing)
            {
                __instance.transform.position = View.GetTargetCameraPosition();
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Destroy", new[] { typeof(GameObject) })]
    public static class ZNetScene_Destroy
    {
        // A stone removed for good first clears its pairing on both stones.
        private static void Prefix(GameObject go)
        {
            ZNetView? nview = go.GetComponent<ZNetView>();
            if (go.GetComponent<View>() != null && nview != null && nview.IsValid())
            {
                Connection.UnregisterPalantir(nview.GetZDO().m_uid);
            }
        }
    }
}
