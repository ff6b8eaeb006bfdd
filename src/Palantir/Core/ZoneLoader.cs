/*
 * Holds the zones a remote view needs, a reference-position override and a flag for the server's
 * zone preparation. View fills ForcedZones with AddTargetArea and AddPreserveZone, calls
 * RequestPrepare, sets the override and forces a sync, then polls IsZoneReady and LoadedZoneCount;
 * Clear or Reset undo it. RequestPrepare runs the server handler inline on the server or as a
 * routed RPC from a client. The server's reply sets the ready flag. Register must run on the
 * current ZRoutedRpc before these RPCs work.
 */
using System.Collections.Generic;
using ServerSync;
using UnityEngine;

namespace Palantir.Core
{
    public static class ZoneLoader
    {
        public static HashSet<Vector2i> ForcedZones { get; } = new HashSet<Vector2i>();

        public static bool OverrideRefPos { get; private set; }
        public static Vector3 RefPosOverride { get; private set; }

        private const string RPC_PrepareZone = "Palantir_PrepareZone";
        private const string RPC_ZoneReady = "Palantir_ZoneReady";

        private static ZRoutedRpc? _registered;
        private static bool _zoneReady;

        public static void Register()
        {
            // Tied to the current ZRoutedRpc instance; a different instance gets the handlers
            // registered again.
            if (_registered == ZRoutedRpc.instance) return;
            _registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<Vector3>(RPC_PrepareZone, RPC_Server_PrepareZone);
            ZRoutedRpc.instance.Register<bool>(RPC_ZoneReady, RPC_Client_ZoneReady);
        }

        /// <summary>
        /// Sets the reference position override and applies it directly to ZNet.
        /// </summary>
        public static void SetRefPosOverride(Vector3 pos)
        {
            // Also writes ZNet's field directly. Clearing only drops the flag and leaves ZNet's
            // value, which callers restore themselves.
            RefPosOverride = pos;
            OverrideRefPos = true;
            if (ZNet.instance != null)
                ZNet.instance.m_referencePosition = pos;
        }

        public static void ClearRefPosOverride()
        {
            OverrideRefPos = false;
        }

        /// <summary>
        /// Marks the active area zones around pos as zones that must load on
        /// the client before viewing begins.
        /// </summary>
        public static void AddTargetArea(Vector3 pos)
        {
            // A square of side 2r+1 around pos's zone, where r is the active area: r = 2 gives 25
            // zones. The HashSet drops duplicates from overlapping calls.
            Vector2i origin = ZoneSystem.GetZone(pos);
            int radius = ZoneSystem.instance.m_activeArea;
            for (int x = origin.x - radius; x <= origin.x + radius; x++)
            {
                for (int y = origin.y - radius; y <= origin.y + radius; y++)
                {
                    ForcedZones.Add(new Vector2i(x, y));
                }
            }
        }

        /// <summary>
        /// Adds the zone containing pos and its four direct neighbours.
        /// </summary>
        public static void AddPreserveZone(Vector3 pos)
        {
            Vector2i zone = ZoneSystem.GetZone(pos);
            // Only five zones in a plus shape, not the full square.
            ForcedZones.Add(zone);
            ForcedZones.Add(new Vector2i(zone.x - 1, zone.y));
            ForcedZones.Add(new Vector2i(zone.x + 1, zone.y));
            ForcedZones.Add(new Vector2i(zone.x, zone.y - 1));
            ForcedZones.Add(new Vector2i(zone.x, zone.y + 1));
        }

        public static void Clear()
        {
            ForcedZones.Clear();
            _zoneReady = false;
        }

        public static void Reset()
        {
            // Clear leaves the override in place; Reset drops it too.
            Clear();
            ClearRefPosOverride();
        }

        public static void RequestPrepare(Vector3 pos)
        {
            // Reset before each request so waiting starts not ready. On the server the handler
            // runs inline and the flag is set at once; a client waits for the server's reply.
            _zoneReady = false;
            if (ZNet.instance == null) return;
            if (ZNet.instance.IsServer())
            {
                RPC_Server_PrepareZone(ZRoutedRpc.instance.GetServerPeerID(), pos);
                _zoneReady = true;
            }
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    ZRoutedRpc.instance.GetServerPeerID(),
                    RPC_PrepareZone, pos);
        }

        public static bool IsZoneReady() => _zoneReady;

        /// <summary>
        /// Number of forced zones currently loaded into the client's zone system.
        /// </summary>
        public static int LoadedZoneCount()
        {
            if (ZoneSystem.instance == null) return 0;
            int count = 0;
            foreach (Vector2i z in ForcedZones)
            {
                if (ZoneSystem.instance.m_zones.ContainsKey(z)) count++;
            }
            return count;
        }

        /// <summary>
        /// Makes the client send its ZDO data to the server on the next update.
        /// </summary>
        public static void ForcePeerSync()
        {
            // Does nothing on the server or without a ZNet instance.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNet.instance.m_periodicSendTimer = 2f;
        }

        private static void RPC_Server_PrepareZone(long sender, Vector3 pos)
        {
            // Ignored on any peer that is not the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            ZoneSystem zs = ZoneSystem.instance;
            Vector2i origin = ZoneSystem.GetZone(pos);
            // The server prepares a wider square than the client waits for, adding the distant
            // area to the radius. Zones already generated are skipped, so only missing ones are
            // spawned in ghost mode.
            int radius = zs.m_activeArea + zs.m_activeDistantArea;

            for (int x = origin.x - radius; x <= origin.x + radius; x++)
            {
                for (int y = origin.y - radius; y <= origin.y + radius; y++)
                {
                    Vector2i zone = new Vector2i(x, y);
                    if (zs.IsZoneGenerated(zone)) continue;
                    zs.SpawnZone(zone, ZoneSystem.SpawnMode.Ghost, out _);
                }
            }

            // Ack so the client knows zones exist and state can proceed.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_ZoneReady, true);
        }

        private static void RPC_Client_ZoneReady(long sender, bool ready)
        {
            // Sets the flag to the reply's value.
            _zoneReady = ready;
        }
    }
}
