/*
 * Checks the zone loader that keeps far areas active. The first test sets a target area 1024 units
 * east and preserve zones at the origin and at 192, then checks that ZNetScene and ZDOMan treat
 * the forced zones as active: their objects, including one flagged distant, come back as sector
 * objects and none as distant. The second test replays a client's prepare request on a server and
 * the server's answer on the client.
 */
using System.Collections.Generic;
using System.Linq;
using Palantir.Core;
using UnityEngine;
using Xunit;

namespace Palantir.Tests
{
    public class ZoneTests
    {
        [Fact]
        public void ForcedZonesCountAsActive()
        {
            Game.Load();
            // 1024 / 64 gives zone 16, the target area's zone.
            Vector2i far = new Vector2i(16, 0);
            ZDO farObject = ZDOMan.instance.CreateNewZDO(new Vector3(1024f, 0f, 0f));
            ZDO nearObject = ZDOMan.instance.CreateNewZDO(Vector3.zero);
            ZDO ringObject = ZDOMan.instance.CreateNewZDO(new Vector3(192f, 0f, 0f));
            ringObject.Distant = true;
            // Called until it returns false, so the zones around the origin are done before forced
            // zones are added.
            while (ZoneSystem.instance.CreateLocalZones(Vector3.zero))
            {
            }

            ZoneLoader.AddTargetArea(new Vector3(1024f, 0f, 0f));
            ZoneLoader.AddPreserveZone(Vector3.zero);
            ZoneLoader.AddPreserveZone(new Vector3(192f, 0f, 0f));
            Assert.True(ZNetScene.InActiveArea(far, new Vector2i(0, 0)));
            // The mirrored zone -16 stays inactive, so zone 16 counts because of the target, not
            // its distance.
            Assert.False(ZNetScene.InActiveArea(new Vector2i(-16, 0), new Vector2i(0, 0)));
            Assert.False(ZNetScene.OutsideActiveArea(new Vector3(1024f, 0f, 0f), Vector3.zero));

            List<ZDO> sectorObjects = new List<ZDO>();
            List<ZDO> distantObjects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(new Vector2i(0, 0), 2, 3, sectorObjects, distantObjects);
            // The origin zone is both normal and preserved, yet nearObject must appear only once.
            Assert.Equal(1, sectorObjects.Count(z => z == nearObject));
            Assert.Contains(farObject, sectorObjects);
            Assert.Contains(ringObject, sectorObjects);
            Assert.Empty(distantObjects);

            // True again because forced zones are still being created; exactly one zone past x = 3
            // is created by this call.
            Assert.True(ZoneSystem.instance.CreateLocalZones(Vector3.zero));
            Assert.Single(ZoneLoader.ForcedZones, z => ZoneSystem.instance.m_zones.ContainsKey(z) && z.x > 3);
            // Forced zones are static state, so they are cleared for later tests.
            ZoneLoader.Reset();
        }

        [Fact]
        public void ServerPreparesZonesForAClient()
        {
            Game.Load(server: true);
            ZoneLoader.RequestPrepare(new Vector3(640f, 0f, 0f));
            // On the server the zones are prepared locally, so they are ready at once.
            Assert.True(ZoneLoader.IsZoneReady());

            Game.Load(server: false);
            ZoneLoader.RequestPrepare(new Vector3(-640f, 0f, 0f));
            Assert.False(ZoneLoader.IsZoneReady());
            // The client cannot prepare the zones itself and queues exactly one request.
            RoutedRPCData request = ZRoutedRpc.instance.m_pending.Single();

            Game.Load(server: true);
            ZRoutedRpc.instance.HandleRoutedRPC(request);
            // x = -640 gives zone -10; zone (-10, 3) is generated while the centre zone (-10, 0)
            // is not loaded into m_zones.
            Assert.True(ZoneSystem.instance.IsZoneGenerated(new Vector2i(-10, 3)));
            Assert.False(ZoneSystem.instance.m_zones.ContainsKey(new Vector2i(-10, 0)));
            RoutedRPCData answer = ZRoutedRpc.instance.m_pending.Single();

            Game.Load(server: false);
            ZRoutedRpc.instance.HandleRoutedRPC(answer);
            Assert.True(ZoneLoader.IsZoneReady());
        }
    }
}
