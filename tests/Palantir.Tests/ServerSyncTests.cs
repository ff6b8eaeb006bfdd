/*
 * Tests config syncing by capturing routed RPCs that a server queues and replaying them after
 * reloading as a client. LastSent takes the newest pending RPC; each Game.Load switches role in
 * the same process, so captured messages carry over.
 */
using System.Linq;
using Palantir.Registration;
using Xunit;

namespace Palantir.Tests
{
    public class ServerSyncTests
    {
        private static RoutedRPCData LastSent() => ZRoutedRpc.instance.m_pending.Last();

        [Fact]
        public void ClientTakesServerValuesAndGetsItsOwnBackOnLeaving()
        {
            Game.Load(server: true);
            Config.MaxUsageTime.Value = 25f;
            // A new peer is sent the current value 25 in one RPC, and the later change sends 30 in
            // another.
            ZNet.instance.OnNewConnection(new ZNetPeer { m_uid = 2 });
            RoutedRPCData onConnection = LastSent();
            Config.MaxUsageTime.Value = 30f;
            RoutedRPCData onChange = LastSent();

            Game.Load(server: false);
            Config.MaxUsageTime.Value = 7f;
            ZRoutedRpc.instance.HandleRoutedRPC(onConnection);
            Assert.Equal(25f, Config.MaxUsageTime.Value);
            ZRoutedRpc.instance.HandleRoutedRPC(onChange);
            Assert.Equal(30f, Config.MaxUsageTime.Value);

            Game.Load(server: true);
            // Back on the server, the client's own 7, set before it synced, is restored.
            Assert.Equal(7f, Config.MaxUsageTime.Value);
            // Reset to 10, the value other tests rely on.
            Config.MaxUsageTime.Value = 10f;
        }

        [Fact]
        public void ClientChangeWaitsWhileTheServerLocks()
        {
            Game.Load(server: true);
            ZNet.instance.OnNewConnection(new ZNetPeer { m_uid = 2 });
            // Lock is on when the peer connects, so this RPC carries a locked state; turning it
            // off sends an unlocked one.
            RoutedRPCData locked = LastSent();
            Config.LockConfiguration.Value = false;
            RoutedRPCData unlocked = LastSent();

            Game.Load(server: false);
            ZRoutedRpc.instance.HandleRoutedRPC(locked);
            Config.MaxUsageTime.Value = 3f;
            // While locked, the client's change is refused and the synced 10 stays.
            Assert.Equal(10f, Config.MaxUsageTime.Value);

            ZRoutedRpc.instance.HandleRoutedRPC(unlocked);
            Config.MaxUsageTime.Value = 4f;
            Assert.Equal(4f, Config.MaxUsageTime.Value);

            Game.Load(server: true);
            Config.LockConfiguration.Value = true;
            // Lock and the value 10 are put back for other tests.
            Config.MaxUsageTime.Value = 10f;
        }
    }
}
