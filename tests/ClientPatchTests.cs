/*
 * Checks four client-side behaviours of the loaded mod: growing the atlas page count past the
 * chunk renderer's pool arrays, dropping server animations of registered families on the player's
 * own entity, matching animation codes to those families, and turning a throwing
 * particle-collision lookup into null with a capped log. Each test that needs the mod starts its
 * own game through Harness and disposes it. The family tests both call the static
 * LHOwnAnimSyncSystem.Register.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace LorlaRia.Tests
{
    public class ClientPatchTests
    {
        [Fact]
        public void AtlasPagesPastThePoolArraysNoLongerCrash()
        {
            // Without the mod, four more pages overrun the pool arrays, which shows that the later
            // checks depend on the mod being loaded.
            using (var bare = new StandIn.Game())
                Assert.Throws<IndexOutOfRangeException>(() => bare.AddAtlasPages(4));

            using var game = Harness.Start();
            game.AddAtlasPages(4);
            // Every render pass's pool row must now hold 8 entries, and the log must report the
            // new page count of 5.
            Assert.All(game.ChunkRenderer.poolsByRenderPass, row => Assert.Equal(8, row.Length));
            Assert.Contains(game.Client.Log.Lines, l => l.Contains("страниц стало 5"));
        }

        [Fact]
        public void RegisteredFamiliesAreIgnoredOnTheOwnPlayerOnly()
        {
            using var game = Harness.Start();
            LHOwnAnimSyncSystem.Register("lhbow");
            var own = game.ClientPlayer.Entity;
            var other = new EntityPlayer();
            // The same pair of server animations reaches the own player's third-person and
            // first-person managers and another player's manager.
            foreach (var m in new[] { own.TpAnimManager, own.SelfFpAnimManager, other.TpAnimManager })
            {
                m.onReceivedServerAnimation(new AnimationMetaData { Code = "lhbow-draw", Animation = "lhbow-draw" });
                m.onReceivedServerAnimation(new AnimationMetaData { Code = "walk", Animation = "walk" });
            }
            // Only the own player's managers drop the registered family. Order() is used for the
            // other player because dictionary key order is not promised.
            Assert.Equal(new[] { "walk" }, own.TpAnimManager.ActiveAnimationsByAnimCode.Keys);
            Assert.Equal(new[] { "walk" }, own.SelfFpAnimManager.ActiveAnimationsByAnimCode.Keys);
            Assert.Equal(new[] { "lhbow-draw", "walk" }, other.TpAnimManager.ActiveAnimationsByAnimCode.Keys.Order());
        }

        [Fact]
        public void ClientOwnedMatchesAFamilyOrItsDashedCodes()
        {
            LHOwnAnimSyncSystem.Register("lhbow", null, "");
            Assert.True(LHOwnAnimSyncSystem.ClientOwned("lhbow"));
            // Matching ignores case and accepts the bare family or the family followed by a dash.
            // A longer word, a shorter prefix and null do not match.
            Assert.True(LHOwnAnimSyncSystem.ClientOwned("LHBow-Draw"));
            Assert.False(LHOwnAnimSyncSystem.ClientOwned("lhbowstring"));
            Assert.False(LHOwnAnimSyncSystem.ClientOwned("lhbo"));
            Assert.False(LHOwnAnimSyncSystem.ClientOwned(null));
        }

        class Broken : BlockBehavior
        {
            public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => throw new InvalidOperationException();
        }

        [Fact]
        public void ThrowingParticleBoxesGiveNoneAndAreLoggedFiveTimes()
        {
            using var game = Harness.Start();
            var box = new Cuboidf(0, 0, 0, 1, 1, 1);
            var fine = new BlockGeneric { BlockBehaviors = new[] { new BlockBehavior { Boxes = new[] { box } } } };
            Assert.Equal(new[] { box }, fine.GetParticleCollisionBoxes(null, null));
            var broken = new BlockGeneric { Code = new AssetLocation("game:broken"), BlockBehaviors = new BlockBehavior[] { new Broken() } };
            // Seven failing lookups each give null, yet only five log lines name the exception and
            // the block code, so the logging stops after five.
            for (int i = 0; i < 7; i++) Assert.Null(broken.GetParticleCollisionBoxes(null, null));
            Assert.Equal(5, game.Client.Log.Lines.Count(l => l.Contains("коробки частиц: погашено InvalidOperationException у блока game:broken")));
        }
    }
}
