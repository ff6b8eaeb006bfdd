/*
 * Covers pairing and viewing through stones using the Game helpers. Pairing links both ZDO ids and
 * copies each stone's camera point. Using a paired stone moves the player's body away, puts the
 * camera at the other stone's point, shows that stone's Eye child, marks the used stone active and
 * applies corruption; all of this is undone once the time limit runs out. Other tests cover the
 * required global key, unlinking on removal and refused actions, resetting any config they change.
 */
using System.Linq;
using Palantir.Core;
using Palantir.Registration;
using UnityEngine;
using Xunit;

namespace Palantir.Tests
{
    public class ViewTests
    {
        [Fact]
        public void PairingKeyLinksBothStonesAndCopiesCameraPoints()
        {
            Game.Load();
            (GameObject a, GameObject b) = Game.PlacePair();

            Assert.Equal(Game.Zdo(b).m_uid, Connection.GetPairedPalantir(Game.Zdo(a).m_uid));
            Assert.Equal(Game.Zdo(a).m_uid, Connection.GetPairedPalantir(Game.Zdo(b).m_uid));
            // Stone b stands at y = 40, and its sphere top (1) plus camera height (1.5) gives
            // 42.5.
            Assert.Equal(new Vector3(300f, 42.5f, 0f), Connection.GetTargetCameraPosition(Game.Zdo(a).m_uid));
            Assert.Contains("Palantiri paired", Game.Log.ToString());
            Assert.Contains("Paired with", Game.Hover(a));
        }

        [Fact]
        public void UseViewsTheOtherStoneUntilTheTimeLimit()
        {
            Player player = Game.Load();
            player.transform.position = new Vector3(5f, 30f, 0f);
            (GameObject a, GameObject b) = Game.PlacePair();
            Config.MaxUsageTime.Value = 2f;
            // Cleared so that only the viewing messages are compared below.
            Game.Log.GetStringBuilder().Clear();

            Game.Hover(a);
            // E is held for the first step only, then three seconds pass.
            Game.Frames(3f, KeyCode.E);
            Assert.True(View.IsViewing);
            Assert.Equal(-970f, player.transform.position.y);
            Assert.Equal(new Vector3(300f, 42.5f, 0f), GameCamera.instance.transform.position);
            Assert.True(b.transform.Find("Eye").gameObject.activeSelf);
            Assert.True(Game.Zdo(a).GetBool("Palantir_Active"));
            SE_Stats corruption = (SE_Stats)player.GetSEMan().GetStatusEffect(Corruption.EffectHash);
            // Corruption is strong by now, and health has already dropped.
            Assert.True(corruption.m_healthPerTick < -2f);
            Assert.True(player.GetHealth() < 100f);

            // Two more seconds exceed the 2-second limit, so everything set on entry is undone.
            Game.Frames(2f);
            Assert.False(View.IsViewing);
            Assert.Equal(new Vector3(5f, 30f, 0f), player.transform.position);
            Assert.Null(player.GetSEMan().GetStatusEffect(Corruption.EffectHash));
            Assert.False(b.transform.Find("Eye").gameObject.activeSelf);
            Assert.False(Game.Zdo(a).GetBool("Palantir_Active"));
            // Keeps only centre-screen lines so the four expected messages can be compared in
            // order.
            string[] messages = Game.Log.ToString().Split('\n').Where(l => l.StartsWith("[Center]")).ToArray();
            Assert.Equal(new[] { "[Center] The Palantir's power overwhelms you", "[Center] Viewing through Palantir...", "[Center] The Palantir's power overwhelms you!", "[Center] Palantir connection severed" }, messages);
            Config.MaxUsageTime.Value = 10f;
        }

        [Fact]
        public void UseWithoutTheRequiredKeyThrowsThePlayerBack()
        {
            Player player = Game.Load();
            GameObject a = Game.Place(10f, 0f, 0f);
            Game.Pair(a, Game.Place(300f, 0f, 0f));
            Config.RequiredGlobalKey.Value = "defeated_eikthyr";
            Config.KnockbackStatusEffect.Value = "Poison";

            Game.Hover(a);
            Game.Frames(1f, KeyCode.E);
            Assert.False(View.IsViewing);
            Assert.Contains("The Palantir rejects you!", Game.Log.ToString());
            // Rejection takes 20 of the 100 health and pushes the player back, away from the stone
            // at x = 10, with an upward part.
            Assert.Equal(80f, player.GetHealth());
            Assert.Equal(new Vector3(-10f, 5f, 0f), player.GetComponent<Rigidbody>().velocity);
            Assert.NotNull(player.GetSEMan().GetStatusEffect("Poison".GetStableHashCode()));

            player.AddUniqueKey("defeated_eikthyr");
            // With the key, the same hovered stone now lets the player view.
            Game.Frames(3f, KeyCode.E);
            Assert.True(View.IsViewing);
            Game.Frames(0.05f, KeyCode.G);
            Game.Frames(2f);
            Assert.False(View.IsViewing);
            Config.RequiredGlobalKey.Value = "";
            Config.KnockbackStatusEffect.Value = "";
        }

        [Fact]
        public void RemovingAStoneClearsBothLinks()
        {
            Game.Load();
            (GameObject a, GameObject b) = Game.PlacePair();

            // Destroying b goes through ZNetScene.Destroy, which also clears a's link.
            ZNetScene.instance.Destroy(b);
            Assert.False(Connection.IsPaired(Game.Zdo(a).m_uid));
            Assert.Contains("Unpaired", Game.Hover(a));
        }

        [Fact]
        public void PairingAndUseRules()
        {
            Player player = Game.Load();
            GameObject a = Game.Place(0f, 30f, 0f);
            GameObject b = Game.Place(300f, 40f, 0f);

            // The same stone twice cancels the selection.
            Game.Pair(a, a);
            Assert.Contains("Cannot pair a Palantir with itself", Game.Log.ToString());
            Assert.Contains("Select for pairing", Game.Hover(a));

            // Use on an unpaired stone.
            Game.Frames(0.05f, KeyCode.E);
            Assert.Contains("not connected to another", Game.Log.ToString());
            Assert.False(View.IsViewing);

            // Pairing needs debug mode when required, and its prompts hide without it.
            Config.RequireDebugModeForPairing.Value = true;
            Game.Pair(a, b);
            Assert.False(Connection.IsPaired(Game.Zdo(a).m_uid));
            // The Alt+F prompt is hidden while pairing needs debug mode and it is off.
            Assert.DoesNotContain("Alt+F", Game.Hover(a));
            Player.m_debugMode = true;
            Game.Pair(a, b);
            Assert.True(Connection.IsPaired(Game.Zdo(a).m_uid));
            Player.m_debugMode = false;
            Config.RequireDebugModeForPairing.Value = false;
        }
    }
}
