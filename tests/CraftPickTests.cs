/*
 * Tests the craft picker. When a crafting grid's contents match several grid recipes, the mod
 * keeps a list of distinct outputs and lets the player cycle the one placed in the output slot.
 * Lay writes the same grid on the server and client players and asks each grid to match, so both
 * sides compute candidates before a test reads them. One test drives the picker bar dialog that
 * opens with the inventory and checks that a choice made on the client reaches the server. The
 * other reads LHCraftPickSystem's state directly.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.Common;
using Xunit;

namespace LorlaRia.Tests
{
    public class CraftPickTests
    {
        static readonly Block Plank = new() { Code = new AssetLocation("game:plank-oak") };

        /// <summary>
        /// Every recipe made here asks for one plank in a one-cell pattern, so all of them match
        /// the same grid. The output code, size and attributes are what tell them apart.
        /// </summary>
        static GridRecipe Recipe(string output, int size, bool shapeless = false, TreeAttribute attrs = null) => new()
        {
            Shapeless = shapeless,
            Pattern = new[] { "P" },
            Ingredients = { ['P'] = new CraftingRecipeIngredient { Code = Plank.Code } },
            Output = new ItemStack(new Block { Code = new AssetLocation(output) }, size) { Attributes = attrs ?? new TreeAttribute() },
        };

        static InventoryCraftingGrid Grid(Player p) => (InventoryCraftingGrid)p.InventoryManager.GetOwnInventory("craftinggrid");

        static void Lay(Game game, ItemStack stack)
        {
            foreach (var p in new[] { game.ServerPlayer, game.ClientPlayer })
            {
                // Slot 4 takes the input, and both tests read slot 9 as the output.
                Grid(p)[4].Itemstack = stack;
                Grid(p).FindMatchingRecipe();
            }
        }

        [Fact]
        public void PickerBarCyclesTheOutputOnClientAndServer()
        {
            using var game = Harness.Start(g => g.GridRecipes.AddRange(new[] { Recipe("game:board-oak", 1, shapeless: true), Recipe("game:stick", 4) }));
            Lay(game, new ItemStack(Plank));
            new GuiDialogInventory(game.Client).TryOpen();
            game.Run(0.3);
            var bar = Assert.Single(game.Client.GuiImpl.OpenedGuis.OfType<GuiDialogCraftPick>());
            // The stick recipe, added second, is listed first and shown in the output slot. The
            // label begins with position and total.
            Assert.Equal("1/2 · game:item-stick", bar.SingleComposer.GetDynamicText("label"));
            Assert.Equal("game:stick", Grid(game.ClientPlayer)[9].Itemstack.Collectible.Code.ToString());

            // The client's output slot changes at once on a press, but the server's slot changes
            // only after the game has run, so the choice travels to the server.
            bar.SingleComposer.PressButton("next");
            Assert.Equal("game:board-oak", Grid(game.ClientPlayer)[9].Itemstack.Collectible.Code.ToString());
            game.Run(0.3);
            Assert.Equal("game:board-oak", Grid(game.ServerPlayer)[9].Itemstack.Collectible.Code.ToString());
            Assert.Equal("2/2 · game:item-board-oak", bar.SingleComposer.GetDynamicText("label"));

            // Pressing next on the last candidate wraps to the first.
            bar.SingleComposer.PressButton("next");
            Assert.Equal("game:stick", Grid(game.ClientPlayer)[9].Itemstack.Collectible.Code.ToString());
        }

        [Fact]
        public void CandidatesAreDistinctOutputsAndAStaleChoiceFallsBack()
        {
            var disabled = Recipe("game:board-oak", 1, shapeless: true);
            disabled.Enabled = false;
            var marked = new TreeAttribute();
            marked.SetFloat("quality", 2);
            // Five recipes: a shapeless 2-stick, two identical 4-stick, a 4-stick with a quality
            // attribute, and a disabled board.
            using var game = Harness.Start(g => g.GridRecipes.AddRange(new[]
            {
                Recipe("game:stick", 2, shapeless: true), Recipe("game:stick", 4), Recipe("game:stick", 4),
                Recipe("game:stick", 4, attrs: marked), disabled,
            }));
            var grid = Grid(game.ClientPlayer);
            Lay(game, new ItemStack(Plank));
            var st = LHCraftPickSystem.StateOf(grid);
            // The identical 4-stick recipes merge into one, the attributed one stays separate and
            // the disabled recipe is dropped. The shapeless output comes after the shaped ones, as
            // in the first test.
            Assert.Equal(new[] { 4, 4, 2 }, st.Outputs.Select(o => o.StackSize));
            Assert.Equal(3, st.Keys.Distinct().Count());

            LHCraftPickSystem.Choose(grid, st.Keys[2]);
            Assert.Equal(2, grid[9].Itemstack.StackSize);
            // A key that matches no candidate falls back to the first one: index 0 and 4 sticks.
            LHCraftPickSystem.Choose(grid, "game:gone#1#");
            Assert.Equal(0, st.Index);
            Assert.Equal(4, grid[9].Itemstack.StackSize);

            // Clearing the grid empties both the output slot and the candidate list.
            Lay(game, null);
            Assert.Null(grid[9].Itemstack);
            Assert.Empty(st.Keys);
        }
    }
}
