/*
 * Checks the corruption status effect on a player: scaling it to half progress sets its health and
 * stamina rates, and removing it either lengthens its lifetime by the configured duration or, with
 * a zero duration, drops it at once.
 */
using Palantir.Core;
using Palantir.Registration;
using Xunit;

namespace Palantir.Tests
{
    public class CorruptionTests
    {
        [Fact]
        public void ScalesWithProgressThenLingersOrGoes()
        {
            Player player = Game.Load();
            Corruption.ApplyTo(player);
            Corruption.Scale(player, 0.5f);
            SE_Stats se = (SE_Stats)player.GetSEMan().GetStatusEffect(Corruption.EffectHash);
            Assert.Equal(-5f, se.m_healthPerTick);
            Assert.Equal(12.5f, se.m_staminaDrainPerSec);

            se.m_time = 12f;
            Config.CorruptionDuration.Value = 5f;
            Corruption.RemoveFrom(player);
            // 12 seconds already elapsed plus the 5-second duration gives a time-to-live of 17, so
            // the effect lingers 5 more seconds.
            Assert.Equal(17f, se.m_ttl);

            Config.CorruptionDuration.Value = 0f;
            Corruption.RemoveFrom(player);
            Assert.Null(player.GetSEMan().GetStatusEffect(Corruption.EffectHash));
        }
    }
}
