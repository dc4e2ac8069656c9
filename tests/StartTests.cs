/*
 * Starts both sides and checks which mod systems run on each, that client systems are listed in
 * ExecuteOrder order, and what the server's bridge report says. A ClearPunish handler is set from
 * this assembly so the report names its source.
 */
using System.Linq;
using Vintagestory.API.Common;
using Xunit;

namespace LorlaRia.Tests
{
    public class StartTests
    {
        [Fact]
        public void SystemsStartPerSideAndTheServerReportsTheBridge()
        {
            // The bridge hook is static, so finally clears it even when an assertion fails.
            LHBridge.ClearPunish = code => true;
            try
            {
                using var game = Harness.Start();
                string Names(EnumAppSide side) => string.Join(",", game.Systems(side).Select(s => s.GetType().Name).Order());
                Assert.Equal("LHCanPanCompatSystem,LHCraftPickSystem,LHNotice,LorlaRiaSystem", Names(EnumAppSide.Server));
                Assert.Equal("LHAtlasPoolFixSystem,LHCanPanCompatSystem,LHClothSwaySystem,LHCraftPickSystem,LHNotice,LHOwnAnimSyncSystem,LHParticleBoxFixSystem,LHScreenFxSystem,LHUiSystem,LorlaRiaSystem",
                    Names(EnumAppSide.Client));
                var orders = game.Systems(EnumAppSide.Client).Select(s => s.ExecuteOrder()).ToList();
                // The client's system list must already be sorted by ExecuteOrder.
                Assert.Equal(orders.Order(), orders);
                var report = Assert.Single(game.Server.Log.Lines, l => l.Contains("мост между модами"));
                Assert.Contains("ClearPunish ← LorlaRia.Tests", report);
                Assert.Contains("НЕТ: KnockOut, Wake, WitnessPoison", report);
                // The shared static tick logger ends up as the client's logger.
                Assert.Same(game.Client.Logger, LHTicks.Log);
            }
            finally { LHBridge.ClearPunish = null; }
        }
    }
}
